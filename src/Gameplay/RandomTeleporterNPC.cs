/*
 * Turns a click on this NPC into a confirmation dialog and, on confirm, a scene change.
 * OnMouseDown checks that no other panel is open, the pointer is not over UI and the player is
 * within range. OpenDialog then builds the dialog from a prefab on first use and fills in the
 * NPC's name, portrait and line each time. Confirming calls DoTeleport, which picks a scene,
 * clears dungeon loot when the destination is not an instance, and hands off to
 * SceneTeleporter.TravelTo. The optional return button calls DoReturnToTown, which always clears
 * loot before travelling.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// <summary>
    /// 带对话框的传送 NPC（挂在 NPC 上）。
    /// 点 NPC → 弹确认框（NPC 头像 + 名字 + 台词 + [确定][关闭]）→ 点确定后切场景 + 落点。
    /// 对话框用 Inspector 配的预制体克隆。
    ///
    /// 触发范围：NPC 身上的 NpcInteraction.interactDistance（没挂 NpcInteraction 就用 5）。
    ///
    /// 落点规则：
    ///   Target Scene Names 填 1 个 = 固定传送；填 2 个及以上 = 点确定后随机挑一个传过去；
    ///   目标场景不是副本时，先清掉副本掉落和开箱宝箱；
    ///   切场景交给 SceneTeleporter.TravelTo（落点物体名 spawnPointName）。
    /// </summary>
    public class RandomTeleporterNPC : MonoBehaviour
    {
        [Header("=== 对话框 ===")]
        [Tooltip("必填：确认框预制体（挂 TeleportConfirmPanel）。没配点 NPC 会报错")]
        public GameObject dialogPrefab;

        [Header("=== 返回主城按钮（可选）===")]
        [Tooltip("勾上才显示「返回主城」按钮。副本里每关的传送人都勾上（玩家半路放弃的退路）")]
        public bool showReturnButton;

        [Header("=== 传送设置 ===")]
        [Tooltip("候选目标场景名。填 1 个 = 固定传送；填 2 个及以上 = 随机挑一个。名字必须和 Build Settings 一字不差")]
        public string[] targetSceneNames = new string[] { "tk1", "tk2" };
        [Tooltip("落点物体名（选填）。填了就用目标场景里那个同名物体的位置当落点；留空就用目标场景 PlayerSpawner 的位置")]
        public string spawnPointName = "";
        [TextArea(1, 4)]
        [Tooltip("对话框台词（选填）。留空就用 NpcInteraction 上配的日常台词")]
        public string dialogText = "";
        [Tooltip("确认按钮显示的文字（选填）。留空就用 UI 预制体里你写好的文字")]
        public string confirmButtonText = "";
        [Tooltip("返回主城去哪个场景（要和 Build Settings 里一字不差）。默认 Game Scene 村庄；想回副本大厅就填 hmxjScene")]
        public string returnSceneName = "Game Scene";
        [Tooltip("返回主城的落点物体名（选填）。留空 = 落在目标场景 PlayerSpawner 的位置")]
        public string returnSpawnPointName = "";

        /// <summary>
        /// Created once by CreateDialog and reused on later clicks. It stays null if creation
        /// failed, so each click retries.
        /// </summary>
        TeleportConfirmPanel dialog;
        MapPlayer player;

        // ---------------------------------------------------------------- 点击入口
        public bool HandlesClick => true;

        void OnMouseDown()
        {
            // This includes TeleportConfirmPanel.IsOpen, so clicking again while this dialog is
            // already showing does nothing.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen || StudentDialogPanel.IsOpen
                || QuizPanel.IsOpen || CookPanel.IsOpen || TeleportConfirmPanel.IsOpen || SkillPanel.IsOpen) return;
            if (UIPointer.IsOverUI()) return;
            if (!IsPlayerInRange()) return;
            OpenDialog();
        }

        void OpenDialog()
        {
            if (dialog == null)
            {
                dialog = CreateDialog();
                if (dialog == null) return;      // 没配预制体：不弹框
            }

            // 头像 / 名字 / 台词每次打开都由本脚本从 NPC 身上取了塞进面板
            var npc = GetComponent<NpcInteraction>();
            string npcName = npc != null ? npc.npcName : name;
            Sprite portrait = npc != null ? npc.portrait : null;
            // Text priority: dialogText on this component, then the NpcInteraction's dialogText,
            // then an empty string.
            string text = !string.IsNullOrEmpty(dialogText) ? dialogText : (npc != null ? npc.dialogText : "");
            // 副本传送人：showReturnButton 勾了才连返回主城回调一起递进去
            dialog.Open(npcName, portrait, text, DoTeleport, confirmButtonText,
                        showReturnButton ? (System.Action)DoReturnToTown : null);
        }

        // ---------------------------------------------------------------- 传送
        // 确认框点了确定后触发：挑目标场景，不是副本就先清副本掉落，再切场景。
        void DoTeleport()
        {
            // PickTargetScene has already logged an error when it returns null, so this just
            // stops.
            string picked = PickTargetScene();
            if (string.IsNullOrEmpty(picked)) return;

            // Loot and boxes are wiped only when the chosen scene is not counted as an instance by
            // InstanceSceneTable; moving between instance scenes keeps them.
            if (!InstanceSceneTable.IsInstance(picked)) ClearLoot();

            if (targetSceneNames != null && targetSceneNames.Length > 1)
                Debug.Log($"[RandomTeleporterNPC] {name} 随机传送 → {picked}");
            else
                Debug.Log($"[RandomTeleporterNPC] {name} 传送 → {picked}");
            // spawnPointName may be empty, in which case TravelTo substitutes ReturnPoint.
            SceneTeleporter.TravelTo(picked, spawnPointName);
        }

        /// <summary>离开副本：清本副本掉落 + 销毁开箱宝箱（没开的箱子不留）。</summary>
        void ClearLoot()
        {
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd != null) pd.ClearInstanceLoot();
            InstanceTreasureBox.DestroyAll();
        }

        /// <summary>
        /// 「返回主城」确定后触发——出副本直接落回主城，不再弹二次确认。
        /// 落点：returnSceneName（默认 Game Scene）里名为 returnSpawnPointName 的物体。
        /// </summary>
        void DoReturnToTown()
        {
            if (string.IsNullOrEmpty(returnSceneName))
            {
                Debug.LogError($"[RandomTeleporterNPC] NPC「{name}」勾了 Show Return Button，但 Return Scene Name 是空的，点返回会没地方去。请在 Inspector 上填上目标场景名", this);
                return;
            }
            // Unlike DoTeleport, this clears loot without checking the destination.
            ClearLoot();
            SceneTeleporter.TravelTo(returnSceneName, returnSpawnPointName);
        }

        /// <summary>随机目标场景。过滤掉空名；只剩 1 个就直接用（固定传送）；一个都没有 → 报错返回 null。</summary>
        string PickTargetScene()
        {
            var valid = new List<string>();
            if (targetSceneNames != null)
                foreach (var s in targetSceneNames)
                    if (!string.IsNullOrEmpty(s)) valid.Add(s);

            if (valid.Count == 0)
            {
                Debug.LogError($"[RandomTeleporterNPC] NPC「{name}」的 targetSceneNames 一个都没填，无法传送。请选中该 NPC，在 Inspector 的 Random Teleporter NPC 组件上，把 Target Scene Names 的 Size 设成需要的个数并填上场景名", this);
                return null;
            }
            // Example: {"tk1", "", "tk2"} filters down to two names, and Random.Range(0, 2) picks
            // index 0 or 1 with equal chance.
            return valid.Count == 1 ? valid[0] : valid[Random.Range(0, valid.Count)];
        }

        /// <summary>
        /// 克隆确认框预制体，隐藏后摆到 Canvas 下。
        /// </summary>
        TeleportConfirmPanel CreateDialog()
        {
            if (dialogPrefab == null)
            {
                Debug.LogError($"[RandomTeleporterNPC] NPC「{name}」没有配置 dialogPrefab（确认框预制体），点 NPC 不会弹框。请选中该 NPC，在 Inspector 的 Random Teleporter NPC 组件上把确认框预制体拖到 dialogPrefab", this);
                return null;
            }
            var go = Instantiate(dialogPrefab);
            go.name = "TeleportConfirm(动态)";
            // The clone is made inactive so it is not visible right after creation.
            go.SetActive(false);

            var canvas = FindObjectOfType<Canvas>();
            // worldPositionStays false keeps the prefab's own layout under the canvas. When there
            // are several canvases, whichever one FindObjectOfType returns is used.
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            else Debug.LogWarning("[RandomTeleporterNPC] 场景里找不到 Canvas，确认框可能显示不出来", this);

            var p = go.GetComponent<TeleportConfirmPanel>();
            // 标成动态实例
            if (p != null) p.isDynamic = true;
            else { Debug.LogError("[RandomTeleporterNPC] dialogPrefab 上没挂 TeleportConfirmPanel 脚本，请检查拖的是不是传送确认框预制体", this); Destroy(go); }
            // Null here means the clone was destroyed for lacking TeleportConfirmPanel; OpenDialog
            // then returns without showing anything.
            return p;
        }

        // ---------------------------------------------------------------- 工具

        /// <summary>
        /// 玩家和 NPC 够不够近。距离上限取 NpcInteraction.interactDistance，没挂就用 5。
        /// </summary>
        bool IsPlayerInRange()
        {
            var npc = GetComponent<NpcInteraction>();
            // RatClickConsole's distance report uses the same fallback of 5, so both agree on what
            // counts as near.
            float range = npc != null ? npc.interactDistance : 5f;
            if (player == null)
            {
                player = FindObjectOfType<MapPlayer>();
                if (player == null) return false;
            }
            return Vector2.Distance(transform.position, player.transform.position) <= range;
        }
    }
}
