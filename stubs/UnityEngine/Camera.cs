// Stand-in for the Unity engine (not the engine): Camera (screen <-> world mapping) and Canvas.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4,
    }

    /// <summary>
    /// A camera looking along +z, never rotated, filling the whole Screen. Orthographic: the view
    /// is 2*orthographicSize world units high and Screen.width/Screen.height times that wide,
    /// centred on the camera. Perspective (not used by the game) uses a 60 degree vertical field
    /// of view. Draws nothing.
    /// </summary>
    public class Camera : Behaviour
    {
        const float FieldOfView = 60f;

        public bool orthographic = true;
        public float orthographicSize = 5f;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.192156866f, 0.3019608f, 0.4745098f, 0f);
        public float nearClipPlane = 0.3f;

        /// <summary>The first enabled camera on an active loaded object, one named "Main Camera" first.</summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in EngineHost.Live<Camera>(false))
                {
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.name == "Main Camera") return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        /// <summary>Half the view's height in world units at the given distance in front of the camera.</summary>
        float HalfHeight(float depth) =>
            orthographic ? orthographicSize : Math.Abs(depth) * (float)Math.Tan(FieldOfView * 0.5f * Math.PI / 180.0);

        /// <summary>Screen pixels (z = distance in front of the camera) to a world point.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 cam = transform.position;
            float halfH = HalfHeight(position.z), halfW = halfH * Aspect;
            float nx = Screen.width > 0 ? position.x / Screen.width * 2f - 1f : 0f;
            float ny = Screen.height > 0 ? position.y / Screen.height * 2f - 1f : 0f;
            return new Vector3(cam.x + nx * halfW, cam.y + ny * halfH, cam.z + position.z);
        }

        /// <summary>World point to screen pixels; z = distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 cam = transform.position;
            float depth = position.z - cam.z;
            float halfH = HalfHeight(depth), halfW = halfH * Aspect;
            float nx = halfW != 0f ? (position.x - cam.x) / halfW : 0f;
            float ny = halfH != 0f ? (position.y - cam.y) / halfH : 0f;
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, depth);
        }

        /// <summary>The ray from the near plane through a screen point (along +z when orthographic).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            Vector3 near = ScreenToWorldPoint(new Vector3(pos.x, pos.y, nearClipPlane));
            if (orthographic) return new Ray(near, Vector3.forward);
            return new Ray(transform.position, near - transform.position);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    /// <summary>A UI canvas: settings only (layout is the RectTransforms', drawing is nobody's).</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public float scaleFactor = 1f;
        public int sortingOrder;

        public static void ForceUpdateCanvases() { }
    }
}
