// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.SceneManagement, TMPro):
// only the members the mod calls. It holds the state the mod reads and writes and runs a plain
// player loop one frame at a time (Engine.Frame); nothing is drawn and no sound is heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // ---------------------------------------------------------------- the player loop
    /// <summary>The host's frame loop: Start, FixedUpdate, Update, coroutines, LateUpdate, destroys.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> routines = new List<Coroutine>();
        private static float fixedAcc;
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of 1/60 s (scaled by Time.timeScale).</summary>
        public static void Frame()
        {
            // Destroys asked for between frames (the host's hooks) land before this frame's updates.
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
            Time.frameCount++;
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Time.deltaTime = Time.unscaledDeltaTime * Time.timeScale;
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour b in Behaviours()) if (!b.started) { b.started = true; Send(b, "Start"); }
            fixedAcc += Time.deltaTime;
            while (fixedAcc >= Time.fixedDeltaTime - 1e-6f && Time.timeScale > 0f)
            {
                fixedAcc -= Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Behaviours()) Send(b, "FixedUpdate");
            }
            foreach (MonoBehaviour b in Behaviours()) Send(b, "Update");
            foreach (Coroutine c in routines.ToArray()) c.Step();
            routines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in Behaviours()) Send(b, "LateUpdate");
            foreach (var d in pendingDestroy.ToArray())
                if (d.at <= Time.time) { pendingDestroy.Remove(d); DestroyNow(d.obj); }
        }

        private static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in Live.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.enabled && !b.m_Destroyed) list.Add(b);
            }
            return list;
        }

        internal static void Send(Component c, string message)
        {
            if (c.m_Destroyed) return;
            Type t = c.GetType();
            if (!messages.TryGetValue((t, message), out MethodInfo m))
            {
                m = null;
                for (Type k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, Any | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(t, message)] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Added(Component c)
        {
            // An inactive object's new component gets neither Awake nor OnEnable here, and
            // SetActive never sends Awake afterwards, so it is never woken; Unity runs Awake and
            // OnEnable when the object first becomes active.
            if (!c.gameObject.activeInHierarchy) return;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
        }

        internal static void Run(Coroutine c) { routines.Add(c); c.Step(); }
        internal static void Stop(Func<Coroutine, bool> which) { foreach (Coroutine c in routines) if (which(c)) c.done = true; }

        internal static void DestroyLater(Object o, float t)
        {
            if (o is null) return;
            pendingDestroy.Add((o, Time.time + t));
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_Destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.m_Destroyed = true;
                go.transform.m_Destroyed = true;
                go.transform.SetParent(null, false);
                Live.Remove(go);
            }
            else if (o is Transform tr) DestroyNow(tr.gameObject);
            else if (o is Component c)
            {
                if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                Send(c, "OnDestroy");
                Stop(r => r.owner == c);
                c.m_Destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else o.m_Destroyed = true;
        }
    }

    // ---------------------------------------------------------------- objects and components
    public class Object
    {
        internal bool m_Destroyed;
        private static int nextId;
        private readonly int id = ++nextId;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_Destroyed;

        public static void Destroy(Object obj) => Engine.DestroyLater(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>
        /// Empty body: there are no scenes here to unload, whereas Unity moves the object to a
        /// scene that survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A copy of the object: its components' fields copied, children cloned.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = Clone(src, null);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // By the time these lines move the copy, it has already been sent Awake and OnEnable
            // at its original's position; Unity places the copy before its Awake runs.
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }
        private static GameObject Clone(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name + (parent == null ? "(Clone)" : ""));
            go.layer = src.layer;
            go.tag = src.tag;
            go.active = false;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(go);
                // Every instance field declared outside UnityEngine is copied, private or not.
                // Built-in components such as SpriteRenderer or BoxCollider2D therefore come out
                // with default values, and a field that points into the original hierarchy still
                // points there. Unity copies only serialized fields, copies built-in components'
                // state too, and repoints references inside the copied hierarchy to the copy.
                for (Type k = c.GetType(); k != null && k != typeof(Component) && k != typeof(Object); k = k.BaseType)
                    foreach (FieldInfo f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.DeclaringType.Namespace != "UnityEngine") f.SetValue(nc, f.GetValue(c));
                go.components.Add(nc);
            }
            foreach (Transform child in src.transform.children) Clone(child.gameObject, go.transform);
            go.active = src.activeSelf;
            // Only the root's components are sent Awake and OnEnable, and components on cloned
            // children get neither; Unity wakes every active component in the copy.
            if (parent == null && src.activeSelf) foreach (Component c in go.components.ToArray()) if (!(c is Transform)) Engine.Added(c);
            return go;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Live.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components) if (c is T t && !c.m_Destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object { }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            Engine.Live.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was == activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is Behaviour b && b.enabled) Engine.Send(c, value ? "OnEnable" : "OnDisable");
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            Engine.Added(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);
        public Component GetComponent(string type) => components.FirstOrDefault(c => c.GetType().Name == type && !c.m_Destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.m_Destroyed).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
            => GetComponentsInChildren<Component>(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (!includeInactive && !activeInHierarchy) return list.ToArray();
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.children) list.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

    }

    public class Component : Object
    {
        private GameObject owner;
        internal void Attach(GameObject go) => owner = go;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public Component GetComponent(string type) => owner.GetComponent(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => owner.GetComponentsInChildren(type, includeInactive);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject != null && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.Run(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) => Engine.Stop(c => c.owner == this && c.Holds(routine));
        public void Invoke(string method, float time) => StartCoroutine(Later(method, time));
        private IEnumerator Later(string method, float time)
        {
            yield return new WaitForSeconds(time);
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float waitUntil;
        private Coroutine waitFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Holds(IEnumerator e) => stack.Contains(e);

        internal void Step()
        {
            if (done) return;
            if (owner == null || !owner.gameObject.activeInHierarchy) { done = true; return; }
            if (Time.time < waitUntil) return;
            if (waitFor != null && !waitFor.done) return;
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                else if (y is Coroutine c) waitFor = c;
                return;
            }
            done = true;
        }
    }

    // ---------------------------------------------------------------- transform
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        /// <summary>
        /// Only a direct child with exactly this name matches; Unity also accepts a slash-separated
        /// path that reaches several levels down.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
    }

    // ---------------------------------------------------------------- time, random, logging
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// Engine.Frame always advances by a fixed 1/60 s of unscaled time, unlike Unity, where
        /// deltaTime follows the real length of each frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// At timeScale 1 this default gives exactly one FixedUpdate per Frame; Unity's default
        /// fixed step is 0.02 s.
        /// </summary>
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Random
    {
        /// <summary>
        /// The seed of 1 makes every run repeat the same numbers, and System.Random produces other
        /// sequences than Unity's generator, which is seeded differently on each launch.
        /// </summary>
        private static System.Random rng = new System.Random(1);
        public static void InitState(int seed) => rng = new System.Random(seed);
        public static float value => (float)rng.NextDouble();
        /// <summary>
        /// NextDouble stays below 1, so max itself is never returned; Unity's float Range can
        /// return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    public static class Debug
    {
        /// <summary>Where the engine's log goes; the host may replace it.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) => Sink("[Unity] " + message);
        public static void LogWarning(object message) => Sink("[Unity:Warning] " + message);
        public static void LogException(Exception e) => Sink("[Unity:Exception] " + e);
    }

    // ---------------------------------------------------------------- math
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;
        public const float Infinity = float.PositiveInfinity;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int f) => Math.Abs(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Exp(float p) => (float)Math.Exp(p);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Min(params float[] v) => v.Min();
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Max(params float[] v) => v.Max();
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Floor(float f) => (float)Math.Floor(f);
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp01((v - a) / (b - a));
        public static float MoveTowards(float current, float target, float maxDelta)
            => Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
        public static float DeltaAngle(float current, float target)
        {
            float d = Repeat(target - current, 360f);
            return d > 180f ? d - 360f : d;
        }
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float d = DeltaAngle(current, target);
            return -maxDelta < d && d < maxDelta ? target : MoveTowards(current, current + d, maxDelta);
        }
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 up => new Vector2(0f, 1f);
        public static Vector2 down => new Vector2(0f, -1f);
        public static Vector2 left => new Vector2(-1f, 0f);
        public static Vector2 right => new Vector2(1f, 0f);
        public float magnitude => Mathf.Sqrt(x * x + y * y);
        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? new Vector2(x / m, y / m) : zero; } }
        public void Normalize() => this = normalized;
        public void Set(float nx, float ny) { x = nx; y = ny; }
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => a + (b - a) * t;
        public static Vector2 MoveTowards(Vector2 cur, Vector2 target, float maxDelta)
        {
            Vector2 d = target - cur;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : cur + d / m * maxDelta;
        }
        public static Vector2 Reflect(Vector2 dir, Vector2 normal) => dir - 2f * Dot(dir, normal) * normal;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static float Angle(Vector2 a, Vector2 b)
        {
            float d = Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static float SignedAngle(Vector2 a, Vector2 b) => Angle(a, b) * Mathf.Sign(a.x * b.y - a.y * b.x);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => $"({x:F2}, {y:F2})";
        public string ToString(string format) => $"({x.ToString(format)}, {y.ToString(format)})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float magnitude => Mathf.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }
        public void Normalize() => this = normalized;
        public void Set(float nx, float ny, float nz) { x = nx; y = ny; z = nz; }
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 MoveTowards(Vector3 cur, Vector3 target, float maxDelta)
        {
            Vector3 d = target - cur;
            float m = d.magnitude;
            return m <= maxDelta || m == 0f ? target : cur + d / m * maxDelta;
        }
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadians, float maxMagnitude)
        {
            float angle = Angle(current, target) * Mathf.Deg2Rad;
            float mag = Mathf.MoveTowards(current.magnitude, target.magnitude, maxMagnitude);
            if (angle < 1e-6f) return target.normalized * mag;
            float t = Mathf.Min(1f, maxRadians / angle);
            Vector3 axis = Cross(current, target);
            if (axis.sqrMagnitude < 1e-12f) axis = forward;
            Vector3 dir = Quaternion.AngleAxis(angle * t * Mathf.Rad2Deg, axis) * current.normalized;
            return dir.normalized * mag;
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            axis = axis.normalized;
            float h = degrees * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(h);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(h));
        }
        // Unity applies Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z)
            => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 axis = Vector3.Cross(from, to);
            float angle = Vector3.Angle(from, to);
            if (axis.sqrMagnitude < 1e-12f) axis = angle > 90f ? Vector3.forward : Vector3.up;
            return AngleAxis(angle, axis);
        }
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Mathf.Min(Mathf.Abs(a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w), 1f);
            return dot > 0.999999f ? 0f : Mathf.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
        public Vector3 eulerAngles
        {
            get
            {
                // Inverse of Euler (Z, X, Y order), in degrees 0..360.
                float sinx = 2f * (w * x - y * z);
                float ex = Mathf.Abs(sinx) >= 1f ? Mathf.Sign(sinx) * 90f : Mathf.Asin(sinx) * Mathf.Rad2Deg;
                float ey = Mathf.Atan2(2f * (w * y + x * z), 1f - 2f * (x * x + y * y)) * Mathf.Rad2Deg;
                float ez = Mathf.Atan2(2f * (w * z + x * y), 1f - 2f * (x * x + z * z)) * Mathf.Rad2Deg;
                return new Vector3(Mathf.Repeat(ex, 360f), Mathf.Repeat(ey, 360f), Mathf.Repeat(ez, 360f));
            }
            set => this = Euler(value);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(a, b, t); }
        public static Color LerpUnclamped(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public static Color operator *(float d, Color c) => c * d;
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator /(Color c, float d) => new Color(c.r / d, c.g / d, c.b / d, c.a / d);
        /// <summary>
        /// This is exact component-wise equality, so nearly equal colors differ here; Unity's Color
        /// == compares within a small tolerance.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => r.GetHashCode() ^ g.GetHashCode() << 2 ^ b.GetHashCode() >> 2 ^ a.GetHashCode() >> 1;
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color32(Color c) => new Color32(
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
            (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 min => new Vector2(x, y);
        public Vector2 max => new Vector2(x + width, y + height);
        public Vector2 size => new Vector2(width, height);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        /// <summary>
        /// z is not checked, so only x and y decide; Unity's Bounds.Contains checks all three axes.
        /// </summary>
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
    }

    // ---------------------------------------------------------------- rendering (kept, not drawn)
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A pixel buffer.</summary>
    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = colors[i]; }
        /// <summary>
        /// Empty body: pixels written by SetPixel are already in the array and nothing is uploaded,
        /// whereas Unity needs Apply before a change reaches the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    /// <summary>Image bytes to a texture; this engine reads no image format, so a byte blob fails.</summary>
    public static class ImageConversion
    {
        /// <summary>
        /// tex is left unchanged; Unity decodes PNG or JPG bytes into the texture and returns true.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => Create(texture, rect, pivot, pixelsPerUnit);
    }
    public enum SpriteMeshType { FullRect, Tight }

    public static class SortingLayer
    {
        private static readonly List<string> names = new List<string> { "Default" };
        public static int NameToID(string name)
        {
            int i = names.IndexOf(name);
            if (i < 0) { names.Add(name); i = names.Count - 1; }
            return i;
        }
    }

    public class Renderer : Component
    {
        private bool on = true;
        public bool enabled { get => on; set => on = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// This is a box at the position, sized by lossyScale, whatever sprite is set; Unity's
        /// renderer bounds follow the drawn geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }


    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
    }

    /// <summary>A mask sprite; kept, not drawn.</summary>
    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
        public float alphaCutoff { get; set; } = 0.5f;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Unity's camera defaults to an orthographic size of 5, and its aspect follows the screen
        /// rather than a stored value.
        /// </summary>
        public float orthographicSize { get; set; } = 20f;
        public float aspect { get; set; } = 16f / 9f;
        public bool orthographic { get; set; } = true;
    }

    // ---------------------------------------------------------------- sound
    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };
    }

    /// <summary>Keeps what it was asked to play (Played), nothing is heard.</summary>
    public class AudioSource : Behaviour
    {
        public static Action<AudioSource, AudioClip, float> OnPlay;
        public readonly List<(AudioClip clip, float volume, float pitch, float time)> Played = new List<(AudioClip, float, float, float)>();
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            Played.Add((c, volume * volumeScale, pitch, Time.time));
            OnPlay?.Invoke(this, c, volume * volumeScale);
        }
    }

    // ---------------------------------------------------------------- physics
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        private static readonly Dictionary<string, int> layers = new Dictionary<string, int>
        { { "Default", 0 }, { "TransparentFX", 1 }, { "Ignore Raycast", 2 }, { "Water", 4 }, { "UI", 5 }, { "Player", 8 }, { "Projectile", 9 }, { "IgnorePlayer", 10 }, { "IgnoreMap", 11 }, { "BackgroundObject", 12 } };
        public static int NameToLayer(string name) => layers.TryGetValue(name, out int l) ? l : -1;
        public static int GetMask(params string[] names)
        {
            int m = 0;
            foreach (string n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    /// <summary>A body; the map's moving pieces carry one so carving leaves them whole.</summary>
    public class Rigidbody2D : Component
    {
        /// <summary>
        /// Nothing simulates bodies here, so no gravity, velocity or collision response ever moves
        /// them; Unity's physics would move a non-kinematic body.
        /// </summary>
        public bool isKinematic { get; set; }
    }
    public enum ForceMode2D { Force, Impulse }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        internal Vector2 Center => transform.TransformPoint(offset);
        /// <summary>Distance from p to the shape's surface (0 inside) and the closest point.</summary>
        internal abstract float Distance(Vector2 p, out Vector2 closest);
        /// <summary>Where the ray first enters the shape, or -1.</summary>
        internal abstract float Ray(Vector2 origin, Vector2 dir, float max, out Vector2 normal);
        public Bounds bounds { get { Vector2 e = Extents(); return new Bounds(Center, new Vector3(e.x * 2f, e.y * 2f, 0f)); } }
        internal abstract Vector2 Extents();
        public Vector2 ClosestPoint(Vector2 p) { Distance(p, out Vector2 c); return c; }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        private Vector2 Half => Vector2.Scale(size, transform.lossyScale) * 0.5f;
        private Vector2 ToLocal(Vector2 p) => Quaternion.Inverse(transform.rotation) * (Vector3)(p - Center);
        internal override float Distance(Vector2 p, out Vector2 closest)
        {
            Vector2 l = ToLocal(p), h = new Vector2(Mathf.Abs(Half.x), Mathf.Abs(Half.y));
            var c = new Vector2(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y));
            closest = Center + (Vector2)(transform.rotation * (Vector3)c);
            return (l - c).magnitude;
        }
        internal override float Ray(Vector2 origin, Vector2 dir, float max, out Vector2 normal)
        {
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector2 o = inv * (Vector3)(origin - Center), d = inv * (Vector3)dir;
            Vector2 h = new Vector2(Mathf.Abs(Half.x), Mathf.Abs(Half.y));
            float tMin = 0f, tMax = max;
            int axis = -1;
            for (int i = 0; i < 2; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (Mathf.Abs(o[i]) > h[i]) { normal = Vector2.zero; return -1f; } continue; }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; axis = i; }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) { normal = Vector2.zero; return -1f; }
            }
            Vector2 n = Vector2.zero;
            if (axis >= 0) n[axis] = -Mathf.Sign(d[axis]);
            else n = -dir;
            normal = (Vector2)(transform.rotation * (Vector3)n);
            return tMin;
        }
        internal override Vector2 Extents() => new Vector2(Mathf.Abs(Half.x), Mathf.Abs(Half.y));
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;
        private float R => radius * Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y));
        internal override float Distance(Vector2 p, out Vector2 closest)
        {
            Vector2 d = p - Center;
            float m = d.magnitude;
            closest = m <= R ? p : Center + d / m * R;
            return Mathf.Max(0f, m - R);
        }
        internal override float Ray(Vector2 origin, Vector2 dir, float max, out Vector2 normal)
        {
            Vector2 o = origin - Center;
            float b = Vector2.Dot(o, dir), c = o.sqrMagnitude - R * R, disc = b * b - c;
            normal = Vector2.zero;
            if (c <= 0f) { normal = -dir; return 0f; }
            if (disc < 0f) return -1f;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f || t > max) return -1f;
            normal = (o + dir * t).normalized;
            return t;
        }
        internal override Vector2 Extents() => new Vector2(R, R);
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Vector2 point { get; internal set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    /// <summary>Ray and overlap queries against the live colliders (box and circle), with layer masks.</summary>
    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public const int DefaultRaycastLayers = ~(1 << 2);

        private static IEnumerable<Collider2D> Colliders(int mask)
            => Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0);

        public static RaycastHit2D[] RaycastAll(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            Vector2 dir = direction.normalized;
            var hits = new List<RaycastHit2D>();
            foreach (Collider2D c in Colliders(layerMask))
            {
                float t = c.Ray(origin, dir, distance, out Vector2 n);
                if (t < 0f || t > distance) continue;
                hits.Add(new RaycastHit2D { collider = c, point = origin + dir * t, normal = n, distance = t });
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => RaycastAll(origin, direction, distance, layerMask).FirstOrDefault();
        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
            => Fill(RaycastAll(origin, direction, distance, layerMask), results);

        public static Collider2D[] OverlapCircleAll(Vector2 point, float radius, int layerMask = DefaultRaycastLayers)
            => Colliders(layerMask).Where(c => c.Distance(point, out _) <= radius).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers)
            => Fill(OverlapCircleAll(point, radius, layerMask), results);

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }
}

// The mod imports these namespaces but calls nothing in them.
namespace UnityEngine.SceneManagement
{
    internal static class SceneManagementNamespace { }
}

namespace UnityEngine.UI
{
    internal static class UINamespace { }
}

namespace TMPro
{
    internal static class TMProNamespace { }
}
