// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Transform
// (plain, no rendering). Messages (Awake, Start, Update...) are found by reflection and driven by PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in plain managed code. GameObjects hold a list of components,
    /// and Transforms link parents to children. Activation calls Awake, OnEnable and OnDisable on
    /// Behaviours as objects are created, enabled, reparented or destroyed. The overloaded
    /// operators make destroyed objects compare equal to null. Instantiate copies a whole hierarchy
    /// through Cloner and remaps references that point inside the copied tree. A static list of
    /// every GameObject backs FindObjectsOfType, and Destroy hands off to PlayerLoop while a frame
    /// is running.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int s_nextId;
        readonly int m_instanceId = ++s_nextId;
        string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_instanceId;
        public override int GetHashCode() => m_instanceId;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : (other == null && m_destroyed);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, null, null, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, null, null, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, position, rotation, null, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, position, rotation, parent, true);
        public static Object Instantiate(Object original) => CloneObject(original, null, null, null, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneObject(original, position, rotation, null, true);

        static Object CloneObject(Object original, Vector3? pos, Quaternion? rot, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            var clone = Cloner.CloneHierarchy(srcGo, out var map);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            clone.ActivateTree();
            if (original is GameObject) return clone;
            return map.TryGetValue(original, out var o) ? o : null;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { PlayerLoop.ScheduleDestroy(obj, Time.time + t); return; }
            // Outside a frame this stub destroys the object at once. Unity always delays Destroy
            // until after the current Update loop, so code that reads the object right after
            // Destroy already sees it gone here.
            if (PlayerLoop.InFrame) PlayerLoop.ScheduleDestroy(obj, -1f);
            else DestroyNow(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) DestroyNow(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so prefab assets are destroyed either
        /// way. Unity refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => DestroyImmediate(obj);

        internal static void DestroyNow(Object obj)
        {
            if (IsNull(obj)) return;
            // Destroying a Transform here destroys its whole GameObject. Unity refuses to destroy
            // a Transform component and logs an error instead.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform tr) tr.gameObject.DestroyTree();
            else if (obj is Component c) c.gameObject?.RemoveComponentNow(c);
            else obj.m_destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // The flag is set on any GameObject, whether it is a root or a child. Unity honours
            // DontDestroyOnLoad only for root objects and their components, and warns otherwise.
            if (go != null) go.m_dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var res = new List<T>();
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || go.isPrefabAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) { res.Add(g); continue; }
                foreach (var c in go.m_components)
                    if (c is T tc && !c.m_destroyed) res.Add(tc);
            }
            return res.ToArray();
        }
    }

    /// <summary>Copies a GameObject tree the way Instantiate does: new components, serialized (public or
    /// [SerializeField]) fields copied, references into the copied tree remapped, serializable classes,
    /// arrays and lists copied deeply.</summary>
    static class Cloner
    {
        public static GameObject CloneHierarchy(GameObject src, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance as IEqualityComparer<Object>);
            var pairs = new List<(Component, Component)>();
            var root = CloneGo(src, null, map, pairs);
            var seen = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (var (s, d) in pairs) CopyFields(s, d, map, seen);
            return root;
        }

        static GameObject CloneGo(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false);
            go.layer = src.layer; go.tag = src.tag; go.m_activeSelf = src.m_activeSelf; go.hideFlags = src.hideFlags;
            map[src] = go;
            var st = src.transform; var dt = go.transform;
            map[st] = dt;
            if (parent != null) dt.AttachTo(parent);
            dt.m_localPosition = st.m_localPosition; dt.m_localRotation = st.m_localRotation; dt.m_localScale = st.m_localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)CreateInstance(c.GetType());
                go.AttachComponent(nc);
                if (c is Behaviour b) ((Behaviour)nc).m_enabled = b.m_enabled;
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in st.m_children.ToArray())
                CloneGo(child.gameObject, dt, map, pairs);
            return go;
        }

        internal static object CreateInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
        }

        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] SerializedFields(Type t)
        {
            lock (s_fields)
            {
                if (s_fields.TryGetValue(t, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                {
                    if (cur.Assembly == typeof(Object).Assembly && (cur == typeof(Object) || cur == typeof(Component) || cur == typeof(Behaviour) || cur == typeof(MonoBehaviour) || cur == typeof(Transform))) continue;
                    foreach (var fi in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsNotSerialized || fi.IsInitOnly || fi.IsLiteral) continue;
                        if (typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                        bool holder = cur.Assembly == typeof(Object).Assembly; // stand-in holders copy all their state
                        if (fi.IsPublic || holder || fi.IsDefined(typeof(SerializeField), false)) list.Add(fi);
                    }
                }
                f = list.ToArray();
                s_fields[t] = f;
                return f;
            }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, Dictionary<object, object> seen)
        {
            foreach (var fi in SerializedFields(src.GetType()))
                fi.SetValue(dst, CloneValue(fi.GetValue(src), map, seen, 0));
        }

        static object CloneValue(object v, Dictionary<Object, Object> map, Dictionary<object, object> seen, int depth)
        {
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out var m) ? m : uo;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType || depth > 12) return v;
            if (seen.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                seen[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CloneValue(arr.GetValue(i), map, seen, depth + 1), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                seen[v] = nl;
                foreach (var e in (IList)v) nl.Add(CloneValue(e, map, seen, depth + 1));
                return nl;
            }
            if (t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Namespace?.StartsWith("System") != true)
            {
                var n = CreateInstance(t);
                seen[v] = n;
                for (var cur = t; cur != null && cur != typeof(object); cur = cur.BaseType)
                    foreach (var fi in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsLiteral) continue;
                        if (fi.IsNotSerialized || fi.IsInitOnly || !(fi.IsPublic || fi.IsDefined(typeof(SerializeField), false))) continue;
                        fi.SetValue(n, CloneValue(fi.GetValue(v), map, seen, depth + 1));
                    }
                return n;
            }
            return v;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;
        Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (var t in components) AddComponent(t);
        }
        /// <summary>Stand-in only: a prefab asset, outside the scene (no Awake/Update, not found by Find* or Physics,
        /// like a prefab in the game's asset files). Instantiate(prefab) makes a live scene copy.</summary>
        public static GameObject CreatePrefab(string name) => new GameObject(name, true) { m_isPrefab = true };
        /// <summary>Stand-in only: true for a prefab asset made by CreatePrefab (and its children).</summary>
        public bool isPrefabAsset => m_transform.root.gameObject.m_isPrefab;
        internal bool m_isPrefab;

        internal GameObject(string name, bool live)
        {
            this.name = name;
            m_transform = new Transform();
            AttachComponent(m_transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is accepted in this stub. Unity only allows layers 0 to 31 and logs an error for
        /// other values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string can be set as the tag in this stub. Unity throws when the tag is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && ActiveChain && !isPrefabAsset;
        // active by activeSelf up the parents (prefab assets included): what GetComponent*InChildren/InParent check
        internal bool ActiveChain => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.gameObject.ActiveChain);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool before = activeInHierarchy;
            if (!value && before) DeactivateTree();
            m_activeSelf = value;
            if (value && activeInHierarchy) ActivateTree();
        }

        internal void AttachComponent(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        // Awake + OnEnable for components of active objects that have not had them yet.
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray())
            {
                if (c.m_destroyed || c.m_gameObject != this) continue;
                if (c is Behaviour b) b.Activate();
                if (!activeInHierarchy) return;
            }
            foreach (var ch in m_transform.m_children.ToArray()) ch.gameObject.ActivateTree();
        }

        void DeactivateTree()
        {
            foreach (var ch in m_transform.m_children.ToArray())
                if (ch.gameObject.m_activeSelf) ch.gameObject.DeactivateTree();
            foreach (var c in m_components.ToArray())
                if (c is Behaviour b) b.Deactivate();
            foreach (var c in m_components.ToArray())
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal void DestroyTree()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) DeactivateTree();
            foreach (var ch in m_transform.m_children.ToArray()) ch.gameObject.DestroyTree();
            foreach (var c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.m_awoken) PlayerLoop.SendMessage(mb, "OnDestroy");
                if (c is MonoBehaviour mb2) { mb2.StopAllCoroutines(); mb2.CancelInvoke(); }
                c.m_destroyed = true;
                if (c is MonoBehaviour) PlayerLoop.Unregister((MonoBehaviour)c);
            }
            m_transform.DetachFromParent();
            m_destroyed = true;
            s_all.Remove(this);
        }

        internal void RemoveComponentNow(Component c)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && activeInHierarchy) b.Deactivate();
            if (c is MonoBehaviour mb)
            {
                if (mb.m_awoken) PlayerLoop.SendMessage(mb, "OnDestroy");
                mb.StopAllCoroutines(); mb.CancelInvoke();
                PlayerLoop.Unregister(mb);
            }
            c.m_destroyed = true;
            m_components.Remove(c);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent: invalid type " + componentType);
                return null;
            }
            if (componentType == typeof(Transform)) return m_transform;
            var c = (Component)Cloner.CreateInstance(componentType);
            AttachComponent(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !ActiveChain) return null;
            var c = GetComponent(type);
            if (c != null) return c;
            foreach (var ch in m_transform.m_children)
            {
                var r = ch.gameObject.GetComponentInChildren(type, includeInactive);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<T>();
            CollectInChildren(res, includeInactive);
            return res.ToArray();
        }
        void CollectInChildren<T>(List<T> res, bool includeInactive, Type type = null)
        {
            if (!includeInactive && !ActiveChain) return;
            foreach (var c in m_components)
                if (!c.m_destroyed && (type == null ? c is T : type.IsInstanceOfType(c))) res.Add((T)(object)c);
            foreach (var ch in m_transform.m_children) ch.gameObject.CollectInChildren(res, includeInactive, type);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.ActiveChain) continue;
                var c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public Component GetComponent(string type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_onEnabledCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || m_destroyed || !m_gameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => !m_destroyed && m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (m_destroyed) return;
            if (!m_awoken)
            {
                m_awoken = true;
                if (this is MonoBehaviour mb) { PlayerLoop.Register(mb); PlayerLoop.SendMessage(mb, "Awake"); }
            }
            if (m_destroyed || !m_enabled || m_onEnabledCalled || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
            m_onEnabledCalled = true;
            if (this is MonoBehaviour mb2) PlayerLoop.SendMessage(mb2, "OnEnable");
        }
        internal void Deactivate()
        {
            if (!m_onEnabledCalled) return;
            m_onEnabledCalled = false;
            if (this is MonoBehaviour mb) PlayerLoop.SendMessage(mb, "OnDisable");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;
        internal bool m_registered;
        internal readonly List<Coroutine> m_coroutines = new List<Coroutine>();
        internal readonly List<PlayerLoop.InvokeEntry> m_invokes = new List<PlayerLoop.InvokeEntry>();


        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_gameObject == null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.Stop(); m_coroutines.Remove(routine); } }
        public void StopAllCoroutines()
        {
            foreach (var co in m_coroutines.ToArray()) co.Stop();
            m_coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => PlayerLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => m_invokes.Clear();
        public void CancelInvoke(string methodName) => m_invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => m_invokes.Any(i => i.method == methodName);

    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        internal Vector3 m_localPosition = Vector3.zero;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            DetachFromParent();
            if (p != null) AttachTo(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (!wasActive && gameObject.activeInHierarchy) gameObject.ActivateTree();
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;
        internal void AttachTo(Transform p) { m_parent = p; p.m_children.Add(this); }
        internal void DetachFromParent() { if (m_parent != null) { m_parent.m_children.Remove(this); m_parent = null; } }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.m_parent) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (string.IsNullOrEmpty(n)) return null;
            var cur = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in cur.m_children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                cur = next;
            }
            return cur;
        }

        public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 position
        {
            get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = (m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value).Normalized();
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
    }
}
