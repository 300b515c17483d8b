/*
 * Handles a click on a teleport NPC by opening a confirmation panel, which is created on the first
 * click and reused after that. The click guards are the same as for the other NPC types: no open
 * panel, pointer not over UI, player in range. Confirming runs DoTeleport, which enforces a
 * once-per-day limit on entering an instance from a hall scene by storing today's date on
 * PlayerData before calling SceneTeleporter. The optional return button clears the instance loot
 * and then travels to returnSceneName. The MapPlayer reference is cached after it is first found.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// 传送类 NPC 脚本：点一下弹「传送确认框」（头像+文本+确认/取消按钮）。
    /// 确认后通过 SceneTeleporter 传送到目标场景。
    public class TeleporterNPC : MonoBehaviour
    {
        [Header("=== 传送设置 ===")]
        [Tooltip("目标场景名，必须和 Build Settings 里的场景名一字不差（如 hmxjScene、Game Scene，注意 Game Scene 中间有空格）")]
        public string targetSceneName = "hmxjScene";
        [Tooltip("落点物体名（选填）。填了就用目标场景里那个同名物体的位置当落点；留空就用目标场景 PlayerSpawner 的位置")]
        public string spawnPointName = "";

        [Header("=== 对话框 ===")]
        [Tooltip("必填：传送确认框预制体（挂 TeleportConfirmPanel）。没配点 NPC 会报错")]
        public GameObject dialogPrefab;
        [TextArea(1, 4)]
        [Tooltip("对话框台词（选填）。留空就用 NpcInteraction 上配的日常台词")]
        public string dialogText = "";

        [Header("=== 返回主城按钮（可选）===")]
        [Tooltip("勾上才显示「返回主城」按钮。关卡之间传送的 NPC 别勾（玩家还在副本里，卡和材料要留着）")]
        public bool showReturnButton = false;
        [Tooltip("返回主城去哪个场景（要和 Build Settings 里一字不差）。默认 Game Scene 村庄；想回副本大厅就填 hmxjScene")]
        public string returnSceneName = "Game Scene";
        [Tooltip("返回主城的落点物体名（选填）。留空 = 落在目标场景 PlayerSpawner 的位置")]
        public string returnSpawnPointName = "";

        TeleportConfirmPanel dialog;
        /// <summary>
        /// Cached by IsPlayerInRange.
        /// </summary>
        MapPlayer player;

        /// 这个 NPC 由本脚本自己处理点击
        public bool HandlesClick { get { return true; } }

        void OnMouseDown()
        {
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen ||
                StudentDialogPanel.IsOpen || QuizPanel.IsOpen || CookPanel.IsOpen ||
                TeleportConfirmPanel.IsOpen || SkillPanel.IsOpen) return;
            if (UIPointer.IsOverUI()) return;     // 点的是角色等 UI 物体 → 不触发 NPC
            if (!IsPlayerInRange()) return;

            OpenDialog();
        }

        void OpenDialog()
        {
            if (dialog == null)
            {
                dialog = CreateDialog();
                if (dialog == null) return;
            }

            NpcInteraction npc = GetComponent<NpcInteraction>();
            string name = npc != null ? npc.npcName : gameObject.name;
            Sprite portrait = npc != null ? npc.portrait : null;
            // For example, with an empty dialogText here and a non-empty text on NpcInteraction,
            // the NpcInteraction text is shown.
            string content = !string.IsNullOrEmpty(dialogText) ? dialogText
                             : (npc != null ? npc.dialogText : "");

            // DoTeleport is the confirm callback. The last argument is null unless
            // showReturnButton is ticked, and then it wraps DoReturnToTown in an Action.
            dialog.Open(name, portrait, content, DoTeleport, null,
                        showReturnButton ? new System.Action(DoReturnToTown) : null);
        }

        void DoTeleport()
        {
            // 副本每日 1 次限制：大厅 → 副本传送扣掉当天配额。
            if (InstanceSceneTable.IsInstance(targetSceneName) &&
                InstanceSceneTable.IsHall(SceneManager.GetActiveScene().name))
            {
                PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
                // Without PlayerData, the daily check is skipped and the travel goes ahead.
                if (p != null)
                {
                    // Uses local time, so the quota resets at local midnight; the date is compared
                    // as a formatted string.
                    string today = System.DateTime.Now.ToString("yyyy-MM-dd");
                    if (p.instanceEnterDate == today)
                    {
                        // Shows the message and cancels the travel, leaving the stored date
                        // unchanged.
                        BattleRewardHUD.ShowMessage("今天的语文副本已经进过了（每天 1 次），明天再来吧！");
                        return;
                    }
                    p.instanceEnterDate = today;   // 当场记账，不等退出游戏
                }
            }
            SceneTeleporter.TravelTo(targetSceneName, spawnPointName);
        }

        /// 返回主城 NPC 专用：先清掉当前副本的战利品，再传送。
        void DoReturnToTown()
        {
            PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // The loot is cleared before travelling, and the travel still happens when PlayerData
            // is missing.
            if (p != null) p.ClearInstanceLoot();
            SceneTeleporter.TravelTo(returnSceneName, returnSpawnPointName);
        }

        TeleportConfirmPanel CreateDialog()
        {
            // This check is needed because HandlesClick never filters out a missing prefab.
            if (dialogPrefab == null)
            {
                Debug.LogError("[TeleporterNPC] NPC「" + gameObject.name + "」没有配置 dialogPrefab（传送确认框预制体），点 NPC 不会弹框。" +
                    "请选中该 NPC，在 Inspector 的 Teleporter NPC 组件上把确认框预制体拖到 dialogPrefab", this);
                return null;
            }

            GameObject go = Object.Instantiate(dialogPrefab);
            // Every teleporter instance uses this same fixed name, unlike the student and villager
            // dialogs, which add the NPC's name.
            go.name = "TeleportConfirm(动态)";
            go.SetActive(false);

            Canvas canvas = Object.FindObjectOfType<Canvas>();
            if (canvas != null)
                go.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[TeleporterNPC] 场景里找不到 Canvas，传送确认框可能显示不出来", this);

            TeleportConfirmPanel panel = go.GetComponent<TeleportConfirmPanel>();
            if (panel != null) panel.isDynamic = true;
            else { Debug.LogError("[TeleporterNPC] dialogPrefab 上没挂 TeleportConfirmPanel 脚本，请检查拖的是不是传送确认框预制体", this); Object.Destroy(go); }
            return panel;
        }

        bool IsPlayerInRange()
        {
            NpcInteraction npc = GetComponent<NpcInteraction>();
            // The range defaults to 5 units when there is no NpcInteraction.
            float dist = npc != null ? npc.interactDistance : 5f;

            if (player == null)
            {
                // Searched again whenever the cached reference compares equal to null, which
                // includes a destroyed player object because of Unity's overloaded ==.
                player = FindObjectOfType<MapPlayer>();     // Unity 2020 没有 FindFirstObjectByType
                if (player == null) return false;
            }

            // The distance is 2D and the comparison is inclusive: a player exactly at the
            // interaction distance can use the NPC.
            return Vector2.Distance(transform.position, player.transform.position) <= dist;
        }
    }
}
