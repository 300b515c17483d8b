/*
 * Drives a toggleable task window with a village tab and a cook tab. Awake fills any unassigned
 * references by searching the whole child hierarchy by name, wires up the buttons and hides
 * panelRoot. While panelRoot is active, Update rebuilds the detail text from PlayerData every half
 * second, and opening the panel or switching tabs rebuilds it at once. Each rebuild first reorders
 * the tab buttons, then writes either the village or the cook summary with round progress and the
 * day's claimed count.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 任务界面（按 TeamPanel 同款思路写）
    ///   常驻一个【任务】图标，点它弹出任务面板。
    ///   面板左侧两个按钮：【村长任务】【厨师任务】 —— 只有厨师任务在进行时厨师按钮排在上面，否则村长按钮在上面；
    ///   右侧展示对应任务的详细情况（护村进度 / 互助需求 / 辅导指向，厨师：正在找的调料 或 各食材 x/1 打勾）+ 今日已领数/上限。
    /// </summary>
    public class TaskPanel : MonoBehaviour
    {
        [Header("=== 面板组件（不拖也行，按名字自动找） ===")]
        [Tooltip("任务图标入口按钮（点了开关面板）")]
        public Button toggleButton;
        [Tooltip("面板本体（整个面板的开关对象，可以是子物体；不拖则用根物体本身）")]
        public GameObject panelRoot;
        [Tooltip("左侧：村长任务按钮")]
        public Button villageButton;
        [Tooltip("左侧：厨师任务按钮")]
        public Button cookButton;
        [Tooltip("右侧：详情文字")]
        public TextMeshProUGUI detailText;
        [Tooltip("关闭面板按钮")]
        public Button closeButton;

        private const int TAB_VILLAGE = 0;
        private const int TAB_COOK = 1;

        /// <summary>
        /// The selected tab survives closing and reopening, so the panel reopens on the last tab
        /// chosen.
        /// </summary>
        private int currentTab = TAB_VILLAGE;

        private const float REFRESH_INTERVAL = 0.5f;
        private float refreshTimer;

        // ================== 生命周期 ==================

        private void Awake()
        {
            Transform toggleObj = FindDeep("ToggleButton");
            // Inspector assignments win here: a found child only fills a field that is still null.
            if (toggleObj != null && toggleButton == null) toggleButton = toggleObj.GetComponent<Button>();

            Transform panelObj = FindDeep("PanelRoot");
            if (panelObj != null && panelRoot == null) panelRoot = panelObj.gameObject;

            Transform villageObj = FindDeep("VillageButton");
            if (villageObj != null && villageButton == null) villageButton = villageObj.GetComponent<Button>();

            Transform cookObj = FindDeep("CookButton");
            if (cookObj != null && cookButton == null) cookButton = cookObj.GetComponent<Button>();

            Transform detailObj = FindDeep("DetailText");
            if (detailObj != null && detailText == null) detailText = detailObj.GetComponent<TextMeshProUGUI>();

            Transform closeObj = FindDeep("CloseButton");
            if (closeObj != null && closeButton == null) closeButton = closeObj.GetComponent<Button>();

            // Without a separate panel object, this component's own object becomes panelRoot.
            // Hiding it below then also stops this Update until Toggle is called.
            if (panelRoot == null) panelRoot = gameObject;

            if (toggleButton != null)
                toggleButton.onClick.AddListener(Toggle);
            if (villageButton != null)
                villageButton.onClick.AddListener(() => SelectTab(TAB_VILLAGE));
            if (cookButton != null)
                cookButton.onClick.AddListener(() => SelectTab(TAB_COOK));
            if (closeButton != null)
                closeButton.onClick.AddListener(Close);

            // The panel always starts closed, whatever state it was saved in.
            panelRoot.SetActive(false);
        }

        private void Update()
        {
            // No refresh work is done while the panel is closed.
            if (panelRoot == null || !panelRoot.activeSelf) return;

            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f)
            {
                refreshTimer = REFRESH_INTERVAL;
                Refresh();
            }
        }

        // ================== 面板开关 ==================

        public void Toggle()
        {
            if (panelRoot == null) return;
            bool willOpen = !panelRoot.activeSelf;
            panelRoot.SetActive(willOpen);
            if (willOpen)
            {
                // Refreshing on open and restarting the timer gives fresh text at once, with the
                // next timed refresh a full 0.5 s later.
                refreshTimer = REFRESH_INTERVAL;
                Refresh();
            }
        }

        public void Close()
        {
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        private void SelectTab(int tab)
        {
            currentTab = tab;
            Refresh();
        }

        // ================== 刷新 ==================

        private void Refresh()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Any task type other than none counts as a village task here, including types the
            // text builder has no branch for.
            bool hasVillage = pd != null && pd.taskType != PlayerData.TASK_TYPE_NONE; // 0=空 1=护村 2=互助 3=学习
            // The sort runs even when detailText is missing. For example, a cook task with no
            // village task puts the cook button first, while any other combination, including both
            // tasks, puts the village button first.
            bool hasCook = pd != null && pd.HasCookTask();

            // 进行中的任务排上面
            SortTabButtons(hasCook && !hasVillage);

            if (detailText == null) return;
            if (pd == null)
            {
                detailText.text = "当前没有进行中的任务";
                return;
            }

            // Both daily resets run before the counts are read, and this repeats every half second
            // while the panel is open.
            pd.EnsureDailyTaskReset();
            pd.EnsureCookDailyReset();
            detailText.text = currentTab == TAB_COOK ? BuildCookText(pd) : BuildVillageText(pd);
        }

        /// <summary>
        /// 把对应的按钮排到第一个（兄弟顺序挪到最前）：cookFirst 时是厨师按钮，否则是村长按钮；两个按钮不在同一父物体下就不动
        /// </summary>
        private void SortTabButtons(bool cookFirst)
        {
            if (villageButton == null || cookButton == null) return;
            Transform target = cookFirst ? cookButton.transform : villageButton.transform;
            // Only the target is moved to index 0. When the two buttons are the only siblings, the
            // other one ends up at index 1.
            if (villageButton.transform.parent == cookButton.transform.parent)
                target.SetSiblingIndex(0);
        }

        // 村长任务详情
        private string BuildVillageText(PlayerData pd)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            if (pd.taskType == PlayerData.TASK_TYPE_GUARD)
            {
                string mName = string.IsNullOrEmpty(pd.taskMonsterName) ? "怪物" : pd.taskMonsterName;
                sb.AppendLine("【护村】近期有" + mName + "袭击村民，帮忙去击退一下 " +
                              string.Format("{0} / {1}", pd.taskKillCount, pd.taskKillTarget));
            }
            else if (pd.taskType == PlayerData.TASK_TYPE_HELP)
            {
                sb.AppendLine(string.Format("【互帮互助】帮{0}买 {1} 个{2}",
                    pd.taskHelpVillager, pd.taskHelpItemCount, pd.taskHelpItemName));
            }
            else if (pd.taskType == PlayerData.TASK_TYPE_STUDY)
            {
                sb.AppendLine("【辅导学习】去辅导" + pd.taskStudyStudent + "功课");
            }
            else
            {
                sb.AppendLine("当前没有进行中的任务");
            }

            if (pd.taskType != PlayerData.TASK_TYPE_NONE)
            {
                // Counts are split into rounds of ten. For example, todayTaskCount 13 gives round
                // 12/10+1 = 2 and inRound 12%10+1 = 3, while a count of 10 gives round 1 and
                // inRound 10. The rounds-per-day shown is the literal 2, not a value derived from
                // DAILY_TASK_LIMIT.
                int round = (pd.todayTaskCount - 1) / 10 + 1;
                int inRound = (pd.todayTaskCount - 1) % 10 + 1;
                sb.AppendLine(string.Format("本轮进度 {0}/10（今日 {1}/{2} 轮）", inRound, round, 2));
            }
            sb.AppendLine();
            // This line is printed whether or not a task is active, so the day's total stays
            // visible after the last task ends.
            sb.Append(string.Format("今日已领 {0} / 上限 {1}", pd.todayTaskCount, PlayerData.DAILY_TASK_LIMIT));
            return sb.ToString();
        }

        // 厨师任务详情：找调料（老鼠叼走了调料，夺回后交付）或采购（列出食材，每样 x/1，已买到打勾）
        private string BuildCookText(PlayerData pd)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // A seasoning task takes precedence, and the recipe list is shown only when there is
            // none.
            if (pd.HasCookSeasoningTask())
            {
                sb.AppendLine("【厨师·找调料】老鼠叼走了【" + pd.cookSeasoningName + "】");
                sb.AppendLine(pd.IsCookSeasoningReady()
                    ? pd.cookSeasoningName + " 1/1 ✓ 已夺回，回厨师那里交付"
                    : pd.cookSeasoningName + " 0/1 老鼠好像跑到村外去了，找到它，拿回调料");
            }
            else
            {
                PlayerData.Recipe recipe = pd.GetCookRecipe();
                if (recipe == null)
                {
                    sb.AppendLine("当前没有进行中的任务");
                }
                else
                {
                    sb.AppendLine("【厨师·采购】" + recipe.name);
                    foreach (string ing in recipe.ingredients)
                    {
                        // An ingredient is ticked once at least one is in the bag. An ingredient
                        // listed twice in a recipe checks the same bag count both times.
                        int have = pd.CountIngredientInBag(ing);
                        sb.AppendLine(have >= 1 ? ing + " 1/1 ✓" : ing + " 0/1");
                    }
                }
            }

            if (pd.HasCookTask())
            {
                // Uses the same ten-per-round split as the village text, based on cookTodayCount.
                int round = (pd.cookTodayCount - 1) / 10 + 1;
                int inRound = (pd.cookTodayCount - 1) % 10 + 1;
                sb.AppendLine(string.Format("本轮进度 {0}/10（今日 {1}/2 轮）", inRound, round));
            }
            sb.AppendLine();
            sb.Append(string.Format("今日已领 {0} / 上限 {1}", pd.cookTodayCount, PlayerData.COOK_DAILY_LIMIT));
            return sb.ToString();
        }

        // ================== 工具：前序遍历找子物体 ==================

        private Transform FindDeep(string childName)
        {
            // The direct-child lookup runs first. Failing that, children are searched depth first
            // in sibling order, so the first match in hierarchy order wins and this object itself
            // is never matched.
            Transform found = transform.Find(childName);
            if (found != null) return found;
            foreach (Transform child in transform)
            {
                Transform r = FindInChildren(child, childName);
                if (r != null) return r;
            }
            return null;
        }

        private static Transform FindInChildren(Transform parent, string childName)
        {
            // Tests a node before its children, so a parent with the name is returned ahead of a
            // descendant with the same name.
            if (parent.name == childName) return parent;
            foreach (Transform child in parent)
            {
                Transform r = FindInChildren(child, childName);
                if (r != null) return r;
            }
            return null;
        }
    }
}
