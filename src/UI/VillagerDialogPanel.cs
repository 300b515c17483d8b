/*
 * Shows a villager's dialog and, when the player has taken the help task for this villager,
 * accepts the requested items through the give button. Awake adds the panel to a static list for
 * IsOpen, looks up its widgets by exact child name and hides panels placed in the scene. Open
 * stores the villager name, which BuildDialogText and OnGiveClicked compare with the task; it then
 * fills the UI and stops the player. The give handler checks the task and the item count in the
 * bag, delivers the items and completes the task. It closes the panel on success or when no help
 * is needed.
 */
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 村民对话框
    /// </summary>
    public class VillagerDialogPanel : MonoBehaviour
    {
        private Image portraitImage;
        private TMPro.TextMeshProUGUI npcNameText;
        private TMPro.TextMeshProUGUI dialogText;
        private Button giveButton;
        private Button leaveButton;
        
        private PlayerController player;
        /// <summary>
        /// Compared with taskHelpVillager by exact string equality; empty until the first Open.
        /// </summary>
        private string villagerName = "";

        // ------------------------------------------------------------------
        // 静态接口：任意脚本查询是否有对话框打开（玩家锁定用）
        // ------------------------------------------------------------------
        private static readonly System.Collections.Generic.List<VillagerDialogPanel> allPanels =
            new System.Collections.Generic.List<VillagerDialogPanel>();
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    VillagerDialogPanel p = allPanels[i];
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        // 动态生成的对话框不在 Awake 时隐藏；场景里摆好的面板在 Awake 时隐藏
        [HideInInspector] public bool isDynamic;

        private void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);

            // transform.Find matches exact names and searches only direct children unless given a
            // path, so widgets nested deeper or named differently stay null and are skipped
            // wherever they are used.
            Transform portraitChild = transform.Find("PortraitImage");
            if (portraitChild != null) portraitImage = portraitChild.GetComponent<Image>();

            Transform nameChild = transform.Find("NpcNameText");
            if (nameChild != null) npcNameText = nameChild.GetComponent<TMPro.TextMeshProUGUI>();

            Transform textChild = transform.Find("DialogText");
            if (textChild != null) dialogText = textChild.GetComponent<TMPro.TextMeshProUGUI>();

            Transform giveChild = transform.Find("GiveButton");
            if (giveChild != null) giveButton = giveChild.GetComponent<Button>();

            Transform leaveChild = transform.Find("LeaveButton");
            if (leaveChild != null) leaveButton = leaveChild.GetComponent<Button>();

            // A missing give or leave button is simply not wired, and nothing is logged.
            if (giveButton != null) giveButton.onClick.AddListener(OnGiveClicked);
            if (leaveButton != null) leaveButton.onClick.AddListener(Close);
            // 设计师在场景里摆好的 panel 游戏一开始应该是隐藏的
            if (!isDynamic)
                gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            allPanels.Remove(this);
        }
        
        /// <summary>
        /// 打开对话框（村民日常文本）
        /// </summary>
        public void Open(string villagerName, Sprite portrait, string dailyText)
        {
            this.villagerName = villagerName;
            
            // 自己就是面板：打开自己
            gameObject.SetActive(true);
            
            if (npcNameText != null) npcNameText.text = villagerName;
            
            if (portraitImage != null && portrait != null)
                portraitImage.sprite = portrait;
            
            // The text is rebuilt on every Open, so it reflects the bag contents at that moment.
            if (dialogText != null)
                dialogText.text = BuildDialogText(dailyText);
            
            // 玩家锁定：让玩家停止移动
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
        }
        
        /// <summary>
        /// 关闭对话框
        /// </summary>
        public void Close()
        {
            // Only this object is hidden; unlike TeleportConfirmPanel there is no separate root.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// 构造对话文本：接了「帮助XX」任务就显示求助文本（买够数才准给）
        /// </summary>
        private string BuildDialogText(string dailyText)
        {
            PlayerData data = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Example: the task wants 5 items and the bag holds 3, so the reply says 2 are still
            // missing; with 5 or more it thanks the player, though nothing is taken until the give
            // button is pressed.
            if (data != null && data.taskType == PlayerData.TASK_TYPE_HELP && data.taskHelpVillager == villagerName)
            {
                int owned = data.CountHelpItemInBag();
                if (owned >= data.taskHelpItemCount)
                    return $"我正需要 {data.taskHelpItemCount} 个{data.taskHelpItemName}，太感谢了！";
                return $"我需要 {data.taskHelpItemCount} 个{data.taskHelpItemName}，" +
                       $"你还差 {data.taskHelpItemCount - owned} 个，去商店买吧！";
            }
            // Outside the help task, a null or empty daily text falls back to a default greeting.
            if (!string.IsNullOrEmpty(dailyText)) return dailyText;
            return "你好呀！";
        }

        /// <summary>
        /// 点「给他/给她」按钮：接了「帮助XX」任务才送，买够数才扣
        /// </summary>
        private void OnGiveClicked()
        {
            PlayerData data = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Without player data the click does nothing and the panel stays open.
            if (data == null) return;

            // 没接「帮助这个村民」任务（或不是他的任务）→ 不收，也不算完成
            if (data.taskType != PlayerData.TASK_TYPE_HELP || data.taskHelpVillager != villagerName)
            {
                Close();
                BattleRewardHUD.ShowMessage("我现在时间丰富，不需要帮助。");
                return;
            }

            string itemName = data.taskHelpItemName;
            int needCount = data.taskHelpItemCount;
            int owned = data.CountHelpItemInBag();
            // When items are short, only the dialog text changes and the panel stays open, so the
            // player can come back after buying.
            if (owned < needCount)
            {
                if (dialogText != null)
                    dialogText.text = $"还差 {needCount - owned} 个{itemName}，去商店买吧！";
                return;
            }

            // If delivery fails, the handler returns without completing the task, showing a
            // message or closing.
            if (!data.DeliverHelpItem()) return;

            (int silver, int exp) = data.CompleteTask();
            BattleRewardHUD.ShowMessage($"互帮互助完成！帮{villagerName}买 {needCount} 个{itemName}，" +
                                        $"任务奖励：银币 +{silver}，经验 +{exp}");
            Close();
        }
    }
}
