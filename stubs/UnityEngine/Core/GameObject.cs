// Stand-in of the engine's GameObject: a named node that holds components, a Transform, an active
// flag, a layer, a tag and the scene it lives in.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> ComponentList = new List<Component>();
        [NonSerialized] private bool m_ActiveSelf = true;
        [NonSerialized] internal SceneData m_Scene;
        [NonSerialized] private Transform m_Transform;
        public int layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(true, null)
        {
            this.name = name;
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        /// <summary>Bare object with a Transform, placed at the root of the given scene (or the active one).</summary>
        internal GameObject(bool raw, SceneData scene)
        {
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            ComponentList.Add(m_Transform);
            m_Scene = scene ?? SceneManager.ActiveData;
            m_Scene?.Roots.Add(this);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed) return false;
                for (Transform t = m_Transform; t != null; t = t.parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public bool isStatic { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, and null becomes "Untagged". Unity instead reports an
        /// error for a tag that is not defined in its tag list. In the same way, CompareTag and the
        /// tag searches below only compare strings here.
        /// </summary>
        public string tag { get { return m_Tag; } set { m_Tag = value ?? "Untagged"; } }
        public bool CompareTag(string tag) { return m_Tag == tag; }
        public Scene scene
        {
            get
            {
                Transform root = m_Transform.root;
                SceneData data = root.gameObject.m_Scene;
                return data == null ? default(Scene) : new Scene(data.Handle);
            }
        }

        internal void SetActiveSelfRaw(bool value) { m_ActiveSelf = value; }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.HierarchyActiveChanged(this, now);
        }

        // ---- components ----
        internal int IndexOf(Component c) { return ComponentList.IndexOf(c); }
        internal Component GetComponentAtIndex(int i) { return i >= 0 && i < ComponentList.Count ? ComponentList[i] : null; }
        public int GetComponentCount() { return ComponentList.Count; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform)) { ReplaceTransform(new RectTransform()); return m_Transform; }
                return m_Transform;
            }
            Component c = AddComponentRaw(componentType, null);
            // The RequireComponent attributes are read but nothing is done with them, so the
            // components they name are never added. Unity adds the required components along with
            // this one.
            foreach (object a in componentType.GetCustomAttributes(typeof(RequireComponent), true)) { }
            Engine.ComponentAdded(c);
            return c;
        }

        internal Component AddComponentRaw(Type componentType, Component template)
        {
            Component c;
            try { c = (Component)Activator.CreateInstance(componentType, true); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
            c.m_GameObject = this;
            ComponentList.Add(c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.CopyLocal(old);
            Transform parent = old.parent;
            List<Transform> children = new List<Transform>(old.m_Children);
            int sibling = parent != null ? parent.m_Children.IndexOf(old) : -1;
            if (parent != null) parent.m_Children[sibling] = t;
            t.m_Parent = parent;
            foreach (Transform c in children) { c.m_Parent = t; t.m_Children.Add(c); }
            old.m_Children.Clear();
            ComponentList[0] = t;
            m_Transform = t;
            old.m_Destroyed = true;
        }

        internal void RemoveComponent(Component c) { ComponentList.Remove(c); }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList) if (Object.IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (Component c in ComponentList) if (Object.IsAlive(c) && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !Object.IsAlive(o)); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in ComponentList)
            {
                if (c is MissingScript) { if (typeof(T).IsAssignableFrom(typeof(Component))) list.Add(default(T)); continue; }
                if (Object.IsAlive(c) && c is T t) list.Add(t);
            }
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in ComponentList) if (c is MissingScript ? type == typeof(Component) : Object.IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c is MissingScript ? null : c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (Component c in Engine.Walk(this, type, includeInactive)) return c;
            return null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            foreach (Component c in Engine.Walk(this, typeof(T), includeInactive)) list.Add((T)(object)c);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) { GetComponentsInChildren(false, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = Engine.Walk(this, type, includeInactive);
            Array result = Array.CreateInstance(type.IsSubclassOf(typeof(Component)) || type == typeof(Component) ? type : typeof(Component), found.Count);
            for (int i = 0; i < found.Count; i++) result.SetValue(found[i], i);
            return result as Component[] ?? found.ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive) { return (T)(object)GetComponentInParent(typeof(T), includeInactive); }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                Component c = t.gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        /// <summary>
        /// The options argument is ignored, so no error comes when no component has the method.
        /// Unity reports an error in that case when RequireReceiver is given.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (Component c in ComponentList.ToArray()) if (c is MonoBehaviour mb) Engine.InvokeMessage(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>()) Engine.InvokeMessage(mb, methodName, parameter);
        }

        // ---- scenes ----
        internal void MoveToScene(SceneData scene)
        {
            if (m_Transform.parent != null) return;
            m_Scene?.Roots.Remove(this);
            m_Scene = scene;
            scene?.Roots.Add(this);
        }

        /// <summary>Runs Awake/OnEnable for a freshly built (cloned) tree.</summary>
        internal void ActivateTree(bool _)
        {
            var all = new List<Component>();
            Engine.CollectTree(this, all);
            foreach (Component c in all) Engine.ComponentAdded(c);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Engine.DestroyGameObject(this);
        }

        internal void DestroyedCleanup()
        {
            m_Scene?.Roots.Remove(this);
            m_Scene = null;
            MarkDestroyed();
        }

        // ---- lookups ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool path = name.IndexOf('/') >= 0;
            foreach (SceneData s in SceneManager.AllLoaded())
                foreach (GameObject root in s.Roots.ToArray())
                {
                    if (!root.activeInHierarchy) continue;
                    if (path)
                    {
                        string p = name.TrimStart('/');
                        int slash = p.IndexOf('/');
                        string first = slash < 0 ? p : p.Substring(0, slash);
                        if (root.name != first) continue;
                        if (slash < 0) return root;
                        Transform t = root.transform.Find(p.Substring(slash + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                        continue;
                    }
                    GameObject hit = FindIn(root.transform, name);
                    if (hit != null) return hit;
                }
            return null;
        }

        private static GameObject FindIn(Transform t, string name)
        {
            if (!t.gameObject.activeInHierarchy) return null;
            if (t.name == name) return t.gameObject;
            foreach (Transform c in t.m_Children.ToArray()) { GameObject g = FindIn(c, name); if (g != null) return g; }
            return null;
        }

        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject g in FindGameObjectsWithTag(tag)) return g;
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (Object o in Engine.Search(typeof(GameObject), false)) if (((GameObject)o).CompareTag(tag)) list.Add((GameObject)o);
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is a new, empty Mesh that only carries the primitive's name. Unity instead
            // assigns the built-in primitive's shape.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Quad: case PrimitiveType.Plane: go.AddComponent<MeshCollider>(); break;
                // Cylinder falls into this default branch and gets a BoxCollider here. Unity's
                // cylinder primitive gets a CapsuleCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    /// <summary>A component whose script could not be loaded: the engine lists it as a null entry.</summary>
    public sealed class MissingScript : Component
    {
        public MissingScript() { m_Destroyed = true; }
    }
}
