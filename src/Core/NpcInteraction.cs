/*
 * Handles mouse hover and click on a non-combat NPC. Hover lays a tinted copy of the NPC sprite on
 * a child renderer that is created on first hover; exit or disable only turns that renderer off. A
 * click runs through a chain of gates: open panels, pointer over UI, another component on this
 * object that takes clicks, then player distance. If it gets past all of them, it opens the task
 * board when a prefab is set and the dialog otherwise. Both panels are instantiated lazily under a
 * scene Canvas and cached for reuse.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using MMO.UI;
using MMO.Gameplay;  // MapPlayer / VillagerNPC / StudentNPC / CookNPC

namespace MMO.Core
{
    /// <summary>
    /// NPC 交互（非战斗 NPC 用这个）：挂在 NPC 对象上。
    /// 鼠标悬停 → 给 NPC 本体叠一层亮色高亮；移开 → 还原。
    /// 点击 NPC → 运行时实例化一个 NpcDialogPanel 预制体，弹出对话框（名字 + 句子 + 立绘）；
    /// 配了任务面板预制体则弹任务面板。
    ///
    /// 【设计说明】
    /// - 高亮用一个子物体叠加，不直接改 targetRenderer.color，避免污染原图颜色。
    /// - OnMouseEnter / OnMouseDown 只在带碰撞体的对象上触发，所以要挂在有 Collider2D 的那个对象上。
    /// </summary>
    public class NpcInteraction : MonoBehaviour
    {
        [Header("=== NPC 信息 ===")]
        public string npcName = "NPC";
        [TextArea(1, 4)]
        public string dialogText = "你好呀！";

        [Tooltip("对话框立绘（可选）")]
        public Sprite portrait;

        [Header("=== 悬停高亮 ===")]
        [Tooltip("悬停时叠在原图上的高亮色。它的 Alpha 控制高亮强弱：0.3 微亮、0.5 明显（代码里会封顶 0.6，避免完全盖住立绘）")]
        public Color highlightColor = new Color(1f, 0.93f, 0.55f, 0.45f);
        [Tooltip("NPC 身上的 SpriteRenderer（不拖会自动找）")]
        public SpriteRenderer targetRenderer;

        [Header("=== 交互距离 ===")]
        [Tooltip("玩家离 NPC 多少格内才能点击交互；超过则点了没反应")]
        public float interactDistance = 5f;
        [Tooltip("离得太远时的提示（点远处 NPC 会弹这一句，别让玩家以为游戏坏了）")]
        public string hintTooFarText = "离得太远了，走近一点再点";

        [Header("=== 对话框 ===")]
        [Tooltip("必填：对话框预制体（挂 NpcDialogPanel 的面板）。没配点 NPC 会直接报错，不会弹窗")]
        public GameObject dialogPrefab;

        [Header("=== 任务面板（可选，村长用） ===")]
        [Tooltip("任务面板预制体（挂 TaskBoardPanel）。拖了它：点 NPC 弹任务面板（不弹对话框），用于村长发任务")]
        public GameObject taskBoardPrefab;

        /// <summary>
        /// Created on first hover by CreateHighlightLayer and kept. Later hovers only re-enable and
        /// re-tint it.
        /// </summary>
        private SpriteRenderer highlightRenderer;   // 运行时生成的高亮层
        /// <summary>
        /// dialog and taskBoard each hold the single instance made from their prefab for this NPC.
        /// </summary>
        private NpcDialogPanel dialog;              // 运行时生成的对话框
        private TaskBoardPanel taskBoard;           // 运行时生成的任务面板
        /// <summary>
        /// Filled lazily by IsPlayerInRange and then reused.
        /// </summary>
        private MapPlayer player;

        private void OnEnable()
        {
            // Falls back only to a SpriteRenderer on this same object; children are not searched.
            if (targetRenderer == null)
                targetRenderer = GetComponent<SpriteRenderer>();
        }

        private void OnMouseEnter()
        {
            ShowHighlight();
        }

        private void OnMouseExit()
        {
            HideHighlight();
        }

        private void OnDisable()
        {
            // Turns the overlay off so a tint left from a hover does not stay visible while the
            // component is disabled.
            if (highlightRenderer != null)
                highlightRenderer.enabled = false;
        }

        /// <summary>显示高亮：在子物体上叠一张同样的 sprite，染成高亮色</summary>
        private void ShowHighlight()
        {
            // With no renderer or no sprite there is nothing to copy, so hovering does nothing.
            if (targetRenderer == null || targetRenderer.sprite == null) return;

            if (highlightRenderer == null)
            {
                highlightRenderer = CreateHighlightLayer();
            }

            // Sprite and flips are copied each time the highlight is shown, so the overlay matches
            // the frame and facing at the moment the pointer enters, not later changes.
            highlightRenderer.sprite = targetRenderer.sprite;
            // 高亮颜色的 Alpha 就是"高亮强弱"：封到 0.6，别完全盖住原图
            Color c = highlightColor;
            // Alpha is capped at 0.6. The default 0.45 is kept as is, while 0.9 would become 0.6.
            c.a = Mathf.Min(c.a, 0.6f);
            highlightRenderer.color = c;
            highlightRenderer.flipX = targetRenderer.flipX;
            highlightRenderer.flipY = targetRenderer.flipY;
            highlightRenderer.enabled = true;
        }

        /// <summary>创建高亮层：挂在 targetRenderer 下的子物体，同排序层、序号 +1</summary>
        private SpriteRenderer CreateHighlightLayer()
        {
            GameObject go = new GameObject("Highlight");
            // worldPositionStays is false, so the zero local position and unit scale set next
            // place the overlay exactly over the original sprite.
            go.transform.SetParent(targetRenderer.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localScale = Vector3.one;
            go.layer = targetRenderer.gameObject.layer;

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sortingLayerID = targetRenderer.sortingLayerID;
            // Same sorting layer with an order one higher draws the overlay above the NPC sprite.
            sr.sortingOrder = targetRenderer.sortingOrder + 1;  // 盖在原图上面
            sr.color = Color.white;
            // Starts disabled; ShowHighlight assigns the sprite and color before enabling it.
            sr.enabled = false;
            return sr;
        }

        private void HideHighlight()
        {
            if (highlightRenderer != null)
                highlightRenderer.enabled = false;
        }

        /// <summary>点击对话（需要 Collider2D）</summary>
        private void OnMouseDown()
        {
            // Logs distance and prefab setup for every click, before any gate can return early.
            Debug.Log($"[NPC点击] {name}(npcName={npcName}) 收到点击 | {DescribeClickState()}");
            // 已有面板开着就不再弹新的
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen ||
                StudentDialogPanel.IsOpen || QuizPanel.IsOpen || CookPanel.IsOpen ||
                TeleportConfirmPanel.IsOpen || SkillPanel.IsOpen)
            {
                Debug.Log($"[NPC点击] {name} 被已打开的面板拦下");
                return;
            }

            // A pointer over UI ends the click here, logging which UI elements were hit.
            if (UIPointer.IsOverUI())
            { Debug.Log($"[NPC点击] {name} 被UI挡住 | 命中的UI: {UIPointer.DumpUIHits(UIPointer.ScreenPosition)}"); return; }

            // 同一对象上挂了自己处理点击的 NPC 脚本时整个让位（不弹任务板/对话框/提示）
            MMO.Gameplay.VillagerNPC villager = GetComponent<MMO.Gameplay.VillagerNPC>();
            // Each of these checks gives up the click entirely when a component on this same
            // object reports HandlesClick. Any one of them stops the task board, the dialog and
            // the distance hint alike.
            if (villager != null && villager.HandlesClick) return;
            MMO.Gameplay.StudentNPC studentOwn = GetComponent<MMO.Gameplay.StudentNPC>();
            if (studentOwn != null && studentOwn.HandlesClick) return;
            MMO.Gameplay.CookNPC cookOwn = GetComponent<MMO.Gameplay.CookNPC>();
            if (cookOwn != null && cookOwn.HandlesClick) return;

            // 传送 NPC
            MMO.Gameplay.TeleporterNPC teleOwn = GetComponent<MMO.Gameplay.TeleporterNPC>();
            if (teleOwn != null && teleOwn.HandlesClick) return;

            // 随机传送 NPC
            MMO.Gameplay.RandomTeleporterNPC randomTeleOwn = GetComponent<MMO.Gameplay.RandomTeleporterNPC>();
            if (randomTeleOwn != null && randomTeleOwn.HandlesClick) return;

            // 打鼠小游戏
            MMO.Gameplay.CookTaskRat rat = GetComponent<MMO.Gameplay.CookTaskRat>();
            if (rat != null && rat.HandlesClick) return;

            // 填词出题 NPC
            MMO.Gameplay.WordFillNPC word = GetComponent<MMO.Gameplay.WordFillNPC>();
            if (word != null && word.HandlesClick) { Debug.Log($"[NPC点击] {name} 让位给 WordFillNPC（出题人自己处理点击）"); return; }
            MMO.Gameplay.InstanceRewardNPC reward = GetComponent<MMO.Gameplay.InstanceRewardNPC>();
            if (reward != null && reward.HandlesClick) return;
            // Distance is checked only after all the hand-off checks, so NPC scripts that take
            // their own clicks are not limited by interactDistance here. A player who is too far
            // gets a hint and nothing opens.
            if (!IsPlayerInRange()) { Debug.Log($"[NPC点击] {name} 距离太远被拦下"); BagPanel.ShowGlobalHint(hintTooFarText); return; }
            // A task board prefab takes precedence, so such an NPC never shows the dialog.
            if (taskBoardPrefab != null) { OpenTaskBoard(); return; }
            OpenDialog();
        }

        /// <summary>打开任务面板（村长）：没造过就现造，造过就直接打开</summary>
        private void OpenTaskBoard()
        {
            // Created on first use and cached. If creation yields no panel, nothing opens and the
            // field stays null.
            if (taskBoard == null)
            {
                taskBoard = CreateTaskBoard();
                if (taskBoard == null) return;
            }
            taskBoard.Open();
        }

        /// <summary>动态造任务面板：实例化预制体 + 挂到 Canvas + 标成 isDynamic</summary>
        private TaskBoardPanel CreateTaskBoard()
        {
            // Each call makes a new instance; OpenTaskBoard calls this only while no board is
            // cached.
            GameObject inst = Instantiate(taskBoardPrefab);
            inst.name = "TaskBoard(动态)";   // 不加 (Clone)，和 NpcDialog(动态) 统一风格
            inst.SetActive(false);   // 动态造的面板默认关着
            // The Canvas that FindObjectOfType returns is used, with worldPositionStays false so
            // the prefab's local layout is kept relative to it.
            Canvas canvas = Object.FindObjectOfType<Canvas>();  // 找场景里的 Canvas
            if (canvas != null)
                inst.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[NpcInteraction] 场景里找不到 Canvas，任务面板可能显示不出来", this);

            TaskBoardPanel panel = inst.GetComponent<TaskBoardPanel>();
            // When the prefab has no TaskBoardPanel, an error is logged and null is returned.
            if (panel != null)
                panel.isDynamic = true;
            else
                Debug.LogError("[NpcInteraction] taskBoardPrefab 上没挂 TaskBoardPanel 脚本，请检查拖的是不是任务面板预制体", this);
            return panel;
        }

        /// <summary>诊断信息：点击那刻的距离与预制体配置</summary>
        private string DescribeClickState()
        {
            // Uses the cached player if there is one. Otherwise it searches without storing the
            // result, so this log call leaves IsPlayerInRange's cache untouched.
            MapPlayer p = player != null ? player : Object.FindObjectOfType<MapPlayer>();
            // F1 formatting rounds to one decimal, so 4.96 prints as 5.0.
            string dist = p == null ? "找不到玩家" : Vector2.Distance(p.transform.position, transform.position).ToString("F1");
            return $"玩家距离={dist} 交互距离={interactDistance} " +
                   $"对话框预制体={(dialogPrefab != null ? "有" : "NULL")} 任务板预制体={(taskBoardPrefab != null ? "有" : "NULL")}";
        }

        /// <summary>玩家离 NPC 够近才允许交互；找不到玩家时不允许</summary>
        private bool IsPlayerInRange()
        {
            if (player == null)
            {
                // Found once and cached. If no player exists, every click is refused as too far.
                player = Object.FindObjectOfType<MapPlayer>();
                if (player == null) return false;
            }
            // Measured in x and y only, and the edge counts as in range: with interactDistance 5,
            // a distance of 5.0 passes and 5.01 fails.
            return Vector2.Distance(transform.position, player.transform.position) <= interactDistance;
        }

        /// <summary>打开对话框：没造过就现造，造过就直接打开</summary>
        private void OpenDialog()
        {
            // The prefab is checked before the cache, so with no prefab nothing is instantiated
            // and the error is logged on every click.
            if (dialogPrefab == null)
            {
                Debug.LogError($"[NpcInteraction] NPC「{npcName}」没有配置 dialogPrefab（对话框预制体），点 NPC 不会弹对话框。" +
                                          "请选中该 NPC，在 Inspector 的 Npc Interaction 组件上把对话框预制体拖到 dialogPrefab", this);
                return;
            }
            if (dialog == null)
            {
                dialog = CreateDialog();
                if (dialog == null) return;   // 预制体没挂 NpcDialogPanel 脚本
            }
            // An empty dialogText is passed as null rather than as an empty string.
            dialog.Open(npcName, portrait, string.IsNullOrEmpty(dialogText) ? null : dialogText);
        }

        /// <summary>动态造对话框（NpcDialog(动态)）：实例化预制体 + 挂到 Canvas + 标成 isDynamic。
        /// 只造一次，之后复用缓存。</summary>
        private NpcDialogPanel CreateDialog()
        {
            // Same steps as CreateTaskBoard, using the dialog prefab; called only while no dialog
            // is cached.
            GameObject inst = Instantiate(dialogPrefab);
            inst.name = "NpcDialog(动态)";  // 不加 (Clone)
            inst.SetActive(false);          // 动态造的面板默认关着
            Canvas canvas = Object.FindObjectOfType<Canvas>();  // 找场景里的 Canvas
            if (canvas != null)
                inst.transform.SetParent(canvas.transform, false);
            else
                Debug.LogWarning("[NpcInteraction] 场景里找不到 Canvas，对话框可能显示不出来", this);

            NpcDialogPanel panel = inst.GetComponent<NpcDialogPanel>();
            if (panel != null)
                panel.isDynamic = true;
            else
                Debug.LogError("[NpcInteraction] dialogPrefab 上没挂 NpcDialogPanel 脚本，请检查拖的是不是对话框预制体", this);
            return panel;
        }
    }
}
