/*
 * Turns pointer clicks on a craft slot into two callbacks, onClick and onRightClick, which other
 * code assigns. With a mouse, the right button goes to onRightClick. Touch input, identified by a
 * non-negative pointerId, treats a quick second tap near the first as the right click.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace MMO.UI
{
    /// <summary>
    /// 给图纸槽加右键能力。
    /// 鼠标：右键走 onRightClick，其他键走 onClick。
    /// 触屏：双击视为右键（节奏与背包物品双击一致：间隔 60~280ms + 指针移动容差），单击走 onClick。
    /// </summary>
    public class CraftSlotClick : MonoBehaviour, IPointerClickHandler
    {
        public System.Action onClick;
        public System.Action onRightClick;

        /// <summary>
        /// Starts far in the past so the very first tap can never count as a double tap.
        /// </summary>
        float lastClickTime = -10f;

        // 与背包物品双击打开同一节奏
        const float DoubleClickMinInterval = 0.06f;
        const float DoubleClickMaxInterval = 0.28f;
        const float DoubleClickMaxDistanceRate = 0.025f;
        Vector2 lastClickPos;

        public void OnPointerClick(PointerEventData eventData)
        {
            // 触屏：双击视为右键
            if (eventData.pointerId >= 0)
            {
                float now = Time.unscaledTime;
                float elapsed = now - lastClickTime;
                // Example: on a 1920×1080 screen the radius is 1080 × 0.025 = 27 pixels, so a
                // second tap 0.15 s later within 27 pixels is a double tap.
                float maxRadius = Mathf.Min(Screen.width, Screen.height) * DoubleClickMaxDistanceRate;
                bool samePos = (eventData.position - lastClickPos).sqrMagnitude <= maxRadius * maxRadius;
                bool isDoubleClick = elapsed >= DoubleClickMinInterval
                                     && elapsed <= DoubleClickMaxInterval
                                     && samePos;

                if (isDoubleClick)
                {
                    // Reset so that a third quick tap starts a new pair instead of firing again.
                    lastClickTime = -10f;
                    if (onRightClick != null) onRightClick.Invoke();
                    return;
                }

                lastClickTime = now;
                lastClickPos = eventData.position;
                if (onClick != null) onClick.Invoke();
                return;
            }

            // 鼠标：右键立即响应（不等双击），其他键走 onClick
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                // A mouse click whose callback is unset does nothing; it never falls back to the
                // other callback.
                if (onRightClick != null) { onRightClick.Invoke(); return; }
            }
            else
            {
                if (onClick != null) { onClick.Invoke(); return; }
            }
        }
    }
}
