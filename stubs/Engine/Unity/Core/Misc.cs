// Stand-in for the Unity engine (SceneManagement, Events, AnimationCurve, Gradient, Unity.Collections): plain; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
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
        public bool IsValid() => SceneManager.Info(m_Handle) != null;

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
        private static Scene active = NewScene("Main", 0);
        private static readonly Scene dontDestroy = NewScene("DontDestroyOnLoad", -1);

        private static Scene NewScene(string name, int buildIndex)
        {
            int h = ++nextHandle;
            scenes[h] = new SceneInfo { Name = name, BuildIndex = buildIndex, Loaded = true };
            return new Scene(h);
        }

        internal static SceneInfo Info(int handle) => scenes.TryGetValue(handle, out SceneInfo info) ? info : null;
        internal static Scene dontDestroyOnLoadScene => dontDestroy;

        public static Scene GetActiveScene() => active;

        // Used by the game stand-in: loads a scene named `name` the way LoadScene(Single) does: root objects of
        // the old scene (not DontDestroyOnLoad, not assets) are destroyed now; objects created afterwards belong
        // to the new scene.
        public static void SetActiveScene(string name, int buildIndex = 0)
        {
            // Unlike Unity's SetActiveScene(Scene), which only marks an already loaded scene
            // active and returns a bool, this stub takes a name, unloads the current scene and
            // creates a fresh one with a new handle.
            Scene old = active;
            EngineLoop.UnloadScene(old);
            scenes[old.m_Handle].Loaded = false;
            active = NewScene(name, buildIndex);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                try
                {
                    call();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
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

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    // Holds its keys.
    [Serializable]
    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone();
        }

        /// <summary>
        /// Unlike Unity, whose keys getter returns a copy, this stub hands back the stored array,
        /// so editing an element of the returned array changes the curve without assigning keys
        /// again.
        /// </summary>
        public Keyframe[] keys { get; set; }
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

    // Holds its keys.
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; }
        public GradientAlphaKey[] alphaKeys { get; set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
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
