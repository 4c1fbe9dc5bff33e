/*
 * End-to-end tests that run the game from scripts of click, type, key, hover, pick, scroll, wait
 * and show commands, then check the printed screens and the level files under MyLevels. They cover
 * generating and saving levels, paging the own-level list, creating and editing a level, checking
 * whether it can be solved, saving and uploading it, going from the editor to play and back, and
 * renaming and deleting levels. The static helpers build the command lists: NewLevel opens the
 * editor, Place puts one car down, and Cmds flattens them into one script. Levels lists the saved
 * files in a fixed order so that assertions on them are stable. Every test also checks that no
 * exception text was printed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Api;
using Xunit;
using static Game;

public class EditorTests
{
    /// <summary>
    /// Path prefix of the editor's feature buttons (Check, Undo, Redo, Save, Play, Exit).
    /// </summary>
    const string Feature = "Canvas/BuildButtons/Feature buttons/";
    /// <summary>
    /// Start of the OK menu's text line in a printed screen; each test appends the message it
    /// expects.
    /// </summary>
    const string Ok = "text Canvas/OkMenu/Text: ";
    /// <summary>
    /// One board row as stored in a level file: six tab-separated cells, all 0.
    /// </summary>
    const string Empty = "0\t0\t0\t0\t0\t0";
    /// <summary>
    /// A whole level file: the "2" on its first line, then six rows from y = 5 down to y = 0. Its
    /// fifth line is y = 2, and it holds "rc-r" in column 0 and "bc-u" in column 3, the same cars
    /// that Playable places.
    /// </summary>
    static readonly string Dummy = "2\n" + string.Join("\n", Enumerable.Repeat(Empty, 3)) + "\nrc-r\t0\t0\tbc-u\t0\t0\n" + Empty + "\n" + Empty + "\n";

    // Commands that open a new own level in the editor (from an empty MyLevels).
    static string[] NewLevel(string name)
    {
        // The "+" tile is "level_+ 41" only while MyLevels is empty; J10 shows its number as 41
        // plus the number of saved levels.
        return new[] { "click Canvas/Main Menu/My levels", "wait 0.5", "click Canvas/My Maps Menu/level_+ 41",
            $"type Canvas/My Maps Menu/NewMap_menu/Name_input = {name}", "click Canvas/My Maps Menu/NewMap_menu/OK", "wait 1" };
    }

    // Places a car: its button, a direction arrow, hover and pick on a lit cell.
    static string[] Place(string car, string arrow, int x, int y)
    {
        // The hovered cell is the car's head and the car extends behind it. In J12, Right at x = 3
        // takes x 2..3, and Up at y = 4 takes y 3..4.
        return new[] { "click Canvas/BuildButtons/Car buttons/" + car, "click Canvas/BuildButtons/Arrows/" + arrow, $"hover {x} {y}", "wait 0.1", $"pick {x} {y}", "wait 0.1" };
    }

    // R on (0..1, 2), a vertical car on (3, 2..3): 2 moves.
    static readonly string[] Playable = Place("Car rc", "Right", 1, 2).Concat(Place("Car bc", "Up", 3, 3)).ToArray();

    static string[] Cmds(params object[] parts)
    {
        // Each part is either a string array, which is spliced in, or a single string. Any other
        // type throws at the cast. For example, Cmds(NewLevel("x"), "show") gives seven commands.
        return parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
    }

    static string[] Levels(Game game)
    {
        // Only the file names are returned, in ordinal order. That is why "gen2_level 42.txt"
        // sorts before "gen_level 41.txt": '2' comes before '_'.
        return Directory.GetFiles(Path.Combine(game.Data, "MyLevels")).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }

    [Fact]
    public void J8_GenerateLevel()
    {
        using var game = new Game();
        // The doubled backslash matches the two characters backslash and n as printed in a
        // screen's text, not a line break. Board rows, by contrast, are separated by real
        // newlines.
        string first = game.Until("Optimal moves:\\n", "click Canvas/Main Menu/Generate");
        Assert.Contains("text Canvas/LevelName/Text: Generated level", first);
        Assert.Matches(@"Optimal moves:\\n\d+", first);
        // "R R" is the two-cell R car, so every generated board must contain it.
        Assert.Contains("R R", Board(first));

        string second = game.Until("Optimal moves:\\n", "click Canvas/PlayButtons/Regenerate", "wait 1");
        Assert.Contains("R R", Board(second));
        // Regenerate must give a new board, while Restart below must keep both the board and its
        // optimal count.
        Assert.NotEqual(Board(first), Board(second));

        string again = game.Until("Optimal moves:\\n", "click Canvas/PlayButtons/Restart", "wait 1");
        Assert.Equal(Board(second), Board(again));
        Assert.Equal(Regex.Match(second, @"Optimal moves:\\n\d+").Value, Regex.Match(again, @"Optimal moves:\\n\d+").Value);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J9_SaveGeneratedLevel()
    {
        using var game = new Game();
        string screen = game.Until("Optimal moves:\\n", "click Canvas/Main Menu/Generate");
        string moves = Regex.Match(screen, @"Optimal moves:\\n(\d+)").Groups[1].Value;
        // Played, restarted and played again before the save: the level as generated is saved.
        game.Until("Your moves:\\n0", "click Canvas/PlayButtons/Help", "wait 1", "click Canvas/PlayButtons/Restart", "wait 1");
        Assert.Contains(Ok + "You have successfully saved the level", game.Show("click Canvas/PlayButtons/Help", "wait 1", "click Canvas/PlayButtons/Save",
            "type Canvas/PlayButtons/Save_menu/Input = gen", "click Canvas/PlayButtons/Save_menu/OK", "wait 0.2"));
        // The file name is the typed name, then "_level", then the first free number, 41.
        Assert.Equal(new[] { "gen_level 41.txt" }, Levels(game));
        string[] lines = File.ReadAllLines(Path.Combine(game.Data, "MyLevels", "gen_level 41.txt"));
        Assert.Equal(moves, lines[0]);
        // The level part of the file is six rows of six tab-separated cells.
        Assert.Equal(6, lines.Skip(1).Count(l => l.Split('\t').Length == 6));

        // Saving the same level again is refused, even after a restart.
        Assert.Contains(Ok + "The level is already saved", game.Show("click Canvas/OkMenu/Button", "click Canvas/PlayButtons/Restart", "wait 1", "click Canvas/PlayButtons/Save", "wait 0.2"));

        game.Until("Optimal moves:\\n", "click Canvas/OkMenu/Button", "click Canvas/PlayButtons/Regenerate", "wait 1");
        // Return on the name input submits the same way as the OK button does. The regenerated
        // level then gets the next number, 42.
        Assert.Contains(Ok + "You have successfully saved the level", game.Show("click Canvas/PlayButtons/Save", "type Canvas/PlayButtons/Save_menu/Input = gen2", "key Return", "wait 0.2"));
        Assert.Equal(new[] { "gen2_level 42.txt", "gen_level 41.txt" }, Levels(game));
        // Reopening the saved level from the list must show the generated board and its optimal
        // count again.
        string saved = game.Until("Optimal moves:\\n" + moves, "click Canvas/OkMenu/Button", "click Canvas/PlayButtons/Exit", "wait 1", "click Canvas/Main Menu/My levels", "wait 0.5",
            "click Canvas/My Maps Menu/level_gen 41", "click Canvas/My Maps Menu/Button_menu/Play", "wait 1");
        Assert.Equal(Board(screen), Board(saved));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J10_OwnLevelsList()
    {
        // Makes 21 levels, L1..L21, numbered 41..61.
        var files = Enumerable.Range(1, 21).Select(i => ($"MyLevels/L{i}_level {40 + i}.txt", Dummy)).ToArray();
        using var game = new Game(data: Folder(files));
        string output = game.Run("click Canvas/Main Menu/My levels", "wait 0.5", "show",
            "click Canvas/My Maps Menu/Next", "wait 0.2", "show", "click Canvas/My Maps Menu/Previous", "wait 0.2", "show");
        var s = Screens(output);
        Assert.Equal(3, s.Length);
        for (int i = 1; i <= 21; i++)
        {
            // All 21 levels fit on the first page and push the "+" tile onto the second page,
            // where it is numbered 62 = 41 + 21.
            Assert.Contains($"text Canvas/My Maps Menu/level_L{i} {40 + i}/Text: L{i}", s[0]);
        }
        Assert.DoesNotContain("level_+", s[0]);
        Assert.Contains("button Canvas/My Maps Menu/Next: interactable", s[0]);
        // Previous is hidden on the first page, and Next is hidden on the last one.
        Assert.DoesNotContain("My Maps Menu/Previous", s[0]);

        Assert.Contains("text Canvas/My Maps Menu/level_+ 62/Text: +", s[1]);
        Assert.DoesNotContain("level_L", s[1]);
        Assert.Contains("button Canvas/My Maps Menu/Previous: interactable", s[1]);
        Assert.DoesNotContain("My Maps Menu/Next", s[1]);

        Assert.Contains("level_L21 61", s[2]);
        Assert.DoesNotContain("level_+", s[2]);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J11_CreateOwnLevel()
    {
        using var game = new Game();
        string output = game.Run("click Canvas/Main Menu/My levels", "wait 0.5", "show", "click Canvas/My Maps Menu/level_+ 41",
            "type Canvas/My Maps Menu/NewMap_menu/Name_input = mine", "key Return", "wait 1", "show");
        var s = Screens(output);
        Assert.Contains("text Canvas/My Maps Menu/level_+ 41/Text: +", s[0]);
        Assert.StartsWith("== Game ==", s[1]);
        // A new level's board holds no cars and no lit cells.
        Assert.DoesNotMatch("[a-zR+*]", Board(s[1]).Replace("|", ""));
        Assert.Contains("text Canvas/LevelName/Text: mine", s[1]);
        Assert.Contains("button " + Feature + "Check: interactable", s[1]);
        Assert.Contains("button Canvas/BuildButtons/Car buttons/Bus wb: interactable", s[1]);
        // The editor shows no play buttons.
        Assert.DoesNotContain("Canvas/PlayButtons/", s[1]);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J12_EditLevel()
    {
        using var game = new Game();
        string output = game.Run(Cmds(NewLevel("mine"),
            "click Canvas/BuildButtons/Car buttons/Car bc", "click Canvas/BuildButtons/Arrows/Right", "hover 3 3", "wait 0.1", "show",
            "scroll -1", "wait 0.2", "hover 3 4", "wait 0.1", "show", "pick 3 4", "wait 0.1", "show",
            "click " + Feature + "Undo", "wait 0.1", "show", "click " + Feature + "Redo", "wait 0.1", "show",
            "pick 3 4", "wait 0.1", "show", "click Canvas/BuildButtons/Arrows/Left", "hover 1 0", "wait 0.1", "pick 1 0", "wait 0.1", "show"));
        var b = Screens(output).Select(Board).ToArray();
        Assert.Equal(7, b.Length);
        // Hovering x = 3 with a horizontal car marks x 2..3 with '+'; '*' marks the other lit
        // cells of that row.
        Assert.Contains("3 . * + + * *", b[0]);
        // After scroll -1, the same car is vertical and the hover at (3, 4) marks y 3..4.
        Assert.Contains("4 * * * + * *\n3 * * * + * *", b[1]);
        Assert.Contains("4 . . . a . .\n3 . . . a . .", b[2]);
        Assert.DoesNotMatch("[a+*]", b[3].Replace("|", ""));
        // Undo empties the board and Redo brings back exactly the picked car.
        Assert.Equal(b[2], b[4]);
        // Picking the placed car's cell again takes the car off and shows the hover once more.
        Assert.Contains("4 * * * + * *\n3 * * * + * *", b[5]);
        Assert.DoesNotContain("a", b[5]);
        // With the Left arrow, the head at x = 1 puts the car on x 1..2. The single "a a" shows
        // that only this car is on the board.
        Assert.Contains("0 . a a . . .", b[6]);
        Assert.Single(Regex.Matches(b[6], "a a"));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J13_CheckLevel()
    {
        using var game = new Game();
        string output = game.Run(Cmds(NewLevel("mine"), "click " + Feature + "Check", "wait 0.5", "show", "click Canvas/OkMenu/Button",
            Place("Car rc", "Right", 1, 2), Place("Bus wb", "Up", 3, 2), Place("Bus yb", "Up", 3, 5),
            "click " + Feature + "Check", "wait 0.5", "show", "click Canvas/OkMenu/Button",
            "click " + Feature + "Undo", "wait 0.1", "click " + Feature + "Check", "wait 0.5", "show"));
        var s = Screens(output);
        // An empty board cannot be completed.
        Assert.Contains(Ok + "The level cannot be completed", s[0]);
        // The two buses fill column 3 from y = 0 to 5, so nothing can open row 2 for the R car.
        // After Undo removes the upper bus, the check reports 2 moves.
        Assert.Contains("2 R R . b . .", Board(s[1]));
        Assert.Contains("5 . . . a . .", Board(s[1]));
        Assert.Contains(Ok + "The level cannot be completed", s[1]);
        Assert.Contains(Ok + "The level can be completed in 2 moves", s[2]);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J14_SaveEditedLevel()
    {
        using var api = ApiStandIn.Start(null, _ => { });
        lock (api.Store.Sync)
        {
            api.Store.Users.Add(new User { UserName = "bob", Email = "bob@example.org", Password = "Secret1!", Confirmed = true });
        }
        using var game = new Game($"--api {api.Url}");
        string file = Path.Combine(game.Data, "MyLevels", "mine_level 41.txt");
        Assert.Contains("You have successfully logged in.", game.Show("click Canvas/Main Menu/Account", "wait 1", "click Canvas/ProfileMenu/Login", "wait 1",
            "type Canvas/LoginMenu/userNameInput = bob", "type Canvas/LoginMenu/password = Secret1!", "click Canvas/LoginMenu/Login", "wait 1"));
        // An empty level cannot be saved, and no file is written.
        Assert.Contains(Ok + "You cannot save the level because it is not playable", game.Show(Cmds("click Canvas/OkMenu/OkButton", NewLevel("mine"), "click " + Feature + "Save", "wait 0.5")));
        Assert.False(File.Exists(file));

        Assert.Contains("button Canvas/BuildButtons/AskUploadMenu/No: interactable", game.Show(Cmds("click Canvas/OkMenu/Button", Playable, "click " + Feature + "Save", "wait 0.5")));
        // The file is written before the upload question is answered. Its first line is the
        // optimal count, and its fourth row is y = 2 with the cars of Playable.
        Assert.Equal("2", File.ReadAllLines(file)[0]);
        Assert.Equal("rc-r\t0\t0\tbc-u\t0\t0", File.ReadAllLines(file)[4]);
        string screen = game.Show("click Canvas/BuildButtons/AskUploadMenu/No", "wait 0.1");
        Assert.Contains(Ok + "You have successfully saved the level", screen);
        Assert.DoesNotContain("AskUploadMenu", screen);

        // Answering Yes uploads the level, which is stored under its name and the logged-in user
        // as owner.
        Assert.Contains(Ok + "You have successfully saved the level", game.Show("click Canvas/OkMenu/Button",
            "click " + Feature + "Save", "wait 0.2", "click Canvas/BuildButtons/AskUploadMenu/Yes", "wait 1"));
        lock (api.Store.Sync)
        {
            var level = Assert.Single(api.Store.Levels);
            Assert.Equal(("mine", "bob"), (level.Name, level.OwnerName));
            Assert.Contains("rc-r\t0\t0\tbc-u\t0\t0", level.Content);
        }
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J15_PlayFromEditor_BackToBuild_Exit()
    {
        using var game = new Game();
        string output = game.Run(Cmds(NewLevel("mine"), Playable, "click " + Feature + "Exit", "wait 0.1", "show",
            "click Canvas/BuildButtons/ExitMenu/Cancel", "click " + Feature + "Play", "wait 0.5", "show",
            "click Canvas/PlayButtons/Build", "wait 1", "show", "click " + Feature + "Exit", "wait 1", "show",
            "click Canvas/My Maps Menu/level_mine 41", "click Canvas/My Maps Menu/Button_menu/Build", "wait 1",
            Place("Car yc", "Left", 0, 5), "click " + Feature + "Exit", "click Canvas/BuildButtons/ExitMenu/Exit", "wait 1", "show",
            "click Canvas/My Maps Menu/level_mine 41", "click Canvas/My Maps Menu/Button_menu/Build", "wait 1",
            Place("Car pc", "Left", 0, 0), "click " + Feature + "Exit", "click Canvas/BuildButtons/ExitMenu/Save and exit", "wait 1", "show"));
        var s = Screens(output);
        // Leaving the editor with unsaved cars asks first and offers Save and exit or Cancel.
        Assert.Contains("button Canvas/BuildButtons/ExitMenu/Save and exit: interactable", s[0]);
        Assert.Contains("button Canvas/BuildButtons/ExitMenu/Cancel: interactable", s[0]);
        // Play starts on the same board with 2 optimal moves and 0 moves made.
        Assert.Contains("text Canvas/PlayButtons/OptStepText/Text: Optimal moves:\\n2", s[1]);
        Assert.Contains("text Canvas/PlayButtons/YourStepText/Text: Your moves:\\n0", s[1]);
        Assert.Equal(Board(s[0]), Board(s[1]));
        Assert.Contains("button " + Feature + "Check: interactable", s[2]);
        Assert.Equal(Board(s[0]), Board(s[2]));
        // After the round trip through Play and Build, Exit leads straight to the menu, and the
        // level is already listed.
        Assert.StartsWith("== Menu 3D ==", s[3]);
        Assert.Contains("button Canvas/My Maps Menu/level_mine 41: interactable", s[3]);
        Assert.Contains("button Canvas/My Maps Menu/level_mine 41: interactable", s[4]);
        Assert.Contains("button Canvas/My Maps Menu/level_mine 41: interactable", s[5]);
        string[] lines = File.ReadAllLines(Path.Combine(game.Data, "MyLevels", "mine_level 41.txt"));
        // The yellow car was dropped by plain Exit, and the purple car was kept by Save and exit.
        // Rows run from y = 5 down to y = 0, so "pc-l" at (0, 0) is the last line.
        Assert.Equal(new[] { "2", Empty, Empty, Empty, "rc-r\t0\t0\tbc-u\t0\t0", Empty, "pc-l\t0\t0\t0\t0\t0" }, lines);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void J16_OwnLevelActions()
    {
        // Later levels that share a name are renumbered after a delete, whatever the listing order.
        var later = Enumerable.Range(43, 8).Select(i => ($"MyLevels/c_level {i}.txt", Dummy));
        using var game = new Game(data: Folder(later.Prepend(("MyLevels/b_level 42.txt", Dummy)).Prepend(("MyLevels/a_level 41.txt", Dummy)).ToArray()));
        const string Menu = "Canvas/My Maps Menu/";
        string output = game.Run("click Canvas/Main Menu/My levels", "wait 0.5", "click " + Menu + "level_b 42", "show",
            "click " + Menu + "Button_menu/Play", "wait 1", "show", "click Canvas/PlayButtons/Exit", "wait 1",
            "click " + Menu + "level_b 42", "click " + Menu + "Button_menu/Build", "wait 1", "show", "click " + Feature + "Exit", "wait 1",
            "click " + Menu + "level_a 41", "click " + Menu + "Button_menu/Rename", "type " + Menu + "Button_menu/Rename_menu/Name_input = z",
            "click " + Menu + "Button_menu/Rename_menu/OK", "wait 0.1", "show", "click " + Menu + "Button_menu/Back",
            "click " + Menu + "level_b 42", "click " + Menu + "Button_menu/Delete", "wait 0.1", "show",
            "click " + Menu + "Button_menu/ConfirmDelete_menu/Yes", "wait 0.2", "show");
        var s = Screens(output);
        Assert.Contains("text " + Menu + "Button_menu/Name: b", s[0]);
        Assert.Contains("2 R R . a . .", Board(s[1]));
        Assert.Contains("text Canvas/PlayButtons/OptStepText/Text: Optimal moves:\\n2", s[1]);
        Assert.Contains("text Canvas/LevelName/Text: b", s[1]);
        Assert.Contains("button Canvas/PlayButtons/Build: interactable", s[1]);
        Assert.Equal(Board(s[1]), Board(s[2]));
        Assert.Contains("button " + Feature + "Check: interactable", s[2]);
        // Renaming keeps the level's number: a 41 becomes z 41.
        Assert.Contains("text " + Menu + "level_z 41/Text: z", s[3]);
        Assert.Contains("text " + Menu + "Button_menu/Name: z", s[3]);
        Assert.Contains("text " + Menu + "Button_menu/ConfirmDelete_menu/Text: Do you want to delete b?", s[4]);
        // Deleting b 42 moves the c levels from 43..50 to 42..49. The "+" tile becomes 50 = 41 +
        // the 9 levels left.
        Assert.Contains("text " + Menu + "level_c 42/Text: c", s[5]);
        Assert.Contains("text " + Menu + "level_+ 50/Text: +", s[5]);
        Assert.DoesNotContain("level_b", s[5]);
        // Ordinal order puts the eight c files before "z_level 41.txt".
        Assert.Equal(Enumerable.Range(42, 8).Select(i => $"c_level {i}.txt").Append("z_level 41.txt"), Levels(game));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void LevelFile_RoundTrip()
    {
        using var game = new Game();
        string output = game.Run(Cmds(NewLevel("rt"), Playable, Place("Bus wb", "Down", 4, 0), Place("Car yc", "Left", 2, 4), Place("Car pc", "Up", 5, 4),
            "click " + Feature + "Check", "wait 0.5", "show", "click Canvas/OkMenu/Button", "click " + Feature + "Save", "wait 0.5",
            "click Canvas/BuildButtons/AskUploadMenu/No", "click Canvas/OkMenu/Button", "click " + Feature + "Exit", "wait 1",
            "click Canvas/My Maps Menu/level_rt 41", "click Canvas/My Maps Menu/Button_menu/Play", "wait 1", "show"));
        var s = Screens(output);
        string moves = Regex.Match(s[0], Ok + @"The level can be completed in (\d+) moves").Groups[1].Value;
        Assert.NotEqual("", moves);
        // Five cars are placed, and the R car is uppercase, so four distinct lowercase letters
        // show that every other car is on the board.
        Assert.Equal(4, Board(s[0]).Distinct().Count(c => c >= 'a' && c <= 'z'));
        Assert.Equal(Board(s[0]), Board(s[1]));
        // After saving and reloading, the play screen's optimal count must equal the count the
        // check gave before the save.
        Assert.Contains("text Canvas/PlayButtons/OptStepText/Text: Optimal moves:\\n" + moves, s[1]);
        Assert.DoesNotContain("Exception", output);
    }
}
