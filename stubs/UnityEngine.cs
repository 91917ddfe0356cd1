/*
 * Stand-in for the engine's object model (UnityEngine), written from the plug-in's callers: objects
 * and their destruction, the GameObject / Transform tree, components, behaviours with their messages
 * (Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnGUI, OnDestroy, OnApplicationQuit) and
 * coroutines, time, the screen, resources, physics queries against box colliders, and the plain
 * render objects (Mesh, Material, Shader, Texture2D, Light, renderers) that keep what is set on them.
 * Nothing is drawn. PlayerLoop.RunFrame is the one call the host adds: it runs one frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = --_nextId;
        private string _name = "";
        internal bool Dead;

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        public static bool operator ==(Object x, Object y)
        {
            bool xn = x is null || x.Dead, yn = y is null || y.Dead;
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.Dead; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Dead; }
        public override int GetHashCode() { return _id; }

        /// <summary>Destroys at the end of the frame, as the engine does.</summary>
        public static void Destroy(Object obj) { if (obj) World.Doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) { World.Kill(obj); }
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored and results follow the order in which their GameObjects were
        /// created, whereas Unity sorts by instance ID when asked.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in World.Objects.ToArray())
            {
                if (go.Dead || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.Parts) if (!c.Dead && c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject, which this stub never does.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Parts = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Go = this;
            Parts.Add(transform);
            World.Objects.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return !Dead && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            World.Activation(this, () => _activeSelf = value);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Go = this;
            Parts.Add(c);
            if (c is MonoBehaviour mb) World.Behaviours.Add(mb);
            if (activeInHierarchy) World.Wake(c);
            return c;
        }

        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Component : Object
    {
        internal GameObject Go;
        public GameObject gameObject { get { return Go; } }
        public Transform transform { get { return Go.transform; } }
        public override string name { get { return Go != null ? Go.name : base.name; } set { if (Go != null) Go.name = value; else base.name = value; } }
        /// <summary>
        /// Compares the strings only; Unity reports an error when the tag is not defined in the
        /// project.
        /// </summary>
        public bool CompareTag(string t) { return Go.tag == t; }

        public T GetComponent<T>()
        {
            foreach (Component c in Go.Parts) if (!c.Dead && c is T t) return t;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (t.Dead || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            foreach (Component c in t.gameObject.Parts) if (!c.Dead && c is T x) found.Add(x);
            foreach (Transform child in t.Children.ToArray()) Collect(child, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { return _parent == null ? this : _parent.root; } }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
        /// <summary>
        /// Matches direct children by exact name only; Unity also accepts a slash-separated path
        /// into deeper children.
        /// </summary>
        public Transform Find(string n) { return Children.FirstOrDefault(c => c.name == n); }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value.x, value.y, value.z); } }
        public Vector3 lossyScale { get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); } }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent == null ? v : _parent.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = (_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition;
            v = Quaternion.Inverse(localRotation) * v;
            Vector3 s = localScale;
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            World.Activation(gameObject, () =>
            {
                if (_parent != null) _parent.Children.Remove(this);
                _parent = p;
                if (p != null) p.Children.Add(this);
            });
            if (!worldPositionStays) return;
            position = wp;
            rotation = wr;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (!Awoken || Go == null || !Go.activeInHierarchy) return;
                World.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled { get { return _enabled && Go != null && Go.activeInHierarchy; } }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Steps = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts even on an inactive GameObject; Unity refuses there and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { Owner = this };
            co.Steps.Push(routine);
            World.Step(co);
            if (!co.Done) World.Routines.Add(co);
            return co;
        }
    }

    /// <summary>The host's one call: it runs a frame.</summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            GuiLoop.BeginFrame();
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in World.Behaviours.ToArray())
                if (!b.Dead && !b.Started && b.isActiveAndEnabled) { b.Started = true; World.Send(b, "Start"); }
            World.SendAll("Update");
            foreach (Coroutine co in World.Routines.ToArray())
            {
                if (co.Done || co.Owner == null || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                World.Step(co);
            }
            World.Routines.RemoveAll(c => c.Done);
            World.SendAll("LateUpdate");
            World.Reap();
            var gui = new List<Action>();
            foreach (MonoBehaviour b in World.Behaviours.ToArray())
            {
                MethodInfo m = World.Message(b.GetType(), "OnGUI");
                if (m != null && b.isActiveAndEnabled) { MonoBehaviour tb = b; gui.Add(() => { if (tb.isActiveAndEnabled) World.Call(tb, m); }); }
            }
            GuiLoop.Run(gui);
            World.Reap();
        }
    }

    public static class Application
    {
        /// <summary>
        /// Only sends OnApplicationQuit, and the frames go on; Unity ends the player.
        /// </summary>
        public static void Quit() { World.SendAll("OnApplicationQuit"); }
    }

    /// <summary>The live objects and the sending of messages to behaviours.</summary>
    internal static class World
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Message(Type t, string name)
        {
            if (Messages.TryGetValue((t, name), out MethodInfo m)) return m;
            for (Type x = t; m == null && x != null && x != typeof(MonoBehaviour); x = x.BaseType)
                m = x.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Messages[(t, name)] = m;
        }

        internal static void Call(MonoBehaviour b, MethodInfo m)
        {
            try
            {
                object r = m.Invoke(b, null);
                if (r is IEnumerator e) b.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Send(Behaviour b, string name)
        {
            if (!(b is MonoBehaviour mb)) return;
            MethodInfo m = Message(b.GetType(), name);
            if (m != null) Call(mb, m);
        }

        internal static void SendAll(string name)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (!b.Dead && b.isActiveAndEnabled && (b.Started || name == "OnApplicationQuit")) Send(b, name);
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (!b.Awoken) { b.Awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.Dead && b.Go.activeInHierarchy) Send(b, "OnEnable");
        }

        /// <summary>Runs a change of activity or parent and sends OnEnable / OnDisable to what it turned.</summary>
        internal static void Activation(GameObject root, Action change)
        {
            var tree = root.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).ToList();
            var before = tree.Select(g => g.activeInHierarchy).ToList();
            change();
            for (int i = 0; i < tree.Count; i++)
            {
                bool now = tree[i].activeInHierarchy;
                if (now == before[i]) continue;
                foreach (Component c in tree[i].Parts.ToArray())
                {
                    if (c.Dead) continue;
                    if (now) Wake(c);
                    else if (c is Behaviour b && b.enabled && b.Awoken) Send(b, "OnDisable");
                }
            }
        }

        internal static void Step(Coroutine co)
        {
            while (co.Steps.Count > 0)
            {
                IEnumerator top = co.Steps.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Done = true; return; }
                if (!more) { co.Steps.Pop(); continue; }
                // Only a yielded IEnumerator is run to its end before this one resumes; any other
                // value, including a Coroutine, waits one frame, whereas Unity waits for a yielded
                // Coroutine to finish.
                if (top.Current is IEnumerator inner) { co.Steps.Push(inner); continue; }
                return;
            }
            co.Done = true;
        }

        internal static void Reap()
        {
            while (Doomed.Count > 0)
            {
                Object o = Doomed[0];
                Doomed.RemoveAt(0);
                Kill(o);
            }
        }

        /// <summary>
        /// Destroying a Transform destroys its whole GameObject here; Unity refuses to destroy a
        /// Transform and logs an error.
        /// </summary>
        internal static void Kill(Object o)
        {
            if (o is null || o.Dead) return;
            if (o is GameObject go)
            {
                foreach (Transform t in go.GetComponentsInChildren<Transform>(true).Reverse())
                {
                    foreach (Component c in t.gameObject.Parts.ToArray()) KillPart(c);
                    t.gameObject.Dead = true;
                    Objects.Remove(t.gameObject);
                }
                Transform p = go.transform.parent;
                if (p != null) p.Children.Remove(go.transform);
            }
            else if (o is Transform tr) Kill(tr.gameObject);
            else if (o is Component c) { KillPart(c); c.Go.Parts.Remove(c); }
            else o.Dead = true;
        }

        private static void KillPart(Component c)
        {
            if (c.Dead) return;
            if (c is Behaviour b && b.Awoken)
            {
                if (b.enabled && b.Go.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            c.Dead = true;
            if (c is MonoBehaviour mb) { Behaviours.Remove(mb); foreach (Coroutine co in Routines) if (co.Owner == mb) co.Done = true; }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        /// <summary>
        /// There is no time scale here, so the unscaled values always equal the scaled ones.
        /// </summary>
        public static float unscaledTime { get { return time; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        internal static void Advance(float dt) { frameCount++; deltaTime = dt; time += dt; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes; Unity reports the actual screen or window.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
        public static void LogException(Exception e) { Console.Error.WriteLine("Exception: " + e); }
    }

    /// <summary>The game's resources, registered by the stand-in game under their folder.</summary>
    public static class Resources
    {
        private static readonly Dictionary<string, List<Object>> Folders = new Dictionary<string, List<Object>>();
        /// <summary>
        /// Add has no counterpart in Unity's Resources, which loads from the project's Resources
        /// folders.
        /// </summary>
        public static void Add(string path, Object asset)
        {
            if (!Folders.TryGetValue(path, out List<Object> list)) Folders[path] = list = new List<Object>();
            list.Add(asset);
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            return Folders.Where(f => f.Key == path || f.Key.StartsWith(path.TrimEnd('/') + "/", StringComparison.Ordinal))
                .SelectMany(f => f.Value).Where(o => o).OfType<T>().ToArray();
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// A fixed name table; Unity reads layer names from the project's settings.
        /// </summary>
        private static readonly string[] Names = new string[32];
        static LayerMask()
        {
            Names[0] = "Default"; Names[1] = "TransparentFX"; Names[2] = "Ignore Raycast"; Names[4] = "Water"; Names[5] = "UI";
            Names[16] = "PhysGrabObject"; Names[17] = "PhysGrabObjectCart"; Names[18] = "PhysGrabObjectHinge"; Names[19] = "StaticGrabObject";
            Names[20] = "Player"; Names[21] = "Enemy";
        }
        public static int NameToLayer(string layerName) { return Array.IndexOf(Names, layerName); }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public struct RaycastHit
    {
        internal Collider Hit;
        public Collider collider { get { return Hit; } }
        public float distance { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 point { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds { get { return Corners.World(transform, new Bounds(center, size)); } }
    }

    internal static class Corners
    {
        /// <summary>The world-axis box around a local box's eight corners.</summary>
        internal static Bounds World(Transform t, Bounds local)
        {
            Vector3 mn = local.min, mx = local.max;
            var b = new Bounds(t.TransformPoint(mn), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(t.TransformPoint(new Vector3((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z)));
            return b;
        }
    }

    /// <summary>Queries against the active box colliders' world bounds.</summary>
    public static class Physics
    {
        public static bool queriesHitTriggers = true;

        private static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) yield return c;
        }

        /// <summary>
        /// Each collider is tested by its world axis-aligned bounds, so a rotated box counts as the
        /// box around it and a plain Collider counts as a point; Unity tests the actual shape.
        /// </summary>
        private static bool Overlaps(Vector3 center, Vector3 half, Quaternion q, Bounds b)
        {
            Vector3[] a = { q * Vector3.right, q * Vector3.up, q * Vector3.forward };
            Vector3[] w = { Vector3.right, Vector3.up, Vector3.forward };
            var axes = new List<Vector3>(a);
            axes.AddRange(w);
            foreach (Vector3 x in a) foreach (Vector3 y in w) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            Vector3 d = b.center - center, e = b.extents;
            foreach (Vector3 l in axes)
            {
                float ra = Mathf.Abs(Vector3.Dot(a[0], l)) * half.x + Mathf.Abs(Vector3.Dot(a[1], l)) * half.y + Mathf.Abs(Vector3.Dot(a[2], l)) * half.z;
                float rb = Mathf.Abs(l.x) * e.x + Mathf.Abs(l.y) * e.y + Mathf.Abs(l.z) * e.z;
                if (Mathf.Abs(Vector3.Dot(d, l)) >= ra + rb - 1e-5f) return false;
            }
            return true;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { return Live(layermask, queryTriggerInteraction).Any(c => Overlaps(center, halfExtents, orientation, c.bounds)); }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int mask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { return Live(mask, queryTriggerInteraction).Where(c => Overlaps(center, halfExtents, orientation, c.bounds)).ToArray(); }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask)
        { return OverlapBoxNonAlloc(center, halfExtents, results, orientation, mask, QueryTriggerInteraction.UseGlobal); }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction)) { if (n == results.Length) break; results[n++] = c; }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Live(layerMask, queryTriggerInteraction).Any(c =>
            {
                Bounds b = c.bounds;
                Vector3 mn = b.min, mx = b.max;
                var p = new Vector3(Mathf.Clamp(position.x, mn.x, mx.x), Mathf.Clamp(position.y, mn.y, mx.y), Mathf.Clamp(position.z, mn.z, mx.z));
                return (p - position).sqrMagnitude <= radius * radius;
            });
        }

        private static bool Ray(Vector3 o, Vector3 dir, Bounds b, out float dist, out Vector3 normal)
        {
            dist = 0f; normal = Vector3.zero;
            float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(dir[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / dir[i], t2 = (mx[i] - o[i]) / dir[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tin) { tin = near; normal = Vector3.zero; Vector3 n = Vector3.zero; n[i] = dir[i] > 0 ? -1f : 1f; normal = n; }
                tout = Mathf.Min(tout, far);
            }
            // A ray that starts inside a collider does not hit it, as in the engine.
            if (tin > tout || tin < 0f) return false;
            dist = tin;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool any = false;
            foreach (RaycastHit h in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
                if (!any || h.distance < hitInfo.distance) { hitInfo = h; any = true; }
            return any;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int n = 0;
            foreach (RaycastHit h in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction)) { if (n == results.Length) break; results[n++] = h; }
            return n;
        }

        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            foreach (Collider c in Live(mask, q))
                if (Ray(origin, dir, c.bounds, out float d, out Vector3 n) && d <= maxDistance)
                    yield return new RaycastHit { Hit = c, distance = d, normal = n, point = origin + dir * d };
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get { return Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera")); } }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightRenderMode renderMode { get; set; }
        public LightShadows shadows { get; set; }
        public LightType type { get; set; } = LightType.Point;
    }

    public sealed class LODGroup : Component { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        /// <summary>Visible while it is active: nothing is drawn here.</summary>
        public bool isVisible { get { return enabled && gameObject.activeInHierarchy; } }
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? Corners.World(transform, f.sharedMesh.bounds) : new Bounds(transform.position, Vector3.zero);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private int[] _triangles = new int[0];
        private IndexFormat _format = IndexFormat.UInt16;

        public IndexFormat indexFormat { get { return _format; } set { _format = value; } }
        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set
            {
                if (_format == IndexFormat.UInt16 && value.Length > 65535) { Debug.LogError("Mesh.vertices is too large: " + value.Length + " vertices with 16-bit indices."); return; }
                _vertices = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        /// <summary>
        /// Assigning triangles leaves bounds as they were; Unity recalculates them on this
        /// assignment.
        /// </summary>
        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set
            {
                foreach (int i in value) if (i < 0 || i >= _vertices.Length) { Debug.LogError("Mesh.triangles: an index is out of the vertex range."); return; }
                _triangles = (int[])value.Clone();
            }
        }
        public int vertexCount { get { return _vertices.Length; } }
        public Bounds bounds { get; set; }
        public bool Dynamic { get; private set; }

        public void MarkDynamic() { Dynamic = true; }
        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept; Unity stores UVs for each channel.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = (Vector2[])uvs.Clone(); }
        /// <summary>
        /// The submesh index is ignored and the whole triangle list is replaced; Unity sets only
        /// the given submesh.
        /// </summary>
        public void SetTriangles(List<int> tris, int submesh) { triangles = tris.ToArray(); }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Does nothing; in Unity it uploads the mesh and, with true, frees its readable copy so
        /// later reads fail.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_Color", "_MainTex" } },
        };
        internal HashSet<int> Properties = new HashSet<int>();

        /// <summary>The built-in shaders this stand-in knows; any other name is not found.</summary>
        public static Shader Find(string name)
        {
            if (!Known.TryGetValue(name, out string[] props)) return null;
            // Each call makes a new Shader, so two finds of one name are not ==; Unity returns the
            // same shader.
            var s = new Shader { name = name };
            foreach (string p in props) s.Properties.Add(PropertyToID(p));
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        public readonly HashSet<string> Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        public bool HasProperty(int nameID) { return shader != null && shader.Properties.Contains(nameID); }
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public void SetColor(int nameID, Color value) { _values[nameID] = value; }
        public Color GetColor(int nameID) { return _values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white; }
        public void SetFloat(int nameID, float value) { _values[nameID] = value; }
        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public void SetTexture(int nameID, Texture value) { _values[nameID] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public Texture GetTexture(int nameID) { return _values.TryGetValue(nameID, out object v) ? v as Texture : null; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public void EnableKeyword(string keyword) { Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Keywords.Remove(keyword); }
        public void SetOverrideTag(string tag, string val) { _tags[tag] = val; }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { format = textureFormat; Reinitialize(width, height); }

        public TextureFormat format { get; private set; }
        public int Applied { get; private set; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4); _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); _white.Apply(); }
                return _white;
            }
        }

        public bool Reinitialize(int w, int h)
        {
            base.width = w;
            base.height = h;
            _pixels = new Color[w * h];
            return true;
        }
        /// <summary>
        /// Outside pixels are dropped whatever wrapMode is; Unity wraps or clamps them by wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color; }
        /// <summary>
        /// Always clamps, ignoring wrapMode; Unity repeats or clamps by it.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, width - 1);
            y = Mathf.Clamp(y, 0, height - 1);
            return _pixels[y * width + x];
        }
        /// <summary>
        /// A shorter array fills only the first pixels; Unity rejects an array that is too short.
        /// </summary>
        public void SetPixels(Color[] colors) { Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length)); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < colors.Length && i < _pixels.Length; i++) _pixels[i] = colors[i]; }
        public Color32[] GetPixels32() { return _pixels.Select(c => (Color32)c).ToArray(); }
        public void Apply() { Applied++; }
        /// <summary>
        /// Both arguments are ignored, so pixels stay readable; in Unity, true for
        /// makeNoLongerReadable leaves the texture unreadable afterwards.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { Applied++; }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}
