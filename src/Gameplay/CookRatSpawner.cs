/*
 * Keeps at most one task rat in the village scene while the player has the seasoning-purchase task
 * and does not yet hold the seasoning. Update runs a check every checkInterval seconds. Each check
 * asks ShouldSpawnRat whether a rat should exist, then calls Spawn when one is needed and none is
 * alive, or Despawn when the condition no longer holds. currentRat is the only state that Spawn,
 * Despawn and HasRat share. Spawn picks the position with RandomPointInArea, which samples the
 * spawnArea collider. Awake fills in spawnArea from this object's own Collider2D when the field is
 * empty and logs any setup error before play starts.
 */
using MMO.Core;
using UnityEngine;

namespace MMO.Gameplay
{
    // 烹饪调料任务的「老鼠」刷怪器 —— 放在【村庄场景】里（建议挂空物体）。
    // ================================================================
    // 规矩：有「调料采购」任务 且 调料没到手 → 区域里出现一只老鼠（CookTaskRat）。
    //       之后任何时候条件不成立（任务没了 / 调料到手）→ 它消失。
    // ----------------------------------------------------------------
    // 做法：
    //   在「生成区域」里随机找一个点生出来；
    //   条件一变这一只就被 Destroy，下次检查再按新条件刷新。
    //
    // 接线：
    //   本物体挂 CookRatSpawner；Rat Prefab 拖一只老鼠预制体（身上要有 CookTaskRat）；
    //   再配一个「生成区域」—— 二选一：
    //   ① 把场景里画好区域的物体（挂 Collider2D）拖到 Spawn Area 字段。
    //   ② 什么都不拖 = 自动用本物体身上的 Collider2D 当区域（没有的话 Awake 会报错）。
    // ================================================================
    public class CookRatSpawner : MonoBehaviour
    {
        // ---------- 老鼠 ----------
        [Header("=== 老鼠 ===")]
        [Tooltip("必填：老鼠 Prefab（身上要有 CookTaskRat）")]
        public GameObject ratPrefab;

        // ---------- 生成区域 ----------
        [Header("=== 生成区域 ===")]
        [Tooltip("老鼠出现的区域（挂 Collider2D 的物体；不拖就用本物体身上的 Collider2D）")]
        public Collider2D spawnArea;

        /// <summary>
        /// Used as the z of the returned point both when a sampled point passes and in the center
        /// fallback.
        /// </summary>
        [Tooltip("生成点的高度（Z 轴）。地面 2D 一般 0 就行")]
        public float spawnZ = 0f;

        // ---------- 检查间隔 ----------
        [Header("=== 检查间隔 ===")]
        [Tooltip("每隔几秒检查一次「该不该有老鼠」（秒）。任务一消失，最多等这么久老鼠就没了")]
        public float checkInterval = 1f;

        /// <summary>
        /// Relies on Unity's destroyed-object null check: if the rat is destroyed by anything else,
        /// this reads as null and the next check spawns a fresh one.
        /// </summary>
        private GameObject currentRat;   // 当前这只（没有就是 null）
        /// <summary>
        /// Starts at 0, so the first Update runs a check at once; after that it counts down from
        /// checkInterval, so at 60 fps and 1 s about 60 frames pass between checks.
        /// </summary>
        private float timer;
        /// <summary>
        /// Starts false, so nothing is logged until the condition first becomes true.
        /// </summary>
        private bool lastShouldExist;    // 只用来打日志：状态变化时记一次详细条件

        // ---- 只读属性 ----
        public GameObject RatPrefab { get { return ratPrefab; } }
        public Collider2D SpawnArea { get { return spawnArea; } }
        /// <summary>
        /// True only while the spawned instance is alive in the scene.
        /// </summary>
        public bool HasRat { get { return currentRat != null; } }

        private void Awake()
        {
            // An inspector value takes priority; the own-collider fallback applies only when the
            // field is empty.
            if (spawnArea == null)
            {
                // 挂在画好区域的物体上，就用它自己的碰撞体当区域
                spawnArea = GetComponent<Collider2D>();
            }
            // 预制体和区域接没接好，开场就提醒——别等玩家走到村庄才发现没老鼠
            if (ratPrefab == null)
            {
                // These only log; play continues, but ShouldSpawnRat returns false while the
                // prefab is missing, so no rat appears.
                Debug.LogError("[CookRatSpawner] ratPrefab 没拖：请把老鼠 Prefab 拖到本脚本的「Rat Prefab」字段", this);
            }
            else if (ratPrefab.GetComponent<CookTaskRat>() == null)
            {
                // A prefab without CookTaskRat still spawns, but clicking it will not lead to a
                // rat battle through this setup.
                Debug.LogError("[CookRatSpawner] 老鼠 Prefab「" + ratPrefab.name + "」身上没挂 CookTaskRat 脚本", this);
            }
            // Checked after the fallback, so this fires only when neither the field nor this
            // object supplies a collider.
            if (spawnArea == null)
            {
                Debug.LogError("[CookRatSpawner] 找不到生成区域：请在本物体上挂一个 Collider2D（方块/圆/多边形都行），或把画好区域的物体拖到「Spawn Area」字段", this);
            }
        }

