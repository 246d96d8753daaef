// Stand-in for the Unity engine (UnityEngine, TMPro): objects, components and the frame loop that
// the game and its plugins run in. No graphics or physics; only what the game and the plugin call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public int GetInstanceID() => id;

        // Unity's rule: a destroyed object equals null and is false.
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        /// <summary>
        /// worldPositionStays is ignored here: the copy always keeps its local position under the
        /// new parent, whereas Unity with true keeps the original's world position.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false) => Copy(original, parent, null);
        public static GameObject Instantiate(GameObject original, Vector3 position) => Copy(original, null, position);

        static GameObject Copy(GameObject original, Transform parent, Vector3? position)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = original.CopyTree(parent, map);
            copy.name = original.name + "(Clone)";
            if (position is Vector3 at) copy.transform.position = at;
            foreach (Component c in map.Values.OfType<Component>()) c.Remap(map);
            copy.Activate();
            return copy;
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) { c.gameObject.components.Remove(c); c.Destroyed(); }
            else o.destroyed = true;
        }

        /// <summary>
        /// Destroys at once in this stub; Unity's Destroy waits until the end of the current frame,
        /// so there the object still counts as alive until then.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        /// <summary>
        /// Does nothing in this stub; Unity keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public GameObject gameObject => this;

        /// <summary>
        /// Unity names a GameObject made without a name "New Game Object"; this stub's default is
        /// "GameObject".
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            // Only Awake is sent on activation; unlike Unity, this stub never sends OnEnable or
            // OnDisable, and deactivating sends nothing to behaviours.
            if (value) Activate();
        }

        // Awake for every behaviour that has not had it, once the object is active in the scene.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToList()) if (c is MonoBehaviour m) m.Wake();
            foreach (Transform child in transform.children.ToList()) child.gameObject.Activate();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy && c is MonoBehaviour m) m.Wake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.OfType<T>());
                foreach (Transform child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        internal GameObject CopyTree(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every instance field is copied, private and non-serialized ones included, while
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // defaults.
                foreach (FieldInfo f in Component.FieldsOf(c.GetType())) f.SetValue(nc, f.GetValue(c));
                nc.go = copy;
                copy.components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in transform.children) child.gameObject.CopyTree(copy.transform, map);
            return copy;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToList()) c.Destroyed();
            transform.SetParent(null, false);
            All.Remove(this);
            destroyed = true;
        }

        // One frame: Start once, then Update, for every active behaviour.
        internal static void Frame()
        {
            foreach (GameObject g in All.ToList())
                if (!g.destroyed && g.activeInHierarchy)
                    foreach (MonoBehaviour m in g.components.OfType<MonoBehaviour>().ToList())
                        if (!m.destroyed && m.awoken) m.Tick();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] FieldsOf(Type t)
        {
            if (fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (Type k = t; k != typeof(Component) && k != null; k = k.BaseType)
                list.AddRange(k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return fields[t] = list.ToArray();
        }

        // References into the copied hierarchy point at the copy, as Unity's Instantiate does.
        internal void Remap(Dictionary<Object, Object> map)
        {
            if (this is Transform) return;
            foreach (FieldInfo f in FieldsOf(GetType()))
                if (f.GetValue(this) is Object o && map.TryGetValue(o, out Object to)) f.SetValue(this, to);
        }

        internal virtual void Destroyed() => destroyed = true;
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        static MethodInfo Message(Type t, string name)
        {
            if (messages.TryGetValue((t, name), out var m)) return m;
            for (Type k = t; m == null && k != typeof(MonoBehaviour); k = k.BaseType)
                m = k.GetMethod(name, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(t, name)] = m;
        }

        internal void Send(string name) => Message(GetType(), name)?.Invoke(this, null);

        internal void Wake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Send("Awake");
        }

        internal void Tick()
        {
            if (!started) { started = true; Send("Start"); }
            if (!destroyed) Send("Update");
        }

        internal override void Destroyed()
        {
            if (destroyed) return;
            base.Destroyed();
            if (awoken) Send("OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 position
        {
            // Only offsets are added up; Unity's Transform also applies the parents' rotation and
            // scale, which this stub does not have.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized { get { float m = magnitude; return m > 1e-6f ? this / m : zero; } }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Clamp(float v, float min, float max) => Math.Max(min, Math.Min(max, v));
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float unscaledTime => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Stays at 0.02 unless something in this assembly sets it; in Unity it is the measured
        /// length of the last frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
    }
}

namespace TMPro
{
    public class TMP_Text { public string text { get; set; } = ""; }
    public class TextMeshProUGUI : TMP_Text { }
}
