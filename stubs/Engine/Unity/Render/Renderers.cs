// Stand-in for the Unity engine (UnityEngine): MeshFilter and the Renderer family hold their values; nothing is drawn; not the real engine.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        private bool[] instanced = new bool[0];

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        public Material[] sharedMaterials
        {
            get => (Material[])shared.Clone();
            set
            {
                shared = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = new bool[shared.Length];
            }
        }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set
            {
                if (shared.Length == 0)
                {
                    shared = new Material[1];
                    instanced = new bool[1];
                }
                shared[0] = value;
                instanced[0] = false;
            }
        }

        // Reading .material gives this renderer its own copy of the first material, as Unity does.
        public Material material
        {
            get
            {
                if (shared.Length == 0 || shared[0] == null)
                {
                    return null;
                }
                if (!instanced[0])
                {
                    shared[0] = new Material(shared[0]) { name = shared[0].name + " (Instance)" };
                    instanced[0] = true;
                }
                return shared[0];
            }
            set
            {
                sharedMaterial = value;
                instanced[0] = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.CopyFrom(block);

        // The box the renderer covers in its own space: its mesh's bounds, or a unit box.
        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            Bounds local = LocalBounds();
            Vector3 min = local.min;
            Vector3 max = local.max;
            Bounds world = new Bounds(transform.TransformPoint(min), Vector3.zero);
            for (int i = 1; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                world.Encapsulate(transform.TransformPoint(corner));
            }
            return world;
        }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : base.LocalBounds();
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Mesh mesh;
        private float[] blendShapeWeights = new float[0];

        public Mesh sharedMesh
        {
            get => mesh;
            set
            {
                mesh = value;
                if (value != null)
                {
                    localBounds = value.bounds;
                }
            }
        }

        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// Any index past the end grows the weight list here, whatever the mesh holds; Unity only
        /// accepts indices below the mesh's blend shape count.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value)
        {
            if (index >= blendShapeWeights.Length)
            {
                System.Array.Resize(ref blendShapeWeights, index + 1);
            }
            blendShapeWeights[index] = value;
        }

        public float GetBlendShapeWeight(int index) => index < blendShapeWeights.Length ? blendShapeWeights[index] : 0f;

        /// <summary>
        /// The stored localBounds are used as they stand; Unity recomputes them from the bones each
        /// frame when updateWhenOffscreen is set, which this stub never does.
        /// </summary>
        internal override Bounds LocalBounds() => localBounds;
    }

    /// <summary>
    /// There is no bounds override here, so a sprite renderer keeps the base unit box; Unity sizes
    /// its bounds from the sprite.
    /// </summary>
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public int positionCount
        {
            get => points.Length;
            set => System.Array.Resize(ref points, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public Color endColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }

        internal override Bounds LocalBounds() => Enclose(points);

        internal override Bounds WorldBounds() => useWorldSpace ? Enclose(points) : base.WorldBounds();

        /// <summary>
        /// Encloses the bare points only; Unity's line bounds also allow for the line's width.
        /// </summary>
        private static Bounds Enclose(Vector3[] list)
        {
            Bounds b = new Bounds(list.Length > 0 ? list[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in list)
            {
                b.Encapsulate(p);
            }
            return b;
        }
    }
}
