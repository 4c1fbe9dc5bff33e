// Runs the example as a user does: its own process, a fresh data folder, commands on standard input,
// and what it prints read back.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

sealed class Game : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    public string Data { get; }

    public Game(string args = "", string data = null)
    {
        Data = data ?? Path.Combine(Path.GetTempPath(), "cargame-" + Guid.NewGuid().ToString("N"));
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" --data \"{Data}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output
    {
        get { lock (output) return output.ToString(); }
    }

    public void Send(params string[] lines)
    {
        foreach (var line in lines)
        {
            process.StandardInput.WriteLine(line);
        }
        process.StandardInput.Flush();
    }

    // Waits until the output holds text; the output so far either way.
    public string WaitFor(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text) && DateTime.UtcNow < deadline && !process.HasExited)
        {
            Thread.Sleep(50);
        }
        return Output;
    }

    // Sends the last commands, ends the input and gives all that was printed.
    public string Run(params string[] lines)
    {
        Send(lines);
        process.StandardInput.Close();
        process.WaitForExit(120_000);
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!process.HasExited)
        {
            process.Kill();
        }
        process.Dispose();
    }
}
