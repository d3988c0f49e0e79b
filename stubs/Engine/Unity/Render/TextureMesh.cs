// Stand-in for the Unity engine (UnityEngine): Texture, Texture2D, Sprite and Mesh hold their data; nothing is drawn; not the real engine.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[System.Math.Max(0, width * height)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Out-of-range coordinates are dropped here; Unity clamps or repeats them by wrapMode.
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, rect = rect };
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];

        public Vector3[] vertices
        {
            get => (Vector3[])vertexArray.Clone();
            set => vertexArray = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        /// <summary>
        /// These three keep and return the caller's own array; Unity copies both ways, as the
        /// vertices property here does.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertexArray.Length;
        public int subMeshCount { get; set; } = 1;
        /// <summary>
        /// Always 0 here; Unity counts the mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;

        public void MarkDynamic()
        {
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (Vector3 v in vertexArray)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }
    }
}
