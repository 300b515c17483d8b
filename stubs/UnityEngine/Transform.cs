// Stand-in for the Unity engine (not the engine): Transform tree, RectTransform layout rects, RectTransformUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Position and scale in a parent/child tree (rotation is not modelled: everything stays axis-aligned).</summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentRef;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        internal Vector3 localScl = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => localPos;
            set => localPos = value;
        }

        public Vector3 position
        {
            get => parentRef == null ? localPosition : parentRef.TransformPoint(localPosition);
            set => localPosition = parentRef == null ? value : parentRef.InverseTransformPoint(value);
        }

        public Vector3 localScale
        {
            get => localScl;
            set => localScl = value;
        }

        public Vector3 lossyScale => parentRef == null ? localScl : Vector3.Scale(parentRef.lossyScale, localScl);

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 d = p - position;
            return new Vector3(Div(d.x, s.x), Div(d.y, s.y), Div(d.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent
        {
            get => parentRef;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRef != null) t = t.parentRef;
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        /// <summary>A child by name, or a path "A/B" of child names (inactive children too).</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.children)
                    if (c.go.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            if (ReferenceEquals(p, null)) return false;
            for (Transform t = this; t != null; t = t.parentRef)
                if (ReferenceEquals(t, p)) return true;
            return false;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        /// <summary>Moves under <paramref name="p"/> (last sibling), keeping the world position when worldPositionStays,
        /// else the local values. Activation changes send Awake/OnEnable/OnDisable.</summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentRef)) return;
            if (!ReferenceEquals(p, null) && p.IsChildOf(this))
            {
                Debug.LogError("Cannot make a Transform a child of itself or of its own children.");
                return;
            }
            Vector3 world = position;
            Vector3 lossy = lossyScale;
            SceneData scene = go.OwnerScene;
            if (parentRef != null) parentRef.children.Remove(this);
            else scene?.roots.Remove(go);
            parentRef = p;
            if (p != null) p.children.Add(this);
            else EngineHost.AddRoot(go, scene);
            if (worldPositionStays)
            {
                position = world;
                if (p != null)
                {
                    Vector3 ps = p.lossyScale;
                    localScl = new Vector3(Div(lossy.x, ps.x), Div(lossy.y, ps.y), Div(lossy.z, ps.z));
                }
                else localScl = lossy;
            }
            EngineHost.SyncTree(go);
        }

        private List<Transform> Siblings => parentRef != null ? parentRef.children : null;

        private List<GameObject> RootList => go.rootScene?.roots;

        public int GetSiblingIndex() => parentRef != null ? parentRef.children.IndexOf(this) : (RootList?.IndexOf(go) ?? 0);

        public void SetSiblingIndex(int index)
        {
            if (parentRef != null) Move(parentRef.children, this, index);
            else if (RootList != null) Move(RootList, go, index);
        }

        public void SetAsFirstSibling() { SetSiblingIndex(0); }

        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }

        private static void Move<T>(List<T> list, T item, int index)
        {
            if (!list.Remove(item)) return;
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        public IEnumerator GetEnumerator() => new ChildEnumerator(this);

        private sealed class ChildEnumerator : IEnumerator
        {
            private readonly Transform outer;
            private int index = -1;
            public ChildEnumerator(Transform outer) { this.outer = outer; }
            public object Current => outer.GetChild(index);
            public bool MoveNext() => ++index < outer.childCount;
            public void Reset() { index = -1; }
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>
    /// A UI rect. Its size and pivot position come from the parent RectTransform's rect through the anchors,
    /// as in Unity. A RectTransform with a screen-space Canvas and no Canvas above it is the screen (1920x1080,
    /// centred at 960,540), so under such a canvas world positions are screen pixels.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = Vector2.zero;
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
        private float m_Z;

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 sizeDelta
        {
            get => IsScreenRoot ? new Vector2(Screen.width, Screen.height) : m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - (m_SizeDelta * (m_Pivot));
            set
            {
                Vector2 d = value - offsetMin;
                m_SizeDelta -= d;
                m_AnchoredPosition += (d * (Vector2.one - m_Pivot));
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + (m_SizeDelta * (Vector2.one - m_Pivot));
            set
            {
                Vector2 d = value - offsetMax;
                m_SizeDelta += d;
                m_AnchoredPosition += (d * (m_Pivot));
            }
        }

        /// <summary>The rect in local space (relative to the pivot).</summary>
        public Rect rect
        {
            get
            {
                Vector2 s = Size();
                return new Rect(-m_Pivot.x * s.x, -m_Pivot.y * s.y, s.x, s.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentRect().size;
            if (axis == Axis.Horizontal) m_SizeDelta.x = size - ps.x * (m_AnchorMax.x - m_AnchorMin.x);
            else m_SizeDelta.y = size - ps.y * (m_AnchorMax.y - m_AnchorMin.y);
        }

        /// <summary>The pivot's position in the parent's space: anchor reference point + anchoredPosition.</summary>
        public override Vector3 localPosition
        {
            get
            {
                if (IsScreenRoot)
                {
                    Vector3 centre = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, m_Z);
                    return parentRef == null ? centre : parentRef.InverseTransformPoint(centre);
                }
                Vector2 r = AnchorReference();
                return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_Z);
            }
            set
            {
                m_Z = value.z;
                if (IsScreenRoot) return;
                Vector2 r = AnchorReference();
                m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
            }
        }

        /// <summary>A screen-space Canvas with no Canvas above it: its rect is the screen.</summary>
        internal bool IsScreenRoot
        {
            get
            {
                if (go == null) return false;
                Canvas c = go.GetComponent<Canvas>();
                if (c == null || c.renderMode == RenderMode.WorldSpace) return false;
                for (Transform p = parentRef; p != null; p = p.parentRef)
                    if (p.go.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }

        /// <summary>True under (or on) a screen-space root canvas: world units are screen pixels there.</summary>
        internal bool OnScreenCanvas
        {
            get
            {
                for (Transform t = this; t != null; t = t.parentRef)
                    if (t is RectTransform r && r.IsScreenRoot) return true;
                return false;
            }
        }

        private Vector2 Size()
        {
            if (IsScreenRoot) return new Vector2(Screen.width, Screen.height);
            Vector2 ps = ParentRect().size;
            return new Vector2((m_AnchorMax.x - m_AnchorMin.x) * ps.x + m_SizeDelta.x,
                               (m_AnchorMax.y - m_AnchorMin.y) * ps.y + m_SizeDelta.y);
        }

        private Rect ParentRect() => parentRef is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            float minX = pr.xMin + pr.width * m_AnchorMin.x, maxX = pr.xMin + pr.width * m_AnchorMax.x;
            float minY = pr.yMin + pr.height * m_AnchorMin.y, maxY = pr.yMin + pr.height * m_AnchorMax.y;
            return new Vector2(minX + (maxX - minX) * m_Pivot.x, minY + (maxY - minY) * m_Pivot.y);
        }

        /// <summary>The rect in screen pixels (scale included): world space under a screen-space canvas,
        /// else the corners through Camera.main.</summary>
        internal Rect GetScreenRect()
        {
            Rect r = rect;
            Vector3 a = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            if (!OnScreenCanvas)
            {
                Camera cam = Camera.main;
                if (cam != null) { a = cam.WorldToScreenPoint(a); b = cam.WorldToScreenPoint(b); }
            }
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        internal void CopyLayoutFrom(RectTransform o)
        {
            m_AnchorMin = o.m_AnchorMin; m_AnchorMax = o.m_AnchorMax; m_AnchoredPosition = o.m_AnchoredPosition;
            m_SizeDelta = o.m_SizeDelta; m_Pivot = o.m_Pivot; m_Z = o.m_Z;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>The screen point in <paramref name="rect"/>'s local space (screen-space canvases work in pixels;
        /// otherwise through the camera, or Camera.main).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (rect == null) return false;
            Vector3 world = new Vector3(screenPoint.x, screenPoint.y, 0f);
            // Unlike Unity, which treats a null camera as a screen-space overlay and casts the
            // point onto the rect's plane, this stub falls back to Camera.main off a screen-space
            // canvas and returns false when there is none.
            if (!rect.OnScreenCanvas)
            {
                Camera c = cam != null ? cam : Camera.main;
                if (c == null) return false;
                world = c.ScreenToWorldPoint(world);
            }
            Vector3 l = rect.InverseTransformPoint(world);
            localPoint = new Vector2(l.x, l.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
            => RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 local;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local) && rect.rect.Contains(local);
        }
    }
}
