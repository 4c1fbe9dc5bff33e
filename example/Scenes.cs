// The host's part: lays out the game's two scenes in code, as a Unity scene would hold them
// (shared names, components, serialized fields and button wiring); no game logic.
using System;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Builds each scene's objects by name, so the paths Program resolves, such as "Canvas/Main
/// Menu/Levels", match them.
/// </summary>
static class Scenes
{
    /// <summary>
    /// Where every menu is placed. x 0 and y 1 pass Program's on-screen test.
    /// </summary>
    static readonly Vector3 MenuPos = new Vector3(0, 1, 90);
    /// <summary>
    /// Templates moved here sit at y 5000, above Program's limit of 1000, so show and click skip
    /// them.
    /// </summary>
    static readonly Vector3 Parked = new Vector3(0, 5000, 0);

    public static void Register()
    {
        // Pairs each scene name passed to LoadScene with the method that builds its objects.
        SceneManager.Register("Menu 3D", BuildMenu);
        SceneManager.Register("Game", BuildGame);
    }

    // ---------- helpers ----------

    static GameObject Obj(string name, GameObject parent, params Type[] components)
    {
        // Every object gets a RectTransform first, then the given components in order.
        var go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        if (parent != null)
        {
            go.transform.SetParent(parent.transform);
        }
        // A new object starts at its parent's position, so children made after a menu is moved to
        // MenuPos start there too. Roots start at the origin.
        go.transform.position = parent != null ? parent.transform.position : Vector3.zero;
        return go;
    }

    static T Comp<T>(GameObject go) where T : Component
    {
        return go.GetComponent<T>();
    }

    /// <summary>
    /// Finds a component by its type's simple name, for types such as MapMenu that are reached only
    /// through GameType. First throws if no component has that name.
    /// </summary>
    static Component Comp(GameObject go, string typeName)
    {
        return go.GetComponents<Component>().First(c => c.GetType().Name == typeName);
    }

    static GameObject Text(string name, GameObject parent)
    {
        return Obj(name, parent, typeof(TextMeshProUGUI));
    }

    static GameObject Input(string name, GameObject parent)
    {
        var go = Obj(name, parent, typeof(Image), typeof(TMP_InputField));
        // Matches "Password" and "password" alike, so those fields get password content and Show
        // tags them.
        if (name.Contains("assword"))
        {
            go.GetComponent<TMP_InputField>().contentType = TMP_InputField.ContentType.Password;
        }
        return go;
    }

    static GameObject Toggle(string name, GameObject parent)
    {
        return Obj(name, parent, typeof(Image), typeof(Toggle));
    }

    // A button whose onClick calls the named public methods, as Unity's persistent listeners do:
    // each call is (target component, method name) or (target, method name, argument).
    static GameObject Button(string name, GameObject parent, bool tagged, params object[] calls)
    {
        var go = Obj(name, parent, typeof(Image), typeof(Button));
        // Only tagged buttons get the "Button" tag. Others keep their default tag.
        if (tagged)
        {
            go.tag = "Button";
        }
        Wire(go.GetComponent<Button>().onClick, calls);
        return go;
    }

    static void Wire(UnityEvent unityEvent, params object[] calls)
    {
        foreach (var call in Calls(calls))
        {
            // Each call becomes its own listener, added in the order given.
            unityEvent.AddListener(() => call());
        }
    }

    static void Wire(UnityEvent<string> unityEvent, params object[] calls)
    {
        foreach (var call in Calls(calls))
        {
            // The event's string is dropped. Handlers get their own wired argument or none.
            unityEvent.AddListener(_ => call());
        }
    }

