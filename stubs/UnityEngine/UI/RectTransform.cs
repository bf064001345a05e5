// Stand-in for UnityEngine's RectTransform (anchors, pivot, size and offsets stored; rect computed from the parent's rect or the screen) — not the engine's code.
using System;

namespace UnityEngine
{
    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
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
