// Plain stand-in for the Unity engine: objects, game objects, components, the hierarchy and assets.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // == is overridden on purpose, Equals stays reference equality
    public class Object
    {
        // Set once destroyed; a destroyed object compares equal to null.
        internal volatile bool destroyed;
        string objectName;

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;


        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Cloner.Instantiate(original, false, default(Vector3), Quaternion.identity);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Cloner.Instantiate(original, true, position, rotation);

        public static void Destroy(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.destroyed)
            {
                return;
            }
            // Only a GameObject is destroyed, and a Component passed in is ignored, unlike Unity,
            // which removes it from its object. The object also leaves its parent or the scene
            // roots at once, while Unity waits until after the current frame.
            if (obj is GameObject go)
            {
                lock (World.Sync)
                {
                    Transform parent = go.transform.parentT;
                    if (parent != null)
                    {
                        parent.children.Remove(go.transform);
                    }
                    else
                    {
                        World.RemoveRootLocked(go);
                    }
                }
                World.MarkDestroyed(go);
            }
        }
    }
#pragma warning restore CS0660, CS0661

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go == null ? null : go.transform;

        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set
            {
                if (go != null)
                {
                    go.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => go == null ? default(T) : go.GetComponent<T>();

        public bool CompareTag(string tag) => go != null && go.CompareTag(tag);

        // Called once the component sits on its object (added or cloned).
        internal virtual void OnAttached()
        {
        }
    }

    public class Behaviour : Component
    {
        bool disabled; // inverted, so uninitialised components start enabled

        public bool enabled { get => !disabled; set => disabled = !value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tr;
        internal bool sceneRoot;
        volatile bool active = true;
        string tagName = "Untagged";

        public GameObject(string name) : this(name, null, true)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components, true)
        {
        }

        internal GameObject(string name, Type[] types, bool inScene)
        {
            this.name = name;
            bool rect = types != null && Array.IndexOf(types, typeof(RectTransform)) >= 0;
            tr = rect ? new RectTransform() : new Transform();
            tr.go = this;
            components.Add(tr);
            if (inScene)
            {
                World.AddRoot(this);
            }
            if (types != null)
            {
                foreach (Type t in types)
                {
                    if (t != typeof(Transform) && t != typeof(RectTransform))
                    {
                        AddComponent(t);
                    }
                }
            }
        }

        // A prefab asset: kept outside the scene.
        public static GameObject CreatePrefab(string name, params Type[] components) => new GameObject(name, components, false);

        public Transform transform => tr;

        public GameObject gameObject => this;

        public string tag { get => tagName; set => tagName = value ?? "Untagged"; }

        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = tr; t != null; t = t.parentT)
                {
                    if (!t.go.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        // In the scene iff the root object is one of the active scene's roots.
        internal bool InScene
        {
            get
            {
                Transform t = tr;
                while (t.parentT != null)
                {
                    t = t.parentT;
                }
                return t.go.sceneRoot && !t.go.destroyed;
            }
        }

        /// <summary>
        /// This only sets the flag. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours, which this stub never does.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public bool CompareTag(string tag) => tagName == tag;

        internal Component[] Components()
        {
            lock (World.Sync)
            {
                return components.ToArray();
            }
        }

        public T GetComponent<T>() => Components().OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components().OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject g, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !g.activeInHierarchy)
            {
                return;
            }
            found.AddRange(g.Components().OfType<T>());
            foreach (Transform child in g.tr.Children())
            {
                Collect(child.go, includeInactive, found);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || type == typeof(RectTransform))
            {
                return tr;
            }
            var ctor = type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            var c = (Component)(ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type));
            c.go = this;
            lock (World.Sync)
            {
                components.Add(c);
            }
            World.Attach(c);
            return c;
        }

        /// <summary>
        /// This matches the whole name only. Unity treats a '/' in the name as a hierarchy path,
        /// and this stub does not.
        /// </summary>
        public static GameObject Find(string name) => World.ActiveObjects().FirstOrDefault(g => g.name == name);

        public static GameObject[] FindGameObjectsWithTag(string tag) => World.ActiveObjects().Where(g => g.tagName == tag).ToArray();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
            rotation = Quaternion.identity;
            localScale = new Vector3(1f, 1f, 1f);
        }

        internal Vector3 localPosition;

        // World position: the parent's world position plus the local offset.
        public Vector3 position
        {
            get
            {
                Transform p = parentT;
                // The parent's offset is simply added, with no parent rotation or scale applied,
                // unlike Unity. A child at local (1,0,0) under a parent at (5,0,0) turned 90°
                // therefore still sits at (6,0,0).
                return p == null ? localPosition : p.position + localPosition;
            }
            set
            {
                Transform p = parentT;
                localPosition = p == null ? value : value - p.position;
            }
        }

        /// <summary>
        /// This is stored as is and never combined with the parent's rotation, so a parent's turn
        /// does not carry to its children as it does in Unity.
        /// </summary>
        public Quaternion rotation { get; set; }

        public Vector3 localScale { get; set; }

        public Transform parent => parentT;

        public int childCount
        {
            get
            {
                lock (World.Sync)
                {
                    return children.Count;
                }
            }
        }

        internal Transform[] Children()
        {
            lock (World.Sync)
            {
                return children.ToArray();
            }
        }

        public Transform GetChild(int index)
        {
            lock (World.Sync)
            {
                return children[index];
            }
        }

        // Finds a child by name, or a descendant by a path "a/b/c"; inactive ones too.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = Array.Find(t.Children(), c => c.go.name == part);
                if (t == null)
                {
                    return null;
                }
            }
            return t;
        }

        // Keeps the world position; a root leaves the scene roots, SetParent(null) rejoins them.
        public void SetParent(Transform p)
        {
            if (p == null && parentT == null)
            {
                return;
            }
            Vector3 world = position;
            lock (World.Sync)
            {
                if (parentT != null)
                {
                    parentT.children.Remove(this);
                }
                else
                {
                    World.RemoveRootLocked(go);
                }
                parentT = p;
                if (p != null)
                {
                    p.children.Add(this);
                }
                else
                {
                    World.AddRootLocked(go);
                }
            }
            position = world;
        }

        public void SetAsLastSibling()
        {
            lock (World.Sync)
            {
                // A root object is left where it is. Unity would move it to the end of the scene's
                // root order.
                if (parentT != null)
                {
                    parentT.children.Remove(this);
                    parentT.children.Add(this);
                }
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => rotation = rotation * Quaternion.Euler(xAngle, yAngle, zAngle);

        public IEnumerator GetEnumerator() => Children().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        internal RectTransform()
        {
            sizeDelta = new Vector2(100f, 100f);
        }

        public Vector2 sizeDelta { get; set; }
    }

    public class Renderer : Component
    {
        /// <summary>
        /// The getter returns the same Material every time, while Unity's getter makes a
        /// per-renderer copy on first use. Only Instantiate gives a clone its own Material here.
        /// </summary>
        public Material material { get; set; } = new Material();
    }

    // Only the colour is kept: nothing renders, so shader settings are taken and dropped.
    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
        public Shader shader { set { } }
        public int renderQueue { set { } }

        public void SetFloat(string property, float value) { }
        public void SetInt(string property, int value) { }
        public void SetColor(string property, Color value) { }
        public void EnableKeyword(string keyword) { }
        public void DisableKeyword(string keyword) { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a new Shader, even for a name that matches no shader. Unity returns
        /// null in that case.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    // Not a Behaviour in Unity, but it can be switched off; its box is used by Physics.Raycast.
    public class Collider : Component
    {
        bool disabled;

        public bool enabled { get => !disabled; set => disabled = !value; }

        // World-size box centred on the object's world position, turned by its yaw.
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal bool Contains(float x, float z)
        {
            Transform t = transform;
            Vector3 c = t.position;
            float yaw = t.rotation.eulerAngles.y * Mathf.Deg2Rad;
            float dx = x - c.x, dz = z - c.z;
            float cos = (float)Math.Cos(yaw), sin = (float)Math.Sin(yaw);
            float lx = dx * cos - dz * sin;
            float lz = dx * sin + dz * cos;
            const float eps = 1e-4f;
            Vector3 s = size;
            return Math.Abs(lx) <= s.x / 2 + eps && Math.Abs(lz) <= s.z / 2 + eps;
        }
    }

    // A top-down orthographic camera: screen x,y map to world x,z offsets from the camera.
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (GameObject g in World.ActiveObjects())
                {
                    if (g.CompareTag("MainCamera"))
                    {
                        Camera cam = g.GetComponent<Camera>();
                        if (cam != null && cam.enabled)
                        {
                            return cam;
                        }
                    }
                }
                return null;
            }
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 c = transform.position;
            return new Ray(new Vector3(c.x + pos.x, c.y, c.z + pos.y));
        }
    }

    public class Sprite : Object
    {
    }

    public class TextAsset : Object
    {
        readonly string content;

        public TextAsset(string text)
        {
            content = text;
        }

        public string text => content;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    // Instantiate: deep copy of a hierarchy with references inside it remapped to the copies.
    static class Cloner
    {
        static readonly ConcurrentDictionary<Type, System.Reflection.FieldInfo[]> fieldCache =
            new ConcurrentDictionary<Type, System.Reflection.FieldInfo[]>();

        internal static T Instantiate<T>(T original, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (ReferenceEquals(original, null))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                Object copy = original.ShallowCopy();
                copy.destroyed = false;
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var clones = new List<Component>();
            GameObject root = CloneTree(src, map, clones);
            root.name = src.name + "(Clone)";
            foreach (Component c in clones)
            {
                Remap(c, map);
            }
            World.AddRoot(root);
            if (place)
            {
                root.transform.position = position;
                root.transform.rotation = rotation;
            }
            foreach (Component c in clones)
            {
                World.Attach(c);
            }
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map, List<Component> clones)
        {
            Transform st = s.transform;
            var d = new GameObject(s.name, st is RectTransform ? new[] { typeof(RectTransform) } : null, false);
            d.tag = s.tag;
            d.layer = s.layer;
            d.SetActive(s.activeSelf);
            Transform dt = d.transform;
            dt.localPosition = st.localPosition;
            dt.rotation = st.rotation;
            dt.localScale = st.localScale;
            if (st is RectTransform sr)
            {
                ((RectTransform)dt).sizeDelta = sr.sizeDelta;
            }
            map[s] = d;
            map[st] = dt;
            foreach (Component c in s.Components())
            {
                if (c is Transform)
                {
                    continue;
                }
                // Every field is copied as it is, serialized or not, so lists and arrays stay
                // shared with the original and only Object and event fields are replaced
                // afterwards. Unity copies serialized fields and gives the clone its own
                // collections.
                var k = (Component)c.ShallowCopy();
                k.go = d;
                k.destroyed = false;
                if (k is MonoBehaviour mb)
                {
                    mb.started = false;
                }
                if (k is Renderer r && r.material != null)
                {
                    r.material = new Material { color = r.material.color };
                }
                lock (World.Sync)
                {
                    d.components.Add(k);
                }
                map[c] = k;
                clones.Add(k);
            }
            foreach (Transform child in st.Children())
            {
                GameObject dc = CloneTree(child.gameObject, map, clones);
                dc.transform.parentT = dt;
                lock (World.Sync)
                {
                    dt.children.Add(dc.transform);
                }
            }
            return d;
        }

        static void Remap(Component k, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(k.GetType()))
            {
                object v = f.GetValue(k);
                if (v is Object o)
                {
                    if (map.TryGetValue(o, out Object n))
                    {
                        f.SetValue(k, n);
                    }
                }
                else if (v is Events.UnityEventBase e)
                {
                    f.SetValue(k, e.Copy());
                }
            }
        }

        // Fields of the component that may hold objects or events, from its own type up to Component.
        static System.Reflection.FieldInfo[] FieldsOf(Type type)
        {
            return fieldCache.GetOrAdd(type, t =>
            {
                var list = new List<System.Reflection.FieldInfo>();
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.DeclaredOnly;
                for (Type c = t; c != null && c != typeof(Component); c = c.BaseType)
                {
                    foreach (var f in c.GetFields(flags))
                    {
                        Type ft = f.FieldType;
                        if (ft == typeof(object) || typeof(Object).IsAssignableFrom(ft)
                            || typeof(Events.UnityEventBase).IsAssignableFrom(ft))
                        {
                            list.Add(f);
                        }
                    }
                }
                return list.ToArray();
            });
        }
    }
}
