/*
 * Handles a click on a student NPC by opening its student dialog, a panel that is created the
 * first time and then reused. A click only counts when a dialog prefab is set, no other listed
 * panel is open, the pointer is not over UI and the MapPlayer is within the NPC's interaction
 * distance. The name, portrait and text come from the sibling NpcInteraction. IsStudyTarget and
 * quizPrefab are passed to the panel, so the panel can offer tutoring only to the student named by
 * the current study task.
 */
using UnityEngine;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// 学生类 NPC 脚本（多个学生共用这一份）。
    /// 学生类：点一下弹「学生对话框」（头像+姓名+文本）。
    /// 玩家接了「学生在学习」任务且点的是指定学生时，学生对话框里会多出「辅导功课」按钮，
    /// 点它弹答题框（QuizPanel）。
    public class StudentNPC : MonoBehaviour
    {
        [Header("=== 学生对话框 ===")]
        [Tooltip("必填：本学生自己的对话框预制体（挂 StudentDialogPanel）。没配点学生没反应并报错提醒")]
        public GameObject studentDialogPrefab;

        [Header("=== 答题框（三个学生共用同一个预制体） ===")]
        [Tooltip("必填：答题框预制体（挂 QuizPanel）。点'辅导功课'后弹出")]
        public GameObject quizPrefab;

        /// <summary>
        /// Created on the first successful open and reused after that; stays null if creation
        /// failed, so the next click tries again.
        /// </summary>
        StudentDialogPanel dialog;

        /// 当前「学生在学习」任务点的就是不是本学生
        public bool IsStudyTarget
        {
            get
            {
                // Checks both GameManager.Instance and its Player for null, so the property
                // returns false instead of throwing before a game manager exists.
                PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
                if (p == null) return false;
                NpcInteraction npc = GetComponent<NpcInteraction>();
                // The match is an exact string comparison between the task's stored student name
                // and this NPC's npcName.
                return p.taskType == PlayerData.TASK_TYPE_STUDY && npc != null && p.taskStudyStudent == npc.npcName;
            }
        }

        /// 这个 NPC 由本脚本自己处理点击（配了对话框预制体就算）
        public bool HandlesClick { get { return studentDialogPrefab != null; } }

        void OnMouseDown()
        {
            if (!HandlesClick) return;
            // Ignores the click while any of these panels is open, so the player cannot stack a
            // second dialog on top.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen ||
                StudentDialogPanel.IsOpen || QuizPanel.IsOpen || TeleportConfirmPanel.IsOpen ||
                SkillPanel.IsOpen) return;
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
            // Without an NpcInteraction, the GameObject name is used as the name, the text is
            // empty and there is no portrait.
            string name = npc != null ? npc.npcName : gameObject.name;
            string content = npc != null ? npc.dialogText : "";
            Sprite portrait = npc != null ? npc.portrait : null;

            // IsStudyTarget is checked again on every open, so taking the task between clicks
            // changes what the panel receives.
            dialog.Open(name, portrait, content, IsStudyTarget, quizPrefab);
        }

        StudentDialogPanel CreateDialog()
        {
            // studentDialogPrefab is non-null here because OnMouseDown returns early when
            // HandlesClick is false.
            GameObject go = Object.Instantiate(studentDialogPrefab);
            go.name = gameObject.name + "Dialog(动态)";
            go.SetActive(false);

            // Passing false to SetParent keeps the prefab's local layout values instead of its
            // world position.
            Canvas canvas = Object.FindObjectOfType<Canvas>();
            if (canvas != null)
                go.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[StudentNPC] 场景里找不到 Canvas，学生对话框可能显示不出来", this);

            StudentDialogPanel panel = go.GetComponent<StudentDialogPanel>();
            if (panel != null) panel.isDynamic = true;
            else { Debug.LogError("[StudentNPC] studentDialogPrefab 上没挂 StudentDialogPanel 脚本，请检查拖的是不是学生对话框预制体", this); Object.Destroy(go); }
            return panel;
        }

        bool IsPlayerInRange()
        {
            NpcInteraction npc = GetComponent<NpcInteraction>();
            // Falls back to 5 units when there is no NpcInteraction.
            float dist = npc != null ? npc.interactDistance : 5f;

            // Searches for the player on every click; the reference is not cached.
            MapPlayer player = Object.FindObjectOfType<MapPlayer>();     // Unity 2020 没有 FindFirstObjectByType
            if (player == null) return false;

            // Uses a 2D distance, so z is ignored, and the comparison is inclusive; for example,
            // the NPC at (0,0) and the player at (3,4) gives 5, which is in range at the default
            // 5.
            return Vector2.Distance(transform.position, player.transform.position) <= dist;
        }
    }
}
