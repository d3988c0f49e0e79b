// Stand-in for the Unity engine (GameObject, Component): plain object model; not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Models scene objects as a component list with the Transform at index 0, handling activation,
    /// destruction, component lookup and primitive creation in plain managed code. SetActive,
    /// AddComponent and DestroyHierarchy compare IsLive before and after a change, then walk the
    /// Transform children pre-order to run the enable, disable and destroy hooks on MonoBehaviours.
    /// Lookups skip destroyed components, and each Component lookup method forwards to its owning
    /// GameObject.
    /// </summary>
    public enum PrimitiveType
    {
        Sphere,
        Capsule,
        Cylinder,
        Cube,
        Plane,
        Quad
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;
        internal Scene m_Scene;
        internal string m_Name
        {
            get => base.name;
            set => base.name = value;
        }

        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
            : this(name, false)
        {
        }

        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components ?? Type.EmptyTypes, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components ?? Type.EmptyTypes)
            {
                if (t == typeof(RectTransform) || t == typeof(Transform)) continue;
                AddComponent(t);
            }
        }

        internal GameObject(string name, bool rect)
        {
            m_Name = name;
            m_Scene = SceneManager.GetActiveScene();
            Transform t = rect ? new RectTransform() : new Transform();
            t.m_GameObject = this;
            m_Components.Add(t);
            EngineLoop.NoteMainThread();
        }

        public GameObject gameObject => this;
        public Transform transform => m_Destroyed ? throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.") : (Transform)m_Components[0];
        public Scene scene => transform.root.gameObject.m_Scene;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return !m_Destroyed;
            }
        }
        internal bool IsAsset => transform.root.gameObject.m_IsAsset;
        internal bool IsLive => !m_Destroyed && activeInHierarchy && !IsAsset;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool wasLive = IsLive;
            m_ActiveSelf = value;
            bool live = IsLive;
            if (wasLive && !live) Deactivate();
            else if (!wasLive && live) Activate();
        }

        // Runs Awake/OnEnable on the behaviours of this live hierarchy (pre-order).
        internal void Activate()
        {
            if (!m_ActiveSelf || m_Destroyed) return;
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb && !mb.m_Destroyed && m_ActiveSelf && IsLive) mb.EnableBehaviour();
            }
            foreach (Transform child in transform.m_Children.ToArray())
            {
                if (child.m_Parent == transform) child.m_GameObject.Activate();
            }
        }

        internal void Deactivate()
        {
            foreach (Transform child in transform.m_Children.ToArray())
            {
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.Deactivate();
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.DisableBehaviour();
            }
        }

        internal void DestroyHierarchy()
        {
            if (m_Destroyed) return;
            if (IsLive) Deactivate();
            DestroyTree();
            Transform t = (Transform)m_Components[0];
            if ((object)t.m_Parent != null)
            {
                t.m_Parent.m_Children.RemoveAll(x => ReferenceEquals(x, t));
                t.m_Parent = null;
            }
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform.m_Children.ToArray())
            {
                child.m_GameObject.DestroyTree();
            }
            foreach (Component c in m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.DestroyBehaviour();
                c.OnObjectDestroyed();
                Unregister(c);
            }
            Unregister(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                RectTransform rt = new RectTransform();
                transform.ReplaceWith(rt);
                m_Components[0] = rt;
                return rt;
            }
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                foreach (Type required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb && IsLive) mb.EnableBehaviour();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            List<T> results = new List<T>();
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) results.Add(t);
            }
            return results.ToArray();
        }

        // Pre-order over this object and its children; inactive objects only when asked.
        private void CollectInChildren<T>(List<T> results, bool includeInactive, bool first)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed)
                {
                    results.Add(t);
                    if (first) return;
                }
            }
            foreach (Transform child in transform.m_Children)
            {
                if (first && results.Count > 0) return;
                child.m_GameObject.CollectInChildren(results, includeInactive, first);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            CollectInChildren(results, includeInactive, true);
            return results.Count > 0 ? results[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            CollectInChildren(results, includeInactive, false);
            return results.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(results, includeInactive, false);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> all = new List<Component>();
            CollectInChildren(all, includeInactive, false);
            return all.FindAll(type.IsInstanceOfType).ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> results = new List<T>();
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                results.AddRange(t.m_GameObject.GetComponents<T>());
            }
            return results.ToArray();
        }

        public static GameObject Find(string name)
        {
            bool path = name.Contains('/');
            foreach (Object o in AllLive())
            {
                if (o is GameObject go && !go.m_Destroyed && !go.IsAsset && go.activeInHierarchy && MatchesPath(go, name, path)) return go;
            }
            return null;
        }

        private static bool MatchesPath(GameObject go, string name, bool path)
        {
            if (!path) return go.m_Name == name;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            Transform t = go.transform;
            for (int i = parts.Length - 1; i >= 0; i--)
            {
                if (t == null || t.m_GameObject.m_Name != parts[i]) return false;
                t = t.m_Parent;
            }
            return !rooted || t == null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>();
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_Destroyed ? throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.") : m_GameObject;
        public Transform transform => gameObject?.transform;
        public string tag
        {
            get => m_GameObject?.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject != null && m_GameObject.CompareTag(tag);

        internal void DestroyComponent()
        {
            if (this is MonoBehaviour mb) mb.DestroyBehaviour();
            OnObjectDestroyed();
            m_GameObject?.m_Components.Remove(this);
            Unregister(this);
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }
}
