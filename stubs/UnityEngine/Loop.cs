// Plain stand-in for the Unity engine: the scene, the frame loop, scenes, coroutines, the main-thread context and time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The loaded scene: its root list and the registry of MonoBehaviours, guarded by one lock.
    internal static class World
    {
        internal static readonly object Sync = new object();
        internal static List<GameObject> roots = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> methods = new ConcurrentDictionary<(Type, string), MethodInfo>();
        internal static int frame;

        internal static void AddRoot(GameObject g)
        {
            lock (Sync)
            {
                AddRootLocked(g);
            }
        }

        internal static void AddRootLocked(GameObject g)
        {
            if (!g.sceneRoot)
            {
                roots.Add(g);
                g.sceneRoot = true;
            }
        }

        internal static void RemoveRootLocked(GameObject g)
        {
            if (g.sceneRoot)
            {
                roots.Remove(g);
                g.sceneRoot = false;
            }
        }

        internal static GameObject[] Roots()
        {
            lock (Sync)
            {
                return roots.ToArray();
            }
        }

        // Active in-scene objects, depth-first in root order.
        internal static IEnumerable<GameObject> ActiveObjects()
        {
            var stack = new Stack<GameObject>();
            GameObject[] rs = Roots();
            for (int i = rs.Length - 1; i >= 0; i--)
            {
                stack.Push(rs[i]);
            }
            while (stack.Count > 0)
            {
                GameObject g = stack.Pop();
                if (g.destroyed || !g.activeSelf)
                {
                    continue;
                }
                yield return g;
                Transform[] kids = g.transform.Children();
                for (int i = kids.Length - 1; i >= 0; i--)
                {
                    stack.Push(kids[i].gameObject);
                }
            }
        }

        internal static void MarkDestroyed(GameObject g)
        {
            g.destroyed = true;
            foreach (Component c in g.Components())
            {
                c.destroyed = true;
            }
            foreach (Transform child in g.transform.Children())
            {
                MarkDestroyed(child.gameObject);
            }
        }

        internal static void Attach(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                lock (Sync)
                {
                    behaviours.Add(mb);
                }
            }
            c.OnAttached();
        }

        internal static MonoBehaviour[] Behaviours()
        {
            lock (Sync)
            {
                behaviours.RemoveAll(b => b.destroyed);
                return behaviours.ToArray();
            }
        }

        internal static bool Live(MonoBehaviour b)
        {
            GameObject g = b.gameObject;
            return !b.destroyed && b.enabled && g != null && !g.destroyed && g.activeInHierarchy && g.InScene;
        }

        // Calls a message method found by name (private too), the most derived declaration first.
        internal static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = methods.GetOrAdd((b.GetType(), name), key =>
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    MethodInfo found = t.GetMethod(key.Item2, flags, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            });
            if (m == null)
            {
                return;
            }
            try
            {
                object result = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (Exception e)
            {
                Report(e);
            }
        }

        // Prints an exception from one call to standard error; the frame goes on.
        internal static void Report(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            Console.Error.WriteLine(e.ToString());
        }
    }

    public static class PlayerLoop
    {
        static MainThreadContext context;

        // Runs one frame on the calling thread.
        public static void RunFrame()
        {
            if (context == null)
            {
                context = new MainThreadContext();
            }
            if (SynchronizationContext.Current != context)
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            World.frame++;
            SceneManager.ApplyPending();
            bool startedAny = true;
            while (startedAny)
            {
                startedAny = false;
                foreach (MonoBehaviour b in World.Behaviours())
                {
                    if (!b.started && World.Live(b))
                    {
                        b.started = true;
                        startedAny = true;
                        World.Call(b, "Start");
                    }
                }
            }
            context.RunPending();
            // FixedUpdate runs exactly once per frame, just before Update. Unity instead calls it
            // zero or more times per frame to keep a fixed physics step.
            CallStarted("FixedUpdate");
            CallStarted("Update");
            Coroutines.StepAll();
            // Time moves by a fixed step after Update and the coroutines, not by the wall clock.
            // Unity's Time.time follows the real time elapsed.
            Time.time += Time.deltaTime;
            Input.EndFrame();
        }

        static void CallStarted(string method)
        {
            foreach (MonoBehaviour b in World.Behaviours())
            {
                if (b.started && World.Live(b))
                {
                    World.Call(b, method);
                }
            }
        }
    }

    // Queues posted continuations for the main thread; they run in the frame's continuation step.
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<KeyValuePair<SendOrPostCallback, object>> queue = new Queue<KeyValuePair<SendOrPostCallback, object>>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (gate)
            {
                queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void RunPending()
        {
            KeyValuePair<SendOrPostCallback, object>[] batch;
            lock (gate)
            {
                batch = queue.ToArray();
                queue.Clear();
            }
            foreach (var item in batch)
            {
                try
                {
                    item.Key(item.Value);
                }
                catch (Exception e)
                {
                    World.Report(e);
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        /// <summary>
        /// This is always 0.02, whatever the frame really took. In Unity it is the measured
        /// interval since the last frame.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    /// <summary>
    /// Only isDone is imitated. Unity's AsyncOperation also has progress, allowSceneActivation and
    /// a completed event.
    /// </summary>
    public class AsyncOperation
    {
        volatile bool done;

        public bool isDone { get => done; internal set => done = value; }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal volatile bool done;
        internal int startFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            var co = new Coroutine(owner, routine) { startFrame = World.frame };
            Advance(co);
            if (!co.done)
            {
                lock (running)
                {
                    running.Add(co);
                }
            }
            return co;
        }

        internal static void StepAll()
        {
            Coroutine[] list;
            lock (running)
            {
                list = running.ToArray();
            }
            foreach (Coroutine co in list)
            {
                if (co.done || co.startFrame == World.frame)
                {
                    continue;
                }
                GameObject g = co.owner.gameObject;
                // Only destruction ends a coroutine here. Unity also stops the coroutines of a
                // GameObject that is deactivated.
                if (co.owner.destroyed || (g != null && g.destroyed))
                {
                    co.done = true;
                    continue;
                }
                Advance(co);
            }
            lock (running)
            {
                running.RemoveAll(c => c.done);
            }
        }

        internal static void Clear()
        {
            lock (running)
            {
                foreach (Coroutine co in running)
                {
                    co.done = true;
                }
                running.Clear();
            }
        }

        // Runs the routine up to its next yield; nested enumerators run inside it.
        static void Advance(Coroutine co)
        {
            while (true)
            {
                if (co.wait != null)
                {
                    if (co.wait is Coroutine other && !other.done || co.wait is AsyncOperation op && !op.isDone)
                    {
                        return;
                    }
                    co.wait = null;
                }
                if (co.stack.Count == 0)
                {
                    co.done = true;
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    World.Report(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.stack.Push(nested);
                    continue;
                }
                // Any other yielded object, such as a WaitForSeconds, simply resumes on the next
                // frame here. Unity waits out the requested time instead.
                if (y is Coroutine || y is AsyncOperation)
                {
                    co.wait = y;
                }
                return;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string sceneName;

        internal Scene(string name)
        {
            sceneName = name;
        }

        public string name => sceneName;

        public GameObject[] GetRootGameObjects() => World.Roots();
    }

    public static class SceneManager
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static List<AsyncOperation> pendingOps = new List<AsyncOperation>();
        static string pending;
        static string active = "";

        // The host registers the code that lays out each scene.
        public static void Register(string name, Action build)
        {
            lock (gate)
            {
                builders[name] = build;
            }
        }

        public static void LoadScene(string sceneName)
        {
            lock (gate)
            {
                pending = sceneName;
            }
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            var op = new AsyncOperation();
            lock (gate)
            {
                pending = sceneName;
                pendingOps.Add(op);
            }
            return op;
        }

        public static Scene GetActiveScene() => new Scene(active);

        // Start of a frame: the old scene goes, the builder lays out the new one.
        internal static void ApplyPending()
        {
            string next;
            List<AsyncOperation> ops;
            Action build;
            lock (gate)
            {
                if (pending == null)
                {
                    return;
                }
                next = pending;
                pending = null;
                ops = pendingOps;
                pendingOps = new List<AsyncOperation>();
                builders.TryGetValue(next, out build);
            }
            GameObject[] old;
            lock (World.Sync)
            {
                old = World.roots.ToArray();
                foreach (GameObject g in old)
                {
                    g.sceneRoot = false;
                }
                World.roots = new List<GameObject>();
            }
            foreach (GameObject g in old)
            {
                World.MarkDestroyed(g);
            }
            Coroutines.Clear();
            active = next;
            // The old scene is already torn down and the name made active even without a builder.
            // In Unity, a scene missing from the build settings fails to load and the current
            // scene stays.
            if (build == null)
            {
                Console.Error.WriteLine("Scene '" + next + "' is not registered.");
            }
            else
            {
                try
                {
                    build();
                }
                catch (Exception e)
                {
                    World.Report(e);
                }
            }
            foreach (AsyncOperation op in ops)
            {
                op.isDone = true;
            }
        }
    }
}
