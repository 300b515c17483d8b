/*
 * Drives the tavern kitchen task panel: one button claims or replaces the daily cooking task, one
 * delivers it for silver and experience, and one closes the panel. Every instance adds itself to a
 * static list in Awake and removes itself in OnDestroy, so the static IsOpen can report whether
 * any of them is showing. All task state lives in the player data from GameManager. The panel
 * calls its claim, deliver and complete methods in a fixed order and reports each outcome through
 * BattleRewardHUD before closing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 酒馆厨房任务面板。
    /// 「我来帮帮你」接任务，「做好了给你」交付领奖励，「离开」关闭面板。
    /// </summary>
    public class CookPanel : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; IsOpen still checks entries for null because a destroyed Unity
        /// object compares equal to null.
        /// </summary>
        private static readonly List<CookPanel> allPanels = new List<CookPanel>();

        /// <summary>场景里是否有任何厨房面板正在显示。</summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    CookPanel p = allPanels[i];
                    // activeSelf looks only at this object, so a panel under an inactive parent
                    // still counts as open.
                    if (p != null && p.gameObject.activeSelf) return true;
                }
                return false;
            }
        }

        private Button helpButton;
        private Button deliverButton;
        private Button leaveButton;
        private PlayerController player;

        /// <summary>运行时临时生成的面板设为 true：Awake 时不自动隐藏。</summary>
        [HideInInspector] public bool isDynamic = false;

        void Awake()
        {
            // Buttons are found by child name; a missing child leaves that button unwired without
            // error.
            if (!allPanels.Contains(this)) allPanels.Add(this);
            Transform helpBtnTarget = transform.Find("HelpButton");
            if (helpBtnTarget != null) helpButton = helpBtnTarget.GetComponent<Button>();

            Transform deliverBtnTarget = transform.Find("DeliverButton");
            if (deliverBtnTarget != null) deliverButton = deliverBtnTarget.GetComponent<Button>();

            Transform leaveBtnTarget = transform.Find("LeaveButton");
            if (leaveBtnTarget != null) leaveButton = leaveBtnTarget.GetComponent<Button>();

            if (helpButton != null) helpButton.onClick.AddListener(OnHelpClicked);
            if (deliverButton != null) deliverButton.onClick.AddListener(OnDeliverClicked);
            if (leaveButton != null) leaveButton.onClick.AddListener(Close);
            // 非动态面板默认隐藏，由 Open 显示。
            if (!isDynamic) gameObject.SetActive(false);
        }

        /// <summary>销毁时从列表移除，避免 IsOpen 引用已销毁的面板。</summary>
        void OnDestroy()
        {
            allPanels.Remove(this);
        }

        /// <summary>从对话面板点"我来帮帮你"调用。</summary>
        public void Open()
        {
            gameObject.SetActive(true);
            // 厨房面板打开后也暂停角色，防止边做家务边走开。
            if (player == null) player = UnityEngine.Object.FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
        }

        /// <summary>关闭厨房面板（离开去做别的）。</summary>
        public void Close()
        {
            gameObject.SetActive(false);
        }

        /// <summary>「我来帮帮你」→ 接任务。</summary>
        void OnHelpClicked()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd != null)
            {
                // The daily reset runs first, so the claim and the count shown below see any
                // reset.
                pd.EnsureCookDailyReset();
                // Read before ClaimCookTask so the message can tell whether a task was already
                // held and is now replaced.
                bool wasReplace = pd.HasCookTask();
                if (!pd.ClaimCookTask())
                {
                    // A false claim is reported as the daily limit, showing today's count over
                    // PlayerData.COOK_DAILY_LIMIT.
                    BattleRewardHUD.ShowMessage(string.Format("今天的任务已经做满啦（{0}/{1}），明天再来吧。",
                        pd.cookTodayCount, PlayerData.COOK_DAILY_LIMIT));
                }
                else if (pd.HasCookSeasoningTask())
                {
                    BattleRewardHUD.ShowMessage((wasReplace ? "上一个任务作废了，新的任务：" : "接到新任务：")
                        + "老鼠叼走了【" + pd.cookSeasoningName + "】，去击退老鼠把它夺回来！");
                }
                else
                {
                    PlayerData.Recipe recipe = pd.GetCookRecipe();
                    BattleRewardHUD.ShowMessage((wasReplace ? "上一个任务作废了，新的任务：" : "接到新任务：")
                        + recipe.name + "，需要：" + string.Join("、", recipe.ingredients));
                }
            }
            // The panel closes after every click, including when no player data exists.
            Close();
        }

        /// <summary>「做好了给你」→ 交付（材料够才算数）。</summary>
        void OnDeliverClicked()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd != null)
            {
                // Checks run in order: any task at all, then a seasoning task, which needs the
                // item taken back from rats, then an ingredient task, which lists what is still
                // missing.
                if (!pd.HasCookTask())
                {
                    BattleRewardHUD.ShowMessage("你还没接任务呢，先点「我来帮帮你」。");
                }
                else if (pd.HasCookSeasoningTask())
                {
                    if (!pd.IsCookSeasoningReady())
                    {
                        BattleRewardHUD.ShowMessage("你还没从老鼠那里夺回【" + pd.cookSeasoningName + "】呢！");
                    }
                    else if (pd.DeliverCookSeasoning())
                    {
                        // The name is read before CompleteCookTask so the message uses the name as
                        // it stood before completion.
                        string spiceName = pd.cookSeasoningName;
                        var reward = pd.CompleteCookTask();
                        BattleRewardHUD.ShowMessage(string.Format(
                            "【{0}】找回来啦！任务奖励：银币 +{1}，经验 +{2}", spiceName, reward.Item1, reward.Item2));
                    }
                }
                else if (!pd.IsCookIngredientsReady())
                {
                    List<string> missing = pd.GetMissingIngredients();
                    BattleRewardHUD.ShowMessage("还差：" + string.Join("、", missing) + "，去商店买吧！");
                }
                else if (pd.DeliverCookIngredients())
                {
                    PlayerData.Recipe recipe = pd.GetCookRecipe();
                    var reward = pd.CompleteCookTask();
                    BattleRewardHUD.ShowMessage(string.Format(
                        "{0} 做好啦！任务奖励：银币 +{1}，经验 +{2}", recipe.name, reward.Item1, reward.Item2));
                }
            }
            Close();
        }
    }
}
