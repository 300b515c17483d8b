/*
 * Diagnoses, by logging only, why clicking this rat object does or does not respond. Awake checks
 * for a Collider2D, a CookTaskRat and a main camera, and logs the result. On each left click,
 * Update casts its own 2D ray from the mouse. A hit on this object or a child logs UI, open-panel,
 * task and distance state; a miss logs what was hit instead. Hover logging is optional.
 */
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// <summary>
    /// 「点击老鼠 → 弹传送确认页」的诊断探针（挂老鼠物体上）。
    /// </summary>
    public class RatClickConsole : MonoBehaviour
    {
        [Header("=== 打不打日志 ===")]
        [Tooltip("每次鼠标左键点击都往 Console 打一条（点没点中都有）")]
        public bool logClick = true;
        [Tooltip("点了但没点中老鼠、点到别的东西时，也打一条（排查点了没反应就靠它）")]
        public bool logMiss = true;
        [Tooltip("鼠标移到老鼠上、移开时也打日志。一直开着会有点刷屏，排查悬停问题才勾")]
        public bool logHover;

        CookTaskRat rat;
        Collider2D selfCollider;
        Camera mainCam;
        MapPlayer cachedPlayer;

        void Awake()
        {
            rat = GetComponent<CookTaskRat>();
            selfCollider = GetComponent<Collider2D>();
            mainCam = Camera.main;

            string hasCol  = selfCollider != null ? selfCollider.GetType().Name : "【没有→点不到】";
            string hasComp = rat != null ? "有" : "【没有→点击没人接管】";
            string handles = rat != null && rat.HandlesClick ? "已拖" : "【没拖→不接管点击】";
            string camName = mainCam != null ? mainCam.name : "【找不到→射线发不出来】";

            Debug.Log($"[RatClickConsole] 自检（物体：{name}）：Collider2D={hasCol}，CookTaskRat={hasComp}，ratData={handles}，主相机={camName}", this);
            if (selfCollider == null)
                Debug.LogError($"[RatClickConsole] 「{name}」身上没有 Collider2D：鼠标永远碰不到它，OnMouseDown 不会触发。请给老鼠挂一个 BoxCollider2D 或 CircleCollider2D", this);
            if (mainCam == null)
                Debug.LogError($"[RatClickConsole] 场景里找不到主相机（Camera 没打 MainCamera 标签？）射线发不出来，点击检测全部失效", this);
        }

        // 自己发射线：能把"没点中"的原因也打出来
        void Update()
        {
            // The whole ray check is gated by logClick, so turning it off also silences miss
            // logging even when logMiss is on.
            if (!logClick) return;
            if (!Input.GetMouseButtonDown(0)) return;
            // Camera.main is looked up again in case none existed at Awake.
            if (mainCam == null) mainCam = Camera.main;
            if (mainCam == null) return;

            var ray = mainCam.ScreenPointToRay(Input.mousePosition);
            // GetRayIntersection returns the first 2D collider along the ray, so a collider in
            // front of the rat is reported as a miss even when the rat lies beneath it.
            var hit = Physics2D.GetRayIntersection(ray, Mathf.Infinity);
            bool hitSomething = hit.collider != null;
            bool hitMe = hitSomething && IsMeOrMyChild(hit.collider.gameObject);
            bool overUI = UIPointer.IsOverUI();
            // The mouse position has z 0, so this world point lies on the camera's plane. The
            // distances below use Vector2 and ignore z.
            var world = mainCam.ScreenToWorldPoint(Input.mousePosition);

            if (hitMe)
            {
                Debug.Log($"[RatClickConsole] ★点中老鼠★（物体：{name}）\n" +
                          $"    鼠标屏幕坐标 {Input.mousePosition} → 世界坐标 {world}\n" +
                          $"    命中碰撞体 {hit.collider.GetType().Name}\n" +
                          $"    是否被 UI 吃掉 = {overUI}\n" +
                          $"{WhichPanelIsBlocking()}\n" +
                          $"{TaskStateLine()}\n" +
                          $"{DistanceLine()}", this);
                // Returning here means a hit never also produces a miss log.
                return;
            }
            if (!logMiss) return;

            if (!hitSomething)
                Debug.Log($"[RatClickConsole] 点击落空：射线什么都没打到（世界坐标 {world}，被 UI 吃掉={overUI}）。" +
                          $"老鼠不在鼠标下面，或者挡在最前面的是别的东西", this);
            else
                Debug.Log($"[RatClickConsole] 点到的不是老鼠：命中「{hit.collider.gameObject.name}」" +
                          $"（坐标 {hit.collider.transform.position}，被 UI 吃掉={overUI}）。" +
                          $"老鼠在 {transform.position}，离鼠标点 {Vector2.Distance(transform.position, world):0.##}", this);
        }

        void OnMouseEnter()
        {
            if (!logHover) return;
            Debug.Log($"[RatClickConsole] 鼠标移上老鼠（{name}）", this);
        }

        void OnMouseExit()
        {
            if (!logHover) return;
            Debug.Log($"[RatClickConsole] 鼠标移开老鼠（{name}）", this);
        }

        /// <summary>射线打中的是本物体或它的子物体都算。</summary>
        bool IsMeOrMyChild(GameObject go)
        {
            // Transform.IsChildOf also returns true for the transform itself and for deeper
            // descendants, not only for direct children.
            return go == gameObject || go.transform.IsChildOf(transform);
        }

        string WhichPanelIsBlocking()
        {
            // Builds a space-separated list of every panel named here that is open; an empty
            // result means none is blocking.
            string blocking = (NpcDialogPanel.IsOpen ? "NpcDialogPanel " : "")
                            + (TaskBoardPanel.IsOpen ? "TaskBoardPanel " : "")
                            + (VillagerDialogPanel.IsOpen ? "VillagerDialogPanel " : "")
                            + (StudentDialogPanel.IsOpen ? "StudentDialogPanel " : "")
                            + (QuizPanel.IsOpen ? "QuizPanel " : "")
                            + (CookPanel.IsOpen ? "CookPanel " : "")
                            + (RatDialogPanel.IsOpen ? "RatDialogPanel " : "");
            return string.IsNullOrEmpty(blocking)
                ? "    挡路的面板 = 无"
                : $"    挡路的面板 = {blocking}（CookTaskRat 会因此拦下点击）";
        }

        string TaskStateLine()
        {
            var gm = GameManager.Instance;
            var p = gm != null ? gm.Player : null;
            // Reported when there is no GameManager instance or when it has no player data.
            if (p == null) return "    任务状态 = GameManager.Player 为空";
            return $"    任务状态 = 有调料任务={p.HasCookSeasoningTask()}，调料已到手={p.IsCookSeasoningReady()}" +
                   $"（要有调料任务=true 且 调料已到手=false 才点得动）";
        }

        string DistanceLine()
        {
            // Cached after the first successful lookup, and looked up again while no MapPlayer
            // exists.
            if (cachedPlayer == null) cachedPlayer = FindObjectOfType<MapPlayer>();
            if (cachedPlayer == null) return "    玩家距离 = 场景里找不到 MapPlayer";

            var npc = GetComponent<NpcInteraction>();
            // Same rule as RandomTeleporterNPC.IsPlayerInRange: NpcInteraction.interactDistance,
            // or 5 without one. Example: a distance of 6.2 against a range of 5 is reported as too
            // far.
            float range = npc != null ? npc.interactDistance : 5f;
            float d = Vector2.Distance(transform.position, cachedPlayer.transform.position);
            string ok = d <= range ? "够近" : "【太远→点不动】";
            return $"    玩家距离 = {d:0.##}（上限 {range}，{ok}）";
        }
    }
}
