/*
 * Runs the task board, where the player claims a one-time newcomer reward or a new village task.
 * Claiming resets the daily count and checks the daily limit. It then gathers villager, student
 * and monster names from active scene objects and picks a task type at random, weighted by which
 * name lists are non-empty. The names go to the matching PlayerData claim method. The timed hint
 * is hidden from Update, which keeps running because Close only deactivates panelRoot. The static
 * IsOpen reports whether any instance's panelRoot is showing.
 */
using System.Collections.Generic;
using MMO.Battle;
using MMO.Core;
using MMO.Gameplay;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace MMO.UI
{
    /// <summary>
    /// 任务领取牌面板（按村长模式写）
    /// 三个按钮：领取新村民奖励 / 领取任务 / 离开；另有提示文字
    /// </summary>
    public class TaskBoardPanel : MonoBehaviour
    {
        [Header("=== 面板组件 ===")]
        [Tooltip("面板根物体（整个面板的开关对象，可以是本物体也可以是子物体）")]
        public GameObject panelRoot;
        [Tooltip("领取新村民奖励按钮（+10 银币，每存档一次）")]
        public Button newVillagerButton;
        [Tooltip("领取任务按钮")]
        public Button claimButton;
        [Tooltip("离开按钮")]
        public Button closeButton;

        [Header("=== 提示文字（领满 100 个时提示无法领取） ===")]
        [Tooltip("提示文字：领满时显示\"无法领取\"，可不接（不接只在控制台打日志）")]
        public TextMeshProUGUI hintText;
        [Tooltip("提示显示时长（秒）")]
        public float hintDuration = 2.5f;

        // 动态面板：Awake 时不自动关闭 panelRoot
        [HideInInspector]
        public bool isDynamic = false;

        /// <summary>
        /// Seconds left before the hint hides. ShowHint restarts it at hintDuration, so a new hint
        /// always gets the full time.
        /// </summary>
        private float hintTimer;

        // ★ 主界面用：只有真的打开着任意一个任务牌面板 && 激活着，才返回 true
        private static readonly List<TaskBoardPanel> allPanels = new List<TaskBoardPanel>();
        /// <summary>
        /// Checks panelRoot rather than this component's object, because Open and Close toggle
        /// panelRoot.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    TaskBoardPanel p = allPanels[i];
                    if (p != null && p.panelRoot != null && p.panelRoot.activeSelf) return true;
                }
                return false;
            }
        }

        private void Awake()
        {
            allPanels.Add(this);
            // 根物体本身初始永远激活（脚本一直在跑），开关交给 panelRoot
            if (!isDynamic && panelRoot != null)
                panelRoot.SetActive(false);
            if (hintText != null)
                hintText.gameObject.SetActive(false);

            if (newVillagerButton != null)
                newVillagerButton.onClick.AddListener(OnNewVillagerClicked);
            if (claimButton != null)
                claimButton.onClick.AddListener(OnClaimClicked);
            if (closeButton != null)
                closeButton.onClick.AddListener(Close);
        }

        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        private void Update()
        {
            // The timer counts down only while positive. When it crosses zero the hint is hidden
            // once, and the timer then stays at or below zero until the next ShowHint.
            if (hintTimer > 0f)
            {
                hintTimer -= Time.deltaTime;
                if (hintTimer <= 0f && hintText != null)
                    hintText.gameObject.SetActive(false);
            }
        }

        /// <summary>打开面板</summary>
        public void Open()
        {
            // Both objects are activated because panelRoot may be a child. The button state is
            // re-read on each open, so a reward already claimed shows as greyed out.
            gameObject.SetActive(true);
            if (panelRoot != null)
                panelRoot.SetActive(true);
            RefreshNewVillagerButton();
        }

        /// <summary>刷新"领取新村民奖励"按钮的可用状态（领过变灰）</summary>
        private void RefreshNewVillagerButton()
        {
            if (newVillagerButton == null) return;
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Without a GameManager or player data, the button keeps whatever interactable state
            // it had.
            if (pd == null) return;
            newVillagerButton.interactable = !pd.newVillagerRewardClaimed;
        }

        private void OnNewVillagerClicked()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;

            // ClaimNewVillagerReward reports success as a bool. The button is refreshed on both
            // paths, so after a refusal it also turns grey once the data shows the reward was
            // taken.
            if (pd.ClaimNewVillagerReward())
            {
                ShowHint($"欢迎来到村子！获得 {PlayerData.NEW_VILLAGER_REWARD_SILVER} 银币和 0 级武器【{EquipmentTable.NameOf(0, 0)}】！");
                RefreshNewVillagerButton();
            }
            else
            {
                ShowHint("已经领过了");
                RefreshNewVillagerButton();
            }
        }

        public void Close()
        {
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        private void OnClaimClicked()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;
            // This runs before the limit check, so the comparison uses the count left after
            // PlayerData's daily reset step.
            pd.EnsureDailyTaskReset();

            if (pd.todayTaskCount >= PlayerData.DAILY_TASK_LIMIT)
            {
                ShowHint($"今日任务已全部完成（{PlayerData.DAILY_TASK_LIMIT} 个），无法领取，明天再来吧！");
                return;
            }

            // 已有进行中的任务则放弃旧任务再领新的
            if (pd.taskType != PlayerData.TASK_TYPE_NONE)
            {
                // This only writes a log line. The claim below runs the same way whether or not a
                // task was active.
                Debug.Log("[TaskBoard] 已放弃当前任务，领取了新任务");
            }

            List<string> villagerNames = CollectVillagerNames();
            List<string> studentNames = CollectStudentNames();

            bool hasVillagers = villagerNames.Count > 0;
            bool hasStudents = studentNames.Count > 0;

            // helpWeight feeds the help pick and studyWeight the study pick. A zero weight can
            // never win, because roll < 0 is never true. With villagers and students both present,
            // a roll below 0.1 is help (10%), 0.1 to 0.6 is study (50%), and the rest is guard
            // (40%). With neither present, guard is always picked.
            float helpWeight = hasVillagers ? 0.1f : 0f;
            float studyWeight = hasStudents ? 0.5f : 0f;

            int pick; // 1 = 护村, 2 = 互助, 3 = 学习
            // With only students present, a roll below 0.5 gives study and the rest gives guard.
            // With only villagers present, a roll below 0.1 gives help and the rest gives guard.
            // So help and study are only picked when their name list has at least one entry.
            float roll = UnityEngine.Random.value;
            if (roll < helpWeight) pick = PlayerData.TASK_TYPE_HELP;
            else if (roll < helpWeight + studyWeight) pick = PlayerData.TASK_TYPE_STUDY;
            else pick = PlayerData.TASK_TYPE_GUARD;

            bool claimed;
            switch (pick)
            {
                case PlayerData.TASK_TYPE_HELP: claimed = pd.ClaimHelpTask(villagerNames); break;
                case PlayerData.TASK_TYPE_STUDY: claimed = pd.ClaimStudyTask(studentNames); break;
                default:
                    // The monster list is gathered only for a guard pick. It can be empty when no
                    // active EncounterManager lists a named monster.
                    claimed = pd.ClaimGuardTask(CollectMonsterNames());
                    break;
            }

            // When the claim method returns false, no message is shown and the board stays open.
            if (claimed)
            {
                // Marks the village task as the latest claim. TaskProgressHUD reads this flag to
                // decide which task it shows.
                pd.lastTaskIsCook = false;
                ShowAcceptedMessage(pd, pick);
                Close();
            }
        }

        /// <summary>
        /// The task fields are read back from PlayerData after the claim, so the message shows
        /// whatever name, count and item the claim chose. Any pick other than guard or help is
        /// treated as study.
        /// </summary>
        private void ShowAcceptedMessage(PlayerData pd, int pick)
        {
            string msg;
            switch (pick)
            {
                case PlayerData.TASK_TYPE_GUARD:
                    {
                        string mName = string.IsNullOrEmpty(pd.taskMonsterName) ? "怪物" : pd.taskMonsterName;
                        msg = $"已接受护村任务：击退{mName}（0 / {pd.taskKillTarget}）！";
                        break;
                    }
                case PlayerData.TASK_TYPE_HELP:
                    msg = $"已接受互助任务：帮{pd.taskHelpVillager}买 {pd.taskHelpItemCount} 个{pd.taskHelpItemName}！";
                    break;
                default:
                    msg = $"已接受学习任务：去辅导{pd.taskStudyStudent}功课！";
                    break;
            }
            BattleRewardHUD.ShowMessage(msg + " 屏幕上的任务进度会实时更新，也可点任务图标看详情。");
        }

        private List<string> CollectVillagerNames()
        {
            List<string> names = new List<string>();
            // FindObjectsOfType returns only active objects, so hidden villagers are never
            // candidates. Villagers without an NpcInteraction or with an empty npcName are
            // skipped, and duplicate names are kept once.
            VillagerNPC[] villagers = FindObjectsOfType<VillagerNPC>();
            foreach (VillagerNPC v in villagers)
            {
                if (v == null) continue;
                NpcInteraction ni = v.GetComponent<NpcInteraction>();
                if (ni == null || string.IsNullOrEmpty(ni.npcName)) continue;
                if (!names.Contains(ni.npcName))
                    names.Add(ni.npcName);
            }
            return names;
        }

        private List<string> CollectStudentNames()
        {
            List<string> names = new List<string>();
            // Applies the same filtering as the villager list, to StudentNPC objects.
            StudentNPC[] students = FindObjectsOfType<StudentNPC>();
            foreach (StudentNPC s in students)
            {
                if (s == null) continue;
                NpcInteraction ni = s.GetComponent<NpcInteraction>();
                if (ni == null || string.IsNullOrEmpty(ni.npcName)) continue;
                if (!names.Contains(ni.npcName))
                    names.Add(ni.npcName);
            }
            return names;
        }

        private List<string> CollectMonsterNames()
        {
            List<string> names = new List<string>();
            EncounterManager[] encounters = FindObjectsOfType<EncounterManager>();
            foreach (EncounterManager em in encounters)
            {
                // Names are merged from every active EncounterManager's monsters list and
                // deduplicated across managers. For example, two managers that both list one
                // monster name yield a single entry.
                if (em == null || em.monsters == null) continue;
                foreach (MonsterData m in em.monsters)
                {
                    if (m == null || string.IsNullOrEmpty(m.monsterName)) continue;
                    if (!names.Contains(m.monsterName))
                        names.Add(m.monsterName);
                }
            }
            return names;
        }

        private void ShowHint(string msg)
        {
            if (hintText != null)
            {
                hintText.text = msg;
                hintText.gameObject.SetActive(true);
            }
            // The timer is reset even when hintText is missing; in that case nothing is shown.
            hintTimer = hintDuration;
        }
    }
}