        private void Update()
        {
            // Countdown throttle; with checkInterval at 0 or below, the check runs every frame.
            timer -= Time.deltaTime;
            if (timer > 0f) return;
            timer = checkInterval;

            bool shouldExist = ShouldSpawnRat();
            // Logs the full task state only when the answer flips, not on every check.
            if (shouldExist != lastShouldExist)
            {
                lastShouldExist = shouldExist;
                GameManager gm = GameManager.Instance;
                // Reads the same player data as ShouldSpawnRat, purely for the log text.
                MMO.Core.PlayerData d = gm != null ? gm.Player : null;
                string reason = d == null
                    ? "（GameManager.Player 为空）"
                    : "任务类型=" + d.cookTaskType + "（0采购/1找调料），调料名=「" + d.cookSeasoningName + "」，"
                    + "有调料任务=" + d.HasCookSeasoningTask() + "，调料已到手=" + d.IsCookSeasoningReady();
                Debug.Log("[CookRatSpawner] 该不该有老鼠 = " + shouldExist + " → " + reason, this);
            }

            // Both branches are idempotent: a live rat with a true condition, or no rat with a
            // false condition, leaves everything unchanged.
            if (shouldExist && currentRat == null)
            {
                Spawn();
            }
            else if (!shouldExist && currentRat != null)
            {
                Despawn();
            }
        }

        // ---------- 显示规则（集中在这一处，策划看一眼就知道什么时候有老鼠） ----------
        private bool ShouldSpawnRat()
        {
            // Without a prefab the answer is always false, so Spawn never runs on a null prefab.
            if (ratPrefab == null) return false;
            GameManager gm = GameManager.Instance;
            MMO.Core.PlayerData d = gm != null ? gm.Player : null;
            // No GameManager or no player data means no rat.
            if (d == null) return false;
            // 接了调料采购任务 且 调料还没到手
            return d.HasCookSeasoningTask() && !d.IsCookSeasoningReady();
        }

        // ---------- 生成 / 消失 ----------
        private void Spawn()
        {
            // When there is no area, this logs again on every check, because currentRat stays null
            // and Update keeps calling Spawn.
            if (spawnArea == null)
            {
                Debug.LogError("[CookRatSpawner] 没找到生成区域：请在本物体上挂一个 Collider2D，或把画好的区域 Collider2D 拖到 spawnArea 字段", this);
                return;
            }
            // 在区域里随机找一个点生出来
            currentRat = Instantiate(ratPrefab, RandomPointInArea(), Quaternion.identity);
            // Renamed so the runtime clone is easy to tell apart in the hierarchy.
            currentRat.name = "任务老鼠(动态)";
            Debug.Log("[CookRatSpawner] 老鼠出现在 " + currentRat.transform.position);
        }

        private void Despawn()
        {
            // Destroy takes effect at the end of the frame; clearing the field right away lets
            // HasRat and the next check see that no rat is present.
            Destroy(currentRat);   // 直接从场景删掉——一次只出现一只
            currentRat = null;
        }

        // ---------- 在生成区域里随机找一个点（用区域自己的碰撞器形状校验） ----------
        private Vector3 RandomPointInArea()
        {
            // Rejection sampling: up to 60 uniform points in the axis-aligned bounds, each kept
            // only if the collider shape contains it; for a circle, about 78.5% of the box
            // qualifies, so 60 straight misses are practically impossible.
            Bounds b = spawnArea.bounds;
            for (int i = 0; i < 60; i++)
            {
                Vector2 p = new Vector2(
                    Random.Range(b.min.x, b.max.x),
                    Random.Range(b.min.y, b.max.y));
                // bounds 框里不一定都在区域里（比如多边形碰撞体的框角），校验通过才用
                if (spawnArea.OverlapPoint(p))
                {
                    return new Vector3(p.x, p.y, spawnZ);
                }
            }
            // The center of the bounding box is used without the OverlapPoint test, so for a ring
            // or concave shape it may lie outside the drawn area.
            Vector2 c = b.center;   // 实在找不到就用区域中心兜底
            return new Vector3(c.x, c.y, spawnZ);
        }
    }
}
