/*
 * Shows a panel with editable text while the pointer is over this object, driven by EventSystem
 * pointer enter and exit events instead of polling. Enter fills in the text and shows the panel,
 * Update keeps it at the pointer while hovering, and exit hides it.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace MMO.UI
{
    /// <summary>
    /// 图片悬停提示（最简版）
    /// 用法：
    /// 1. 建一个提示面板（Panel）+ 文字（Text-TextMeshPro），面板默认 SetActive(false)
    /// 2. 把图标的 GameObject 挂上本脚本
    /// 3. Inspector 里拖 提示面板、提示文字，「提示内容」直接编辑文字
    /// 4. 鼠标停悬时面板跟鼠标走并显示，离开就隐藏
    /// 前提：图标带 Image（或任意）组件且 Raycast Target 开启（射线源）
    /// </summary>
    public class ImageTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        [Header("=== 提示面板 ===")]
        [Tooltip("提示面板（Image 背景）")]
        public GameObject tooltipPanel;
        [Tooltip("提示面板里的文字（TextMeshPro）")]
        public TextMeshProUGUI tooltipText;

        [Header("=== 提示内容（自己编辑） ===")]
        [Tooltip("鼠标悬停时显示的文字")]
        [TextArea(3, 6)] public string contentText = "这里是提示内容";

        [Header("=== 提示框相对鼠标的偏移 ===")]
        public Vector2 offset = new Vector2(15, -15);

        private bool hovering;

        private void Start()
        {
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
            else Debug.LogWarning("[ImageTooltip] 没拖 tooltipPanel，提示不会显示", this);
        }

        private void Update()
        {
            if (hovering) MoveToMouse();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Without both panel and text it returns before setting hovering, so Update never
            // moves anything.
            if (tooltipPanel == null || tooltipText == null) return;
            tooltipText.text = contentText;
            MoveToMouse();
            tooltipPanel.SetActive(true);
            hovering = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovering = false;
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
        }

        private void MoveToMouse()
        {
            if (tooltipPanel == null) return;
            RectTransform rt = tooltipPanel.GetComponent<RectTransform>();
            RectTransform parent = rt != null ? rt.parent as RectTransform : null;
            if (parent == null) return;
            Canvas canvas = parent.GetComponentInParent<Canvas>();
            Camera cam = canvas != null ? canvas.worldCamera : null;
            // Places the panel at the pointer's position in the parent's local space plus offset,
            // the same way HoverTooltip does.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, cam, out var local))
                rt.localPosition = local + offset;
        }
    }
}
