// Stand-in for the Unity engine (UnityEngine): Light and Camera hold their values; nothing is lit or drawn; not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public DepthTextureMode depthTextureMode { get; set; }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in allCameras)
                {
                    if (camera.gameObject.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                List<Camera> list = new List<Camera>();
                foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (camera != null && camera.enabled && camera.gameObject.activeInHierarchy)
                    {
                        list.Add(camera);
                    }
                }
                return list.ToArray();
            }
        }
    }
}
