/*
 * Runs the game against an ApiStandIn server whose Store the test reads and edits directly. Each
 * test starts a server, seeds users and levels through Read under the store's Sync lock, starts a
 * Game with --api pointing at api.Url, drives the menus with Until and Send, and then checks both
 * the screens and the store. Confirmation codes that the server records for an email address are
 * polled from the store by Code and typed back into the game. The J tests follow user journeys,
 * while Rule_RatingStars checks one display rule across several ratings.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Api;
using Xunit;

public class ServerTests
{
    /// <summary>
    /// Menu is the server level list, Panel the detail panel for one level, and Ok closes the
    /// message window.
    /// </summary>
    const string Menu = "Canvas/Server Maps Menu/";
    const string Panel = "Canvas/Server Maps Menu/Button_menu/";
    const string Ok = "click Canvas/OkMenu/OkButton";
    /// <summary>
    /// Every seeded level gets this board: level1.txt from the build output, without its first
    /// line. It needs 2 moves, matching StepNumber in AddLevel.
    /// </summary>
    static readonly string Level1 = string.Join("\n", File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Resources", "Levels", "level1.txt")).Skip(1));
    /// <summary>
    /// Same winning moves as the built-in Level 1 test, with longer waits. The last pick has no
    /// wait because callers follow it with Until.
    /// </summary>
    static readonly string[] WinLevel1 = { "pick 5 2", "wait 0.3", "pick 5 5", "wait 1", "pick 0 2", "wait 0.3", "pick 6 2" };

    static ApiStandIn Server(params string[] admins)
    {
        // The admins are the names the server treats as admins; the callback does nothing.
        return ApiStandIn.Start(admins, _ => { });
    }

    static void AddUser(ApiStandIn api, string name, string password)
    {
        Read(api, s => { s.Users.Add(new User { UserName = name, Email = name + "@mail.example", Password = password, Confirmed = true, Admin = s.Admins.Contains(name) }); return 0; });
    }

    static Level AddLevel(ApiStandIn api, string owner, string name, params int[] ratings)
    {
        // A fresh GUID in "N" format keeps Ids unique even when names repeat.
        var level = new Level { Id = Guid.NewGuid().ToString("N"), Name = name, Content = Level1, OwnerName = owner, StepNumber = 2 };
        for (int i = 0; i < ratings.Length; i++)
        {
            // Each rating gets its own rater key, so every value counts. For example, (4, 5) gives
            // the 4.5 average that J17 checks.
            level.Ratings["rater" + i] = ratings[i];
        }
        Read(api, s => { s.Levels.Add(level); return 0; });
        return level;
    }

    /// <summary>
    /// Both reads and edits go through this method under the store's Sync lock. Edits return a
    /// dummy 0 because the delegate must produce a result.
    /// </summary>
    static T Read<T>(ApiStandIn api, Func<Store, T> read)
    {
        lock (api.Store.Sync)
        {
            return read(api.Store);
        }
    }

    // The code the stand-in "emailed" to email, once it exists.
    static string Code(ApiStandIn api, string email)
    {
        string code = null;
        // Polls every 50 ms up to 200 times, about 10 s, for the code the server recorded for that
        // address; Assert.NotNull fails the test if none arrives.
        for (int i = 0; i < 200 && code == null; i++)
        {
            Thread.Sleep(50);
            code = Read(api, s => s.Codes.GetValueOrDefault(email)?.Code);
        }
        Assert.NotNull(code);
        return code;
    }

    static void LogIn(Game game, string name, string password)
    {
        // Opens the login form, then waits for the success message after submitting.
        game.Until("input Canvas/LoginMenu/userNameInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Login");
        game.Until("You have successfully logged in.", $"type Canvas/LoginMenu/userNameInput = {name}", $"type Canvas/LoginMenu/password = {password}", "click Canvas/LoginMenu/Login");
        // Closes the success window without waiting, so the caller's next Until acts on the menu
        // behind it.
        game.Send(Ok);
    }

    static int Buttons(string screen)
    {
        // Counts level buttons by their Text lines. Multiline makes ^ match at each line start,
        // and [^/]* keeps the match to a button's own Text child.
        return Regex.Matches(screen, "^text Canvas/Server Maps Menu/level_[^/]*/Text: ", RegexOptions.Multiline).Count;
    }

    [Fact]
    public void J17_ServerLevels()
    {
        using var api = Server("admin");
        AddUser(api, "owner", "pw1");
        AddUser(api, "admin", "pw2");
        // There are 41 owner levels plus Special, 42 in all, shown in pages of 21: page 1 ends at
        // Lvl 21, and page 2 holds Lvl 22 to 41 and Special.
        for (int i = 1; i <= 41; i++)
        {
            AddLevel(api, "owner", $"Lvl {i:D2}");
        }
        AddLevel(api, "other", "Special", 4, 5);
        using var game = new Game($"--api {api.Url}");
        LogIn(game, "owner", "pw1");

        string screen = game.Until("owner -- Lvl 21", "click Canvas/Main Menu/Server levels");
        Assert.Equal(21, Buttons(screen));
        // Button names end in the level's position in the list shown, so Lvl 01 is 0.
        Assert.Contains($"text {Menu}level_Lvl 01 0/Text: owner -- Lvl 01", screen);
        screen = game.Until("other -- Special", $"click {Menu}Next");
        Assert.Equal(21, Buttons(screen));
        // The last page has no Next button.
        Assert.DoesNotContain($"{Menu}Next", screen);
        screen = game.Until("owner -- Lvl 01", $"click {Menu}Previous");
        Assert.Equal(21, Buttons(screen));
        // The lowercase query "spec" must find "Special", and in the filtered list it is position
        // 0.
        screen = game.Until($"{Menu}level_Special 0/Text: other -- Special", $"type {Menu}Searcher = spec");
        Assert.Equal(1, Buttons(screen));

        screen = game.Until($"text {Panel}Name: other -- Special", $"click {Menu}level_Special 0");
        // Ratings 4 and 5 average 4.5, which shows as a half fifth star.
        Assert.Contains($"image {Panel}Ratings/Star5: halfStar", screen);
        // A logged-in user who neither owns the level nor is an admin gets no Build or Ban.
        Assert.DoesNotContain($"{Panel}Build", screen);
        Assert.DoesNotContain($"{Panel}Ban", screen);
        game.Send($"click {Panel}Back");
        game.Until($"{Menu}level_Lvl 07 0/", $"type {Menu}Searcher = Lvl 07");
        screen = game.Until($"text {Panel}Name: owner -- Lvl 07", $"click {Menu}level_Lvl 07 0");
        // The owner gets Build, Delete and Rename but not Ban.
        Assert.Contains($"button {Panel}Build: interactable", screen);
        Assert.Contains($"button {Panel}Delete: interactable", screen);
        Assert.Contains($"button {Panel}Rename: interactable", screen);
        Assert.DoesNotContain($"{Panel}Ban", screen);
        screen = game.Until("Optimal moves:\\n2", $"click {Panel}Play");
        // Playing a server level loads its content, here the Level 1 board.
        Assert.Contains("2 R R . . . d | ", screen);
        Assert.Contains("text Canvas/LevelName/Text: Lvl 07", screen);

        game.Until("input " + Menu + "Searcher", "click Canvas/PlayButtons/Exit");
        game.Send($"click {Menu}Back", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Logout", Ok, "click Canvas/ProfileMenu/Back");
        LogIn(game, "admin", "pw2");
        game.Until("owner -- Lvl 21", "click Canvas/Main Menu/Server levels");
        game.Until("other -- Special", $"click {Menu}Next");
        // In the unfiltered list Special sits at position 41, after the 41 owner levels.
        screen = game.Until($"text {Panel}Name: other -- Special", $"click {Menu}level_Special 41");
        Assert.Contains($"button {Panel}Build: interactable", screen);
        Assert.Contains($"button {Panel}Ban: interactable", screen);

        // A token the server no longer knows: one window tells it, and its OK gives the menu back.
        Read(api, s => { s.Tokens.Clear(); return 0; });
        screen = game.Until("Text: You are not logged in", $"click {Panel}Rename", $"type {Panel}Rename_menu/Name_input = New", $"click {Panel}Rename_menu/OK");
        Assert.DoesNotContain("Rename failed", screen);
        Assert.Contains($"button {Panel}Back: interactable", game.Show(Ok));

        // Logged out, the same level offers Play but neither Build nor Ban.
        game.Until("owner -- Lvl 21", $"click {Panel}Back", $"click {Menu}Back", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Logout", Ok, "click Canvas/ProfileMenu/Back", "click Canvas/Main Menu/Server levels");
        game.Until("other -- Special", $"click {Menu}Next");
        screen = game.Until($"text {Panel}Name: other -- Special", $"click {Menu}level_Special 41");
        Assert.Contains($"button {Panel}Play: interactable", screen);
        Assert.DoesNotContain($"{Panel}Build", screen);
        Assert.DoesNotContain($"{Panel}Ban", screen);
        // Output is checked here, before the listing is made to fail.
        Assert.DoesNotContain("Exception", game.Output);

        // A server that fails the listing: the error is shown.
        Read(api, s => { s.Levels.Add(null); return 0; });
        // A null entry in the store's Levels makes the listing request fail, and the message must
        // carry the status name.
        game.Until("Downloading levels failed: InternalServerError", $"click {Panel}Back", $"click {Menu}Back", "click Canvas/Main Menu/Server levels");
    }

    [Fact]
    public void J18_RateServerLevel()
    {
        using var api = Server();
        AddUser(api, "rater", "pw1");
        Level level = AddLevel(api, "owner", "Easy");
        using var game = new Game($"--api {api.Url}");
        LogIn(game, "rater", "pw1");
        // Round 0 skips the rating and round 1 gives four stars, so both outcomes are checked
        // against the store.
        for (int round = 0; round < 2; round++)
        {
            game.Until("owner -- Easy", "click Canvas/Main Menu/Server levels");
            game.Until("== Game ==", $"click {Menu}level_Easy 0", $"click {Panel}Play");
            // Winning a server level opens the rating menu instead of going straight back to the
            // list.
            game.Until("button Canvas/RatingMenu/Star4", WinLevel1);
            game.Until($"input {Menu}Searcher", round == 0 ? "click Canvas/RatingMenu/Skip" : "click Canvas/RatingMenu/Star4");
            // This reads Ratings on the very Level object AddLevel stored, keyed by user name:
            // empty after Skip, then "rater=4".
            Assert.Equal(round == 0 ? "" : "rater=4", Read(api, s => string.Join(",", level.Ratings.Select(r => r.Key + "=" + r.Value))));
            game.Send($"click {Menu}Back");
        }
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J19_LogInAndOut()
    {
        using var api = Server();
        AddUser(api, "ann", "secret1");
        using var game = new Game($"--api {api.Url}");
        game.Until("input Canvas/LoginMenu/userNameInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Login");
        // A wrong password is reported as an error window.
        game.Until("Login failed:\\n- Wrong user name or password.", "type Canvas/LoginMenu/userNameInput = ann", "type Canvas/LoginMenu/password = wrong", "click Canvas/LoginMenu/Login");
        // Ok closes the error; the user name stays typed and only the password is replaced.
        string screen = game.Until("You have successfully logged in.", Ok, "type Canvas/LoginMenu/password = secret1", "click Canvas/LoginMenu/Login");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: ann", screen);
        screen = game.Until("You have successfully logged out.", Ok, "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Logout");
        // After logout the profile menu shows "Logged out".
        Assert.Contains("text Canvas/ProfileMenu/UserName/Text: Logged out", screen);
        Assert.DoesNotContain("Exception", game.Output);
    }

    // Also the rule test of the register checks' order.
    [Fact]
    public void J20_Register()
    {
        const string R = "Canvas/RegisterMenu/";
        using var api = Server();
        using var game = new Game($"--api {api.Url}");
        game.Until($"input {R}emailInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Register");
        game.Until("text Canvas/OkMenu/Scroll View/Viewport/Content/Text: Privacy Policy", $"click {R}Privacy");
        game.Until("text Canvas/OkMenu/Scroll View/Viewport/Content/Text: Terms of Service", Ok, $"click {R}Terms os Service");
        // The terms check comes before all field checks, even with both passwords already typed
        // and different.
        game.Until("You cannot register without accepting the Terms of Service and Privacy Policy!", Ok, $"type {R}password = pw1", $"type {R}passwordConfirm = pw2", $"click {R}Register");
        game.Until("Username cannot be empty.", Ok, $"click {R}Accept things/Toggle", $"click {R}Register");
        game.Until("Email cannot be empty.", Ok, $"type {R}userNameInput = bob", $"click {R}Register");
        // The email format is checked before the passwords, so "bob.mail.example" fails first.
        game.Until("Please enter your email address!", Ok, $"type {R}emailInput = bob.mail.example", $"click {R}Register");
        game.Until("Passwords do not match. Please try again!", Ok, $"type {R}emailInput = bob@mail.example", $"click {R}Register");
        // With all checks passed the code-entry form opens, and the code is then read from the
        // store for that address.
        game.Until($"input {R}EmailConfirmMenu/CodeInput", Ok, $"type {R}passwordConfirm = pw1", $"click {R}Register");
        string code = Code(api, "bob@mail.example");
        string screen = game.Until("You have successfully registered.", $"type {R}EmailConfirmMenu/CodeInput = {code}", $"click {R}EmailConfirmMenu/Verify");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: bob", screen);
        // Typing the right code marks the user Confirmed on the server.
        Assert.True(Read(api, s => s.FindUser("bob").Confirmed));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J21_ForgotPassword()
    {
        const string L = "Canvas/LoginMenu/";
        using var api = Server();
        AddUser(api, "cat", "old1");
        using var game = new Game($"--api {api.Url}");
        game.Until($"input {L}userNameInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Login");
        game.Until($"input {L}ForgotPasswordMenu1/EmailInput", $"click {L}Forgot password");
        // An empty email is rejected before any request is sent.
        game.Until("Email cannot be empty.", $"click {L}ForgotPasswordMenu1/Send");
        game.Until("Please enter your email address!", Ok, $"type {L}ForgotPasswordMenu1/EmailInput = cat.mail", $"click {L}ForgotPasswordMenu1/Send");
        game.Until($"input {L}ForgotPasswordMenu2/CodeInput", Ok, $"type {L}ForgotPasswordMenu1/EmailInput = cat@mail.example", $"click {L}ForgotPasswordMenu1/Send");
        string code = Code(api, "cat@mail.example");
        // The password mismatch is caught after the code is typed, on the Finish step.
        game.Until("Passwords do not match. Please try again!", $"type {L}ForgotPasswordMenu2/CodeInput = {code}", $"type {L}ForgotPasswordMenu2/PasswordInput = new1",
            $"type {L}ForgotPasswordMenu2/PassworConfirmdInput = new2", $"click {L}ForgotPasswordMenu2/Finish");
        // A successful reset also logs the user in, and the server now holds new1.
        string screen = game.Until("You have successfully changed your password.", Ok, $"type {L}ForgotPasswordMenu2/PassworConfirmdInput = new1", $"click {L}ForgotPasswordMenu2/Finish");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: cat", screen);
        Assert.Equal("new1", Read(api, s => s.FindUser("cat").Password));
        Assert.DoesNotContain("Exception", game.Output);
    }

    // Also the rule test of the update-email checks' order (an empty field cannot be typed).
    [Fact]
    public void J22_UpdateEmail()
    {
        const string U = "Canvas/UpdateEmailMenu/";
        using var api = Server();
        AddUser(api, "dan", "pw1");
        using var game = new Game($"--api {api.Url}");
        LogIn(game, "dan", "pw1");
        // The email field opens prefilled with the user's current address.
        game.Until($"input {U}emailInput: dan@mail.example", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/UpdateEmail");
        // The format check runs first, while the confirmation field is still empty.
        game.Until("Please enter your email address!", $"type {U}emailInput = dan.mail", $"type {U}password = pw1", $"click {U}ChangeButton");
        // With a valid email and an empty confirmation, the mismatch is reported.
        game.Until("Emails do not match. Please try again!", Ok, $"type {U}emailInput = new@mail.example", $"click {U}ChangeButton");
        game.Until("text Canvas/Confirm_menu/Text: Do you want to change your email to new@mail.example?", Ok, $"type {U}emailConfirmInput = new@mail.example", $"click {U}ChangeButton");
        game.Until($"input {U}EmailConfirmMenu/CodeInput", "click Canvas/Confirm_menu/Yes");
        // The code is sent to the new address, not the old one.
        string code = Code(api, "new@mail.example");
        game.Until("You have successfully changed your email.", $"type {U}EmailConfirmMenu/CodeInput = {code}", $"click {U}EmailConfirmMenu/Verify");
        Assert.Equal("new@mail.example", Read(api, s => s.FindUser("dan").Email));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J23_UpdatePassword()
    {
        const string P = "Canvas/UpdatePasswordMenu/";
        const string Question = "text Canvas/Confirm_menu/Text: Do you want to change you password?";
        using var api = Server();
        AddUser(api, "eve", "pw1");
        using var game = new Game($"--api {api.Url}");
        LogIn(game, "eve", "pw1");
        game.Until($"input {P}newPassword", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/UpdatePassword");
        // The new-password mismatch is caught locally before the old password matters.
        game.Until("Passwords do not match. Please try again!", $"type {P}newPassword = new1", $"type {P}newPasswordConfirm = new2", $"type {P}oldPassword = wrong", $"click {P}ChangeButton");
        game.Until(Question, Ok, $"type {P}newPasswordConfirm = new1", $"click {P}ChangeButton");
        // A wrong old password is only rejected after Yes, and the server's stored password stays
        // pw1.
        game.Until("Change password failed:\\n- Incorrect password.", "click Canvas/Confirm_menu/Yes");
        Assert.Equal("pw1", Read(api, s => s.FindUser("eve").Password));
        game.Until(Question, Ok, $"type {P}oldPassword = pw1", $"click {P}ChangeButton");
        game.Until("You have successfully changed your password.", "click Canvas/Confirm_menu/Yes");
        Assert.Equal("new1", Read(api, s => s.FindUser("eve").Password));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J24_DeleteProfile()
    {
        using var api = Server();
        AddUser(api, "fay", "pw1");
        using var game = new Game($"--api {api.Url}");
        LogIn(game, "fay", "pw1");
        game.Until("input Canvas/DeleteMenu/PasswordInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/DeleteProfle");
        game.Until("text Canvas/Confirm_menu/Text: Do you want to delete your profile?", "type Canvas/DeleteMenu/PasswordInput = pw1", "click Canvas/DeleteMenu/Delete");
        string screen = game.Until("You have successfully deleted your profile.", "click Canvas/Confirm_menu/Yes");
        Assert.Contains("text Canvas/Main Menu/UserName/Text: Logged out", screen);
        // FindUser gives null once the profile is deleted.
        Assert.Null(Read(api, s => s.FindUser("fay")));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J25_ServerCheck()
    {
        const string Error = "Unable to connect to the server. Please check your internet connection or try again later!";
        // Port 1 on loopback is expected to refuse connections, so every server check fails.
        using var game = new Game("--api http://127.0.0.1:1");
        string screen = game.Until(Error, "click Canvas/Main Menu/Server levels");
        // The server level menu must not open when the server cannot be reached.
        Assert.DoesNotContain("Server Maps Menu/Searcher", screen);
        // The login form is likewise not opened, and the same error is shown.
        screen = game.Until(Error, Ok, "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Login");
        Assert.DoesNotContain("LoginMenu/userNameInput", screen);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J26_PvP()
    {
        using var game = new Game();
        game.Until("text Canvas/OkMenu/Scroll View/Viewport/Content/Text: PvP mode is currently under development.", "click Canvas/Main Menu/PvP");
        string screen = game.Until("button Canvas/Main Menu/FindMenu/Cancel: interactable", Ok, "click Canvas/Main Menu/Find opponent");
        // While FindMenu is open, Levels in the main menu is disabled.
        Assert.Contains("button Canvas/Main Menu/Levels: disabled", screen);
        screen = game.Until("button Canvas/Main Menu/Levels: interactable", "click Canvas/Main Menu/FindMenu/Cancel");
        Assert.DoesNotContain("FindMenu/Cancel", screen);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J28_TabBetweenFields()
    {
        using var api = Server();
        AddUser(api, "gus", "pw1");
        using var game = new Game($"--api {api.Url}");
        game.Until("input Canvas/RegisterMenu/emailInput", "click Canvas/Main Menu/Account", "click Canvas/ProfileMenu/Register");
        // Three Tabs from emailInput reach the Register button, and Return presses it, shown by
        // the terms message.
        game.Until("You cannot register without accepting", "type Canvas/RegisterMenu/emailInput = x", "key Tab", "key Tab", "key Tab", "key Return");
        game.Until("input Canvas/LoginMenu/userNameInput", Ok, "click Canvas/RegisterMenu/Back", "click Canvas/ProfileMenu/Login");
        // The first Tab, Tab, Return must not log in; the next pair of Tabs plus Return must,
        // which pins the login form's focus order.
        Assert.DoesNotContain("logged in", game.Show("type Canvas/LoginMenu/password = pw1", "type Canvas/LoginMenu/userNameInput = gus", "key Tab", "key Tab", "key Return", "wait 1"));
        game.Until("You have successfully logged in.", "key Tab", "key Tab", "key Return");
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void J29_WebGLPlayer()
    {
        using var api = Server();
        AddUser(api, "hal", "pw1");
        // With 22 levels the list has more than one page, so Next must be interactable.
        for (int i = 1; i <= 22; i++)
        {
            AddLevel(api, "owner", $"Lvl {i:D2}");
        }
        using var game = new Game($"--api {api.Url} --platform WebGLPlayer");
        LogIn(game, "hal", "pw1");
        game.Until($"button {Menu}Next: interactable", "click Canvas/Main Menu/Server levels");
        // Level 1 takes 2 moves, so the two Help clicks win it and return to the Levels menu.
        game.Until("Optimal moves", $"click {Menu}Back", "click Canvas/Main Menu/Levels", "click Canvas/Levels Menu/Level 1");
        game.Until("button Canvas/Levels Menu/Back", "click Canvas/PlayButtons/Help", "wait 1", "click Canvas/PlayButtons/Help");
        game.Until("Optimal moves", "click Canvas/Levels Menu/Back", "click Canvas/Main Menu/Generate", "click Canvas/PlayButtons/Restart");
        game.Until("You have successfully saved the level", "click Canvas/PlayButtons/Save", "type Canvas/PlayButtons/Save_menu/Input = Mine", "click Canvas/PlayButtons/Save_menu/OK");
        // With --platform WebGLPlayer, progress and own levels are expected in PlayerPrefs.json:
        // actLevel "2" after winning Level 1, and key "41" holding the saved level with its name
        // line first.
        string json = File.ReadAllText(Path.Combine(game.Data, "PlayerPrefs.json"));
        var prefs = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
        Assert.Equal("2", prefs.GetValueOrDefault("actLevel"));
        Assert.True(prefs.GetValueOrDefault("41", "").StartsWith("Mine\n"), "no own level 41 in " + json);
        // No files may be written: GetFiles throws if MyLevels is missing, so the folder must
        // exist and be empty.
        Assert.False(File.Exists(Path.Combine(game.Data, "levelState.txt")));
        Assert.Empty(Directory.GetFiles(Path.Combine(game.Data, "MyLevels")));
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void Rule_RatingStars()
    {
        // Averages: 1 gives 1.0, (1 + 2) / 2 gives 1.5, and nine 4s plus one 3 give 39 / 10 = 3.9.
        var cases = new (string rate, int[] ratings, string stars)[]
        {
            ("1.0", new[] { 1 }, "emptyStar emptyStar emptyStar emptyStar"),
            ("1.5", new[] { 1, 2 }, "halfStar emptyStar emptyStar emptyStar"),
            ("3.9", new[] { 4, 4, 4, 4, 4, 4, 4, 4, 4, 3 }, "filledStar filledStar filledStar emptyStar"),
        };
        using var api = Server();
        foreach (var c in cases)
        {
            // Each level is named after its expected Rate text, so its button is level_{rate} {i}
            // in insertion order.
            AddLevel(api, "owner", c.rate, c.ratings);
        }
        using var game = new Game($"--api {api.Url}");
        game.Until("owner -- 3.9", "click Canvas/Main Menu/Server levels");
        for (int i = 0; i < cases.Length; i++)
        {
            string screen = game.Until($"text {Panel}Ratings/Rate: {cases[i].rate}", $"click {Menu}level_{cases[i].rate} {i}");
            // Range(2, 4) yields Star2 to Star5, and Star1 is not read. For 3.9 the expected
            // result is Star2 to Star4 filled and Star5 empty; for 1.5 Star2 is a half star.
            var stars = Enumerable.Range(2, 4).Select(n => Regex.Match(screen, $"image {Panel}Ratings/Star{n}: (\\w+)").Groups[1].Value);
            Assert.Equal(cases[i].stars, string.Join(" ", stars));
            game.Send($"click {Panel}Back");
        }
        Assert.DoesNotContain("Exception", game.Output);
    }
}