    static Action[] Calls(object[] calls)
    {
        var result = new System.Collections.Generic.List<Action>();
        for (int i = 0; i < calls.Length;)
        {
            var target = (Component)calls[i];
            var method = (string)calls[i + 1];
            // A third item is an argument only when it exists and is not a Component. So
            // (mainMenu, "DisAppear", levelsMenu, "Appear") reads as two calls, and (levelsMenu,
            // "StartPlay", 3) as one call with 3. A Component or null can never be passed as an
            // argument.
            object arg = i + 2 < calls.Length && !(calls[i + 2] is Component) ? calls[i + 2] : null;
            i += arg == null ? 2 : 3;
            // Looks among public instance and static methods, inherited ones included, for the
            // name and parameter count. Sorting by depth picks the one declared on the most
            // derived type. The lookup runs while the scene is built, so a name with no match
            // throws then rather than on click.
            var info = target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(m => m.Name == method && m.GetParameters().Length == (arg == null ? 0 : 1))
                .OrderByDescending(m => Depth(m.DeclaringType))
                .First();
            result.Add(() =>
            {
                try
                {
                    // Static methods get no target. The argument goes in a one-element array.
                    info.Invoke(info.IsStatic ? null : target, arg == null ? null : new[] { arg });
                }
                catch (TargetInvocationException e)
                {
                    Console.Error.WriteLine(e.InnerException);
                }
            });
        }
        return result.ToArray();
    }

    static int Depth(Type type)
    {
        // Counts the type and all its bases: object gives 1, and each level of derivation adds
        // one.
        int depth = 0;
        for (; type != null; type = type.BaseType)
        {
            depth++;
        }
        return depth;
    }

