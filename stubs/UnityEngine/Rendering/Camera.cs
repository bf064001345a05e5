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
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public int RenderCount { get; private set; }

        public int pixelWidth => Math.Max(1, (int)(BaseW * rect.width));
        public int pixelHeight => Math.Max(1, (int)(BaseH * rect.height));
        int BaseW => targetTexture ? targetTexture.width : Screen.width;
        int BaseH => targetTexture ? targetTexture.height : Screen.height;
        public Rect pixelRect { get => new Rect(rect.x * BaseW, rect.y * BaseH, pixelWidth, pixelHeight); set { } }
        public float aspect { get => _aspect ?? (float)pixelWidth / pixelHeight; set => _aspect = value; }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                // Camera space looks down -z (OpenGL style), so z is flipped from Unity's forward.
                var m = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;
                return m;
            }
        }
        public Matrix4x4 projectionMatrix
        {
            get => orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
            set { }
        }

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
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float x = (v.x - 0.5f) * 2f, y = (v.y - 0.5f) * 2f;
            Vector3 l;
            if (orthographic) l = new Vector3(x * orthographicSize * aspect, y * orthographicSize, v.z);
            else
            {
                float t = (float)Math.Tan(fieldOfView * 0.5f * Math.PI / 180.0);
                l = new Vector3(x * t * aspect * v.z, y * t * v.z, v.z);
            }
            return transform.position + transform.TransformDirection(l);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s)
        {
            var pr = pixelRect;
            return new Vector3((s.x - pr.x) / pr.width, (s.y - pr.y) / pr.height, s.z);
        }
        public Vector3 ViewportToScreenPoint(Vector3 v)
        {
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            if (orthographic)
            {
                var o = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
                return new Ray(o, transform.forward);
            }
            var far = ViewportToWorldPoint(new Vector3(v.x, v.y, 1f));
            var origin = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(origin, (far - transform.position).normalized);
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
        // For the engine loop: a frame's render pass, each enabled camera in depth order (fires the camera callbacks; draws nothing).
        public static void RenderAllCameras()
        {
            foreach (var c in Live().Where(c => !c.targetTexture).OrderBy(c => c.depth).ToArray())
                if (c && c.isActiveAndEnabled) c.Render();
        }
        public bool RenderToCubemap(Cubemap cubemap) => RenderToCubemap(cubemap, 63);
        public bool RenderToCubemap(Cubemap cubemap, int faceMask)
        {
            if (!cubemap) return false;
            int n = cubemap.width;
            for (int f = 0; f < 6; f++)
            {
                if ((faceMask & (1 << f)) == 0) continue;
                var px = new Color[n * n];
                for (int i = 0; i < px.Length; i++) px[i] = backgroundColor;
                cubemap.SetPixels(px, (CubemapFace)f);
            }
            RenderCount++;
            return true;
        }
        public bool RenderToCubemap(RenderTexture cubemap, int faceMask = 63) { RenderCount++; return cubemap; }
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; rect = other.rect; _aspect = other._aspect;
            allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }
    }



    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
        public Texture cookie { get; set; }

        public static Light[] GetLights(LightType type, int layer)
        {
            return FindObjectsOfType<Light>().Where(l => l.type == type && (layer < 0 || (l.cullingMask & (1 << layer)) != 0)).ToArray();
        }
    }

}
