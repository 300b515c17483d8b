/*
 * Handles a click on a villager NPC by opening that villager's dialog panel. The panel is
 * instantiated under a Canvas on the first valid click and reused after that. A click counts only
 * when a prefab is set, none of the five listed panels is open, the pointer is not over UI and the
 * MapPlayer is in range. The name, portrait and text come from the sibling NpcInteraction.
 * IsHelpTarget reports whether the current help task names this villager.
 */
using UnityEngine;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// 村民类 NPC 脚本（多个村民共用这一份）。
    /// 村民类：点一下弹「村民对话框」（头像+姓名+文本）。
    /// IsHelpTarget 表示玩家接的「村民需要帮忙」任务点的是不是本村民。
    public class VillagerNPC : MonoBehaviour
    {
        [Header("=== 村民对话框 ===")]
        [Tooltip("必填：本村民自己的对话框预制体（挂 VillagerDialogPanel）。没配点村民没反应并报错提醒")]
        public GameObject villagerDialogPrefab;

        /// <summary>
        /// Stays null until a dialog has been created successfully, so a failed creation is tried
        /// again on the next click.
        /// </summary>
        VillagerDialogPanel dialog;

        /// 当前「帮忙」任务点的就是不是本村民
        public bool IsHelpTarget
        {
            get
            {
                // Returns false instead of throwing when the game manager or its player does not
                // exist yet.
                PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
                if (p == null) return false;
                NpcInteraction npc = GetComponent<NpcInteraction>();
                // Compares the stored villager name with npcName exactly; the task must also be
                // the help type.
                return p.taskType == PlayerData.TASK_TYPE_HELP && npc != null && p.taskHelpVillager == npc.npcName;
            }
        }

        /// 这个 NPC 由本脚本自己处理点击（配了对话框预制体就算）
        public bool HandlesClick { get { return villagerDialogPrefab != null; } }

        void OnMouseDown()
        {
            if (!HandlesClick) return;
            // Ignores the click while any of these five panels is open.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen ||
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
            // Without an NpcInteraction, the GameObject name and empty text are shown.
            string content = npc != null ? npc.dialogText : "";
            Sprite portrait = npc != null ? npc.portrait : null;

            // Unlike the student dialog, only the name, portrait and text are passed; there is no
            // task or quiz data.
            dialog.Open(name, portrait, content);
        }

        VillagerDialogPanel CreateDialog()
        {
            // Non-null here because OnMouseDown returns early when HandlesClick is false.
            GameObject go = Object.Instantiate(villagerDialogPrefab);
            go.name = gameObject.name + "Dialog(动态)";
            go.SetActive(false);

            // Passing false to SetParent keeps the prefab's local layout values instead of its
            // world position.
            Canvas canvas = Object.FindObjectOfType<Canvas>();
            if (canvas != null)
                go.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[VillagerNPC] 场景里找不到 Canvas，村民对话框可能显示不出来", this);

            VillagerDialogPanel panel = go.GetComponent<VillagerDialogPanel>();
            if (panel != null) panel.isDynamic = true;
            else { Debug.LogError("[VillagerNPC] villagerDialogPrefab 上没挂 VillagerDialogPanel 脚本，请检查拖的是不是村民对话框预制体", this); Object.Destroy(go); }
            return panel;
        }

        bool IsPlayerInRange()
        {
            NpcInteraction npc = GetComponent<NpcInteraction>();
            float dist = npc != null ? npc.interactDistance : 5f;

            // Searches for the player on every click instead of caching it.
            MapPlayer player = Object.FindObjectOfType<MapPlayer>();     // Unity 2020 没有 FindFirstObjectByType
            if (player == null) return false;

            // Inclusive 2D distance: with the default 5 units, a player at offset (3,4) is in
            // range.
            return Vector2.Distance(transform.position, player.transform.position) <= dist;
        }
    }
}
