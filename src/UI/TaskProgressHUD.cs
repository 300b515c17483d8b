/*
 * Keeps a one-line summary of the current task on screen, re-read from PlayerData once at Start
 * and then every second. Refresh chooses between the cook task and the village task and builds the
 * text with round progress. It also records when the text last changed. Visibility goes through
 * SetHudVisible, which hides the HUD when there is no task or when the text has stood unchanged
 * for the idle limit.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 屏幕任务进度 HUD（挂在任务图标 / background 上）
    /// 领取任务（接任务 / 厨师任务）后，图标和进度文字实时显示在屏幕上，不必打开面板；
    /// 5 分钟没有任何任务变化就自动隐藏。
    /// 要看详情：点图标 → TaskPanel（村长/厨师双 Tab 详情）。
    /// </summary>
    public class TaskProgressHUD : MonoBehaviour
    {
        private TextMeshProUGUI taskText;

        private float refreshTimer;
        private const float REFRESH_INTERVAL = 1f;

        private const float HIDE_AFTER_IDLE = 300f; // 任务文字超过 5 分钟没有变化就隐藏
        private string lastText;
        private float lastChangeTime;

        private void Awake()
        {
            // The search is depth first among descendants. If TaskText is not found, Refresh
            // returns at once and the HUD's visibility is never changed.
            Transform t = FindDeep(transform, "TaskText");
            if (t != null)
                taskText = t.GetComponent<TextMeshProUGUI>();
        }

        private static Transform FindDeep(Transform parent, string name)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform c = parent.GetChild(i);
                if (c.name == name) return c;
                Transform found = FindDeep(c, name);
                if (found != null) return found;
            }
            return null;
        }

        // 隐藏：只关图标本身的 Image 和所有子物体；显示时再打开
        // 不动整个 gameObject —— 脚本要继续跑，否则没法再出现
        private void SetHudVisible(bool show)
        {
            Image img = GetComponent<Image>();
            if (img != null && img.enabled != show) img.enabled = show;
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                // Only objects whose state differs are toggled, so the once-per-second call makes
                // no redundant SetActive calls.
                if (child.activeSelf != show)
                    child.SetActive(show);
            }
        }

        private void Start()
        {
            Refresh();
        }

        private void Update()
        {
            refreshTimer -= Time.deltaTime;
            if (refreshTimer <= 0f)
            {
                refreshTimer = REFRESH_INTERVAL;
                Refresh();
            }
        }

        private void Refresh()
        {
            // Returning early leaves the HUD exactly as it was, including its text and visibility.
            if (taskText == null) return;
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;

            pd.EnsureDailyTaskReset();
            pd.EnsureCookDailyReset();

            bool hasVillage = pd.taskType != PlayerData.TASK_TYPE_NONE;
            // With both tasks active, lastTaskIsCook decides which one is shown. TaskBoardPanel
            // clears that flag on a village claim, so a later village claim moves the HUD back to
            // the village task.
            bool hasCook = pd.HasCookTask();

            // 厨师任务是最近领的，或者没有村长任务，就先显示厨师任务
            bool showCook = hasCook && (pd.lastTaskIsCook || !hasVillage);

            string showText = null;
            if (showCook)
            {
                // Uses the same ten-per-round split as the task panel; for example, cookTodayCount
                // 11 gives round 2, item 1.
                int round = (pd.cookTodayCount - 1) / 10 + 1;
                int inRound = (pd.cookTodayCount - 1) % 10 + 1;
                string roundInfo = string.Format("（今日 {0}/2 轮 · 本轮第 {1}/10 件）", round, inRound);
                if (pd.HasCookSeasoningTask())
                    showText = "【厨师】老鼠叼走了" + pd.cookSeasoningName + "，去击退老鼠把调料夺回来" + roundInfo;
                else
                {
                    // 采购任务：显示要买齐的食材
                    PlayerData.Recipe cookRecipe = pd.GetCookRecipe();
                    if (cookRecipe != null)
                        showText = "【厨师】帮厨师买齐「" + cookRecipe.name + "」的食材：" + string.Join("、", cookRecipe.ingredients) + roundInfo;
                    else
                        showText = "【厨师】帮厨师完成料理任务";
                }
            }
            else if (hasVillage)
            {
                int round = (pd.todayTaskCount - 1) / 10 + 1;
                int inRound = (pd.todayTaskCount - 1) % 10 + 1;
                string roundInfo = string.Format("（今日 {0}/{1} 轮 · 本轮第 {2}/10 件）", round, 2, inRound);
                if (pd.taskType == PlayerData.TASK_TYPE_GUARD)
                {
                    string mName = string.IsNullOrEmpty(pd.taskMonsterName) ? "怪物" : pd.taskMonsterName;
                    showText = string.Format("【护村】近期有{0}袭击村民，帮忙去驱赶一下 {1} / {2}{3}",
                        mName, pd.taskKillCount, pd.taskKillTarget, roundInfo);
                }
                else if (pd.taskType == PlayerData.TASK_TYPE_HELP)
                    showText = string.Format("【互帮互助】帮{0}买 {1} 个{2}{3}",
                        pd.taskHelpVillager, pd.taskHelpItemCount, pd.taskHelpItemName, roundInfo);
                else if (pd.taskType == PlayerData.TASK_TYPE_STUDY)
                    showText = "【辅导学习】去辅导" + pd.taskStudyStudent + "功课" + roundInfo;
            }

            // 内容有变化就刷新“无变化计时”
            if (showText != lastText)
            {
                // The text includes kill counts and round numbers, so any progress counts as a
                // change and restarts the idle period.
                lastText = showText;
                lastChangeTime = Time.time;
            }

            // 超过 5 分钟内容没有任何变化就隐藏
            bool show = showText != null && (Time.time - lastChangeTime) < HIDE_AFTER_IDLE;
            SetHudVisible(show);
            if (show)
                taskText.text = showText;
        }
    }
}
