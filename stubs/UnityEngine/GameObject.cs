/*
 * Stand-in for the Unity engine: game objects, components, the transform hierarchy and the
 * messages the engine sends to scripts (Awake, OnEnable, Start, Update, LateUpdate, OnGUI,
 * OnDisable, OnDestroy), called on the declared methods themselves so that patches on them run.
 * Not the engine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's primitive kinds, and the numbers differ: Cube is 1 here while Unity's
    /// enum gives it 3, so casting ints to or from this enum does not match the engine.
    /// </summary>
    public enum PrimitiveType { Sphere, Cube }

    public sealed class GameObject : Object
    {
        /// <summary>Every live game object, in creation order.</summary>
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Sends OnEnable/OnDisable (and a first Awake) down the part of the tree whose state changes.</summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            var before = Subtree().Select(g => (g, g.activeInHierarchy)).ToList();
            _active = value;
            foreach (var (g, was) in before)
                if (was != g.activeInHierarchy)
                    foreach (var c in g.components.ToList())
                        if (c is MonoBehaviour m) { if (!was) m.Activate(); else if (m.enabled && m.awake) Messages.Send(m, "OnDisable"); }
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var g in child.gameObject.Subtree()) yield return g;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            if (c is MonoBehaviour m && activeInHierarchy) m.Activate();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => transform.GetComponentsInChildren(includeInactive, results);

        /// <summary>A unit primitive with a mesh, a renderer and a box collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every kind, Sphere included, gets the same unit box mesh and a BoxCollider; Unity
            // gives a Sphere a sphere mesh and a SphereCollider.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one);
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        /// <summary>A deep copy: children and components, with references inside the copied tree pointed at the copies.</summary>
        internal override Object Clone() => CloneAt(transform.position, transform.rotation);
        internal GameObject CloneAt(Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(this, null, map);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var c in map.Values.OfType<Component>()) Remap(c, map);
            foreach (var g in copy.Subtree())
                if (g.activeInHierarchy)
                    foreach (var m in g.components.OfType<MonoBehaviour>().ToList()) m.Activate();
            return copy;
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(parent == null ? source.name + "(Clone)" : source.name) { layer = source.layer, _active = source._active, tag = source.tag };
            map[source] = g;
            var t = g.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            if (parent != null) t.SetParent(parent, false);
            map[source.transform] = t;
            foreach (var c in source.components.Skip(1))
            {
                var copy = c.CopyForClone();
                copy.gameObject = g;
                g.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children.ToList()) CloneTree(child.gameObject, t, map);
            return g;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var type = c.GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields typed as an Object, or as an array of them, are pointed at the
                    // copies; a List of Objects keeps pointing at the originals, whereas Unity's
                    // Instantiate also remaps references held in serialized lists.
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out var to)) f.SetValue(c, to);
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(c) is Array a)
                    {
                        var b = (Array)a.Clone();
                        for (var i = 0; i < b.Length; i++) if (b.GetValue(i) is Object e && map.TryGetValue(e, out var te)) b.SetValue(te, i);
                        f.SetValue(c, b);
                    }
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        /// <summary>Called once when the component joins its game object.</summary>
        internal virtual void Added() { }
        /// <summary>A field-by-field copy for Instantiate; a type with its own collections overrides it.</summary>
        internal virtual Component CopyForClone() => (Component)Clone();

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Above(includeInactive).SelectMany(g => g.components.OfType<T>()).FirstOrDefault();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Above(includeInactive).SelectMany(g => g.components.OfType<T>())); }

        private IEnumerable<GameObject> Below(bool includeInactive) => Walk(gameObject, includeInactive);
        private static IEnumerable<GameObject> Walk(GameObject g, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) yield break;
            yield return g;
            foreach (var child in g.transform.children.ToList())
                foreach (var d in Walk(child.gameObject, includeInactive)) yield return d;
        }
        private IEnumerable<GameObject> Above(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awake;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour m && awake && gameObject.activeInHierarchy && !destroyed)
                    Messages.Send(m, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Routine> routines = new();
        internal List<(string name, float at, float rate)> invokes = new();

        internal override Component CopyForClone()
        {
            var copy = (MonoBehaviour)base.CopyForClone();
            copy.routines = new();
            copy.invokes = new();
            copy.awake = copy.started = false;
            return copy;
        }

        /// <summary>Awake once, then OnEnable when enabled: as the engine does when the object turns active.</summary>
        internal void Activate()
        {
            if (!awake) { awake = true; Messages.Send(this, "Awake"); }
            if (enabled && !destroyed && gameObject.activeInHierarchy) Messages.Send(this, "OnEnable");
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts whether or not the game object is active; Unity refuses to start a coroutine
            // on an inactive game object and logs an error instead.
            var r = new Routine(this, routine, null);
            routines.Add(r);
            r.Step(Wait.Frame);
            return r.handle;
        }
        public Coroutine StartCoroutine(string methodName)
        {
            var m = Messages.Find(GetType(), methodName);
            // A name with no parameterless method gives a null MethodInfo here, so this call
            // throws; Unity only logs an error that the coroutine could not be started.
            var r = new Routine(this, (IEnumerator)m.Invoke(this, null), methodName);
            routines.Add(r);
            r.Step(Wait.Frame);
            return r.handle;
        }
        public void StopCoroutine(string methodName) { foreach (var r in routines.Where(r => r.method == methodName)) r.done = true; }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal Routine routine; }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    internal enum Wait { Frame, EndOfFrame }

    /// <summary>A running coroutine: the iterators it is inside, and what it waits for.</summary>
    internal sealed class Routine
    {
        internal readonly MonoBehaviour owner;
        internal readonly string method;
        internal readonly Coroutine handle = new();
        private readonly Stack<IEnumerator> _stack = new();
        internal bool done;
        private Wait _wait;
        private float _until;
        private Routine _inner;

        internal Routine(MonoBehaviour owner, IEnumerator body, string method)
        {
            this.owner = owner;
            this.method = method;
            handle.routine = this;
            _stack.Push(body);
        }

        /// <summary>Runs the coroutine on to its next yield when what it waits for has come.</summary>
        internal void Step(Wait point)
        {
            if (done || _wait != point || Time.time < _until || (_inner != null && !_inner.done)) return;
            _inner = null;
            while (_stack.Count > 0)
            {
                var top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Messages.Report(owner, "coroutine", e); done = true; return; }
                if (!more) { _stack.Pop(); continue; }
                _until = 0f;
                _wait = Wait.Frame;
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); continue;
                    case WaitForSeconds w: _until = Time.time + w.seconds; break;
                    case WaitForEndOfFrame: _wait = Wait.EndOfFrame; break;
                    case Coroutine c: _inner = c.routine; break;
                }
                return;
            }
            done = true;
        }
    }

    /// <summary>Finds and calls the engine messages a script declares, private or not.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        internal static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var found)) return found;
            for (var t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, name)] = found;
        }

        internal static void Send(MonoBehaviour m, string name)
        {
            var method = Find(m.GetType(), name);
            if (method == null) return;
            try { method.Invoke(m, null); }
            catch (TargetInvocationException e) { Report(m, name, e.InnerException); }
        }

        internal static void Report(MonoBehaviour m, string where, Exception e)
        {
            Console.Error.WriteLine($"Exception in {m.GetType().Name}.{where}: {e}");
        }
    }
}