    // Serialized fields are set by reflection, as Unity's scene loading does.
    static void Set(Component component, string field, object value)
    {
        // Walks from the component's type up through its bases with DeclaredOnly, so private
        // fields declared on a base class are found. The first type declaring the name wins.
        for (var type = component.GetType(); type != null; type = type.BaseType)
        {
            var info = type.GetField(field, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (info != null)
            {
                info.SetValue(component, value);
                return;
            }
        }
        // Thrown while the scene is built when no type in the chain declares the field.
        throw new MissingFieldException(component.GetType().Name, field);
    }

    static Type GameType(string name)
    {
        // Looks the type up by full name in the assembly that holds Menu. Assembly.GetType returns
        // null when there is no such type.
        return typeof(Menu).Assembly.GetType(name);
    }

    static Sprite NamedSprite(string name)
    {
        // Only the name is set, and the name is what Show prints for images.
        return new Sprite { name = name };
    }

    // ---------- "Menu 3D" ----------

    static void BuildMenu()
    {
        Obj("Main Camera", null, typeof(Camera)).tag = "MainCamera";
        Obj("EventSystem", null, typeof(EventSystem));
        var canvas = Obj("Canvas", null);

        // Moved before its children are made, so OkButton and the scroll view start at MenuPos.
        var okMenu = Obj("OkMenu", canvas);
        okMenu.transform.position = MenuPos;
        var okButton = Button("OkButton", okMenu, false);
        Text("Text", Obj("Content", Obj("Viewport", Obj("Scroll View", okMenu))));
        Obj("LoadingIcon", canvas).transform.position = MenuPos;
        var confirm = Obj("Confirm_menu", canvas);
        confirm.transform.position = MenuPos;
        Text("Text", confirm);

        var main = Obj("Main Menu", canvas, typeof(MainMenu));
        main.transform.position = MenuPos;
        var mainMenu = Comp<MainMenu>(main);
        // OkButton was created without calls and is wired here, once the MainMenu component it
        // targets exists.
        Wire(Comp<Button>(okButton).onClick, mainMenu, "OkMenuButtonClick");
        Button("Yes", confirm, false, mainMenu, "ConfirmMenuYesClick");
        Button("No", confirm, false, mainMenu, "ConfirmMenuNoClick");
        Text("Text", Obj("UserName", main));

        // MapMenu is reached by name through GameType and Comp rather than through typeof.
        var levels = Obj("Levels Menu", canvas, GameType("MapMenu"));
        levels.transform.position = MenuPos;
        var levelsMenu = Comp(levels, "MapMenu");
        var myMaps = Obj("My Maps Menu", canvas, typeof(MyMapsMenu));
        myMaps.transform.position = MenuPos;
        var myMapsMenu = Comp<MyMapsMenu>(myMaps);
        var serverMaps = Obj("Server Maps Menu", canvas, typeof(ServerMapsMenu));
        serverMaps.transform.position = MenuPos;
        var serverMapsMenu = Comp<ServerMapsMenu>(serverMaps);
        var profile = Obj("ProfileMenu", canvas, typeof(ProfileMenu));
        profile.transform.position = MenuPos;
        var profileMenu = Comp<ProfileMenu>(profile);

        Button("Cancel", Obj("FindMenu", main), false, mainMenu, "FindOpponentCancel");
        // Two calls in order: the main menu hides, then the levels menu shows.
        Button("Levels", main, true, mainMenu, "DisAppear", levelsMenu, "Appear");
        Button("My levels", main, true, mainMenu, "DisAppear", myMapsMenu, "Appear");
        Button("Server levels", main, true, mainMenu, "ServerLevels");
        Button("Generate", main, true, mainMenu, "Generate");
        Button("PvP", main, true, mainMenu, "PvP");
        Button("Find opponent", main, true, mainMenu, "FindOpponent");
        Button("Account", main, true, mainMenu, "Account");
        Button("Quit", main, true, mainMenu, "QuitGame");
        // MainMenu's references to the profile and server menus are set by reflection once those
        // menus exist.
        Set(mainMenu, "profileMainMenu", profileMenu);
        Set(mainMenu, "serverLevelsMenu", serverMapsMenu);

        for (int i = 1; i <= 6; i++)
        {
            // Each level button passes its number, 1 to 6, as StartPlay's argument, and its tag is
            // then changed to LevelButton.
            var level = Button("Level " + i, levels, false, levelsMenu, "StartPlay", i);
            level.tag = "LevelButton";
            Text("Text", level);
            var padlock = Obj("Lock", level);
            // A padlock of five named parts, each with a Renderer, under "Lock".
            foreach (var part in new[] { "Candado_Gancho", "Candado_Cuerpo", "Rueda_Numeros2", "Rueda_Numeros2.001", "Rueda_Numeros2.002" })
            {
                Obj(part, padlock, typeof(Renderer));
            }
            Obj("Pipe", level, typeof(Image));
        }
        Button("Back", levels, true, levelsMenu, "DisAppear", mainMenu, "Appear");

        BuildMyMapsMenu(myMaps, myMapsMenu, mainMenu);
        BuildServerMapsMenu(serverMaps, serverMapsMenu, mainMenu);
        BuildAccountMenus(canvas, profile, profileMenu, mainMenu);
    }

    static void BuildMyMapsMenu(GameObject myMaps, MyMapsMenu myMapsMenu, MainMenu mainMenu)
    {
        foreach (var template in new[] { "Level 0", "Level -1" })
        {
            // Two templates with Image and Button but no wired calls, parked off screen.
            var level = Obj(template, myMaps, typeof(Image), typeof(Button));
            level.transform.position = Parked;
            Text("Text", level);
        }
        Button("Previous", myMaps, true, myMapsMenu, "PreviousClick");
        Button("Next", myMaps, true, myMapsMenu, "NextClick");
        Button("Back", myMaps, true, myMapsMenu, "DisAppear", mainMenu, "Appear");

        var newMap = Obj("NewMap_menu", myMaps);
        // Return in the name field reaches CreateNewMapEnter through onEndEdit, which Program's
        // key command invokes.
        Wire(Comp<TMP_InputField>(Input("Name_input", newMap)).onEndEdit, myMapsMenu, "CreateNewMapEnter");
        Button("OK", newMap, false, myMapsMenu, "CreateNewMap");
        Button("Cancel", newMap, false, myMapsMenu, "NewMapMenuDisAppear");

        var panel = Obj("Button_menu", myMaps, typeof(SelectedLevelMenu));
        BuildLevelPanel(panel, Comp<SelectedLevelMenu>(panel), myMapsMenu);
    }

    // The detail panel of a level, shared by own and server levels.
    static void BuildLevelPanel(GameObject panel, SelectedLevelMenu menu, Component list)
    {
        Text("Name", panel);
        Button("Play", panel, false, menu, "PLay_Click");
        Button("Build", panel, false, menu, "Build_Click");
        Button("Rename", panel, false, menu, "RenameMenuAppear");
        Button("Delete", panel, false, menu, "ConfirmDeleteMenuAppear");
        Button("Back", panel, false, list, "ButtonMenuDisAppear");
        var confirmDelete = Obj("ConfirmDelete_menu", panel);
        Text("Text", confirmDelete);
        Button("Yes", confirmDelete, false, menu, "FinalDelete");
        Button("No", confirmDelete, false, menu, "ConfirmDeleteMenuDisAppear");
        var rename = Obj("Rename_menu", panel);
        // The rename field has no listener; only OK and Cancel act.
        Input("Name_input", rename);
        Button("OK", rename, false, menu, "FinalRename");
        Button("Cancel", rename, false, menu, "RenameMenuDisAppear");
    }

    static void BuildServerMapsMenu(GameObject serverMaps, ServerMapsMenu serverMapsMenu, MainMenu mainMenu)
    {
        // The single server level template carries a Pipe image and is parked off screen.
        var template = Obj("Level 0", serverMaps, typeof(Image), typeof(Button));
        template.transform.position = Parked;
        Text("Text", template);
        Obj("Pipe", template, typeof(Image));
        // Search runs on every change to the searcher's text; the text itself is dropped.
        Wire(Comp<TMP_InputField>(Input("Searcher", serverMaps)).onValueChanged, serverMapsMenu, "Search");
        Button("Previous", serverMaps, true, serverMapsMenu, "PreviousClick");
        Button("Next", serverMaps, true, serverMapsMenu, "NextClick");
        Button("Back", serverMaps, true, serverMapsMenu, "DisAppear", mainMenu, "Appear");
        // This field has no listener.
        Input("Name_input", Obj("NewMap_menu", serverMaps));

        var panel = Obj("Button_menu", serverMaps, typeof(ServerSelectedLevelMenu));
        var menu = Comp<ServerSelectedLevelMenu>(panel);
        // The three star sprites are set on the panel's fields before the shared panel buttons are
        // built.
        Set(menu, "filledStar", NamedSprite("filledStar"));
        Set(menu, "emptyStar", NamedSprite("emptyStar"));
        Set(menu, "halfStar", NamedSprite("halfStar"));
        BuildLevelPanel(panel, menu, serverMapsMenu);
        // Ban exists only on the server panel, after the shared buttons.
        Button("Ban", panel, false, menu, "Ban_click");
        var ratings = Obj("Ratings", panel);
        Text("Rate", ratings);
        Text("Count", ratings);
        for (int i = 1; i <= 5; i++)
        {
            // All five stars start with the filled sprite.
            Comp<Image>(Obj("Star" + i, ratings, typeof(Image))).sprite = NamedSprite("filledStar");
        }
    }

    // An account screen: shown where menus appear, with its main menu field set.
    static T AccountMenu<T>(string name, GameObject canvas, MainMenu mainMenu) where T : AuthMenu
    {
        // The screen is a direct child of the canvas.
        var go = Obj(name, canvas, typeof(T));
        go.transform.position = MenuPos;
        var menu = go.GetComponent<T>();
        Set(menu, "mainMenu", mainMenu);
        return menu;
    }

    static GameObject PasswordToggle(GameObject parent)
    {
        // Every such toggle is named ShowPasswordToggle and has no listener.
        return Toggle("ShowPasswordToggle", parent);
    }

    static GameObject EmailConfirm(GameObject menu, Component target)
    {
        var confirm = Obj("EmailConfirmMenu", menu);
        // Both Return in the code field and the Verify button call target, which is the register
        // or update-email menu.
        Wire(Comp<TMP_InputField>(Input("CodeInput", confirm)).onEndEdit, target, "EmailVerifyEnter");
        Button("Verify", confirm, false, target, "EmailVerifyClick");
        Button("Back", confirm, false, target, "EmailConfirmMenuDisAppear");
        return confirm;
    }

    static void BuildAccountMenus(GameObject canvas, GameObject profile, ProfileMenu profileMenu, MainMenu mainMenu)
    {
        // The profile menu gets the same mainMenu reference that the account screens get.
        Set(profileMenu, "mainMenu", mainMenu);
        Text("Text", Obj("UserName", profile));
        Button("Login", profile, true, profileMenu, "StartLogin");
        Button("Logout", profile, true, profileMenu, "LogoutClick");
        Button("Register", profile, true, profileMenu, "StartRegister");
        Button("UpdateEmail", profile, true, profileMenu, "UpdateEmailClick");
        Button("UpdatePassword", profile, true, profileMenu, "UpdatePasswordClick");
        Button("DeleteProfle", profile, true, profileMenu, "DeleteClick");
        Button("Back", profile, true, profileMenu, "DisAppear", mainMenu, "Appear");

        var delete = Obj("DeleteMenu", canvas);
        delete.transform.position = MenuPos;
        Wire(Comp<TMP_InputField>(Input("PasswordInput", delete)).onEndEdit, profileMenu, "DeleteEnter");
        PasswordToggle(delete);
        Button("Delete", delete, false, profileMenu, "DeleteConfirmMenu");
        Button("Cancel", delete, false, profileMenu, "DeleteMenuDisAppear");

        var loginMenu = AccountMenu<LoginMenu>("LoginMenu", canvas, mainMenu);
        var login = loginMenu.gameObject;
        Input("userNameInput", login);
        // Return in the password field calls LoginEnter. The user name field has no listener.
        Wire(Comp<TMP_InputField>(Input("password", login)).onEndEdit, loginMenu, "LoginEnter");
        PasswordToggle(login);
        Button("Login", login, true, loginMenu, "LoginButton");
        Button("Forgot password", login, true, loginMenu, "ForgotPasswordMenu1Appear");
        // Back calls the profile menu's LoginBack, not the login menu.
        Button("Back", login, true, profileMenu, "LoginBack");
        // Both forgot-password steps are children of the login screen, so they start at MenuPos
        // too.
        var forgot1 = Obj("ForgotPasswordMenu1", login);
        Wire(Comp<TMP_InputField>(Input("EmailInput", forgot1)).onEndEdit, loginMenu, "ForgotPasswordSendEmailEnter");
        Button("Send", forgot1, false, loginMenu, "ForgotPasswordSendEmail");
        Button("Back", forgot1, false, loginMenu, "ForgotPasswordMenu1DisAppear");
        var forgot2 = Obj("ForgotPasswordMenu2", login);
        Input("CodeInput", forgot2);
        Input("PasswordInput", forgot2);
        // Only the last of the three fields is wired.
        Wire(Comp<TMP_InputField>(Input("PassworConfirmdInput", forgot2)).onEndEdit, loginMenu, "SendCodeAndPasswordEnter");
        PasswordToggle(forgot2);
        Button("Finish", forgot2, false, loginMenu, "SendCodeAndPassword");
        Button("Back", forgot2, false, loginMenu, "ForgotPasswordMenu2DisAppear");

        var registerMenu = AccountMenu<RegisterMenu>("RegisterMenu", canvas, mainMenu);
        var register = registerMenu.gameObject;
        Input("emailInput", register);
        Input("userNameInput", register);
        Input("password", register);
        Wire(Comp<TMP_InputField>(Input("passwordConfirm", register)).onEndEdit, registerMenu, "RegisterEnter");
        PasswordToggle(register);
        Button("Privacy", register, true, registerMenu, "PrivacyClick");
        Button("Terms os Service", register, true, registerMenu, "TermsClick");
        // The acceptance toggle sits under "Accept things" and has no listener.
        Toggle("Toggle", Obj("Accept things", register));
        Button("Register", register, true, registerMenu, "RegisterButton");
        Button("Back", register, true, profileMenu, "RegisterBack");
        // Registering and changing the email both get a code step wired to their own menu.
        EmailConfirm(register, registerMenu);

        var emailMenu = AccountMenu<UpdateEmailMenu>("UpdateEmailMenu", canvas, mainMenu);
        var email = emailMenu.gameObject;
        Text("Text", Obj("UserName", email));
        Input("emailInput", email);
        Input("emailConfirmInput", email);
        Wire(Comp<TMP_InputField>(Input("password", email)).onEndEdit, emailMenu, "UpdateEnter");
        PasswordToggle(email);
        Button("ChangeButton", email, true, emailMenu, "UpdateButton");
        Button("Back", email, true, profileMenu, "UpdateEmailBack");
        EmailConfirm(email, emailMenu);

        var passwordMenu = AccountMenu<UpdatePasswordMenu>("UpdatePasswordMenu", canvas, mainMenu);
        var password = passwordMenu.gameObject;
        Text("Text", Obj("UserName", password));
        Input("newPassword", password);
        Input("newPasswordConfirm", password);
        Wire(Comp<TMP_InputField>(Input("oldPassword", password)).onEndEdit, passwordMenu, "UpdateEnter");
        PasswordToggle(password);
        Button("ChangeButton", password, true, passwordMenu, "UpdateButton");
        Button("Back", password, true, profileMenu, "UpdatePasswordBack");
    }

    // ---------- "Game" ----------

    static readonly string[] CarPrefabs = { "Car bc", "Car rc", "Car dbc", "Car yc", "Car bc2", "Car pc", "Bus wb", "Bus yb", "Bus bb" };
    /// <summary>
    /// Paired by index with CarPrefabs: prefab i goes into field i, so both arrays must keep the
    /// same length and order.
    /// </summary>
    static readonly string[] CarFields = { "car1Prefab", "car2Prefab", "car3Prefab", "car4Prefab", "car5Prefab", "car6Prefab", "bus1Prefab", "bus2Prefab", "bus3Prefab" };

    static GameObject Prefab(string name, GameObject parent, Vector3 colliderSize, bool hasCollider)
    {
        // Without a parent, the object is made through CreatePrefab with a Renderer; with one, it
        // is a child object. A Collider of the given size is added only when hasCollider is set.
        var go = parent == null ? GameObject.CreatePrefab(name, typeof(Renderer)) : Obj(name, parent, typeof(Renderer));
        if (hasCollider)
        {
            go.AddComponent<Collider>().size = colliderSize;
        }
        return go;
    }

    // Game buttons are clickable while hovered: each carries a ButtonClass with isAutoInit set.
    static GameObject GameButton(string name, GameObject parent, params object[] calls)
    {
        var go = Button(name, parent, false, calls);
        go.AddComponent<ButtonClass>().isAutoInit = true;
        return go;
    }

    static void BuildGame()
    {
        var camera = Obj("Main Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        // The camera sits 100 units up.
        camera.transform.position = new Vector3(0, 100, 0);
        Obj("EventSystem", null, typeof(EventSystem));

        var buttonsManager = Comp<ButtonManager>(Obj("Buttons", null, typeof(ButtonManager)));
        var carManager = Comp<CarManager>(Obj("Cars", null, typeof(CarManager)));
        var fieldManager = Comp<FieldManager>(Obj("Fields", null, typeof(FieldManager)));
        var builder = Comp<BuilderManager>(Obj("Builder", null, typeof(BuilderManager)));
        var winParticle = Obj("WinParticle", null, typeof(particle));
        // The particle object is inactive when it is handed to CarManager.
        winParticle.SetActive(false);

        // Colliders are one field wide and high, two fields long for cars and three for buses.
        // Program's board counts covered cells from this size, so a car spans two cells and a bus
        // three.
        var prefabs = CarPrefabs.Select(name => Prefab(name, null,
            new Vector3(FieldManager.FieldSize, FieldManager.FieldSize, FieldManager.FieldSize * (name.StartsWith("Car") ? 2 : 3)), true)).ToArray();
        for (int i = 0; i < prefabs.Length; i++)
        {
            Set(carManager, CarFields[i], prefabs[i]);
        }
        Set(carManager, "winParticle", winParticle);
        // Only the upper part gets a collider: one unit high and one field square. It is the part
        // Program looks for by name when drawing the board.
        var block = GameObject.CreatePrefab("Block");
        Prefab("Block base", block, Vector3.zero, false);
        Prefab("Block upper", block, new Vector3(FieldManager.FieldSize, 1, FieldManager.FieldSize), true);
        Set(fieldManager, "entityPrefab", block);

        var canvas = Obj("Canvas", null);
        var play = Obj("PlayButtons", canvas);
        GameButton("Help", play, buttonsManager, "Help");
        GameButton("Undo", play, buttonsManager, "Undo");
        GameButton("Redo", play, buttonsManager, "Redo");
        GameButton("Restart", play, buttonsManager, "Restart");
        GameButton("Regenerate", play, buttonsManager, "Regenerate");
        GameButton("Exit", play, buttonsManager, "Exit");
        GameButton("Build", play, builder, "StartBuild");
        GameButton("Save", play, carManager, "SaveConfirmClick");
        Text("Text", Obj("YourStepText", play));
        Text("Text", Obj("OptStepText", play));
        var saveMenu = Obj("Save_menu", play);
        // Return in the save name field calls CarManager's SaveGeneratedLevelEner.
        Wire(Comp<TMP_InputField>(Input("Input", saveMenu)).onEndEdit, carManager, "SaveGeneratedLevelEner");
        GameButton("OK", saveMenu, carManager, "SaveGeneratedLevel");
        GameButton("Cancel", saveMenu, carManager, "SaveMenuDisAppear");

        var build = Obj("BuildButtons", canvas);
        var arrows = Obj("Arrows", build);
        foreach (var arrow in new[] { "Up", "Down", "Left", "Right" })
        {
            GameButton(arrow, arrows, builder, arrow + "ArrowClick");
        }
        var exitMenu = Obj("ExitMenu", build);
        GameButton("Save and exit", exitMenu, builder, "SaveAndExitClick");
        GameButton("Exit", exitMenu, buttonsManager, "Exit");
        GameButton("Cancel", exitMenu, builder, "ExitMenuDisAppear");
        var upload = Obj("AskUploadMenu", build);
        GameButton("Yes", upload, builder, "UploadYes");
        GameButton("No", upload, builder, "UploadNo");
        var features = Obj("Feature buttons", build);
        GameButton("Undo", features, builder, "Undo");
        GameButton("Redo", features, builder, "Redo");
        GameButton("Check", features, buttonsManager, "Help");
        GameButton("Save", features, builder, "SaveClick");
        GameButton("Play", features, builder, "PlayClick");
        GameButton("Exit", features, builder, "ExitClick");
        var carButtons = Obj("Car buttons", build);
        foreach (var prefab in prefabs)
        {
            // Car buttons use plain Button rather than GameButton, so they have no ButtonClass.
            // Each is named after its prefab.
            var carButton = Button(prefab.name, carButtons, false);
            var script = carButton.AddComponent<BuilderCarButtonScript>();
            Set(script, "carPrefab", prefab);
            Wire(Comp<Button>(carButton).onClick, script, "OnClick");
        }

        Text("Text", Obj("LevelName", canvas));
        var okMenu = Obj("OkMenu", canvas);
        Text("Text", okMenu);
        GameButton("Button", okMenu, carManager, "OkMenuDisAppear");
        var rating = Obj("RatingMenu", canvas);
        for (int i = 1; i <= 5; i++)
        {
            // Stars are created with no calls, so the StarButton's Click is their only listener.
            // Its sprites are set directly on its public fields.
            var star = GameButton("Star" + i, rating);
            var starButton = star.AddComponent<StarButton>();
            starButton.filledStar = NamedSprite("filledStar");
            starButton.emptyStar = NamedSprite("emptyStar");
            Wire(Comp<Button>(star).onClick, starButton, "Click");
        }
        // Skip calls CarManager's Exit with true as its argument.
        GameButton("Skip", rating, carManager, "Exit", true);
        var loadingIcon = Obj("LoadingIcon", canvas);
        // The loading icon is handed to CarManager as a serialized field.
        Set(carManager, "loadingIcon", loadingIcon);
    }
}
