// Stand-in for the Unity engine (UnityEngine.Object, Resources): plain object model; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public class Object
    {
        private static readonly object registryLock = new object();
        private static readonly Dictionary<int, Object> registry = new Dictionary<int, Object>();
        private static int nextInstanceId;

        internal int m_InstanceID;
        internal bool m_Destroyed;
        private string m_ObjectName = "";

        public HideFlags hideFlags { get; set; }

        public Object()
        {
            Register(this);
        }

        private static void Register(Object obj)
        {
            lock (registryLock)
            {
                obj.m_InstanceID = ++nextInstanceId;
                registry[obj.m_InstanceID] = obj;
            }
        }

        internal static void Unregister(Object obj)
        {
            obj.m_Destroyed = true;
            lock (registryLock)
            {
                registry.Remove(obj.m_InstanceID);
            }
        }

        internal static List<Object> AllLive()
        {
            lock (registryLock)
            {
                return new List<Object>(registry.Values);
            }
        }

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_ObjectName : m_ObjectName;
            set
            {
                if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_ObjectName = value ?? "";
                else m_ObjectName = value ?? "";
            }
        }

        public int GetInstanceID() => m_InstanceID;

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a);
            bool bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => IsAlive(o);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Transform t)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
            }
            else if (obj is Component c)
            {
                c.DestroyComponent();
            }
            else
            {
                obj.OnObjectDestroyed();
                Unregister(obj);
            }
        }

        internal virtual void OnObjectDestroyed()
        {
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            GameObject root = go.transform.root.gameObject;
            root.m_Scene = SceneManager.dontDestroyOnLoadScene;
        }

        // Instantiate

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, position, rotation);

        // Clones a GameObject (or a component's GameObject) with its children and components; the copy sits at
        // the scene root, at the given pose or at the original's world pose.
        private static Object CloneObject(Object original, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            // Unity can also clone a ScriptableObject or another non-scene Object; this stub
            // throws ArgumentException for anything that is neither a GameObject nor a Component.
            if (srcGo == null) throw new ArgumentException("Only GameObjects and components are instantiated here.");
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneGameObject(srcGo, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component oc) CopyComponent(oc, (Component)pair.Value, map);
            }
            clone.m_Name = srcGo.m_Name + "(Clone)";
            Transform t = clone.transform;
            t.position = position ?? srcGo.transform.position;
            t.rotation = rotation ?? srcGo.transform.rotation;
            if (clone.IsLive) clone.Activate();
            return original is Component ? map[original] : clone;
        }

        private static GameObject CloneGameObject(GameObject src, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(src.m_Name, src.transform is RectTransform);
            go.layer = src.layer;
            go.tag = src.tag;
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_GameObject = go;
                go.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject childClone = CloneGameObject(child.gameObject, map);
                childClone.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(childClone.transform);
            }
            return go;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            dst.hideFlags = src.hideFlags;
            if (src is Transform st)
            {
                st.CopyTransformTo((Transform)dst);
                return;
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            bool script = src is MonoBehaviour;
            for (Type t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (script)
                    {
                        if (!IsSerializedField(f)) continue;
                        f.SetValue(dst, CloneSerialized(f.GetValue(src), f.FieldType, map, 0));
                    }
                    else
                    {
                        f.SetValue(dst, CloneNative(f.GetValue(src), map));
                    }
                }
            }
        }

        private static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsLiteral) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType);
        }

        private static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            // Unity does not serialize nested containers, but this check passes List<List<int>>
            // and List<int[]>, because the element type is checked only by recursing into it.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            if (t.IsGenericType || t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly;
        }

        private static object CloneSerialized(object value, Type fieldType, Dictionary<Object, Object> map, int depth)
        {
            // Unity's serializer does not keep null in a field of a plain [Serializable] class and
            // gives the copy a default instance; this stub leaves such a field null in the clone.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string) return value;
            if (value is Array arr)
            {
                Array copy = Array.CreateInstance(vt.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    copy.SetValue(CloneSerialized(arr.GetValue(i), vt.GetElementType(), map, depth + 1), i);
                }
                return copy;
            }
            if (value is IList list && vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(vt);
                foreach (object item in list) copy.Add(CloneSerialized(item, vt.GetGenericArguments()[0], map, depth + 1));
                return copy;
            }
            // Past nesting depth 10 the clone shares the original object reference; Unity stops
            // serializing at that depth, so the copy does not get that nested data.
            if (depth > 10 || vt.Namespace == "UnityEngine" && vt.IsValueType) return value;
            bool constructed = !vt.IsValueType && vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            object inst = vt.IsValueType ? value : constructed ? Activator.CreateInstance(vt, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(vt);
            for (Type t = vt; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (IsSerializedField(f)) f.SetValue(inst, CloneSerialized(f.GetValue(value), f.FieldType, map, depth + 1));
                    else if (!constructed) f.SetValue(inst, f.GetValue(value));
                }
            }
            return inst;
        }

        private static object CloneNative(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (value is Array arr && !(arr.GetType().GetElementType().IsPrimitive))
            {
                Array copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object me)) copy.SetValue(me, i);
                }
                return copy;
            }
            if (value is Array parr) return parr.Clone();
            if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(item is Object e && map.TryGetValue(e, out Object me) ? me : item);
                return copy;
            }
            return value;
        }

        // Find

        private static bool InScene(Object o, bool includeInactive)
        {
            if (o.m_Destroyed) return false;
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (go == null) return !(o is Component);
            if (go.IsAsset) return false;
            return includeInactive || go.activeInHierarchy;
        }

        private static List<Object> FindAll(Type type, bool includeInactive, bool sort)
        {
            List<Object> result = new List<Object>();
            foreach (Object o in AllLive())
            {
                if (type.IsInstanceOfType(o) && InScene(o, includeInactive)) result.Add(o);
            }
            if (sort) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll(typeof(T), false, sortMode == FindObjectsSortMode.InstanceID).Cast<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object => FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID).Cast<T>().ToArray();
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll(type, false, sortMode == FindObjectsSortMode.InstanceID).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => (T)FindAll(typeof(T), false, true).FirstOrDefault();

        internal static List<Object> FindAllIncludingAssets(Type type)
        {
            List<Object> result = new List<Object>();
            foreach (Object o in AllLive())
            {
                if (type.IsInstanceOfType(o) && !o.m_Destroyed) result.Add(o);
            }
            result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // Used by the game stand-in to make a prefab loadable; the prefab's hierarchy becomes an asset
        // (it runs no life cycle and is not found by FindObjectsByType). Register it before adding components.
        public static void Register(string path, Object prefab)
        {
            GameObject go = prefab as GameObject ?? (prefab as Component)?.gameObject;
            if (go != null)
            {
                if (go.IsLive) go.Deactivate();
                go.transform.SetParentNoActivation(null, false);
                go.m_IsAsset = true;
            }
            lock (assets)
            {
                assets[path] = prefab;
            }
        }

        private static Object Load(string path, Type systemTypeInstance)
        {
            Object o;
            lock (assets)
            {
                if (!assets.TryGetValue(path, out o)) return null;
            }
            if (!Object.IsAlive(o)) return null;
            if (systemTypeInstance.IsInstanceOfType(o)) return o;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(systemTypeInstance)) return go.GetComponent(systemTypeInstance);
            return null;
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAllIncludingAssets(typeof(T)).Cast<T>().ToArray();
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            Type type = typeof(T);
            T so = (T)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "OnEnable" })
            {
                for (Type t = type; t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) continue;
                    // Unity logs an exception thrown by Awake or OnEnable and still returns the
                    // instance; here reflection wraps it in a TargetInvocationException, which
                    // escapes CreateInstance.
                    m.Invoke(so, null);
                    break;
                }
            }
            return so;
        }
    }
}
