/*
 * Pointer-input helpers for list and item-slot UI. InvertedDragScrollRect lets the base ScrollRect
 * move the content for each drag frame. It then mirrors the vertical offset about the position
 * captured at drag start and scales it by dragSpeed. Scrollbar changes are written straight into
 * the normalized positions. ItemSlotClick turns clicks into the left, right or double-tap
 * callbacks installed by Setup, telling mouse from touch by pointer id, and ItemSlotHover forwards
 * pointer enter and exit to its own callbacks.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// Scroll Rect — control drag sensitivity.
    ///
    /// What this class does in detail:
    ///   - Cache start position on OnBeginDrag.
    ///   - On every OnDrag frame, take how far the base ScrollRect moved the
    ///     content since the drag began.
    ///   - Multiply it by dragSpeed and NEGATE → list content moves this much,
    ///     in the OPPOSITE direction of the mouse.
    ///
    /// Affects "left-button drag on the list" only.
    /// Wheel and scrollbar interactions are unchanged.
    /// </summary>
    public class InvertedDragScrollRect : ScrollRect
    {
        [Header("拖动速度")]
        [Tooltip("左键拖动速度倍数：1 = 1:1 跟手；1.5 = 更快；0.5 = 更细腻。只影响左键拖动，不影响滚轮和滑条。")]
        public float dragSpeed = 1f;

        /// <summary>
        /// Content anchored position recorded at drag start; each drag frame mirrors its y offset
        /// about this point. It is refreshed only when content exists as a drag begins.
        /// </summary>
        private Vector2 dragStartPos;

        protected override void Awake()
        {
            base.Awake();

            // Keep the normal scrollbar interaction intact.
            if (verticalScrollbar != null)
            {
                // Each scrollbar change is written straight into the normalized position of its
                // axis, so scrollbar movement never passes through the OnDrag override below.
                verticalScrollbar.onValueChanged.AddListener((float value) =>
                {
                    verticalNormalizedPosition = value;
                });
            }

            if (horizontalScrollbar != null)
            {
                horizontalScrollbar.onValueChanged.AddListener((float value) =>
                {
                    horizontalNormalizedPosition = value;
                });
            }
        }

        public override void OnBeginDrag(PointerEventData eventData)
        {
            if (content != null)
            {
                dragStartPos = content.anchoredPosition;
            }

            base.OnBeginDrag(eventData);
        }

        public override void OnDrag(PointerEventData eventData)
        {
            // The base call first moves the content to follow the pointer; the code below then
            // replaces only y, keeping the x the base chose.
            base.OnDrag(eventData);

            if (content == null)
            {
                return;
            }

            Vector2 currentPos = content.anchoredPosition;
            // This is the offset the base applied, scaled. Example: start y 100, base moved
            // content to 140, dragSpeed 1.5 gives 60, so the content is set to 100 - 60 = 40,
            // opposite the pointer.
            float mouseYDelta = (currentPos.y - dragStartPos.y) * dragSpeed;

            SetContentAnchoredPosition(new Vector2(
                currentPos.x,
                dragStartPos.y - mouseYDelta
            ));
        }
    }

    /// <summary>
    /// 格子点击判定：
    ///   鼠标：左键单击 = onLeftClick，<b>右键单击</b> = onRightClick。
    ///   触摸：单击 = onLeftClick，快速连点两下（位置接近）= onDoubleClick。
    /// </summary>
    public class ItemSlotClick : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// For a touch double tap, the second tap must follow the first by 0.06 to 0.28 seconds of
        /// unscaled time, so pause or slow motion does not stretch the window.
        /// </summary>
        private const float DoubleClickWindow = 0.28f;
        private const float DoubleClickMinGap = 0.06f;
        /// <summary>
        /// This is a fraction of the shorter screen side; on a 1080 x 1920 screen, taps must land
        /// within 27 pixels of each other.
        /// </summary>
        private const float DoubleClickPositionTolerance = 0.025f;

        private System.Action onLeftClick;
        private System.Action onRightClick;
        private System.Action onDoubleClick;
        private float lastClickTime = -999f;
        private Vector2 lastClickPos;

        public void Setup(System.Action leftCallback, System.Action rightCallback, System.Action doubleClickCallback = null)
        {
            onLeftClick = leftCallback;
            onRightClick = rightCallback;
            onDoubleClick = doubleClickCallback;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // 触摸的 pointerId >= 0，鼠标为负数
            if (eventData.pointerId >= 0)
            {
                // A touch tap fires onLeftClick immediately, and a quick second tap fires
                // onDoubleClick instead, so a double tap yields one left click followed by one
                // double click.
                if (TryDetectDoubleClick(eventData))
                {
                    onDoubleClick?.Invoke();
                    return;
                }
                onLeftClick?.Invoke();
                return;
            }

            switch (eventData.button)
            {
                case PointerEventData.InputButton.Left:
                    onLeftClick?.Invoke();
                    break;
                case PointerEventData.InputButton.Right:
                    onRightClick?.Invoke();
                    break;
            }
        }

        private bool TryDetectDoubleClick(PointerEventData eventData)
        {
            float now = Time.unscaledTime;
            float gap = now - lastClickTime;
            if (gap <= DoubleClickWindow && gap >= DoubleClickMinGap)
            {
                float tolerance = Mathf.Min(Screen.width, Screen.height) * DoubleClickPositionTolerance;
                if ((eventData.position - lastClickPos).sqrMagnitude <= tolerance * tolerance)
                {
                    // Resetting after a match means a third quick tap starts a new pair rather
                    // than pairing with the second.
                    lastClickTime = -999f;
                    return true;
                }
            }
            lastClickTime = now;
            lastClickPos = eventData.position;
            return false;
        }
    }

    /// <summary>
    /// 格子鼠标悬停检测 —— 显示 Tooltip
    /// </summary>
    public class ItemSlotHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        private System.Action onEnter;
        private System.Action onExit;

        public void Setup(System.Action enterCallback, System.Action exitCallback)
        {
            onEnter = enterCallback;
            onExit = exitCallback;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            onEnter?.Invoke();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            onExit?.Invoke();
        }
    }
}
