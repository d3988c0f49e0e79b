// Stand-in for the Unity engine (UnityEngine): Shader, Material and MaterialPropertyBlock hold their values; nothing is drawn; not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Named = new Dictionary<string, Shader>();

        // The properties each built-in shader that src/ finds declares (as Unity documents them).
        private static readonly Dictionary<string, string[]> DeclaredProperties = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_SrcBlend", "_DstBlend", "_ZWrite" },
            ["Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Legacy Shaders/Transparent/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Color"] = new[] { "_Color" },
            ["Unlit/Transparent"] = new[] { "_MainTex" },
            ["Sprites/Default"] = new[] { "_MainTex", "_Color" },
            ["Hidden/Internal-Colored"] = new[] { "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias" },
            ["Legacy Shaders/Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex" },
            ["Particles/Additive"] = new[] { "_TintColor", "_MainTex" },
            ["Mobile/Particles/Additive"] = new[] { "_MainTex" },
        };

        internal readonly HashSet<string> properties = new HashSet<string>();

        internal Shader(string shaderName)
        {
            name = shaderName;
            if (DeclaredProperties.TryGetValue(shaderName, out string[] declared))
            {
                properties.UnionWith(declared);
            }
        }

        /// <summary>
        /// This is fixed at true, while in Unity it depends on the shader and the graphics
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Any name that is not null gives a shader, created and cached on first use, while Unity
        /// returns null for a shader name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            if (!Named.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                Named[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly List<string> keywords = new List<string>();
        private int queue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            doubleSidedGI = source.doubleSidedGI;
            enableInstancing = source.enableInstancing;
            foreach (KeyValuePair<string, object> pair in source.values)
            {
                values[pair.Key] = pair.Value;
            }
            keywords.AddRange(source.keywords);
        }

        public Shader shader { get; set; }
        public bool doubleSidedGI { get; set; }
        public bool enableInstancing { get; set; }
        /// <summary>
        /// This is fixed at 1, while Unity counts the passes of the material's shader.
        /// </summary>
        public int passCount => 1;

        public int renderQueue
        {
            // If no queue was set, this gives 2000 whatever the shader is, while Unity uses the
            // queue the shader declares.
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        public Color color
        {
            // Until "_Color" is set, this gives transparent black, while Unity gives the shader's
            // default value.
            get => Get("_Color", new Color(0f, 0f, 0f, 0f));
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => Get<Texture>("_MainTex", null);
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// This is also true for any name that has been set on this material, while Unity checks
        /// only the properties its shader declares.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader != null && shader.properties.Contains(name));

        private T Get<T>(string name, T fallback) => values.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        /// <summary>
        /// A property that was never set reads as 0, while Unity gives the shader's default value.
        /// </summary>
        public float GetFloat(string name) => Get(name, 0f);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;

        public void EnableKeyword(string keyword)
        {
            if (!keywords.Contains(keyword))
            {
                keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            values.Clear();
            foreach (KeyValuePair<string, object> pair in other.values)
            {
                values[pair.Key] = pair.Value;
            }
        }
    }
}
