/*
 * Shows a tooltip with a player stat while the pointer is over one of up to five assigned bars.
 * Each frame Update asks GetHoveredType which bar is under the pointer. When that changes, it
 * shows or hides the panel; while the same bar stays hovered, it rewrites the text and moves the
 * panel after the pointer. Values come from GameManager.Instance.Player, or from a placeholder
 * PlayerData when that is missing.
 */
using UnityEngine;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 悬停提示框——只做「字」这一步：建好提示面板并关联上脚本，鼠标停进某个条里就会显示对应信息、离开就消失。
    ///
    /// 使用方法（在你自己建好的 UI 里拖入）：
    /// 1. 「HoverTooltip」Canvas 下建一个空物体 HoverTooltip，挂上这个脚本（已挂）
    /// 2. 在 HoverTooltip 下建普通 UI：Panel（Image 当提示框背景）→ 子物体 Text - TextMeshPro 放文字
    /// 3. Panel 默认 SetActive(false)，把 Panel 拖到「Tooltip Panel」
    /// 4. 把 Text 拖到「Tooltip Text」
    /// 5. 气血/魔法/兴奋/饱腹条各自建在自己的 GameObject 上（可以是 Slider 或 Image），把各 GameObject 拖到下方对应字段
    ///
    /// 状态栏在面板经验块里（FC_气血条 / FC_经验值），一起拖进来即可，鼠标悬停就能看到 兴奋/饱腹。
    /// 运行时数值来自 GameManager.Instance.Player（联调时赋给字段预计的值）。
    /// </summary>
    public class HoverTooltip : MonoBehaviour
    {
        [Header("=== 提示面板（你自己建的 UI） ===")]
        [Tooltip("提示面板（Image 背景，默认隐藏）")]
        public GameObject tooltipPanel;
        [Tooltip("提示面板里的文字（TextMeshPro）")]
        public TextMeshProUGUI tooltipText;
        [Header("=== 提示框相对鼠标的偏移 ===")]
        public Vector2 offset = new Vector2(15, -15);

        [Header("=== 拖入要显示提示的条（拖哪个哪个生效） ===")]
        [Tooltip("血条（HpBar）")]
        public GameObject hpBar;
        [Tooltip("魔法条（MpBar）")]
        public GameObject mpBar;
        [Tooltip("兴奋值条（ExcitementBar）")]
        public GameObject excitementBar;
        [Tooltip("饱腹值条（HungerBar）")]
        public GameObject hungerBar;
        [Tooltip("经验条（角色面板里的 ExpSlider）")]
        public GameObject expBar;

        /// <summary>
        /// Label of the bar now hovered, or null; the switch in RefreshText keys on the same
        /// strings GetHoveredType returns.
        /// </summary>
        private string currentType;
        private PlayerData testPlayer;   // 占位数据，GameManager 没登录时兜底

        private void Start()
        {
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
            Debug.Log($"[HoverTooltip] 初始化：气血={hpBar != null} 魔法={mpBar != null} 兴奋={excitementBar != null} 饱腹={hungerBar != null} 经验={expBar != null}");
            if (tooltipPanel == null || tooltipText == null)
                Debug.LogWarning("[HoverTooltip] 还没拖 tooltipPanel / tooltipText，提示框不会显示，请按脚本顶部说明拖入。");
        }

        private void Update()
        {
            // On the frame the hovered bar changes, only ShowTooltip or HideTooltip runs; on later
            // frames the text and position are refreshed.
            string hovered = GetHoveredType();
            if (hovered != currentType)
            {
                currentType = hovered;
                if (currentType == null) HideTooltip();
                else ShowTooltip();
            }
            else if (currentType != null)
            {
                RefreshText();
                MoveToMouse();
            }
        }

        private string GetHoveredType()
        {
            // Bars are tested in this order, so where rectangles overlap the first match wins.
            if (IsPointerOverBar(hpBar)) return "气血";
            if (IsPointerOverBar(mpBar)) return "魔法";
            if (IsPointerOverBar(excitementBar)) return "兴奋";
            if (IsPointerOverBar(hungerBar)) return "饱腹";
            if (IsPointerOverBar(expBar)) return "经验";
            return null;
        }

        /// <summary>
        /// 鼠标是否悬停在某个条上。Slider 自动取 Background 的 RectTransform 判定，
        /// 否则取自身。不限定具体组件类型（Slider / Image / GameObject 皆可）。
        /// </summary>
        private bool IsPointerOverBar(GameObject bar)
        {
            if (bar == null) return false;
            // Bars hidden in the hierarchy never trigger the tooltip.
            if (!bar.activeInHierarchy) return false;

            RectTransform barRect = GetBarRect(bar);
            if (barRect == null) return false;

            Canvas canvas = barRect.GetComponentInParent<Canvas>();
            // worldCamera is null for a Screen Space - Overlay canvas, which is what
            // RectTransformUtility expects in that mode.
            Camera cam = canvas != null ? canvas.worldCamera : null;

            // Converts the pointer into the bar's local space; the conversion fails when the
            // pointer ray does not meet the bar's plane.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(barRect, Input.mousePosition, cam, out Vector2 local))
                return false;

            return barRect.rect.Contains(local);
        }

        private RectTransform GetBarRect(GameObject bar)
        {
            if (bar == null) return null;
            // Looks for a direct child named Background, as in Unity's default Slider; if there is
            // none, the bar's own rect is used.
            Transform background = bar.transform.Find("Background");
            if (background != null)
            {
                RectTransform r = background.GetComponent<RectTransform>();
                if (r != null) return r;
            }
            return bar.transform as RectTransform;
        }

        private void ShowTooltip()
        {
            // Without a panel or text nothing is shown, but currentType has already changed, so
            // later frames still call RefreshText and MoveToMouse, and both guard against null.
            if (tooltipPanel == null || tooltipText == null) return;
            RefreshText();
            MoveToMouse();
            tooltipPanel.SetActive(true);
            Debug.Log($"[HoverTooltip] 显示提示: {currentType}");
        }

        private void HideTooltip()
        {
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
        }

        private void RefreshText()
        {
            if (tooltipText == null) return;
            PlayerData player = GetPlayerData();
            if (player == null) return;

            switch (currentType)
            {
                case "气血": tooltipText.text = $"气血 {player.currentHp} / {player.MaxHp}"; break;
                case "魔法": tooltipText.text = $"魔法 {player.currentMp} / {player.MaxMp}"; break;
                case "兴奋": tooltipText.text = $"兴奋 {player.currentExcitement} / {player.maxExcitement}"; break;
                case "饱腹": tooltipText.text = $"饱腹 {player.currentHunger} / {player.maxHunger}"; break;
                case "经验": tooltipText.text = $"经验 {player.exp} / {player.GetExpToNextLevel()}"; break;
            }
        }

        private void MoveToMouse()
        {
            if (tooltipPanel == null) return;

            RectTransform tooltipRect = tooltipPanel.GetComponent<RectTransform>();
            RectTransform parent = tooltipRect != null ? tooltipRect.parent as RectTransform : null;
            if (parent == null) return;

            Canvas canvas = parent.GetComponentInParent<Canvas>();
            Camera cam = canvas != null ? canvas.worldCamera : null;

            // The position is set in the parent's local space because localPosition is relative to
            // the parent; the default offset (15, -15) puts the panel right of and below the
            // pointer.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, cam, out Vector2 local))
                tooltipRect.localPosition = local + offset;
        }

        private PlayerData GetPlayerData()
        {
            // Prefers the live player; the placeholder below is created once, on first need, and
            // reused afterwards.
            PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (p != null) return p;
            // 没登录/没初始化时兜底，所有数值都是占位（联调时会被 GameManager.Player 覆盖）
            if (testPlayer == null)
                testPlayer = new PlayerData
                {
                    playerName = "测试勇者",
                    playerClass = "剑士",
                    level = 1,
                    currentHp = 30, currentMp = 60,
                    currentExcitement = 70, maxExcitement = 100,
                    currentHunger = 40, maxHunger = 100,
                    exp = 20,
                };
            return testPlayer;
        }
    }
}
