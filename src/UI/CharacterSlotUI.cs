/*
 * Draws one character slot: Setup fills it from a PlayerData or from null for an empty slot, and
 * SetSelected turns the highlight on or off. Setup sets IsCreated, and SetSelected checks it,
 * which keeps the highlight off on empty slots. Setup always clears the highlight, so the caller
 * must select again after refreshing.
 */
using MMO.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MMO.UI
{
    /// <summary>
    /// 角色选择界面的一个角色框（顺序 = 槽位编号 0~5）。
    ///
    /// 必须拖的引用：
    ///   highlight —— 高亮图（选中时显示的那张，不是框底图！）。不拖 → 选中没任何效果
    ///   frame     —— 框底图（空槽位会被压浅）
    ///   portrait  —— 角色全身图
    ///   nameText  —— 角色名
    ///   infoText  —— 等级等附加信息
    ///
    /// 显示规则：
    ///   - IsCreated = false（空槽）→ 全身图和高亮都不显示，框压浅
    ///   - IsCreated = true  → 显示全身图和角色名；高亮由 SetSelected 控制
    /// </summary>
    public class CharacterSlotUI : MonoBehaviour
    {
        [Header("=== UI 引用（拖拽绑定） ===")]
        [Tooltip("高亮图（选中时显示的那张图）。必须拖，不拖就没有高亮效果")]
        public Image highlight;
        [Tooltip("框底图（空槽时会被压成浅灰色）")]
        public Image frame;
        [Tooltip("全身图")]
        public Image portrait;
        [Tooltip("角色名文字（空槽时显示 emptyText）")]
        public TextMeshProUGUI nameText;
        [Tooltip("等级文字（如 Lv.5）")]
        public TextMeshProUGUI infoText;

        [Header("=== 空槽显示 ===")]
        [Tooltip("空槽时框的颜色（浅灰）")]
        public Color emptyFrameColor = new Color(0.72f, 0.72f, 0.72f, 0.55f);
        [Tooltip("有角色时框的颜色（白色 = 不影响原图）")]
        public Color normalFrameColor = Color.white;
        [Tooltip("空槽时名字位置显示的文字")]
        public string emptyText = "空";

        /// <summary>
        /// False until Setup runs, so SetSelected(true) before Setup shows no highlight.
        /// </summary>
        public bool IsCreated { get; private set; }

        /// <summary>
        /// 用 PlayerData 填充这个框；传 null 表示空槽。
        /// </summary>
        public void Setup(PlayerData data, Sprite portraitSprite)
        {
            IsCreated = data != null;

            if (frame != null)
                frame.color = IsCreated ? normalFrameColor : emptyFrameColor;

            if (portrait != null)
            {
                portrait.sprite = portraitSprite;
                // A created slot with a null sprite still hides the portrait, while the name and
                // level are shown.
                portrait.gameObject.SetActive(IsCreated && portraitSprite != null);
            }

            if (nameText != null)
                nameText.text = IsCreated ? data.playerName : emptyText;

            if (infoText != null)
                infoText.text = IsCreated ? "Lv." + data.level : "";

            // Refreshing a slot always drops its highlight.
            SetSelected(false);
        }

        /// <summary>
        /// 高亮/取消高亮。空槽永远不高亮。
        /// </summary>
        public void SetSelected(bool selected)
        {
            if (highlight != null)
                highlight.gameObject.SetActive(selected && IsCreated);
        }
    }
}
