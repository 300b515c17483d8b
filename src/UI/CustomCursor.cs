/*
 * Draws the mouse cursor as a UI Image that follows the pointer. The system cursor is hidden in
 * Awake, in OnEnable and on regained focus, and shown again on disable or destroy. Awake finds the
 * Canvas and Image, and raises the Canvas to the top sorting order when it is on this same object.
 * Each frame Update moves the image, refreshes the hover state at a throttled rate through
 * DetectHover, and picks a sprite and scale from the left button and the hover state.
 */
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;
using MMO.Battle;

namespace MMO.UI
{
    /// <summary>
    /// 自定义鼠标光标 —— 三张图随状态切换 + 按下缩小动效（不是真 SetCursor，是 Image 跟随鼠标）
    ///
    /// 用法：
    /// 1. 挂在 Canvas（渲染模式建议 Screen Space - Overlay，sortingOrder 建议拉到最高）上
    /// 2. Inspector 拖入三张 PNG：默认光标图 / 按下光标图 / 悬停(手型)光标图
    /// 3. 「热点 hotspot」决定哪个像素对准鼠标指针（(0,0)=图中心对准；想让箭头尖对准，就填负的尖到中心距离）
    ///
    /// 挂到独立顶层 Canvas 时，Awake 会自动接管系统鼠标；销毁/禁用时自动恢复系统鼠标
    /// </summary>
    public class CustomCursor : MonoBehaviour
    {
        [Header("=== 光标图（三张 PNG） ===")]
        [Tooltip("默认状态（必填）")]
        public Sprite normalSprite;
        [Tooltip("按下状态。留空 = 按下时自动缩小（见 Pressed Scale）")]
        public Sprite pressedSprite;
        [Tooltip("悬停手型。留空 = 悬停时不变样")]
        public Sprite hoverSprite;

        [Header("=== 位置 / 大小 ===")]
        [Tooltip("热点偏移（像素）。(0,0) = 图中心对准鼠标；想让箭头尖对准鼠标，填负的尖到中心距离")]
        public Vector2 hotspot = Vector2.zero;
        [Tooltip("默认大小倍率")]
        public float normalScale = 1f;
        [Tooltip("没给「按下图」时，按下缩到多少倍（0.85 = 缩小 15%）")]
        public float pressedScale = 0.85f;

        [Header("=== 什么时候变手型 ===")]
        [Tooltip("鼠标在 UI（按钮/面板）上")]
        public bool handOnUI = true;
        [Tooltip("鼠标在 NPC 身上")]
        public bool handOnNPC = true;
        [Tooltip("鼠标在战斗怪物身上")]
        public bool handOnEnemy = true;
        [Tooltip("悬停检测间隔（秒）。0.05 足够跟手，又不用每帧做物理查询")]
        public float hoverCheckInterval = 0.05f;

        [Header("=== 物体（留空自动找） ===")]
        [Tooltip("显示光标的 Image。留空 = 自动找子物体里的第一个 Image")]
        public Image cursorImage;
        [Tooltip("专用 Canvas（挂在本物体上时会把 Sorting Order 拉满）")]
        public Canvas cursorCanvas;

        /// <summary>
        /// Set only when Awake finds an Image; Update does nothing while it is null.
        /// </summary>
        private RectTransform rt;
        private bool hovering;
        private float nextHoverCheck;

        private void Awake()
        {
            // 自动找 Canvas：自己身上没有就往上找
            if (cursorCanvas == null)
            {
                cursorCanvas = GetComponent<Canvas>();
                if (cursorCanvas == null) cursorCanvas = GetComponentInParent<Canvas>();
            }
            // 若本物体就是 Canvas GameObject（额外在上面 AddComponent 了 CustomCursor 的情况）
            if (cursorCanvas != null && cursorCanvas.gameObject == gameObject)
            {
                // 拉满最高层级，盖住所有 UI（菜单/对话框/战斗界面都盖住）
                cursorCanvas.sortingOrder = short.MaxValue;
            }

            // 自动找 Image：根所在 GameObject 或子物体里按深度优先找
            // 推荐做法：在挂本脚本的 Canvas 下建一个子物体 CursorImage（带 Image 组件）
            if (cursorImage == null)
            {
                // Passing true lets the search also find an Image on an inactive child.
                cursorImage = GetComponentInChildren<Image>(true);
            }
            if (cursorImage == null)
            {
                Debug.LogError("[CustomCursor] 找不到显示光标的 Image。请在 CursorCanvas 下建一个 CursorImage (Image)，或者把它拖到 Cursor Image 字段", this);
                // Disabling the component keeps Update from running when there is no Image to
                // move.
                enabled = false;
                return;
            }

            // The image always sits under the pointer, so it must not catch raycasts, or it would
            // block clicks on the UI beneath it.
            cursorImage.raycastTarget = false;
            rt = cursorImage.rectTransform;

            if (cursorImage.sprite == null)
                cursorImage.sprite = normalSprite;
            if (normalSprite == null)
                Debug.LogWarning("[CustomCursor] 没拖 normalSprite（默认光标图），光标会看不见", this);

            // 隐藏系统鼠标：只有本脚本在场景里才会真正隐藏（不在就一直显示白箭头）
            HideSystemCursor();
        }

