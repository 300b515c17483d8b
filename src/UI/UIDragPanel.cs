/*
 * Lets a UI panel be dragged by converting each pointer position into its parent's local space and
 * moving anchoredPosition. OnBeginDrag records the offset between the panel and the pointer, and
 * OnDrag applies it again so the grabbed point stays under the pointer.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace MMO.UI
{
    /// <summary>
    /// 让一个 UI 面板可以被鼠标/触屏拖动到任意位置。
    /// 挂到面板的根节点（它该有 RectTransform）。
    /// 可搭配 TeleportConfirmPanel 之类使用。
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class UIDragPanel : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        private RectTransform rt;
        private Vector2 grabOffset;   // 按下瞬间，指针落点相对面板位置的偏移

        private void Awake()
        {
            rt = GetComponent<RectTransform>();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            Vector2 local;
            // 以当前点为基准记下偏移，后续拖动直接加偏移就行（面板会“黏”在手指上）
            if (ScreenPointToLocal(eventData, out local))
                grabOffset = rt.anchoredPosition - local;
        }

        public void OnDrag(PointerEventData eventData)
        {
            Vector2 local;
            // Example: a panel at (100,50) grabbed at (120,60) gives an offset of (-20,-10);
            // dragging to (200,80) puts the panel at (180,70). If the conversion fails, the panel
            // stays where it is.
            if (ScreenPointToLocal(eventData, out local))
                rt.anchoredPosition = local + grabOffset;
        }

        private bool ScreenPointToLocal(PointerEventData e, out Vector2 local)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                rt.parent as RectTransform, e.position, e.pressEventCamera, out local);
        }
    }
}
