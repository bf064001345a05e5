// Stand-in for UnityEngine's Camera (stored settings, projection maths from transform + fov + aspect; Render draws nothing) — not the engine's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{

    public partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;

        float? _aspect;

        static Camera[] Live() => FindObjectsOfType<Camera>();
        // The first enabled camera tagged MainCamera.
        public static Camera main => Live().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
        public static Camera current { get; internal set; }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int RenderCount { get; private set; }

        public int pixelWidth => Math.Max(1, (int)(BaseW * rect.width));
        public int pixelHeight => Math.Max(1, (int)(BaseH * rect.height));
        int BaseW => targetTexture ? targetTexture.width : Screen.width;
        int BaseH => targetTexture ? targetTexture.height : Screen.height;
        /// <summary>
        /// Assigning pixelRect does nothing in this stub, unlike Unity, where setting it changes
        /// the camera's rect to cover those pixels.
        /// </summary>
        public Rect pixelRect { get => new Rect(rect.x * BaseW, rect.y * BaseH, pixelWidth, pixelHeight); set { } }
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        // Viewport point: x,y in 0..1 across the camera's view, z the distance along its forward axis.
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformDirection(p - transform.position);
            float z = l.z;
            float x, y;
            if (orthographic)
            {
                x = l.x / (orthographicSize * aspect);
                y = l.y / orthographicSize;
            }
            else
            {
                float t = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                float d = Math.Abs(z) < 1e-12f ? 1e-12f : z;
                x = l.x / (d * t * aspect);
                y = l.y / (d * t);
            }
            return new Vector3(x * 0.5f + 0.5f, y * 0.5f + 0.5f, z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }

        // Nothing is drawn; the callbacks fire as around a real render.
        public void Render()
        {
            current = this;
            onPreCull?.Invoke(this);
            onPreRender?.Invoke(this);
            RenderCount++;
            if (targetTexture) targetTexture.clearColor = backgroundColor;
            onPostRender?.Invoke(this);
            current = null;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

}
