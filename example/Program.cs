// The host's part: starts the API stand-in, lays out the scenes, runs the frame loop at 50 frames a
// second and turns the commands read from standard input into clicks, keys and screen prints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Api;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Filled by the reader thread and drained by the frame loop, which takes at most one line per
    /// frame. The collection handles the hand-off between the two threads.
    /// </summary>
    static readonly BlockingCollection<string> commands = new BlockingCollection<string>();
    /// <summary>
    /// Frames still to run without taking a command, set by "wait". While it is above zero, queued
    /// commands stay queued.
    /// </summary>
    static int waitFrames;

    static int Main(string[] args)
    {
        // Options come as flag and value pairs. The data folder defaults to PlayerData, resolved
        // against the current directory.
        string platform = null, data = "PlayerData", api = null;
        var admins = new List<string>();
        // Stepping by two while i + 1 < args.Length ignores a trailing flag with no value, so a
        // lone "--data" keeps the default.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--platform": platform = args[i + 1]; break;
                case "--data": data = args[i + 1]; break;
                case "--api": api = args[i + 1]; break;
                case "--admin": admins.Add(args[i + 1]); break;
                // Any unknown flag ends the program with exit code 2 before anything is started.
                default:
                    Console.Error.WriteLine("usage: example [--platform WebGLPlayer] [--data DIR] [--api URL] [--admin NAME]");
                    return 2;
            }
        }

        ApiStandIn standIn = null;
        if (api == null)
        {
            standIn = ApiStandIn.Start(admins, Console.WriteLine);
            api = standIn.Url;
        }
        ApiClient.baseUrl = api.TrimEnd('/');
        ApiClient.apiUrl = ApiClient.baseUrl + "/api/test";

        if (platform != null)
        {
            // The name must match a RuntimePlatform member exactly, or Enum.Parse throws and the
            // program stops here.
            Application.platform = Enum.Parse<RuntimePlatform>(platform);
        }
        Application.persistentDataPath = Path.GetFullPath(data);
        // Created up front so the game has somewhere to write saved data from the first frame.
        Directory.CreateDirectory(Application.persistentDataPath);

        // Scenes must be registered before the first load, since loading builds the scene
        // registered under that name.
        Scenes.Register();
        SceneManager.LoadScene("Menu 3D");

        // Console.ReadLine blocks, so reading runs on its own thread. As a background thread, it
        // does not keep the process alive once Main returns.
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Add(line);
            }
            // Marks the end of input, so the loop can stop once the queue is also empty.
            commands.CompleteAdding();
        }) { IsBackground = true };
        reader.Start();

        // One frame runs before any command, so the loaded menu has started before the first click
        // or show.
        PlayerLoop.RunFrame();
        var clock = Stopwatch.StartNew();
        // Each pass takes at most one command and then always runs exactly one frame, so every
        // command gets a frame to take effect before the next.
        for (long frame = 0; ; frame++)
        {
            if (waitFrames > 0)
            {
                waitFrames--;
            }
            else if (commands.TryTake(out string command))
            {
                if (!Apply(command.TrimEnd('\r')))
                {
                    break;
                }
            }
            else if (commands.IsCompleted)
            {
                // Input has ended and nothing is left queued.
                break;
            }

            PlayerLoop.RunFrame();
            if (Application.quitRequested)
            {
                break;
            }
            // Paces frames at 20 ms each against the clock since start. On frame 4 with 93 ms
            // gone, ahead is 100 - 93 = 7 ms of sleep. When behind, there is no sleep and later
            // frames catch up.
            long ahead = (frame + 1) * 20 - clock.ElapsedMilliseconds;
            if (ahead > 0)
            {
                Thread.Sleep((int)ahead);
            }
        }

        Console.Out.Flush();
        standIn?.Dispose();
        return 0;
    }

    /// <summary>
    /// Returns false only for "quit". An exception from any command is printed as "cannot ..." and
    /// the loop goes on.
    /// </summary>
    static bool Apply(string command)
    {
        string verb = command.Split(' ')[0];
        // rest is everything after the first space, so the text in "type A/B = x y" keeps its
        // spaces. A bare verb gives an empty rest.
        string rest = command.Length > verb.Length ? command.Substring(verb.Length + 1) : "";
        try
        {
            switch (verb)
            {
                // A blank line does nothing but still uses up a frame.
                case "":
                    break;
                case "click":
                    Click(Resolve(rest));
                    break;
                case "type":
                    // The target path ends at the first " = ". Without one, IndexOf gives -1,
                    // Substring throws, and Apply prints the "cannot" line.
                    int equals = rest.IndexOf(" = ");
                    Type(Resolve(rest.Substring(0, equals)), rest.Substring(equals + 3));
                    break;
                case "key":
                    Key(Enum.Parse<KeyCode>(rest));
                    break;
                case "pick":
                case "hover":
                    // Expects two integers, a column and a row, which CellCentre maps to the mouse
                    // x and y.
                    var cell = rest.Split(' ').Select(int.Parse).ToArray();
                    Input.mousePosition = new Vector3(CellCentre(cell[0]), CellCentre(cell[1]), 0);
                    if (verb == "pick")
                    {
                        Input.SetMouseButtonDown(0);
                        // Clears the flag that Click sets, so this press is not marked as over UI.
                        EventSystem.current.pointerOverUI = false;
                    }
                    break;
                case "rclick":
                    Input.SetMouseButtonDown(1);
                    break;
                case "scroll":
                    // Invariant culture makes "0.5" parse the same under any locale.
                    Input.SetAxis("Mouse ScrollWheel", float.Parse(rest, CultureInfo.InvariantCulture));
                    break;
                case "wait":
                    // Converts seconds to frames at 50 per second: "wait 0.5" gives 25 frames with
                    // no command taken.
                    waitFrames = (int)Math.Round(double.Parse(rest, CultureInfo.InvariantCulture) * 50);
                    break;
                case "show":
                    Console.Write(Show());
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command: " + command);
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"cannot {command}: {e.Message}");
        }
        return true;
    }

    // A scene path: a root object's name, then names of children separated by '/'.
    static GameObject Resolve(string path)
    {
        var names = path.Split('/');
        // Only the first root with that name is used. The rest of the path goes to Transform.Find
        // as one '/'-joined path.
        var root = SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(x => x.name == names[0]);
        var found = names.Length == 1 ? root?.transform : root?.transform.Find(string.Join("/", names.Skip(1)));
        // A missing root or child throws, and Apply reports it as "cannot ...".
        if (found == null)
        {
            throw new ArgumentException("no object " + path);
        }
        return found.gameObject;
    }

    /// <summary>
    /// Maps a cell index to the world coordinate of its centre, with the grid centred on the
    /// origin. With a field size of 10 and a map size of 6, cell 0 gives 0 - 30 + 5 = -25 and cell
    /// 5 gives 25.
    /// </summary>
    static float CellCentre(int cell)
    {
        return FieldManager.FieldSize * cell - FieldManager.MapSize * FieldManager.FieldSize / 2 + FieldManager.FieldSize / 2;
    }

    /// <summary>
    /// Prints and refuses targets that OnScreen rules out, so click and type do nothing on inactive
    /// or parked objects.
    /// </summary>
    static bool Reachable(GameObject target)
    {
        if (!OnScreen(target))
        {
            Console.WriteLine("not on screen: " + target.name);
            return false;
        }
        return true;
    }

    static void Click(GameObject target)
    {
        if (!Reachable(target))
        {
            return;
        }
        // Delivers enter, then down, to every handler on the target itself (not on its parents)
        // before the click proper.
        var pointer = new PointerEventData(EventSystem.current);
        foreach (var handler in target.GetComponents<IPointerEnterHandler>())
        {
            handler.OnPointerEnter(pointer);
        }
        foreach (var handler in target.GetComponents<IPointerDownHandler>())
        {
            handler.OnPointerDown(pointer);
        }
        // Marks the pointer as over UI and selects the target, as a real click would.
        EventSystem.current.pointerOverUI = true;
        EventSystem.current.SetSelectedGameObject(target);

        var button = target.GetComponent<Button>();
        var toggle = target.GetComponent<Toggle>();
        // A button fires only while interactable and prints a note otherwise. A toggle flips only
        // while interactable, with no message. Any other object gets only the pointer events.
        if (button != null)
        {
            if (button.interactable)
            {
                button.onClick.Invoke();
            }
            else
            {
                Console.WriteLine("not interactable: " + target.name);
            }
        }
        else if (toggle != null && toggle.interactable)
        {
            toggle.isOn = !toggle.isOn;
        }
    }

    static void Type(GameObject target, string text)
    {
        var input = target.GetComponent<TMP_InputField>();
        if (!Reachable(target))
        {
            return;
        }
        // The field is selected even when it then turns out not to be interactable.
        EventSystem.current.SetSelectedGameObject(target);
        if (!input.interactable)
        {
            Console.WriteLine("not interactable: " + target.name);
            return;
        }
        // Clears the field, then feeds the text through the field's own Append one character at a
        // time instead of setting text directly.
        input.text = "";
        foreach (char c in text)
        {
            input.Append(c);
        }
    }

    // Return and KeypadEnter also end the selected input field's edit while it is on screen, as
    // TextMesh Pro does.
    static void Key(KeyCode key)
    {
        // The key press is recorded for every key. Only Return and KeypadEnter go on to end the
        // edit.
        Input.SetKeyDown(key);
        var input = EventSystem.current.currentSelectedGameObject?.GetComponent<TMP_InputField>();
        if (input != null && OnScreen(input.gameObject) && (key == KeyCode.Return || key == KeyCode.KeypadEnter))
        {
            input.onEndEdit.Invoke(input.text);
        }
    }

    /// <summary>
    /// Scenes parks templates at y 5000 to keep them out of this test.
    /// </summary>
    static bool OnScreen(GameObject go)
    {
        var position = go.transform.position;
        // Active in the hierarchy, with y below 1000 and x below 10000.
        return go.activeInHierarchy && position.y < 1000 && position.x < 10000;
    }

    /// <summary>
    /// Depth-first pre-order over the active scene. Roots are pushed reversed and children last to
    /// first, so both come out in their own order, with paths in the form Resolve takes.
    /// </summary>
    static IEnumerable<(string path, GameObject go)> Walk()
    {
        var stack = new Stack<(string, GameObject)>(SceneManager.GetActiveScene().GetRootGameObjects().Reverse().Select(x => (x.name, x)));
        while (stack.Count > 0)
        {
            var (path, go) = stack.Pop();
            yield return (path, go);
            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                var child = go.transform.GetChild(i).gameObject;
                stack.Push((path + "/" + child.name, child));
            }
        }
    }

    static string Show()
    {
        var output = new StringBuilder();
        output.AppendLine("== " + SceneManager.GetActiveScene().name + " ==");
        var objects = Walk().ToList();
        // The board is printed only while at least one active "Block upper" object exists.
        var blocks = objects.Where(x => x.go.name == "Block upper" && x.go.activeInHierarchy).Select(x => x.go).ToList();
        if (blocks.Count > 0)
        {
            output.Append(Board(objects.Select(x => x.go).ToList(), blocks));
        }
        // Then one line per on-screen object for each of text, input, toggle, button and image it
        // has, so one object can give several lines.
        foreach (var (path, go) in objects.Where(x => OnScreen(x.go)))
        {
            var text = go.GetComponent<TextMeshProUGUI>();
            var input = go.GetComponent<TMP_InputField>();
            var toggle = go.GetComponent<Toggle>();
            var button = go.GetComponent<Button>();
            var image = go.GetComponent<Image>();
            if (text != null && !string.IsNullOrEmpty(text.text))
            {
                // Newlines are escaped so every entry stays on one line.
                output.AppendLine($"text {path}: {text.text.Replace("\n", "\\n")}");
            }
            if (input != null)
            {
                string password = input.contentType == TMP_InputField.ContentType.Password ? " (password)" : "";
                output.AppendLine($"input {path}: {input.text}{password}{(input.interactable ? "" : " (disabled)")}");
            }
            if (toggle != null)
            {
                output.AppendLine($"toggle {path}: {(toggle.isOn ? "on" : "off")}{(toggle.interactable ? "" : " (disabled)")}");
            }
            if (button != null)
            {
                output.AppendLine($"button {path}: {(button.interactable ? "interactable" : "disabled")}");
            }
            if (image != null && image.sprite != null)
            {
                output.AppendLine($"image {path}: {image.sprite.name}");
            }
        }
        return output.ToString();
    }

    // The board from the cars' boxes: R the red car, other cars a letter each in reading order,
    // + a ghost car, * a lit cell, . an empty one; the exit lane follows row 2 after a '|'.
    static string Board(List<GameObject> objects, List<GameObject> blocks)
    {
        int size = FieldManager.MapSize;
        // Cars are active objects with a Collider whose names mark a car, a bus or the ghost. They
        // come from all objects, on screen or not.
        var cars = objects.Where(x => x.activeInHierarchy && x.GetComponent<Collider>() != null
            && (x.name.StartsWith("Car") || x.name.StartsWith("Bus") || x.name == "GhostCar")).ToList();
        var cells = new Dictionary<(int, int), GameObject>();
        // Every cell, including the goal fields past the right edge on every row, is tested
        // against each car's box.
        for (int y = size - 1; y >= 0; y--)
        {
            for (int x = 0; x < size + FieldManager.GoalFieldCount; x++)
            {
                // Ordering on the ghost test puts false first, so a real car wins over the ghost
                // car where both cover a cell.
                var car = cars.OrderBy(c => c.name == "GhostCar").FirstOrDefault(c => Covers(c, CellCentre(x), CellCentre(y)));
                if (car != null)
                {
                    cells[(x, y)] = car;
                }
            }
        }
        var letters = new Dictionary<GameObject, char>();
        // Cells are visited top row first and left to right, so letters follow the reading order
        // of each car's first cell.
        foreach (var car in cells.Where(x => x.Value.name != "GhostCar").OrderByDescending(x => x.Key.Item2).ThenBy(x => x.Key.Item1).Select(x => x.Value))
        {
            if (!letters.ContainsKey(car))
            {
                // The red car gets R without using a letter, because the count skips R: cars
                // before and after it get a and b.
                letters[car] = car.name.StartsWith("Car rc") ? 'R' : (char)('a' + letters.Count(x => x.Value != 'R'));
            }
        }

        var board = new StringBuilder();
        for (int y = size - 1; y >= 0; y--)
        {
            board.Append(y + " ");
            // Only the goal row runs past the board, with "| " marking where the exit lane starts.
            int width = y == FieldManager.GoalFieldY ? size + FieldManager.GoalFieldCount : size;
            for (int x = 0; x < width; x++)
            {
                if (x == size)
                {
                    board.Append("| ");
                }
                // A car mark takes priority over a lit block. A block counts as lit when its
                // material's green channel is above 2.
                char mark = '.';
                // Blocks are matched by position: x against the column centre and z against the
                // row centre, within Near's half unit.
                var block = blocks.FirstOrDefault(b => Near(b.transform.position.x, CellCentre(x)) && Near(b.transform.position.z, CellCentre(y)));
                if (cells.TryGetValue((x, y), out var car))
                {
                    mark = car.name == "GhostCar" ? '+' : letters[car];
                }
                else if (block != null && block.GetComponent<Renderer>().material.color.g > 2)
                {
                    mark = '*';
                }
                board.Append(mark).Append(' ');
            }
            board.AppendLine();
        }
        return board.ToString();
    }

    static bool Near(float a, float b)
    {
        // True when the two values are less than half a world unit apart.
        return Math.Abs(a - b) < 0.5f;
    }

    static bool Covers(GameObject car, float x, float z)
    {
        var size = car.GetComponent<Collider>().size;
        var position = car.transform.position;
        // Rotates the cell's offset by the car's yaw into the car's own axes, then compares it
        // with half the collider size. With yaw 90°, a car at the origin, collider x 10 and z 20,
        // the point (5, 0) gives localX 0 and localZ 5, both inside, so it is covered.
        double yaw = car.transform.rotation.eulerAngles.y * Math.PI / 180;
        double dx = x - position.x, dz = z - position.z;
        double localX = dx * Math.Cos(yaw) - dz * Math.Sin(yaw);
        double localZ = dx * Math.Sin(yaw) + dz * Math.Cos(yaw);
        // Strict comparisons mean a point exactly on the box edge is not covered.
        return Math.Abs(localX) < size.x / 2 && Math.Abs(localZ) < size.z / 2;
    }
}