        private void OnEnable()
        {
            // 重新显示 Canvas 时重新隐藏系统鼠标
            HideSystemCursor();
        }

        private void OnDisable()
        {
            // Gives the system cursor back whenever this component stops drawing its own.
            Cursor.visible = true;
        }

        private void OnDestroy()
        {
            Cursor.visible = true;
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // 失去/重获焦点后 Unity 可能把系统鼠标显示回来 → 重新隐藏
            if (hasFocus) HideSystemCursor();
        }

        private void HideSystemCursor()
        {
            // Unity 默认会显示白色箭头；Canvas 上的图片是实际光标
            Cursor.visible = false;
        }

        private void Update()
        {
            if (rt == null) return;

            // Screen pixels plus hotspot, which lines up with pixels on a Screen Space - Overlay
            // canvas. Example: hotspot (-8, 8) draws the image 8 px left of and 8 px above the
            // pointer.
            rt.position = Input.mousePosition + (Vector3)hotspot;

            if (Time.unscaledTime >= nextHoverCheck)
            {
                // Unscaled time keeps hover updating while the game is paused; the 0.01 floor caps
                // checks at 100 per second even when the interval is 0 or below.
                nextHoverCheck = Time.unscaledTime + Mathf.Max(0.01f, hoverCheckInterval);
                hovering = DetectHover();
            }

            bool pressed = Input.GetMouseButton(0);

            Sprite wanted;
            float wantedScale;
            // A pressed sprite wins over hover and keeps the normal size; without one, pressing
            // shrinks whichever sprite applies. Example: normalScale 1 and pressedScale 0.85 give
            // 0.85 while the button is held.
            if (pressed && pressedSprite != null)
            {
                wanted = pressedSprite;
                wantedScale = normalScale;
            }
            else if (pressed)
            {
                // 没给按下图 → 代码缩小，手型/普通分别按状态取图
                wanted = hovering && hoverSprite != null ? hoverSprite : normalSprite;
                wantedScale = normalScale * pressedScale;
            }
            else if (hovering && hoverSprite != null)
            {
                wanted = hoverSprite;
                wantedScale = normalScale;
            }
            else
            {
                wanted = normalSprite;
                wantedScale = normalScale;
            }

            // Assigns only on a change and never assigns null, so with no normalSprite the image
            // keeps whatever sprite it already had.
            if (wanted != null && cursorImage.sprite != wanted) cursorImage.sprite = wanted;

            Vector3 s = new Vector3(wantedScale, wantedScale, 1f);
            if (rt.localScale != s) rt.localScale = s;
        }

        private bool DetectHover()
        {
            // A UI hit returns first and skips the physics query entirely.
            if (handOnUI && UIPointer.IsOverUI())
                return true;

            if ((!handOnNPC && !handOnEnemy) || Camera.main == null)
                return false;

            Vector3 mouse = Input.mousePosition;
            // Sets the depth to the camera's distance from the z = 0 plane, for example 10 for a
            // camera at z = -10, so the converted point lands on that plane.
            mouse.z = Mathf.Abs(Camera.main.transform.position.z);
            Vector2 world = Camera.main.ScreenToWorldPoint(mouse);

            // Checks every 2D collider under the point; GetComponentInParent lets a collider on a
            // child of an NPC or enemy count too.
            var hits = Physics2D.OverlapPointAll(world);
            foreach (var h in hits)
            {
                if (h == null) continue;
                if (handOnNPC && h.GetComponentInParent<NpcInteraction>() != null)
                    return true;
                if (handOnEnemy && h.GetComponentInParent<BattleUnitClickHandler>() != null)
                    return true;
            }

            return false;
        }
    }
}
