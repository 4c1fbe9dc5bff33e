// Plain stand-in for the Unity engine: application, screen, resources, player prefs, input and layers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        WindowsEditor = 7,
        LinuxPlayer = 13,
        WebGLPlayer = 17
    }

    public static class Application
    {
        static volatile bool quit;

        /// <summary>
        /// Unity's platform is read-only and reports the player actually running; here it is a
        /// settable value that starts as LinuxPlayer whatever the host is.
        /// </summary>
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;

        /// <summary>
        /// Unity picks a per-user folder for persistentDataPath; here it is a settable folder
        /// beside the program, and PlayerPrefs below follows any change to it.
        /// </summary>
        public static string persistentDataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "PlayerData");

        // Set by Quit; the host ends its loop.
        public static bool quitRequested => quit;

        public static void Quit() => quit = true;
    }

    // There is no window: the screen mode is taken and dropped.
    public static class Screen
    {
        public static bool fullScreen { set { } }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
        }
    }

    public static class Resources
    {
        // Text assets are read from Resources/<path>.txt beside the program.
        public static T Load<T>(string path) where T : Object
        {
            // Only TextAsset is served: any other requested type gives null here, whereas Unity
            // loads every asset type from the project's Resources folders.
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                return null;
            }
            string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".txt");
            if (!File.Exists(file))
            {
                return null;
            }
            return (T)(Object)new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(path) };
        }
    }

    // Kept as JSON in <persistentDataPath>/PlayerPrefs.json, written on every change.
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        static Dictionary<string, string> Values()
        {
            string file = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            if (values == null || loadedFrom != file)
            {
                loadedFrom = file;
                values = new Dictionary<string, string>();
                if (File.Exists(file))
                {
                    try
                    {
                        values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? values;
                    }
                    catch (JsonException)
                    {
                    }
                }
            }
            return values;
        }

        static void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
            File.WriteAllText(loadedFrom, JsonSerializer.Serialize(values));
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (gate)
            {
                return Values().TryGetValue(key, out string v) ? v : defaultValue;
            }
        }

        public static void SetString(string key, string value)
        {
            lock (gate)
            {
                Values()[key] = value;
                Write();
            }
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                if (Values().Remove(key))
                {
                    Write();
                }
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                Values();
                Write();
            }
        }
    }

    public enum KeyCode
    {
        Tab = 9,
        Return = 13,
        KeypadEnter = 271
    }

    // Keys, buttons and axes last one frame; the host sets them, the frame clears them.
    public static class Input
    {
        static readonly ConcurrentDictionary<KeyCode, bool> keys = new ConcurrentDictionary<KeyCode, bool>();
        static readonly ConcurrentDictionary<int, bool> buttons = new ConcurrentDictionary<int, bool>();
        static readonly ConcurrentDictionary<string, float> axes = new ConcurrentDictionary<string, float>();

        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) => keys.ContainsKey(key);
        public static bool GetMouseButtonDown(int button) => buttons.ContainsKey(button);
        /// <summary>
        /// Unity smooths axis input over frames; here the value set by the host this frame is
        /// returned unchanged, and 0 once the frame is cleared.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static void SetKeyDown(KeyCode key) => keys[key] = true;
        public static void SetMouseButtonDown(int button) => buttons[button] = true;
        public static void SetAxis(string axisName, float value) => axes[axisName] = value;

        internal static void EndFrame()
        {
            keys.Clear();
            buttons.Clear();
            axes.Clear();
        }
    }

    public struct LayerMask
    {
        // The project's one user layer, "Highlight", is the first user layer, 8; other names are unknown.
        public static int NameToLayer(string layerName) => layerName == "Highlight" ? 8 : -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}
