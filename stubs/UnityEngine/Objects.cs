// Stand-in for the engine's objects: Object, GameObject, Component, Behaviour, MonoBehaviour,
// Transform and the script attributes. The life cycle (Awake, OnEnable, Start, ...) is driven
// by PlayerLoop in Loop.cs; this file keeps the objects, the hierarchy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int s_NextId;
        internal readonly int m_Id = ++s_NextId;
        internal bool m_Destroyed;
        string m_Name = "";

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_Destroyed;
        // A destroyed object compares equal to null, like the engine's.
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && m_Destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => IsNull(this) ? "null" : $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, default, default);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            Clone(original, parent, true, position, rotation);

        // Destroy is deferred to the end of the frame (or t seconds of game time later).
        public static void Destroy(Object obj, float t = 0f)
        {
            if (IsNull(obj)) return;
            PlayerLoop.QueueDestroy(obj, t);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            // Only components are searched, so asking for GameObject returns an empty array here,
            // while the engine returns the loaded GameObjects that match.
            foreach (var c in PlayerLoop.s_Components)
            {
                if (c.m_Destroyed || !(c is T t)) continue;
                var go = c.m_GameObject;
                if (go.InTemplate) continue;
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                list.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_Id.CompareTo(b.m_Id));
            return list.ToArray();
        }

        static T Clone<T>(T original, Transform parent, bool placed, Vector3 pos, Quaternion rot) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original is GameObject g ? g : (original as Component)?.m_GameObject;
            // Apart from a Material, an asset is copied with MemberwiseClone, so its
            // reference-typed fields stay shared with the original; the engine's Instantiate gives
            // the copy its own data.
            if (srcGo == null)
            {
                // Assets (materials, meshes, ...): a shallow copy with its own identity.
                var copy = original is Material mat ? new Material(mat) : (Object)ObjectCopier.Shallow(original);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = ObjectCopier.CloneTree(srcGo, map);
            root.name = srcGo.name + "(Clone)";
            var t = root.transform;
            if (placed) { t.localPosition = pos; t.localRotation = rot; }
            else { t.localPosition = srcGo.transform.localPosition; t.localRotation = srcGo.transform.localRotation; }
            t.localScale = srcGo.transform.localScale;
            if (parent != null)
            {
                if (placed) t.SetParent(parent, true);
                else t.SetParentNoSync(parent, false);
            }
            PlayerLoop.SyncTree(root);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_Template;
        readonly Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool template)
        {
            this.name = name;
            m_Template = template;
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        public Transform transform => m_Transform;
        // Active in the scene: every ancestor active and not under a template.
        public bool activeInHierarchy => !m_Destroyed && ActiveChain && !InTemplate;
        internal bool ActiveChain
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        internal bool InTemplate
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent) if (t.m_GameObject.m_Template) return true;
                return false;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            PlayerLoop.SyncTree(this);
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            PlayerLoop.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform) || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException($"Can't add a {type.Name} to {name}.");
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in req.Types)
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            PlayerLoop.Sync(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(m_Transform, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.ActiveChain) return;
            foreach (var c in go.m_Components) if (!c.m_Destroyed && c is T x) list.Add(x);
            foreach (var ch in t.m_Children) Collect(ch, list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.ActiveChain) continue;
                var c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // A unit primitive at the origin with its mesh, renderer and collider.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            // Sphere and Cylinder fall to the default case and get a MeshCollider in this stub,
            // whereas the engine gives a Sphere a SphereCollider and a Cylinder a CapsuleCollider;
            // Plane and Quad get a MeshCollider in both.
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = go.GetComponent<MeshFilter>().sharedMesh; break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        // Life-cycle state, kept by PlayerLoop.
        internal bool m_Awoken, m_EnableSent, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public override string name { get => m_GameObject?.name ?? ""; set { if (m_GameObject != null) m_GameObject.name = value; } }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);

        // Whether the component takes part in the loop (OnEnable sent, OnDisable not yet).
        internal virtual bool WantsEnabled => true;
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (m_GameObject != null) PlayerLoop.Sync(this); }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal override bool WantsEnabled => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartCoroutine(this, routine);
        public void Invoke(string methodName, float time) => PlayerLoop.Invoke(this, methodName, time);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        internal Transform() { }

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.normalized; }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }

        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? q : m_Parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = m_Parent == null ? p : m_Parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_LocalRotation) * (q - m_LocalPosition), m_LocalScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        internal Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 q = m_Parent == null ? v : m_Parent.InverseTransformVector(v);
            return Div(Quaternion.Inverse(m_LocalRotation) * q, m_LocalScale);
        }
        static Vector3 Div(Vector3 v, Vector3 s) =>
            new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);

        internal Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? m : m_Parent.localToWorldMatrix * m;
            }
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, ancestor)) return true;
            return false;
        }
        // A child by name, or a path of names split by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            SetParentNoSync(p, worldPositionStays);
            PlayerLoop.SyncTree(m_GameObject);
        }
        internal void SetParentNoSync(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException($"Can't parent {name} under its own child {p.name}.");
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_LocalScale = p == null ? ws : Div(ws, p.lossyScale);
            }
        }

        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    // Copies a hierarchy for Instantiate: the scripts' public and [SerializeField] fields,
    // the engine components' own state; references into the copied hierarchy are remapped.
    static class ObjectCopier
    {
        static readonly MethodInfo s_MemberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static object Shallow(object o) => s_MemberwiseClone.Invoke(o, null);

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var root = CloneNode(src, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return root;
        }

        static GameObject CloneNode(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, false) { m_ActiveSelf = src.m_ActiveSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            var st = src.transform;
            go.transform.localPosition = st.localPosition;
            go.transform.localRotation = st.localRotation;
            go.transform.localScale = st.localScale;
            if (parent != null) go.transform.SetParentNoSync(parent, false);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)copy).m_Enabled = b.m_Enabled;
                go.Attach(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var ch in st.m_Children) CloneNode(ch.m_GameObject, go.transform, map, pairs);
            return go;
        }

        static bool IsEngine(Type t) => t.Assembly == typeof(Object).Assembly;

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Behaviour)
                     && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (fi.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                        // The engine's own components keep their whole state; scripts keep what the engine would save.
                        if (!IsEngine(t) && (fi.IsInitOnly || !(fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)))) continue;
                        list.Add(fi);
                    }
                }
                return s_Fields[type] = list.ToArray();
            }
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var fi in FieldsOf(from.GetType()))
                if (TryConvert(fi.GetValue(from), fi.FieldType, map, IsEngine(fi.DeclaringType), out var v)) fi.SetValue(to, v);
        }

        static bool TryConvert(object value, Type type, Dictionary<Object, Object> map, bool engine, out object result)
        {
            result = value;
            if (value == null || type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (value is Object u) { if (map.TryGetValue(u, out var m)) result = m; return true; }
            if (type.IsValueType) return true;
            if (value is Array arr)
            {
                var et = arr.GetType().GetElementType();
                var copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    if (!TryConvert(arr.GetValue(i), et, map, engine, out var e)) return false;
                    copy.SetValue(e, i);
                }
                result = copy; return true;
            }
            var vt = value.GetType();
            if (engine) return false;
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = vt.GetGenericArguments()[0];
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(vt, src.Count);
                foreach (var item in src)
                {
                    if (!TryConvert(item, et, map, engine, out var e)) return false;
                    copy.Add(e);
                }
                result = copy; return true;
            }
            if (vt.IsDefined(typeof(SerializableAttribute), false) && vt.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = Activator.CreateInstance(vt);
                CopyFields(value, copy, map);
                result = copy; return true;
            }
            // Anything else (dictionaries, delegates, plain classes) isn't kept: the copy keeps its own.
            return false;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type t) { Types = new[] { t }; }
        public RequireComponent(Type t, Type t2) { Types = new[] { t, t2 }; }
        public RequireComponent(Type t, Type t2, Type t3) { Types = new[] { t, t2, t3 }; }
    }
}
