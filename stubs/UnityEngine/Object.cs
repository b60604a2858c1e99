// Stand-in for UnityEngine (Unity engine): Object, GameObject, Component, Behaviour, MonoBehaviour. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Base of every engine object: Unity null (destroyed == null), Destroy, Instantiate.</summary>
    public partial class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;
        internal string m_name = "";
        internal bool m_destroyed, m_dying;
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Component> s_components = new List<Component>();
        internal static readonly List<Object> s_destroyQueue = new List<Object>();

        public string name
        {
            get { return this is Component c ? c.gameObject.m_name : m_name; }
            set { if (this is Component c) c.gameObject.m_name = value; else m_name = value; }
        }

        public int GetInstanceID() { return m_id; }
        public override int GetHashCode() { return m_id; }
        public override bool Equals(object other) { return other is Object o ? ReferenceEquals(this, o) : other == null && m_destroyed; }

        private static bool IsNull(Object o) { return (object)o == null || o.m_destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        /// <summary>Destroys at the end of the current frame, or at once when no frame is running.</summary>
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            // With no frame running, the object is destroyed on the spot and reads as null right
            // after this call. Unity always delays Destroy until after the current frame's update
            // loop.
            if (!Frames.IsRunning) { DestroyImmediate(obj); return; }
            if (!s_destroyQueue.Contains(obj)) s_destroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) System.Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_destroyed = true;
        }

        internal static void FlushDestroyQueue()
        {
            while (s_destroyQueue.Count > 0)
            {
                Object o = s_destroyQueue[0];
                s_destroyQueue.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            if (typeof(T) == typeof(GameObject))
            {
                foreach (GameObject g in s_objects.ToArray())
                    if (!g.m_destroyed && g.activeInHierarchy) result.Add((T)(Object)g);
            }
            else
            {
                foreach (Component c in s_components.ToArray())
                    if (c is T t && !c.m_destroyed && c.gameObject.activeInHierarchy) result.Add(t);
            }
            return result.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        { return (T)Clone(original, null, false, true, position, rotation); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        { return (T)Clone(original, parent, worldPositionStays, false, default, default); }

        private static Object Clone(Object original, Transform parent, bool worldStays, bool placed, Vector3 pos, Quaternion rot)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject source = original is GameObject g ? g : original is Component oc ? oc.gameObject : null;
            if (source == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = copy;
                CopyFields(original, copy, map, seen);
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            GameObject clone = CloneTree(source, map);
            clone.m_name = source.m_name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map, seen);
            Transform t = clone.transform, st = source.transform;
            if (parent != null) t.SetParent(parent, false);
            if (placed) t.SetPositionAndRotation(pos, rot);
            else if (worldStays || parent == null) t.SetPositionAndRotation(st.position, st.rotation);
            if (clone.activeInHierarchy) GameObject.Activate(clone);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_name, true) { m_layer = src.m_layer, m_tag = src.m_tag, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            Transform st = src.transform, t = go.transform;
            map[st] = t;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            foreach (Component c in src.m_comps)
            {
                if (c is Transform || c.m_destroyed) continue;
                Component n = go.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                map[c] = n;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cc = CloneTree(child.gameObject, map);
                cc.transform.m_parent = t;
                t.m_children.Add(cc.transform);
            }
            return go;
        }

        // ---- field copy with remapping ----
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Dictionary<Type, bool> s_structRefs = new Dictionary<Type, bool>();

        private static bool IsCore(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(object) || t == typeof(ValueType);
        }

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !IsCore(t); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return s_fields[type] = list.ToArray();
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            // Every instance field below the engine base types is copied, private and
            // NonSerialized ones included. Unity's Instantiate copies only serialized fields and
            // leaves the rest at the values the new object's constructor and initializers give.
            foreach (FieldInfo f in FieldsOf(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map, seen));
        }

        private static bool StructHasRefs(Type t)
        {
            if (s_structRefs.TryGetValue(t, out bool r)) return r;
            s_structRefs[t] = false;
            foreach (FieldInfo f in FieldsOf(t))
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || StructHasRefs(f.FieldType))) r = true;
            return s_structRefs[t] = r;
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out Object m) ? m : uo;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (t.IsValueType)
            {
                if (StructHasRefs(t)) CopyFields(v, v, map, seen); // v is a fresh box
                return v;
            }
            if (seen.TryGetValue(v, out object done)) return done;
            if (v is Array a)
            {
                var na = (Array)a.Clone();
                seen[v] = na;
                Type et = t.GetElementType();
                if (a.Rank == 1 && !et.IsPrimitive && !et.IsEnum && et != typeof(string))
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, seen), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(t, src.Count);
                seen[v] = nl;
                foreach (object e in src) nl.Add(CopyValue(e, map, seen));
                return nl;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && !(v is Delegate) && !(t.Namespace ?? "").StartsWith("System"))
            {
                object n = RuntimeHelpers.GetUninitializedObject(t);
                seen[v] = n;
                CopyFields(v, n, map, seen);
                return n;
            }
            // Any other reference, such as a Dictionary or a class without the Serializable
            // attribute, ends up shared by the original and the clone. In Unity such a field is
            // not copied, so the clone keeps its own initializer value.
            return v;
        }

        // ---- messages ----
        internal enum Msg { Awake, Start, Update, FixedUpdate, LateUpdate, OnEnable, OnDisable, OnDestroy, OnAnimatorIK }
        private static readonly Dictionary<Type, MethodInfo[]> s_msgs = new Dictionary<Type, MethodInfo[]>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_named = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<string> s_reported = new HashSet<string>();
        private static readonly object[] s_ikArgs = { 0 };

        internal static MethodInfo FindMethod(Type type, string name, Type[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        internal static MethodInfo MessageOf(Type type, Msg msg)
        {
            if (!s_msgs.TryGetValue(type, out MethodInfo[] all))
            {
                all = new MethodInfo[9];
                for (int i = 0; i < all.Length; i++)
                    all[i] = FindMethod(type, ((Msg)i).ToString(), (Msg)i == Msg.OnAnimatorIK ? new[] { typeof(int) } : Type.EmptyTypes);
                s_msgs[type] = all;
            }
            return all[(int)msg];
        }

        internal static MethodInfo NamedMethod(Type type, string name)
        {
            if (!s_named.TryGetValue((type, name), out MethodInfo m)) s_named[(type, name)] = m = FindMethod(type, name, Type.EmptyTypes);
            return m;
        }

        /// <summary>Sends a message to a behaviour; an exception is logged once per (type, message) and swallowed.</summary>
        internal static void Send(MonoBehaviour mb, Msg msg)
        {
            Call(mb, MessageOf(mb.GetType(), msg), msg.ToString(), msg == Msg.OnAnimatorIK ? s_ikArgs : null);
        }

        internal static void Call(MonoBehaviour mb, MethodInfo m, string label, object[] args = null)
        {
            if (m == null) return;
            try { m.Invoke(mb, args); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                // Each type-and-message pair is reported only once, and later exceptions from it
                // pass silently. Unity logs every exception thrown from a message.
                if (s_reported.Add(mb.GetType().FullName + "." + label))
                    System.Console.Error.WriteLine("Exception in " + mb.GetType().FullName + "." + label + ": " + inner);
            }
        }
    }

    /// <summary>An object in the scene: a Transform, components, active flag, layer, tag.</summary>
    public partial class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal string m_tag = "Untagged";
        private Transform m_transform;
        [ThreadStatic] internal static GameObject s_pending;

        internal GameObject(string name, bool raw)
        {
            m_name = name ?? "";
            s_objects.Add(this);
            m_transform = (Transform)Attach(typeof(Transform));
        }

        public GameObject(string name) : this(name, true) { }

        public Transform transform { get { return m_transform; } }
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and reports an error for other
        /// values.
        /// </summary>
        public int layer { get { return m_layer; } set { m_layer = value; } }
        public string tag { get { return m_tag; } set { m_tag = value; } }
        public bool CompareTag(string tag) { return m_tag == tag; }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy
        {
            get { return m_activeSelf && !m_destroyed && (m_transform.m_parent == null || m_transform.m_parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            HierarchyChanged(this, was);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable when an object's activeInHierarchy changed from <paramref name="was"/>.</summary>
        internal static void HierarchyChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (now == was) return;
            if (now) Activate(go); else Deactivate(go);
        }

        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.m_comps.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_destroyed || !go.activeInHierarchy) continue;
                if (!mb.m_awake) { mb.m_awake = true; Send(mb, Msg.Awake); }
                if (mb.m_enabled && !mb.m_destroyed && go.activeInHierarchy) Send(mb, Msg.OnEnable);
            }
            foreach (Transform t in go.m_transform.m_children.ToArray())
                if (t.gameObject.m_activeSelf && go.activeInHierarchy) Activate(t.gameObject);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.m_comps.ToArray())
                if (c is MonoBehaviour mb && mb.m_awake && mb.m_enabled && !mb.m_destroyed) Send(mb, Msg.OnDisable);
            foreach (Transform t in go.m_transform.m_children.ToArray())
                if (t.gameObject.m_activeSelf) Deactivate(t.gameObject);
        }

        /// <summary>Creates a component on this object without sending messages.</summary>
        internal Component Attach(Type type)
        {
            GameObject prev = s_pending;
            s_pending = this;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { s_pending = prev; }
            c.m_go = this;
            m_comps.Add(c);
            s_components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent: '" + componentType + "' is not a concrete Component type.");
            // Attributes such as RequireComponent and DisallowMultipleComponent are not read here.
            // No required component is added and duplicates are allowed, unlike Unity.
            Component c = Attach(componentType);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                mb.m_awake = true;
                Send(mb, Msg.Awake);
                if (mb.m_enabled && !mb.m_destroyed && activeInHierarchy) Send(mb, Msg.OnEnable);
            }
            return c;
        }

        // ---- component queries (constraint-free: interfaces work too) ----
        public T GetComponent<T>()
        {
            foreach (Component c in m_comps) if (c is T t && !c.m_destroyed) return t;
            return default(T);
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_comps) if (c is T t && !c.m_destroyed) results.Add(t);
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> results, bool firstOnly)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_comps)
                if (c is T t && !c.m_destroyed) { results.Add(t); if (firstOnly) return; }
            foreach (Transform child in go.m_transform.m_children)
            {
                Collect(child.gameObject, includeInactive, results, firstOnly);
                if (firstOnly && results.Count > 0) return;
            }
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var l = new List<T>(1);
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results, false);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>Destroys this object, its children and components at once (OnDisable, then OnDestroy).</summary>
        internal void DestroyTree()
        {
            if (m_dying) return;
            var tree = new List<GameObject>();
            Gather(this, tree);
            foreach (GameObject g in tree) g.m_dying = true;
            foreach (GameObject g in tree)
            {
                bool active = g.activeInHierarchy;
                foreach (Component c in g.m_comps.ToArray())
                    if (active && c is MonoBehaviour mb && mb.m_awake && mb.m_enabled && !mb.m_destroyed) Send(mb, Msg.OnDisable);
            }
            foreach (GameObject g in tree)
                foreach (Component c in g.m_comps.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awake && !mb.m_destroyed) { mb.m_awake = false; Send(mb, Msg.OnDestroy); }
            Transform p = m_transform.m_parent;
            if (p != null) { p.m_children.Remove(m_transform); m_transform.m_parent = null; }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_comps) { c.m_destroyed = true; s_components.Remove(c); }
                g.m_destroyed = true;
                s_objects.Remove(g);
            }
        }

        private static void Gather(GameObject go, List<GameObject> into)
        {
            if (go.m_destroyed || go.m_dying) return;
            into.Add(go);
            foreach (Transform t in go.m_transform.m_children) Gather(t.gameObject, into);
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public partial class Component : Object
    {
        internal GameObject m_go;
        protected Component() { m_go = GameObject.s_pending; }

        public GameObject gameObject { get { return m_go; } }
        public Transform transform { get { return m_go.transform; } }
        public bool CompareTag(string tag) { return m_go.CompareTag(tag); }

        public T GetComponent<T>() { return m_go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_go.GetComponents<T>(); }
        public void GetComponents<T>(List<T> results) { m_go.GetComponents(results); }
        public T GetComponentInChildren<T>() { return m_go.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_go.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { m_go.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return m_go.GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_go.GetComponentInParent<T>(includeInactive); }

        /// <summary>Removes just this component (OnDisable, OnDestroy for a behaviour that had Awake).</summary>
        internal void DestroyComponent()
        {
            if (m_dying) return;
            m_dying = true;
            if (this is MonoBehaviour mb && mb.m_awake)
            {
                if (mb.m_enabled && m_go.activeInHierarchy) Send(mb, Msg.OnDisable);
                mb.m_awake = false;
                Send(mb, Msg.OnDestroy);
            }
            m_destroyed = true;
            m_go.m_comps.Remove(this);
            s_components.Remove(this);
        }
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool isActiveAndEnabled { get { return m_enabled && !m_destroyed && gameObject.activeInHierarchy; } }
    }

    /// <summary>A script: gets Unity's messages from the frame loop, and Invoke timers on game time.</summary>
    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awake, m_started;

        internal sealed class Timer { public MonoBehaviour Target; public string Method; public float Due; }
        internal static readonly List<Timer> s_timers = new List<Timer>();

        public void Invoke(string methodName, float time)
        {
            s_timers.Add(new Timer { Target = this, Method = methodName, Due = Time.time + Math.Max(0f, time) });
        }
        public void CancelInvoke(string methodName) { s_timers.RemoveAll(t => t.Target == (object)this && t.Method == methodName); }

        /// <summary>Fires the timers due by now (called by the frame loop).</summary>
        internal static void FireTimers()
        {
            foreach (Timer t in s_timers.ToArray())
            {
                if (t.Due > Time.time + 1e-5f || !s_timers.Contains(t)) continue;
                if (t.Target == null) { s_timers.Remove(t); continue; }
                if (!t.Target.gameObject.activeInHierarchy) continue;
                s_timers.Remove(t);
                MethodInfo m = NamedMethod(t.Target.GetType(), t.Method);
                if (m == null) System.Console.Error.WriteLine("Trying to Invoke method: " + t.Target.GetType().Name + "." + t.Method + " couldn't be called.");
                Call(t.Target, m, t.Method);
            }
        }
    }
}
