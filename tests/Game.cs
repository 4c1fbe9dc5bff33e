// Runs the example as a user does: its own process, a fresh data folder, commands on standard input,
// and what it prints read back.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

sealed class Game : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();
    public string Data { get; }

    public Game(string args = "", string data = null)
    {
        Data = data ?? Folder();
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

    // Sends the lines and two shows; returns the first show, complete once the second begins.
    public string Show(params string[] lines)
    {
        int count = Screens(Output).Length;
        Send(lines.Concat(new[] { "show", "show" }).ToArray());
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (Screens(Output).Length < count + 2)
        {
            Assert.True(DateTime.UtcNow < deadline, "no show printed:\n" + Output);
            Thread.Sleep(20);
        }
        return Screens(Output)[count];
    }

    // Shows after the lines, then after short waits, until the screen holds text.
    public string Until(string text, params string[] lines)
    {
        var deadline = DateTime.UtcNow.AddSeconds(60);
        var screen = Show(lines);
        while (!screen.Contains(text) && DateTime.UtcNow < deadline)
        {
            screen = Show("wait 0.5");
        }
        Assert.Contains(text, screen);
        return screen;
    }

    // The shows printed in output, each from its "== scene ==" line.
    public static string[] Screens(string output)
    {
        return Regex.Split(output, "(?m)^(?=== )").Where(x => x.StartsWith("== ")).ToArray();
    }

    // The board rows of a screen, trimmed.
    public static string Board(string screen)
    {
        return string.Join("\n", screen.Split('\n').Where(x => Regex.IsMatch(x, @"^\d ")).Select(x => x.TrimEnd()));
    }

    // A fresh data folder holding the files, by paths relative to it.
    public static string Folder(params (string path, string content)[] files)
    {
        var data = Path.Combine(Path.GetTempPath(), "cargame-" + Guid.NewGuid().ToString("N"));
        foreach (var (path, content) in files)
        {
            var file = Path.Combine(data, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, content);
        }
        return data;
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
