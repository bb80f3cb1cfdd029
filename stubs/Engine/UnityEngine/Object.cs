// Stand-in for the game engine's UnityEngine.Object and GameObject (outside code, not rebuilt): plain, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in the engine.</summary>
    public class Object
    {
        private string m_Name;
        internal bool m_Destroyed;
        internal bool m_BeingDestroyed;

        public string name
        {
            get => GetObjectName();
            set => SetObjectName(value);
        }

        internal virtual string GetObjectName() => m_Name;
        internal virtual void SetObjectName(string value) => m_Name = value;

        internal static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;

        public static implicit operator bool(Object exists) => !IsNull(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>First component of type (or interface) T on an active GameObject.</summary>
        public static T FindObjectOfType<T>()
        {
            // Unity declares FindObjectOfType<T> with T constrained to Object. This stub has no
            // constraint, so it also matches interfaces, and it can return the GameObject itself
            // when T fits it.
            foreach (GameObject go in EngineLoop.SnapshotWorld())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                if (go is T self) return self;
                foreach (Component c in go.SnapshotComponents())
                {
                    if (!c.m_Destroyed && c is T found) return found;
                }
            }
            return default;
        }

        public static T Instantiate<T>(T original) where T : Object
            => Clone(original, null, true);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Clone(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => Clone(original, parent, instantiateInWorldSpace);

        /// <summary>Destroys at once: a GameObject runs OnDisable/OnDestroy on its components and children and leaves the world.</summary>
        public static void Destroy(Object obj)
        {
            // Unity only schedules the destruction here and carries it out after the current
            // Update loop, so in Unity the object still compares unequal to null until then. This
            // stub tears everything down during the call: OnDisable and OnDestroy run before
            // Destroy returns, and the object equals null straight after it.
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    GameObject.DestroyHierarchy(go);
                    break;
                case Transform _:
                    Debug.LogError("Can't destroy Transform component. Destroy the GameObject instead.");
                    break;
                case Component c:
                    GameObject.DestroyComponent(c);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        // ---- cloning -------------------------------------------------------------------------

        private static T Clone<T>(T original, Transform parent, bool worldSpace) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.m_Name = original.name + "(Clone)";
                return (T)copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(GameObject src, GameObject dst)>();
            GameObject root = CloneObjects(source, map, pairs);
            root.name = source.name + "(Clone)";

            Vector3 worldPos = source.transform.position;
            Quaternion worldRot = source.transform.rotation;
            if (parent != null)
            {
                root.transform.AttachTo(parent);
            }
            if (parent == null || worldSpace)
            {
                root.transform.position = worldPos;
                root.transform.rotation = worldRot;
            }

            foreach (var (src, dst) in pairs)
            {
                foreach (Component sc in src.SnapshotComponents())
                {
                    if (sc is Transform || sc.m_Destroyed) continue;
                    CopySerializedFields(sc, (Component)map[sc], map);
                }
            }

            foreach (var (_, dst) in pairs)
            {
                if (!dst.m_Destroyed && dst.activeInHierarchy) GameObject.Activate(dst);
            }

            if (original is GameObject) return (T)(Object)root;
            return (T)map[original];
        }

        private static GameObject CloneObjects(GameObject src, Dictionary<Object, Object> map, List<(GameObject, GameObject)> pairs)
        {
            var dst = new GameObject(src.name);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.tag = src.tag;
            dst.transform.localPosition = src.transform.localPosition;
            dst.transform.localRotation = src.transform.localRotation;
            dst.transform.localScale = src.transform.localScale;
            map[src] = dst;
            map[src.transform] = dst.transform;
            pairs.Add((src, dst));

            foreach (Component sc in src.SnapshotComponents())
            {
                if (sc is Transform || sc.m_Destroyed) continue;
                var dc = (Component)Activator.CreateInstance(sc.GetType(), nonPublic: true);
                if (sc is Behaviour sb) ((Behaviour)dc).m_Enabled = sb.m_Enabled;
                dst.AttachComponent(dc);
                map[sc] = dc;
            }

            foreach (Transform child in src.transform.SnapshotChildren())
            {
                if (child.m_Destroyed) continue;
                GameObject childClone = CloneObjects(child.gameObject, map, pairs);
                childClone.transform.AttachTo(dst.transform);
                childClone.transform.localPosition = child.localPosition;
                childClone.transform.localRotation = child.localRotation;
                childClone.transform.localScale = child.localScale;
            }
            return dst;
        }

        // Copies what the engine would serialize (public or [SerializeField] fields of serializable types);
        // references to objects inside the cloned hierarchy are pointed at their clones.
        private static void CopySerializedFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!IsSerializable(f.FieldType)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth));
                }
            }
        }

        private static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            if (t.IsGenericType)
                return t.GetGenericTypeDefinition() == typeof(List<>) && IsSerializable(t.GetGenericArguments()[0]);
            if (t.IsValueType && t.Assembly == typeof(Object).Assembly) return true;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is decimal) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), t.GetElementType(), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                Type element = t.GetGenericArguments()[0];
                foreach (object item in list) copy.Add(CopyValue(item, element, map, depth + 1));
                return copy;
            }
            if (t.IsValueType || depth >= 10) return value;
            // a [Serializable] class: the engine gives the clone its own copy
            object inner = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, nonPublic: true)
                : RuntimeHelpers.GetUninitializedObject(t);
            CopySerializedFields(value, inner, map, depth + 1);
            return inner;
        }
    }

    /// <summary>An object in the world: holds components, a Transform, an active flag and a tag.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        private readonly Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            AttachComponent(m_Transform);
            EngineLoop.Register(this);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when a tag that is not defined in the
        /// project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf) return false;
                Transform p = m_Transform.m_Parent;
                return (object)p == null || p.gameObject.activeInHierarchy;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return m_Transform as T;
            var c = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            AttachComponent(c);
            if (c is MonoBehaviour mb && activeInHierarchy)
            {
                EngineLoop.Awaken(mb);
                EngineLoop.Enable(mb);
            }
            return c;
        }

        /// <summary>First component that is a T (class or interface), else null.</summary>
        public T GetComponent<T>()
        {
            foreach (Component c in SnapshotComponents())
            {
                if (!c.m_Destroyed && c is T found) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            var before = SnapshotActivity(this);
            m_ActiveSelf = value;
            ApplyActivity(before);
        }

        // ---- engine internals ----------------------------------------------------------------

        internal void AttachComponent(Component c)
        {
            c.m_GameObject = this;
            lock (EngineLoop.s_Lock) m_Components.Add(c);
        }

        internal Component[] SnapshotComponents()
        {
            lock (EngineLoop.s_Lock) return m_Components.ToArray();
        }

        internal static List<GameObject> Hierarchy(GameObject root)
        {
            var list = new List<GameObject>();
            void Walk(GameObject go)
            {
                list.Add(go);
                foreach (Transform child in go.transform.SnapshotChildren()) Walk(child.gameObject);
            }
            Walk(root);
            return list;
        }

        internal static List<(GameObject go, bool wasActive)> SnapshotActivity(GameObject root)
        {
            var list = new List<(GameObject, bool)>();
            foreach (GameObject go in Hierarchy(root)) list.Add((go, go.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivity(List<(GameObject go, bool wasActive)> before)
        {
            foreach (var (go, wasActive) in before)
            {
                if (go.m_Destroyed) continue;
                bool now = go.activeInHierarchy;
                if (now == wasActive) continue;
                if (now) Activate(go);
                else Deactivate(go);
            }
        }

        /// <summary>The object just became active in the hierarchy: Awake then OnEnable, component by component.</summary>
        internal static void Activate(GameObject go)
        {
            foreach (Component c in go.SnapshotComponents())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                EngineLoop.Awaken(mb);
                if (go.m_Destroyed || !go.activeInHierarchy) return;
                EngineLoop.Enable(mb);
            }
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go.SnapshotComponents())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                EngineLoop.Disable(mb);
                mb.StopAllCoroutines();
            }
        }

        internal static void DestroyHierarchy(GameObject root)
        {
            if (root.m_BeingDestroyed) return;
            root.m_BeingDestroyed = true;
            List<GameObject> all = Hierarchy(root);
            foreach (GameObject go in all) go.m_BeingDestroyed = true;
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in all)
                foreach (Component c in go.SnapshotComponents())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed && !mb.m_BeingDestroyed)
                    {
                        mb.m_BeingDestroyed = true;
                        behaviours.Add(mb);
                    }
            foreach (MonoBehaviour mb in behaviours) EngineLoop.Disable(mb);
            foreach (MonoBehaviour mb in behaviours)
            {
                mb.StopAllCoroutines();
                if (mb.m_Awoken) EngineLoop.Invoke(mb, "OnDestroy");
            }
            lock (EngineLoop.s_Lock)
            {
                Transform p = root.transform.m_Parent;
                if ((object)p != null) p.m_Children.Remove(root.transform);
                root.transform.m_Parent = null;
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.SnapshotComponents()) c.m_Destroyed = true;
                go.m_Destroyed = true;
                EngineLoop.Unregister(go);
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_BeingDestroyed) return;
                mb.m_BeingDestroyed = true;
                EngineLoop.Disable(mb);
                mb.StopAllCoroutines();
                if (mb.m_Awoken) EngineLoop.Invoke(mb, "OnDestroy");
            }
            GameObject go = c.m_GameObject;
            if ((object)go != null)
            {
                lock (EngineLoop.s_Lock) go.m_Components.Remove(c);
            }
            c.m_Destroyed = true;
        }
    }
}
