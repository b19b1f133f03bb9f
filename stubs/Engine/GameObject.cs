// Stand-in for the engine: GameObject, Component, Behaviour, MonoBehaviour (lifecycle, coroutines), scenes (SceneManager).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal int m_Layer;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal bool m_IsAsset, m_DontDestroy;
        [NonSerialized] internal int m_SceneHandle;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { Init(name); }
        public GameObject(string name, params Type[] components)
        {
            Init(name);
            if (components != null) foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool bare) { Init(name); }

        private void Init(string name)
        {
            m_Name = name ?? "";
            m_SceneHandle = SceneManager.s_ActiveHandle;
            m_Transform = (Transform)AttachComponent(typeof(Transform));
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is accepted as a layer here; Unity rejects values outside 0 to 31 and logs an
        /// error.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any non-empty string is accepted as a tag here. Unity throws for a tag that is not
        /// defined in the tag manager. CompareTag here is a plain string comparison and logs
        /// nothing for an unknown tag.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent) if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        internal GameObject RootObject { get { Transform t = m_Transform; while (t.m_Parent != null) t = t.m_Parent; return t.m_GameObject; } }
        internal bool IsInAssetHierarchy => RootObject.m_IsAsset;

        public Scene scene
        {
            get
            {
                GameObject root = RootObject;
                if (root.m_IsAsset) return default;
                if (root.m_DontDestroy) return new Scene(SceneManager.DontDestroyHandle);
                return new Scene(root.m_SceneHandle);
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            SyncSubtree();
        }

        // ---- components ----
        internal Component AttachComponent(Type type)
        {
            Component c;
            GameObject previous = Component.s_Constructing;
            Component.s_Constructing = this;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.s_Constructing = previous; }
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) FrameDriver.Register(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed || componentType == null) return null;
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + componentType);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return m_Transform;
                if (componentType == typeof(RectTransform)) { ReplaceTransform(); return m_Transform; }
                return null;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && GetComponent(t) == null && !t.IsAbstract) AddComponent(t);
            // A second copy of a type marked with DisallowMultipleComponent is added here without
            // complaint; Unity refuses it and logs an error.
            Component c = AttachComponent(componentType);
            SyncComponent(c);
            return c;
        }

        private void ReplaceTransform()
        {
            Transform old = m_Transform;
            Transform rt = (Transform)AttachComponent(typeof(RectTransform));
            m_Components.Remove(rt);
            m_Components[m_Components.IndexOf(old)] = rt;
            rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            foreach (Transform ch in old.m_Children) { ch.m_Parent = rt; rt.m_Children.Add(ch); }
            old.m_Children.Clear();
            m_Transform = rt;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && c is T t) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components) if (!c.m_Destroyed && c.GetType().Name == type) return c;
            return null;
        }

        private void CollectInChildren(Type type, bool includeInactive, List<Component> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return;
            Walk(this);
            void Walk(GameObject go)
            {
                if (firstOnly && into.Count > 0) return;
                if (!includeInactive && !go.m_ActiveSelf) return;
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) { into.Add(c); if (firstOnly) return; }
                foreach (Transform ch in go.m_Transform.m_Children.ToArray()) if (!ch.m_Destroyed) Walk(ch.m_GameObject);
            }
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<Component> l = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, l, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            List<Component> l = new List<Component>();
            CollectInChildren(type, includeInactive, l, true);
            return l.Count > 0 ? l[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<Component> l = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, l, false);
            T[] arr = new T[l.Count];
            for (int i = 0; i < l.Count; i++) arr[i] = (T)(object)l[i];
            return arr;
        }

        private List<Component> CollectInParent(Type type, bool includeInactive, bool firstOnly)
        {
            List<Component> l = new List<Component>();
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.m_GameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) { l.Add(c); if (firstOnly) return l; }
            }
            return l;
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            var l = CollectInParent(typeof(T), includeInactive, true);
            return l.Count > 0 ? (T)(object)l[0] : default;
        }

        // ---- statics ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                string first = path.Split('/')[0];
                string rest = path.Length > first.Length ? path.Substring(first.Length + 1) : "";
                foreach (GameObject root in SceneRoots())
                {
                    if (root.name != first || !root.activeInHierarchy) continue;
                    if (rest.Length == 0) return root;
                    Transform t = root.transform.Find(rest);
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            foreach (Object o in LiveSnapshot())
                if (o is GameObject go && go.m_Name == name && IsSceneVisible(go, false)) return go;
            return null;
        }

        internal static List<GameObject> SceneRoots()
        {
            List<GameObject> l = new List<GameObject>();
            foreach (Object o in LiveSnapshot())
                if (o is GameObject go && go.m_Transform.m_Parent == null && !go.m_IsAsset) l.Add(go);
            return l;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = Mesh.Primitive(type);
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- lifecycle ----
        internal void SyncSubtree()
        {
            if (m_Destroyed) return;
            foreach (Component c in m_Components.ToArray()) SyncComponent(c);
            foreach (Transform ch in m_Transform.m_Children.ToArray()) if (!ch.m_Destroyed) ch.m_GameObject.SyncSubtree();
        }

        internal static void SyncComponent(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null || c.m_GameObject.m_Destroyed) return;
            GameObject go = c.m_GameObject;
            bool live = go.activeInHierarchy && !go.IsInAssetHierarchy;
            if (live && !c.m_Awoken)
            {
                c.m_Awoken = true;
                c.EngineAwake();
                if (c is MonoBehaviour) Messages.Send(c, "Awake");
                if (c.m_Destroyed) return;
                live = go.activeInHierarchy && !go.IsInAssetHierarchy;
            }
            if (c is Behaviour b)
            {
                bool shouldBeOn = live && b.m_Enabled;
                if (shouldBeOn && !b.m_EnabledState)
                {
                    b.m_EnabledState = true;
                    b.EngineOnEnable();
                    if (b is MonoBehaviour) Messages.Send(b, "OnEnable");
                }
                else if (!shouldBeOn && b.m_EnabledState)
                {
                    b.m_EnabledState = false;
                    b.EngineOnDisable();
                    if (b is MonoBehaviour) Messages.Send(b, "OnDisable");
                }
            }
            if (!live && c is MonoBehaviour mb) mb.StopAllCoroutines();
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            List<GameObject> all = new List<GameObject>();
            Collect(this);
            void Collect(GameObject go) { all.Add(go); foreach (Transform ch in go.m_Transform.m_Children.ToArray()) if (!ch.m_Destroyed) Collect(ch.m_GameObject); }
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && c is Behaviour b && b.m_EnabledState)
                    {
                        b.m_EnabledState = false;
                        b.EngineOnDisable();
                        if (b is MonoBehaviour) Messages.Send(b, "OnDisable");
                    }
            foreach (GameObject go in all)
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && c.m_Awoken && !c.m_DestroySent)
                    {
                        c.m_DestroySent = true;
                        if (c is MonoBehaviour) Messages.Send(c, "OnDestroy");
                        c.EngineOnDestroy();
                    }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                    c.MarkDestroyed();
                }
                go.MarkDestroyed();
            }
            Transform parent = m_Transform.m_Parent;
            if (parent != null) { parent.m_Children.Remove(m_Transform); m_Transform.m_Parent = null; }
        }

        internal override Object CloneAsset() => Cloner.Clone(this, null, false, false, default, default);
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken, m_DestroySent;

        /// <summary>
        /// A component created with new outside AddComponent gets a null gameObject and no warning
        /// here; Unity logs a warning when a MonoBehaviour is created with new.
        /// </summary>
        public Component() { m_GameObject = s_Constructing; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        internal override string GetNameInternal() => m_GameObject != null ? m_GameObject.m_Name : m_Name;
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.m_Name = value ?? ""; else m_Name = value ?? ""; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void EngineAwake() { }
        internal virtual void EngineOnEnable() { }
        internal virtual void EngineOnDisable() { }
        internal virtual void EngineOnDestroy() { }

        internal void DestroyComponent()
        {
            if (m_Destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (this is Behaviour b && b.m_EnabledState)
            {
                b.m_EnabledState = false;
                b.EngineOnDisable();
                if (b is MonoBehaviour) Messages.Send(b, "OnDisable");
            }
            if (m_Awoken && !m_DestroySent)
            {
                m_DestroySent = true;
                if (this is MonoBehaviour) Messages.Send(this, "OnDestroy");
                EngineOnDestroy();
            }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;
        [NonSerialized] internal bool m_EnabledState;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                GameObject.SyncComponent(this);
            }
        }
        public bool isActiveAndEnabled => m_EnabledState && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal long m_Serial;
        [NonSerialized] internal int m_Order;
        [NonSerialized] internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity also starts coroutines by method name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            FrameDriver.AddCoroutine(co);
            FrameDriver.Advance(co);
            return co;
        }
        /// <summary>
        /// Only a Coroutine handle can be stopped here; Unity can also stop a coroutine by
        /// IEnumerator or by method name.
        /// </summary>
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.m_Owner == this) routine.Finish();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in m_Coroutines.ToArray()) co.Finish();
            m_Coroutines.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This Scene has no == or != operators, unlike Unity's Scene, so compare scenes with Equals or
    /// by handle.
    /// </summary>
    public struct Scene
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0 && SceneManager.s_Names.ContainsKey(m_Handle);
        public string name => SceneManager.s_Names.TryGetValue(m_Handle, out string n) ? n : null;
        /// <summary>
        /// Every scene with a registered name counts as loaded here; in Unity a valid scene can
        /// still be loading or unloaded.
        /// </summary>
        public bool isLoaded => IsValid();
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = 1;
        internal static int s_ActiveHandle = 2;
        internal static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { DontDestroyHandle, "DontDestroyOnLoad" }, { 2, "SampleScene" } };
        public static Scene GetSceneByName(string name)
        {
            foreach (var kv in s_Names) if (kv.Key != DontDestroyHandle && kv.Value == name) return new Scene(kv.Key);
            return default;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) return;
            // Moves the root of go's hierarchy even when go is a child; Unity moves only root
            // GameObjects and logs an error for a child.
            GameObject root = go.RootObject;
            if (scene.handle == DontDestroyHandle) root.m_DontDestroy = true;
            else { root.m_DontDestroy = false; root.m_SceneHandle = scene.handle; }
        }
        internal static void RenameActive(string name) { s_Names[s_ActiveHandle] = name; }
    }
}
