// Stand-in for the engine: UnityEngine.Object (live-object registry, null semantics, Instantiate/Destroy/Find),
// ScriptableObject, Resources, HideFlags and the serialization/scripting attributes.
#pragma warning disable SYSLIB0050
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        private static readonly List<Object> s_Live = new List<Object>();
        private static int s_DeadInList;
        private static int s_NextId;

        [NonSerialized] internal int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] private HideFlags m_HideFlags;

        public Object() { RegisterNew(); }

        internal void RegisterNew()
        {
            m_InstanceID = ++s_NextId;
            m_Destroyed = false;
            s_Live.Add(this);
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            s_DeadInList++;
            if (s_DeadInList > 256 && s_DeadInList > s_Live.Count / 2)
            {
                s_Live.RemoveAll(o => o.m_Destroyed);
                s_DeadInList = 0;
            }
        }

        /// <summary>Every live object in creation order (a snapshot).</summary>
        internal static List<Object> LiveSnapshot()
        {
            List<Object> list = new List<Object>(s_Live.Count);
            foreach (Object o in s_Live) if (!o.m_Destroyed) list.Add(o);
            return list;
        }

        public string name { get => GetNameInternal(); set => SetNameInternal(value); }
        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) { m_Name = value ?? ""; }

        public HideFlags hideFlags { get => m_HideFlags; set => m_HideFlags = value; }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            Object o = other as Object;
            if (o == null && other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lNull = (object)lhs == null;
            bool rNull = (object)rhs == null;
            if (lNull && rNull) return true;
            if (rNull) return lhs.m_Destroyed;
            if (lNull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            if (t > 0f) { FrameDriver.QueueDestroy(obj, t); return; }
            if (FrameDriver.InFrame) { FrameDriver.QueueDestroy(obj, 0f); return; }
            // Called outside a frame, this stub destroys the object at once. Unity always delays
            // destruction until after the current Update loop, so code here that runs right after
            // Destroy already sees the object as null.
            DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.m_DontDestroy = true;
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else obj.DestroyAsset();
        }

        internal virtual void DestroyAsset() { MarkDestroyed(); }

        // ---- Find ----
        internal static bool IsSceneVisible(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            if ((o.m_HideFlags & HideFlags.DontSave) != 0) return false;
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (go != null)
            {
                if ((go.hideFlags & HideFlags.DontSave) != 0) return false;
                if (go.IsInAssetHierarchy) return false;
                return includeInactive || go.activeInHierarchy;
            }
            return !o.m_IsAssetObject;
        }
        [NonSerialized] internal bool m_IsAssetObject;

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in LiveSnapshot()) if (o is T t && IsSceneVisible(o, includeInactive)) list.Add(t);
            return list.ToArray();
        }
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            List<Object> list = new List<Object>();
            foreach (Object o in LiveSnapshot()) if (type.IsInstanceOfType(o) && IsSceneVisible(o, includeInactive)) list.Add(o);
            return list.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in LiveSnapshot()) if (o is T t && IsSceneVisible(o, includeInactive)) return t;
            return null;
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, false, default, default);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, false, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, true, position, rotation);

        /// <summary>Copy of a non-scene object (asset). Engine types override to deep-copy their data.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy.RegisterNew();
            copy.m_IsAssetObject = false;
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("Instance of " + type + " couldn't be created."); return null; }
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }

        internal override void DestroyAsset()
        {
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            MarkDestroyed();
        }

        internal override Object CloneAsset()
        {
            ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopyFields(this, copy, typeof(ScriptableObject), new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            Messages.Send(copy, "Awake");
            Messages.Send(copy, "OnEnable");
            return copy;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in Object.LiveSnapshot()) if (o is T t) list.Add(t);
            return list.ToArray();
        }
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            foreach (Object o in ResourceTable.Under(path, true)) if (systemTypeInstance.IsInstanceOfType(o)) return o;
            return null;
        }
        public static T[] LoadAll<T>(string path) where T : Object
        {
            List<T> list = new List<T>();
            foreach (Object o in ResourceTable.Under(path, false)) if (o is T t) list.Add(t);
            return list.ToArray();
        }
    }

    /// <summary>
    /// Stand-in only: the contents of the built-in "Resources" folders. A scene helper adds assets under a
    /// path ("enemies/Foo"); Resources.Load/LoadAll read them back. Assets added here count as assets:
    /// FindObjectsOfType does not return them, Resources.FindObjectsOfTypeAll does.
    /// </summary>
    public static class ResourceTable
    {
        private static readonly List<KeyValuePair<string, Object>> s_Entries = new List<KeyValuePair<string, Object>>();
        public static void Add(string path, Object asset)
        {
            if (asset == null) return;
            asset.m_IsAssetObject = true;
            if (asset is GameObject go) go.m_IsAsset = true;
            s_Entries.Add(new KeyValuePair<string, Object>(Normalize(path), asset));
        }
        private static string Normalize(string p) => (p ?? "").Replace('\\', '/').Trim('/');
        internal static IEnumerable<Object> Under(string path, bool exact)
        {
            string p = Normalize(path);
            foreach (var e in s_Entries.ToArray())
            {
                if (e.Value == null) continue;
                bool match = exact ? e.Key == p : (p.Length == 0 || e.Key == p || e.Key.StartsWith(p + "/", StringComparison.Ordinal));
                if (match) yield return e.Value;
            }
        }
    }

    /// <summary>Invokes engine message methods (Awake, Start, Update, ...) found by name on the script's type.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo result = null;
            for (Type cur = type; cur != null; cur = cur.BaseType)
            {
                if (cur == typeof(MonoBehaviour) || cur == typeof(Behaviour) || cur == typeof(Component) || cur == typeof(ScriptableObject) || cur == typeof(Object) || cur == typeof(object)) break;
                MethodInfo m = cur.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) { result = m; break; }
            }
            s_Cache[(type, name)] = result;
            return result;
        }

        /// <summary>Calls the message if the type declares it; exceptions are logged like the engine does.</summary>
        internal static object Send(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
    }

    /// <summary>Deep copy used by Instantiate, following the engine's serialization rules.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CopyNode(srcGo, null, map, pairs);
            root.m_Name = srcGo.name + "(Clone)";
            foreach (var p in pairs) CopyComponent(p.Key, p.Value, map);

            Transform rt = root.transform, st = srcGo.transform;
            if (hasPose)
            {
                rt.SetParentInternal(parent);
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (parent != null)
            {
                if (worldStays)
                {
                    rt.m_LocalPosition = st.position; rt.m_LocalRotation = st.rotation; rt.m_LocalScale = st.lossyScale;
                    rt.SetParent(parent, true);
                }
                else rt.SetParentInternal(parent);
            }
            else
            {
                rt.m_LocalPosition = st.position; rt.m_LocalRotation = st.rotation;
            }
            root.SyncSubtree();
            return original is GameObject ? root : (Object)map[original];
        }

        private static GameObject CopyNode(GameObject src, Transform parent, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject dst = new GameObject(src.name, true);
            dst.m_ActiveSelf = src.m_ActiveSelf;
            dst.m_Layer = src.m_Layer;
            dst.m_Tag = src.m_Tag;
            map[src] = dst;
            Transform s = src.transform, d = dst.transform;
            map[s] = d;
            d.m_LocalPosition = s.m_LocalPosition; d.m_LocalRotation = s.m_LocalRotation; d.m_LocalScale = s.m_LocalScale;
            if (parent != null) { d.m_Parent = parent; parent.m_Children.Add(d); }
            foreach (Component c in src.m_Components.ToArray())
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = dst.AttachComponent(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in s.m_Children.ToArray())
                if (!child.m_Destroyed) CopyNode(child.gameObject, d, map, pairs);
            return dst;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            Type stop = src is MonoBehaviour ? typeof(MonoBehaviour) : src is Behaviour ? typeof(Behaviour) : typeof(Component);
            CopyFields(src, dst, stop, map);
        }

        internal static bool IsEngineType(Type t)
        {
            if (t.Assembly != typeof(Object).Assembly) return false;
            string ns = t.Namespace ?? "";
            return ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns == "TMPro";
        }

        /// <summary>
        /// SerializeReference is treated here just like SerializeField, so each referenced class
        /// instance is copied on its own. Unity keeps an instance shared by several
        /// SerializeReference fields of one object shared in the copy as well.
        /// </summary>
        private static bool HasSerializeAttr(FieldInfo f) => f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);

        internal static void CopyFields(object src, object dst, Type stopAt, Dictionary<object, object> map, int depth = 0)
        {
            for (Type cur = src.GetType(); cur != null && cur != stopAt && cur != typeof(object) && cur != typeof(Object); cur = cur.BaseType)
            {
                bool engine = IsEngineType(cur);
                foreach (FieldInfo f in cur.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly || f.IsLiteral) continue;
                    if (!engine && !f.IsPublic && !HasSerializeAttr(f)) continue;
                    object value = f.GetValue(src);
                    if (TryCloneValue(value, f.FieldType, map, engine, depth, out object copy)) f.SetValue(dst, copy);
                }
            }
        }

        private static bool IsPlain(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        private static bool TryCloneValue(object value, Type declared, Dictionary<object, object> map, bool engine, int depth, out object result)
        {
            result = value;
            if (typeof(Object).IsAssignableFrom(declared))
            {
                if (value != null && map.TryGetValue(value, out object mapped)) result = mapped;
                return true;
            }
            if (IsPlain(declared)) return true;
            if (typeof(Delegate).IsAssignableFrom(declared)) return false;
            if (depth > 10) return false;
            // Nested containers, such as an int[][] or a List<List<int>>, are copied element by
            // element in this stub. Unity does not serialize nested containers, so its copy does
            // not carry such a field over.
            if (declared.IsArray && declared.GetArrayRank() == 1)
            {
                if (value == null) return true;
                Type et = declared.GetElementType();
                Array src = (Array)value;
                Array arr = Array.CreateInstance(et, src.Length);
                for (int i = 0; i < src.Length; i++)
                {
                    if (!TryCloneValue(src.GetValue(i), et, map, engine, depth + 1, out object e)) return false;
                    arr.SetValue(e, i);
                }
                result = arr;
                return true;
            }
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value == null) return true;
                Type et = declared.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(declared);
                foreach (object item in (IList)value)
                {
                    if (!TryCloneValue(item, et, map, engine, depth + 1, out object e)) return false;
                    list.Add(e);
                }
                result = list;
                return true;
            }
            if (declared.IsValueType)
            {
                // A field whose struct type lacks [Serializable], or comes from the base library
                // (DateTime, for one), is copied whole in this stub. Unity does not serialize such
                // a field, so its copy keeps the value the field gets on construction.
                if (value == null || IsEngineType(declared) || (declared.Attributes & TypeAttributes.Serializable) == 0 || declared.Assembly == typeof(object).Assembly) return true;
                object box = RuntimeHelpers.GetUninitializedObject(declared);
                CopyValueFields(value, box, map, depth + 1);
                result = box;
                return true;
            }
            // A null field of a serializable class stays null in the copy here. Unity's
            // serializer, without SerializeReference, does not keep null for such a field and
            // gives the copy a new instance with default values.
            if (value == null) return engine || IsSerializableClass(declared);
            Type rt = value.GetType();
            if (IsSerializableClass(rt))
            {
                object inst;
                try { inst = Activator.CreateInstance(rt, true); }
                catch { inst = RuntimeHelpers.GetUninitializedObject(rt); }
                CopyFields(value, inst, typeof(object), map, depth + 1);
                result = inst;
                return true;
            }
            if (engine)
            {
                // Engine-internal collections get their own shallow copy; other references are shared.
                if (value is ICollection && rt.Assembly == typeof(object).Assembly)
                {
                    try { result = Activator.CreateInstance(rt, value); return true; } catch { }
                }
                return true;
            }
            return false;
        }

        private static bool IsSerializableClass(Type t) =>
            t.IsClass && !t.IsAbstract && (t.Attributes & TypeAttributes.Serializable) != 0 && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t) && !typeof(Object).IsAssignableFrom(t);

        private static void CopyValueFields(object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in src.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if ((f.Attributes & FieldAttributes.NotSerialized) != 0 || f.IsInitOnly) continue;
                // Private fields of a struct that have no SerializeField are copied raw in this
                // stub. Unity does not serialize them, so its copy has their default values
                // instead.
                if (!f.IsPublic && !HasSerializeAttr(f)) { f.SetValue(dst, f.GetValue(src)); continue; }
                if (TryCloneValue(f.GetValue(src), f.FieldType, map, false, depth, out object v)) f.SetValue(dst, v);
            }
        }
    }

    // ---- attributes ----
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    /// <summary>
    /// Unity's RequireComponent takes one to three types through its constructors. This stub
    /// declares no constructor, so its type fields can be set only as named arguments, as in
    /// [RequireComponent(m_Type0 = typeof(Rigidbody))].
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
    }
}

namespace UnityEngine.Serialization
{
}
