// Stand-in for the Unity engine (not the engine): UnityEngine.UI (Graphic, Image, Button, Slider, ScrollRect, ...). Draws nothing.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Something drawn on a Canvas: it keeps its colour and whether UI raycasts hit it.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }

        public virtual bool raycastTarget
        {
            get { return m_RaycastTarget; }
            set { m_RaycastTarget = value; }
        }

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        private float m_FillAmount = 1f;

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        /// <summary>
        /// This starts at Horizontal here, while Unity's Image starts with Radial360.
        /// </summary>
        public FillMethod fillMethod { get; set; }

        /// <summary>The shown fraction for Type.Filled, kept in [0,1].</summary>
        public float fillAmount
        {
            get { return m_FillAmount; }
            set { m_FillAmount = Mathf.Clamp01(value); }
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public struct ColorBlock
    {
        /// <summary>
        /// This stub's block holds only the five colours; Unity's ColorBlock also carries
        /// colorMultiplier and fadeDuration.
        /// </summary>
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = new Color(1f, 1f, 1f, 1f),
                    highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
                    selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
                };
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        private bool m_Interactable = true;
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        public bool interactable
        {
            get { return m_Interactable; }
            set { m_Interactable = value; }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set { m_Colors = value; }
        }

        public virtual bool IsInteractable()
        {
            // Only the flag counts here; Unity also returns false when a parent CanvasGroup blocks
            // interaction.
            return m_Interactable;
        }

        /// <summary>Makes this the EventSystem's selected object.</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es != null) es.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return m_OnClick; }
            set { m_OnClick = value; }
        }

        /// <summary>As Unity: a left click on an active, interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        private float m_MinValue = 0f;
        private float m_MaxValue = 1f;
        private float m_Value = 0f;

        public float minValue
        {
            get { return m_MinValue; }
            set { m_MinValue = value; m_Value = Clamp(m_Value); }
        }

        public float maxValue
        {
            get { return m_MaxValue; }
            set { m_MaxValue = value; m_Value = Clamp(m_Value); }
        }

        /// <summary>Kept within [minValue, maxValue].</summary>
        public float value
        {
            get { return m_Value; }
            // Unlike Unity's Slider, setting the value here raises no change event, since this
            // stub has no onValueChanged and no wholeNumbers rounding.
            set { m_Value = Clamp(value); }
        }

        private float Clamp(float v)
        {
            return m_MinValue <= m_MaxValue ? Mathf.Clamp(v, m_MinValue, m_MaxValue) : Mathf.Clamp(v, m_MaxValue, m_MinValue);
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        private float m_Value;
        private ScrollEvent m_OnValueChanged = new ScrollEvent();

        public ScrollEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Kept within [0,1]; a change invokes onValueChanged.</summary>
        public float value
        {
            get { return m_Value; }
            set
            {
                float v = Mathf.Clamp01(value);
                if (v == m_Value) return;
                m_Value = v;
                m_OnValueChanged.Invoke(v);
            }
        }
    }

    /// <summary>
    /// Moves content inside its own rect. Normalized positions are
    /// measured in screen rects: 1 = content's top at the view's top, 0 = its bottom at the view's bottom
    /// (horizontal: 0 = left edges aligned). A left-button drag moves content with the pointer.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private RectTransform m_Content;
        private Scrollbar m_HorizontalScrollbar;
        private Scrollbar m_VerticalScrollbar;

        private Vector2 m_PointerStartLocalCursor;
        private Vector2 m_ContentStartPosition;
        private bool m_Dragging;
        private UnityAction<float> m_OnHorizontalBar;
        private UnityAction<float> m_OnVerticalBar;

        public RectTransform content { get { return m_Content; } set { m_Content = value; } }
        /// <summary>
        /// Unlike Unity, whose scrollbar setters move the value-changed listener to the new bar at
        /// once, these only store the bar, so a bar assigned while enabled is hooked up only at the
        /// next OnEnable.
        /// </summary>
        public Scrollbar horizontalScrollbar { get { return m_HorizontalScrollbar; } set { m_HorizontalScrollbar = value; } }
        public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }

        protected RectTransform viewRect
        {
            get { return transform as RectTransform; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_OnHorizontalBar = v => SetNormalizedPosition(v, 0);
            m_OnVerticalBar = v => SetNormalizedPosition(v, 1);
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(m_OnHorizontalBar);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(m_OnVerticalBar);
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(m_OnHorizontalBar);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(m_OnVerticalBar);
            m_Dragging = false;
            base.OnDisable();
        }

        public float horizontalNormalizedPosition
        {
            get { return GetNormalizedPosition(0); }
            set { SetNormalizedPosition(value, 0); }
        }

        public float verticalNormalizedPosition
        {
            get { return GetNormalizedPosition(1); }
            set { SetNormalizedPosition(value, 1); }
        }

        private static float Min(Rect r, int axis) { return axis == 0 ? r.xMin : r.yMin; }
        private static float Size(Rect r, int axis) { return axis == 0 ? r.width : r.height; }

        private float GetNormalizedPosition(int axis)
        {
            RectTransform view = viewRect;
            if (m_Content == null || view == null) return 0f;
            Rect c = m_Content.GetScreenRect();
            Rect v = view.GetScreenRect();
            float hidden = Size(c, axis) - Size(v, axis);
            if (hidden <= 0.001f) return Min(v, axis) > Min(c, axis) ? 1f : 0f;
            return (Min(v, axis) - Min(c, axis)) / hidden;
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            RectTransform view = viewRect;
            if (m_Content == null || view == null) return;
            Rect c = m_Content.GetScreenRect();
            Rect v = view.GetScreenRect();
            float hidden = Size(c, axis) - Size(v, axis);
            float wantedMin = Min(v, axis) - value * hidden;
            float screenDelta = wantedMin - Min(c, axis);
            // Screen pixels per local unit of content's parent.
            float local = Size(m_Content.rect, axis);
            float scale = local > 0.0001f ? Size(c, axis) / local : 1f;
            if (scale <= 0.0001f) scale = 1f;
            float delta = screenDelta / scale;
            if (Mathf.Abs(delta) <= 0.01f) return;
            Vector2 pos = m_Content.anchoredPosition;
            if (axis == 0) pos.x += delta; else pos.y += delta;
            m_Content.anchoredPosition = pos;
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null) return;
            Vector2 localCursor;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out localCursor))
                return;
            Vector2 pointerDelta = localCursor - m_PointerStartLocalCursor;
            SetContentAnchoredPosition(m_ContentStartPosition + pointerDelta);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            // Content stays where the last drag put it; Unity's ScrollRect by default keeps it
            // moving with inertia and springs it back inside the view.
            if (eventData.button != PointerEventData.InputButton.Left) return;
            m_Dragging = false;
        }

        /// <summary>Moves content (both axes scroll).</summary>
        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (m_Content == null) return;
            m_Content.anchoredPosition = position;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// The stand-in has no layout groups or content size fitters: every RectTransform computes its
        /// rect when read, so there is no pending layout to rebuild.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
