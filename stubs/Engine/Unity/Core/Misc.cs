// Stand-in for the Unity engine (SceneManagement, Events, AnimationCurve, Gradient, Unity.Collections): plain; not the real engine.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;
        public string name => SceneManager.Info(m_Handle)?.Name;
        public int buildIndex => SceneManager.Info(m_Handle)?.BuildIndex ?? -1;
        public bool isLoaded => SceneManager.Info(m_Handle)?.Loaded ?? false;
        public string path => SceneManager.Info(m_Handle) == null ? "" : "Assets/Scenes/" + name + ".unity";
        public bool IsValid() => SceneManager.Info(m_Handle) != null;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (Object o in Object.AllLive())
            {
                if (o is GameObject go && !go.m_Destroyed && !go.m_IsAsset && go.transform.m_Parent == null && go.m_Scene.m_Handle == m_Handle) roots.Add(go);
            }
            return roots.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo
        {
            public string Name;
            public int BuildIndex;
            public bool Loaded;
        }

        private static readonly Dictionary<int, SceneInfo> scenes = new Dictionary<int, SceneInfo>();
        private static int nextHandle;
        private static Scene active;
        private static Scene dontDestroy;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager()
        {
            active = NewScene("Main", 0);
            dontDestroy = NewScene("DontDestroyOnLoad", -1);
        }

        private static Scene NewScene(string name, int buildIndex)
        {
            int h = ++nextHandle;
            scenes[h] = new SceneInfo { Name = name, BuildIndex = buildIndex, Loaded = true };
            return new Scene(h);
        }

        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out SceneInfo info) ? info : null;
        internal static Scene dontDestroyOnLoadScene => dontDestroy;

        public static int sceneCount => 1;

        public static Scene GetActiveScene() => active;

        public static Scene GetSceneByName(string name)
        {
            foreach (KeyValuePair<int, SceneInfo> pair in scenes)
            {
                if (pair.Value.Loaded && pair.Value.Name == name) return new Scene(pair.Key);
            }
            return default;
        }

        // Used by the game stand-in: loads a scene named `name` the way LoadScene(Single) does.
        // Root objects of the old scene (not DontDestroyOnLoad, not assets) are destroyed now;
        // objects created afterwards belong to the new scene. Raises sceneUnloaded, activeSceneChanged, sceneLoaded.
        public static void SetActiveScene(string name, int buildIndex = 0)
        {
            Scene old = active;
            EngineLoop.UnloadScene(old);
            scenes[old.m_Handle].Loaded = false;
            sceneUnloaded?.Invoke(old);
            active = NewScene(name, buildIndex);
            activeSceneChanged?.Invoke(old, active);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> listeners = new List<Delegate>();

        public void RemoveAllListeners() => listeners.Clear();
        public int GetPersistentEventCount() => 0;

        internal void InvokeAll(Action<Delegate> call)
        {
            foreach (Delegate d in listeners.ToArray())
            {
                try
                {
                    call(d);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() => InvokeAll(d => ((UnityAction)d)());
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => listeners.Remove(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
    }
}

namespace UnityEngine
{
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
            Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_Keys.Clone();
            set => m_Keys = (Keyframe[])value.Clone();
        }

        public int length => m_Keys.Length;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value)
        {
            List<Keyframe> list = new List<Keyframe>(m_Keys) { new Keyframe(time, value) };
            list.Sort((a, b) => a.time.CompareTo(b.time));
            m_Keys = list.ToArray();
            return list.FindIndex(k => k.time == time);
        }

        // Cubic Hermite between keys, as keyframe tangents describe.
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[m_Keys.Length - 1].time) return m_Keys[m_Keys.Length - 1].value;
            for (int i = 0; i < m_Keys.Length - 1; i++)
            {
                Keyframe a = m_Keys[i];
                Keyframe b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t;
                float t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return m_Keys[m_Keys.Length - 1].value;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                if (i == 0 && time <= colorKeys[0].time || i == colorKeys.Length - 1)
                {
                    c = colorKeys[i].color;
                    break;
                }
                if (time <= colorKeys[i + 1].time)
                {
                    float span = colorKeys[i + 1].time - colorKeys[i].time;
                    c = Color.Lerp(colorKeys[i].color, colorKeys[i + 1].color, span > 0f ? (time - colorKeys[i].time) / span : 1f);
                    break;
                }
            }
            float a = 1f;
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                if (i == 0 && time <= alphaKeys[0].time || i == alphaKeys.Length - 1)
                {
                    a = alphaKeys[i].alpha;
                    break;
                }
                if (time <= alphaKeys[i + 1].time)
                {
                    float span = alphaKeys[i + 1].time - alphaKeys[i].time;
                    a = Mathf.Lerp(alphaKeys[i].alpha, alphaKeys[i + 1].alpha, span > 0f ? (time - alphaKeys[i].time) / span : 1f);
                    break;
                }
            }
            c.a = a;
            return c;
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid,
        None,
        Temp,
        TempJob,
        Persistent
    }
}
