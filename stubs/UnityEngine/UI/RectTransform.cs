// Stand-in for UnityEngine's RectTransform (anchors, pivot, size and offsets stored; rect computed from the parent's rect or the screen) — not the engine's code.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public enum Edge { Left, Right, Top, Bottom }
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector3 anchoredPosition3D
        {
            get => new Vector3(anchoredPosition.x, anchoredPosition.y, localPosition.z);
            set { anchoredPosition = new Vector2(value.x, value.y); var l = localPosition; localPosition = new Vector3(l.x, l.y, value.z); }
        }
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 d = new Vector2(value.x - offsetMin.x, value.y - offsetMin.y);
                sizeDelta = new Vector2(sizeDelta.x - d.x, sizeDelta.y - d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * (1f - pivot.x), anchoredPosition.y + d.y * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 d = new Vector2(value.x - offsetMax.x, value.y - offsetMax.y);
                sizeDelta = new Vector2(sizeDelta.x + d.x, sizeDelta.y + d.y);
                anchoredPosition = new Vector2(anchoredPosition.x + d.x * pivot.x, anchoredPosition.y + d.y * pivot.y);
            }
        }

        Rect ParentRect()
        {
            if (parent is RectTransform p) return p.rect;
            return new Rect(0f, 0f, Screen.width, Screen.height);
        }
        public Rect rect
        {
            get
            {
                // A root screen-space canvas covers the screen (divided by its scaler's factor).
                var cv = GetComponent<UnityEngine.UI.Canvas>();
                if (cv && cv.renderMode != RenderMode.WorldSpace && !(parent is RectTransform))
                {
                    float f = UnityEngine.UI.CanvasScaler.FactorFor(GetComponent<UnityEngine.UI.CanvasScaler>());
                    float sw = Screen.width / f, sh = Screen.height / f;
                    return new Rect(-pivot.x * sw, -pivot.y * sh, sw, sh);
                }
                var pr = ParentRect();
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect();
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - pr.width * (anchorMax.x - anchorMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - pr.height * (anchorMax.y - anchorMin.y));
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            bool horiz = edge == Edge.Left || edge == Edge.Right;
            bool far = edge == Edge.Right || edge == Edge.Top;
            float a = far ? 1f : 0f;
            if (horiz)
            {
                anchorMin = new Vector2(a, anchorMin.y); anchorMax = new Vector2(a, anchorMax.y);
                sizeDelta = new Vector2(size, sizeDelta.y);
                anchoredPosition = new Vector2(far ? -inset - size * (1f - pivot.x) : inset + size * pivot.x, anchoredPosition.y);
            }
            else
            {
                anchorMin = new Vector2(anchorMin.x, a); anchorMax = new Vector2(anchorMax.x, a);
                sizeDelta = new Vector2(sizeDelta.x, size);
                anchoredPosition = new Vector2(anchoredPosition.x, far ? -inset - size * (1f - pivot.y) : inset + size * pivot.y);
            }
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0f); corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f); corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) corners[i] = m.MultiplyPoint3x4(corners[i]);
        }

        // UI components turn their GameObject's Transform into a RectTransform, as Unity does when one is added.
        internal static RectTransform Ensure(GameObject go)
        {
            if (go == null) return null;
            if (go.m_Transform is RectTransform have) return have;
            var old = go.m_Transform;
            var rt = new RectTransform();
            rt.m_GameObject = go;
            rt.localPosition = old.localPosition; rt.localRotation = old.localRotation; rt.localScale = old.localScale;
            var p = old.m_Parent;
            if (p != null)
            {
                int i = p.m_Children.IndexOf(old);
                if (i >= 0) p.m_Children[i] = rt; else p.m_Children.Add(rt);
                rt.m_Parent = p;
            }
            foreach (var c in old.m_Children) { c.m_Parent = rt; rt.m_Children.Add(c); }
            old.m_Children.Clear();
            old.m_Parent = null;
            int k = go.m_Components.IndexOf(old);
            if (k >= 0) go.m_Components[k] = rt; else go.m_Components.Insert(0, rt);
            go.m_Transform = rt;
            return rt;
        }
    }
}
