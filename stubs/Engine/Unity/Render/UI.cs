// Stand-in for the Unity engine's UI (UnityEngine.UI, UnityEngine.EventSystems, Canvas, CanvasGroup): components hold
// their values; nothing is laid out or drawn; not the real engine.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private RenderMode mode;

        public RenderMode renderMode
        {
            get => mode;
            set
            {
                mode = value;
                FitToScreen(1f);
            }
        }

        // A root screen-space canvas covers the screen, in canvas units of the given scale.
        internal void FitToScreen(float scale)
        {
            if (mode != RenderMode.WorldSpace && transform is RectTransform rect && rect.parent == null && scale > 0f)
            {
                rect.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            }
        }

        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Camera worldCamera { get; set; }
        public bool pixelPerfect { get; set; }

        /// <summary>
        /// Does nothing here; Unity rebuilds every canvas's layout and graphics at this call.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        [field: SerializeField] public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public abstract class MaskableGraphic : Graphic
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public bool useSpriteMesh { get; set; }
        [field: SerializeField] public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
    }

    public class Mask : EventSystems.UIBehaviour
    {
        [field: SerializeField] public bool showMaskGraphic { get; set; } = true;
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

        [field: SerializeField] public ScaleMode uiScaleMode { get; set; }
        [field: SerializeField] public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
        [field: SerializeField] public float scaleFactor { get; set; } = 1f;
        [field: SerializeField] public float referencePixelsPerUnit { get; set; } = 100f;

        // Each frame, as Unity's scaler does: the scale is the screen size against the reference
        // resolution (blended in log2 space by matchWidthOrHeight), or scaleFactor.
        private void Update()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            float scale = scaleFactor;
            // Only ScaleWithScreenSize is computed; ConstantPhysicalSize falls back to scaleFactor
            // here, while Unity derives it from the screen's DPI.
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize && referenceResolution.x > 0f && referenceResolution.y > 0f)
            {
                float logWidth = (float)System.Math.Log2(Screen.width / referenceResolution.x);
                float logHeight = (float)System.Math.Log2(Screen.height / referenceResolution.y);
                scale = (float)System.Math.Pow(2.0, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
            }
            canvas.FitToScreen(scale);
        }
    }

    /// <summary>
    /// Performs no raycasts here; Unity's raycaster hit-tests the canvas's graphics for pointer
    /// events.
    /// </summary>
    public class GraphicRaycaster : EventSystems.UIBehaviour
    {
    }
}
