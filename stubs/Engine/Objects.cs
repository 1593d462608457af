// Stand-in for the engine's object model: Object (destroyed objects compare equal to null), GameObject,
// Component, Behaviour and MonoBehaviour, with messages (Awake, OnEnable, Start, Update, ...) found by name
// on the script's type as the engine does, activation, destruction and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        // Objects made at run time get negative ids, as the engine gives them.
        private static int _nextId;
        private readonly int _id = --_nextId;
        private string _name = "";
        internal bool destroyed;
        internal LinkedListNode<Object> node;

        public Object() { node = EngineHost.Live.AddLast(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal void MarkDestroyed()
        {
            if (destroyed) return;
            destroyed = true;
            if (node?.List != null) node.List.Remove(node);
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        // Destroy is immediate in this stand-in; with a delay it happens in the first frame past it.
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) DestroyImmediate(obj);
            else if (!IsNull(obj)) EngineHost.DelayedDestroys.Add((obj, Time.time + t));
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'."); break;
                case Component c: c.gameObject.DestroyComponent(c); break;
                default: obj.MarkDestroyed(); break;
            }
        }
        /// <summary>
        /// This stub does nothing here, unlike the engine, which moves the object's root into its
        /// own scene so that loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            EngineHost.Live.OfType<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy)
                .Where(o => includeInactive || !(o is GameObject g) || g.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object =>
            FindObjectsOfType<T>(includeInactive).FirstOrDefault();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, parent, worldPositionStays).clone;
            if (original is Component comp)
            {
                var (clone, map) = Cloner.Clone(comp.gameObject, parent, worldPositionStays);
                return (T)map[comp];
            }
            // Other objects are copied member by member here, so referenced objects and class
            // instances are shared with the original. The engine copies them through serialization
            // instead.
            var copy = (Object)original.MemberwiseClone();
            copy.InitCopy();
            copy.name = original.name + "(Clone)";
            return (T)copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            var clone = Instantiate(original, parent, false);
            var t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return clone;
        }

        internal void InitCopy()
        {
            typeof(Object).GetField(nameof(_id), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, --_nextId);
            destroyed = false;
            node = EngineHost.Live.AddLast(this);
            OnCloned();
        }
        internal virtual void OnCloned() { }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        internal bool destroying;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var t = components.Any(c => typeof(RectTransform).IsAssignableFrom(c)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            this.components.Add(t);
            foreach (var c in components)
                if (!typeof(Transform).IsAssignableFrom(c)) AddComponent(c);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted here. The engine allows only layers 0 to 31 and reports an error for
        /// others.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike the engine, which throws for a tag not
        /// defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison. The engine also logs an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveSilently(bool value) => _activeSelf = value;
        public void SetActive(bool value)
        {
            if (_activeSelf == value || destroyed) return;
            var was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Activation.Changed(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) return ReplaceTransform();
                return transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Activation.Wake(c);
            return c;
        }

        private RectTransform ReplaceTransform()
        {
            var old = transform;
            var rt = new RectTransform { gameObject = this };
            rt.localRotation = old.localRotation;
            rt.localScale = old.localScale;
            rt.parentT = old.parentT;
            if (old.parentT != null) old.parentT.children[old.parentT.children.IndexOf(old)] = rt;
            foreach (var child in old.children) { child.parentT = rt; rt.children.Add(child); }
            old.children.Clear();
            old.parentT = null;
            components[0] = rt;
            rt.localPosition = old.localPosition;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                list.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b) { Activation.Disable(b); if (b.awoken) Messages.Send(b, "OnDestroy"); }
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            components.Remove(c);
            c.MarkDestroyed();
        }

        internal void DestroyTree()
        {
            if (destroying || destroyed) return;
            destroying = true;
            if (activeInHierarchy) Activation.Changed(this, false);
            DestroyTreeNoDisable();
            transform.parentT?.children.Remove(transform);
            transform.parentT = null;
        }

        private void DestroyTreeNoDisable()
        {
            destroying = true;
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && b.awoken && !b.destroyed) Messages.Send(b, "OnDestroy");
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTreeNoDisable();
            foreach (var c in components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject gameObject_;
        public GameObject gameObject { get => gameObject_; internal set => gameObject_ = value; }
        public Transform transform => gameObject_?.transform;
        public override string name { get => gameObject_ != null ? gameObject_.name : base.name; set { if (gameObject_ != null) gameObject_.name = value; else base.name = value; } }
        public string tag { get => gameObject_.tag; set => gameObject_.tag = value; }
        public bool CompareTag(string t) => gameObject_.tag == t;
        public T GetComponent<T>() => gameObject_.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject_.GetComponent(type);
        public T[] GetComponents<T>() => gameObject_.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject_.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject_.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject_.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken, enableSent;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
                if (value) Activation.Enable(this); else Activation.Disable(this);
            }
        }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in EngineHost.Coroutines) if (co.owner == this && co.root == routine) co.done = true;
        }
        public void StopAllCoroutines()
        {
            foreach (var co in EngineHost.Coroutines) if (co.owner == this) co.done = true;
        }
    }

    // Delivers messages and keeps each behaviour's Awake / OnEnable / OnDisable bookkeeping.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name)
        {
            if (Cache.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Cache[(type, name)] = m;
        }

        public static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        public static void Send(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try
            {
                var result = m.Invoke(target, null);
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { EngineHost.Report(ex.InnerException ?? ex); }
        }
    }

    internal static class Activation
    {
        public static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.awoken || b.destroyed) return;
            b.awoken = true;
            Messages.Send(b, "Awake");
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }
        public static void Enable(Behaviour b)
        {
            if (b.enableSent || b.destroyed) return;
            b.enableSent = true;
            Messages.Send(b, "OnEnable");
        }
        public static void Disable(Behaviour b)
        {
            if (!b.enableSent) return;
            b.enableSent = false;
            Messages.Send(b, "OnDisable");
        }

        // The object's activeInHierarchy has just become `active`; walk it and the children that follow it.
        public static void Changed(GameObject go, bool active)
        {
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || !(c is Behaviour b)) continue;
                if (active) { if (!b.awoken) Wake(b); else if (b.enabled) Enable(b); }
                else
                {
                    Disable(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf && !child.gameObject.destroyed) Changed(child.gameObject, active);
        }
    }

    // Copies a hierarchy: the same objects, transforms and components, each component's fields copied
    // shallowly, with references to objects inside the copied tree pointed at their copies.
    internal static class Cloner
    {
        public static (GameObject clone, Dictionary<Object, Object> map) Clone(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component src, Component dst)>();
            var root = CopyObject(original, map, pairs);
            root.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            if (parent != null) root.transform.SetParentSilently(parent, worldPositionStays);
            WakeTree(root);
            return (root, map);
        }

        private static GameObject CopyObject(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var isRect = src.transform is RectTransform;
            var dst = new GameObject(src.name, isRect ? new[] { typeof(RectTransform) } : new Type[0]) { layer = src.layer, tag = src.tag };
            dst.SetActiveSilently(src.activeSelf);
            dst.hideFlags = src.hideFlags;
            src.transform.CopyLocalTo(dst.transform);
            map[src] = dst;
            map[src.transform] = dst.transform;
            foreach (var c in src.components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = dst;
                dst.components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in src.transform.children)
            {
                var childCopy = CopyObject(child.gameObject, map, pairs);
                childCopy.transform.parentT = dst.transform;
                dst.transform.children.Add(childCopy.transform);
            }
            return dst;
        }

        private static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour) };

        /// <summary>
        /// Every instance field declared below the engine base types is copied, private fields
        /// without SerializeField included, and references to plain class instances stay shared
        /// with the source. The engine's Instantiate copies only serialized fields, leaves the
        /// others at their defaults and gives serializable class fields their own copies.
        /// </summary>
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).enabled = sb.enabled;
            for (var t = src.GetType(); t != null && !EngineBases.Contains(t); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), map));
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // An event becomes a new empty instance of the same type, so every listener is
                // lost, persistent ones included. The engine carries persistent listeners over to
                // the copy.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
                default: return v;
            }
        }

        private static void WakeTree(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray()) Activation.Wake(c);
            foreach (var child in go.transform.children.ToArray()) WakeTree(child.gameObject);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Messages go to standard output, and errors and exceptions to standard error, with a text
        /// prefix instead of the engine's log.
        /// </summary>
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
