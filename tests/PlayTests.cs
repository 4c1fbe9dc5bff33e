/*
 * Drives the game end to end by sending text commands (click, pick, hover, wait, rclick) to a Game
 * session and checking the text screens it returns. Boards cut from those screens are either
 * compared whole or reduced by Cells to the coordinates of one mark, so moves, selection
 * highlights and exits can be checked without depending on the other cars. Each session test owns
 * one Game, disposed by using, and ends with NoException so that errors from any earlier step also
 * fail it. The last test builds a DropdownSample with no session and sets its private fields by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using Xunit;
using static Game;

public class PlayTests
{
    /// <summary>
    /// The one-second wait lets Level 1 load before the moves that tests append to these commands
    /// act on the board.
    /// </summary>
    static readonly string[] Level1 = { "click Canvas/Main Menu/Levels", "click Canvas/Levels Menu/Level 1", "wait 1" };

    /// <summary>
    /// Rows run from 5 at the top down to 0, with one token per cell: '.' is empty and each letter
    /// is a car. Row 2 goes on past "|" with ten more cells, and car R reaches those once it drives
    /// out, as J4 checks.
    /// </summary>
    const string Level1Board =
        "5 . . . . a .\n" +
        "4 b b . . a .\n" +
        "3 . c c . a d\n" +
        "2 R R . . . d | . . . . . . . . . .\n" +
        "1 e f . . g h\n" +
        "0 e f . . g h";

    // The cells "x,y" holding mark, in reading order.
    static string Cells(string show, char mark)
    {
        var cells = new List<string>();
        foreach (var line in Board(show).Split('\n'))
        {
            // The first token is the row label. Dropping "|" keeps x counting into the exit cells,
            // so the first cell after "|" in row 2 gets x = 6.
            var tokens = line.Split(' ').Skip(1).Where(x => x != "|").ToList();
            for (int x = 0; x < tokens.Count; x++)
            {
                if (tokens[x] == mark.ToString())
                {
                    // The row is the line's first character, so rows must be single digits. For
                    // Level1Board and mark 'c', row 3 yields "1,3 2,3".
                    cells.Add($"{x},{line[0]}");
                }
            }
        }
        // Gives the empty string when the mark is absent, which tests use to check that no cell is
        // highlighted.
        return string.Join(" ", cells);
    }

    static void NoException(Game game)
    {
        Assert.DoesNotContain("Exception", game.Run());
    }

    [Fact]
    public void J1_MainMenuAndNavigation()
    {
        using var game = new Game();
        var main = game.Show();
        // A fresh start shows the main menu with nobody logged in.
        Assert.StartsWith("== Menu 3D ==", main);
        Assert.Contains("text Canvas/Main Menu/UserName/Text: Logged out", main);
        Assert.Contains("button Canvas/Main Menu/Quit: interactable", main);

        var levels = game.Show("click Canvas/Main Menu/Levels", "wait 0.5");
        Assert.Contains("button Canvas/Levels Menu/Level 1: interactable", levels);
        // Opening a submenu must hide every main-menu element, not only cover them.
        Assert.DoesNotContain("Canvas/Main Menu/", levels);
        Assert.Contains("button Canvas/Main Menu/Levels: interactable", game.Show("click Canvas/Levels Menu/Back", "wait 0.5"));

        var mine = game.Show("click Canvas/Main Menu/My levels", "wait 0.5");
        Assert.Contains("button Canvas/My Maps Menu/Back: interactable", mine);
        Assert.DoesNotContain("Canvas/Main Menu/", mine);
        Assert.Contains("button Canvas/Main Menu/Levels: interactable", game.Show("click Canvas/My Maps Menu/Back", "wait 0.5"));

        // Waits for the Login button to appear instead of relying on the fixed half-second wait
        // alone.
        var account = game.Until("button Canvas/ProfileMenu/Login: interactable", "click Canvas/Main Menu/Account", "wait 0.5");
        Assert.DoesNotContain("Canvas/Main Menu/", account);
        var back = game.Show("click Canvas/ProfileMenu/Back", "wait 0.5");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: Logged out", back);
        Assert.DoesNotContain("Canvas/ProfileMenu/", back);
        NoException(game);
    }

    [Fact]
    public void J2_PlayBuiltInLevel()
    {
        using var game = new Game();
        // On a fresh data folder Level 2 is locked, so the click is refused and reported in Output
        // while the menu stays.
        var menu = game.Show("click Canvas/Main Menu/Levels", "click Canvas/Levels Menu/Level 2", "wait 0.5");
        Assert.Contains("not interactable: Level 2", game.Output);
        Assert.StartsWith("== Menu 3D ==", menu);
        Assert.Contains("button Canvas/Levels Menu/Level 2: disabled", menu);

        var level = game.Show("click Canvas/Levels Menu/Level 1", "wait 1");
        Assert.StartsWith("== Game ==", level);
        Assert.Equal(Level1Board, Board(level));
        Assert.Contains("text Canvas/LevelName/Text: Level 1", level);
        Assert.Contains("text Canvas/PlayButtons/OptStepText/Text: Optimal moves:\\n2", level);
        Assert.Contains("text Canvas/PlayButtons/YourStepText/Text: Your moves:\\n0", level);
        NoException(game);
    }

    [Fact]
    public void J3_MoveCars()
    {
        using var game = new Game();
        // Right after picking car c at 1,3 no '*' is drawn yet. After 0.2 s the two free cells it
        // can slide to, 0,3 and 3,3, are marked.
        Assert.Equal("", Cells(game.Show(Level1.Concat(new[] { "pick 1 3" }).ToArray()), '*'));
        Assert.Equal("0,3 3,3", Cells(game.Show("wait 0.2"), '*'));
        var hover = game.Show("hover 3 3", "wait 0.1");
        Assert.Equal("3,3", Cells(hover, '+'));
        var moved = game.Show("pick 3 3", "wait 0.8");
        Assert.Equal("2,3 3,3", Cells(moved, 'c'));
        Assert.Contains("Your moves:\\n1", moved);

        // Car e at 0,0 and 0,1 is blocked by R above it, so picking it marks nothing.
        Assert.Equal("", Cells(game.Show("pick 0 0", "wait 0.3"), '*'));
        // Car d at 5,3 and 5,2 can rise into 5,4 and 5,5, listed top row first.
        Assert.Equal("5,5 5,4", Cells(game.Show("pick 5 2", "wait 0.2"), '*'));
        // Picking an empty cell clears the selection, so the pick 5 5 that follows must leave the
        // board as it was.
        Assert.Equal("", Cells(game.Show("pick 2 0", "wait 0.1"), '*'));
        var after = game.Show("pick 5 5", "wait 0.8");
        Assert.Equal(Board(moved), Board(after));
        Assert.Equal("5,5 5,4", Cells(game.Show("pick 5 2", "wait 0.2"), '*'));
        // A right click clears the selection the same way.
        Assert.Equal("", Cells(game.Show("rclick", "wait 0.1"), '*'));
        var still = game.Show("pick 5 5", "wait 0.8");
        Assert.Equal(Board(moved), Board(still));
        Assert.Contains("Your moves:\\n1", still);
        NoException(game);
    }

    [Fact]
    public void J4_WinLevel()
    {
        using var game = new Game();
        // Moving d up two cells frees 5,2. R is then picked and sent to 6,2, the first cell past
        // "|", which takes the 2 optimal moves.
        var driving = game.Show(Level1.Concat(new[] { "pick 5 2", "wait 0.2", "pick 5 5", "wait 0.8", "pick 0 2", "wait 0.2", "pick 6 2", "wait 3" }).ToArray());
        Assert.StartsWith("== Game ==", driving);
        Assert.Matches(@"^(\d+,2 ?){2}$", Cells(driving, 'R'));
        Assert.True(Cells(driving, 'R').Split(' ').All(x => int.Parse(x.Split(',')[0]) >= 6), driving);
        Assert.Contains("Your moves:\\n2", driving);
        // The progress file must not exist yet while the car is still driving off.
        Assert.False(File.Exists(Path.Combine(game.Data, "levelState.txt")));

        var menu = game.Show("wait 3");
        Assert.StartsWith("== Menu 3D ==", menu);
        // Once back in the menu the file already holds "2", yet Level 2 is still reported
        // disabled; only after a further 3.5 s wait does it open.
        Assert.Contains("button Canvas/Levels Menu/Level 2: disabled", menu);
        Assert.Equal("2", File.ReadAllText(Path.Combine(game.Data, "levelState.txt")).Trim());

        var level2 = game.Show("wait 3.5", "click Canvas/Levels Menu/Level 2", "wait 1");
        Assert.StartsWith("== Game ==", level2);
        Assert.Contains("text Canvas/LevelName/Text: Level 2", level2);
        Assert.Contains("Optimal moves:\\n4", level2);
        NoException(game);
    }

    [Fact]
    public void J5_UndoRedo()
    {
        using var game = new Game();
        var first = game.Show(Level1.Concat(new[] { "pick 1 3", "wait 0.2", "pick 3 3", "wait 0.8" }).ToArray());
        var second = game.Show("pick 5 2", "wait 0.2", "pick 5 5", "wait 0.8");
        Assert.Contains("Your moves:\\n2", second);
        // Undo at the start stays on Level1Board with 0 moves, and Redo at the latest move stays
        // on the second board with 2.
        var expected = new[] { (Board(first), 1), (Level1Board, 0), (Level1Board, 0), (Board(first), 1), (Board(second), 2), (Board(second), 2) };
        var clicks = new[] { "Undo", "Undo", "Undo", "Redo", "Redo", "Redo" };
        for (int i = 0; i < clicks.Length; i++)
        {
            var show = game.Show("click Canvas/PlayButtons/" + clicks[i], "wait 0.8");
            Assert.Equal(expected[i].Item1, Board(show));
            Assert.Contains($"Your moves:\\n{expected[i].Item2}", show);
        }
        NoException(game);
    }

    [Fact]
    public void J6_Help()
    {
        // Seeding the data folder with levelState "2" makes Level 2 playable from the start.
        using var game = new Game(data: Folder(("levelState.txt", "2")));
        var previous = game.Show("click Canvas/Main Menu/Levels", "click Canvas/Levels Menu/Level 2", "wait 1");
        Assert.Contains("Optimal moves:\\n4", previous);
        for (int move = 1; move <= 4; move++)
        {
            // Each Help click makes one move, so the test waits for the move counter to reach move
            // before comparing.
            var show = game.Until($"Your moves:\\n{move}", "click Canvas/PlayButtons/Help", "wait 1");
            Assert.NotEqual(Board(previous), Board(show));
            // R stays at 0,2 and 1,2 during the first three helped moves. The fourth moves it to
            // 2,2 and 3,2, and it is off the board two seconds later.
            Assert.Equal(move < 4 ? "0,2 1,2" : "2,2 3,2", Cells(show, 'R'));
            previous = show;
        }
        var gone = game.Show("wait 2");
        Assert.True(Cells(gone, 'R').Split(' ').All(x => int.Parse(x.Split(',')[0]) >= 6), gone);
        NoException(game);
    }

    [Fact]
    public void J7_RestartAndExit()
    {
        using var game = new Game();
        var moved = game.Show(Level1.Concat(new[] { "pick 1 3", "wait 0.2", "pick 3 3", "wait 0.8" }).ToArray());
        Assert.NotEqual(Level1Board, Board(moved));

        var restarted = game.Show("click Canvas/PlayButtons/Restart", "wait 1");
        Assert.Equal(Level1Board, Board(restarted));
        Assert.Contains("text Canvas/LevelName/Text: Level 1", restarted);
        Assert.Contains("Your moves:\\n0", restarted);

        var menu = game.Show("click Canvas/PlayButtons/Exit", "wait 1");
        Assert.StartsWith("== Menu 3D ==", menu);
        Assert.Contains("button Canvas/Levels Menu/Level 1: interactable", menu);
        Assert.DoesNotContain("Canvas/Main Menu/", menu);
        NoException(game);
    }

    [Fact]
    public void J27_Quit()
    {
        using var game = new Game();
        game.Show();
        var clock = Stopwatch.StartNew();
        // Send queues the commands without waiting for a screen.
        game.Send("click Canvas/Main Menu/Quit", "wait 1", "show");
        // The awaited text is never printed, so this returns either when the program ends or after
        // the 20 s limit. The elapsed-time check below tells the two apart.
        var output = game.WaitFor("\u0001never", 20);
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "the program did not end");
        // The whole output must hold exactly two screens.
        Assert.Equal(2, Screens(output).Length);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J30_DropdownSample()
    {
        var text = new UnityEngine.GameObject("Text").AddComponent<TextMeshProUGUI>();
        var plain = new UnityEngine.GameObject("Without placeholder").AddComponent<TMP_Dropdown>();
        var withPlaceholder = new UnityEngine.GameObject("With placeholder").AddComponent<TMP_Dropdown>();
        var sample = new UnityEngine.GameObject("Sample").AddComponent<DropdownSample>();
        // The names must match DropdownSample's private instance fields; for any other name
        // GetField returns null and SetValue throws.
        foreach (var (name, value) in new (string, object)[] { ("text", text), ("dropdownWithoutPlaceholder", plain), ("dropdownWithPlaceholder", withPlaceholder) })
        {
            typeof(DropdownSample).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sample, value);
        }

        plain.value = 2;
        withPlaceholder.value = 1;
        sample.OnButtonClick();
        // The two dropdown values are joined with " - ".
        Assert.Equal("Selected values:\n2 - 1", text.text);

        // A value of -1 on the placeholder dropdown counts as no selection.
        withPlaceholder.value = -1;
        sample.OnButtonClick();
        Assert.Equal("Error: Please make a selection", text.text);
    }
}
