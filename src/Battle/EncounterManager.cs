/*
 * Starts a battle after a MapPlayer has stayed inside this trigger zone for encounterDelay
 * seconds. The trigger callbacks track presence and add up stay time. TryTriggerEncounter rolls
 * the chance, fills the shared BattleContext with the chosen monsters (scaled copies when
 * scaleByLevel is set) and the return data, and TransitionToBattle disables player control and
 * loads the battle scene. On the way back, Start sees BattleContext.justReturned, arms every
 * zone's protection timer, moves the player, and resets the context. Update keeps retrying
 * ResolvePlayer until a player exists.
 */
using System.Collections;
using MMO.Core;
using MMO.Gameplay;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Battle
{
    /// <summary>
    /// 遇怪触发器：玩家进入本物体（EncounterZone）挂的区域时计时，
    /// 在区域内停留满 encounterDelay（默认 5 秒，可自行修改）就触发战斗。
    /// 可调参数都暴露在组件上，不用改代码。
    ///
    /// 接入方式（Inspector 里拖，不用写代码）：
    /// 1. 地图场景挂好 EncounterZone（EncounterManager + SpriteRenderer + Collider2D），
    ///    玩家身上也要有 Rigidbody2D 和 Collider2D
    /// 2. 把 公鸡.asset 拖进 EncounterZone 的 monsters 列表
    /// 3. player 留空会自动找玩家（推荐留空，换角色测试不用重拖）
    ///
    /// 以后换角色/组队队长，只要场景里能找到带 MapPlayer 组件的玩家即可。
    /// </summary>
    public class EncounterManager : MonoBehaviour
    {
        /// <summary>
        /// 触发概率（0~100）：玩家在区域内停留到时间后，先掷骰子。
        /// 100 = 必然进战斗（默认）；50 = 一半几率；0 = 区域内永不触发（用于做"无怪安全区"等）。
        /// 没中的话本次停留只是白走，计时会清零。
        /// </summary>
        [Header("遇怪配置")]
        [Tooltip("触发概率（%），100 = 必然触发")]
        [Range(0, 100)]
        public int encounterChance = 100;
        /// <summary>
        /// Each monster slot is drawn uniformly at random from this array, with repeats allowed.
        /// </summary>
        [Tooltip("可遇到的怪物列表（在 Inspector 里把 公鸡.asset 拖进来）")]
        public MonsterData[] monsters;

        [Header("按玩家等级缩放（副本区域勾上，主图别勾）")]
        [Tooltip("勾上：怪物数值按玩家等级现场缩放（和厨师任务老鼠同一套公式，复制副本不改原资产）。" +
                 "不勾：用怪物配置文件原件的写死数值")]
        public bool scaleByLevel;

        // ====== 遇怪延迟（在这里直接改：秒数）======
        [Header("遇怪延迟（秒）")]
        [Tooltip("玩家在区域内停留多久触发战斗，可自行修改（如 5 = 5 秒）")]
        public float encounterDelay = 5f;

        [Header("引用")]
        [Tooltip("玩家物体。留空 = 自动找场景里带 MapPlayer 组件的物体（推荐留空，换角色测试不用重拖）")]
        public GameObject player;

        [Header("战斗场景")]
        [Tooltip("战斗场景名（与 Build Settings 里注册的名字一致）")]
        public string battleSceneName = "BattleScene";

        [Header("经验倍率")]
        [Tooltip("该区域胜利后经验值的倍率（基础经验 5 × 此倍率）。1 = 默认（5经验）；新区想给多就调大（如 3 = 15经验）")]
        [Range(0.1f, 10f)]
        public float expMultiplier = 1f;

        [Header("出生点（可选）")]
        [Tooltip("战败回城的出生点空物体。留空 = 用玩家进场景时的位置当出生点。\n" +
                 "以后按角色生成玩家时，把出生点空物体拖进来更准")]
        public Transform spawnPointAnchor;

        [Header("遇怪保护")]
        [Tooltip("战斗结束回到地图后，多少秒内不再触发遇怪")]
        public float returnProtectTime = 2f;
        [Tooltip("胜利/逃跑后回遇怪点时，在附近随机偏移的半径（防止原地再次卡怪）；0 = 精确回原位置")]
        public float returnOffsetRadius = 2f;

        [Header("怪物数量（按队伍人数）")]
        [Tooltip("队伍人数（当前单人固定 1；组队系统做好后由队伍数据写入）")]
        public int teamSize = 1;

        [Tooltip("1 级时的血量基准")]
        public int scaleHpBase = 130;
        [Tooltip("每级血量成长")]
        public int scaleHpPerLevel = 20;
        [Tooltip("1 级时的攻击基准")]
        public int scaleAtkBase = 45;
        [Tooltip("每级攻击成长")]
        public int scaleAtkPerLevel = 8;
        [Tooltip("1 级时的物防/法防基准（两防共用一组）")]
        public int scaleDefBase = 20;
        [Tooltip("每级双防成长")]
        public int scaleDefPerLevel = 8;
        [Tooltip("速度 = 此基准 + 等级 × 每级成长")]
        public int scaleSpdBase = 4;
        [Tooltip("每级速度成长")]
        public int scaleSpdPerLevel = 6;

        private MMO.Core.PlayerController playerController;
        private Rigidbody2D playerRb;
        /// <summary>
        /// Reset to 0 on enter, on exit, and after a failed chance roll, so the delay must be met
        /// again in one continuous stay.
        /// </summary>
        private float stayTimer;
        private bool playerInZone;
        /// <summary>
        /// Only ever set to true here; it stays set until the loaded scene replaces this object.
        /// </summary>
        private bool isTransitioning;
        /// <summary>
        /// Counted down in Update; while above 0, OnTriggerStay2D adds no stay time.
        /// </summary>
        private float protectTimer;
        private Vector3 spawnPoint;
        /// <summary>
        /// Makes the fallback spawn point fixed by the first successful ResolvePlayer, so later
        /// calls do not move it.
        /// </summary>
        private bool spawnPointCaptured;

        void Start()
        {
            ResolvePlayer();
            // The flag is cleared at once, so only the first zone whose Start runs handles the
            // return and moves the player.
            if (BattleContext.justReturned)
            {
                BattleContext.justReturned = false;
                // While protectTimer is above 0, OnTriggerStay2D does not count stay time. Every
                // zone gets it, since the zone that takes the flag may not be the one at returnTo.
                foreach (EncounterManager zone in FindObjectsOfType<EncounterManager>())
                    zone.protectTimer = zone.returnProtectTime;
                Vector3 returnTo;
                // A true value sends the player to the spawn point; otherwise the player goes back
                // near the saved encounter position.
                if (BattleContext.returnToSpawn)
                {
                    // 战败：回城（出生点）
                    returnTo = spawnPointAnchor != null
                        ? spawnPointAnchor.position
                        : spawnPoint;
                }
                else
                {
                    // 胜利 / 逃跑：回遇怪位置，并在附近随机一个点（不再精确原位置）
                    Vector2 rand = returnOffsetRadius > 0f
                        ? Random.insideUnitCircle * returnOffsetRadius
                        : Vector2.zero;
                    // With returnOffsetRadius 2, the player lands somewhere within 2 units of the
                    // saved position, in x and y only.
                    returnTo = BattleContext.returnPos + new Vector3(rand.x, rand.y, 0f);
                }
                if (player != null)
                {
                    player.transform.position = returnTo;
                    // 刚性体也瞬移过去，避免位置重算卡住
                    if (playerRb != null)
                    {
                        // The Rigidbody2D position is set as well as the transform, so physics
                        // does not pull the player back to the old spot.
                        playerRb.position = returnTo;
                    }
                    Debug.Log("[Encounter] 战斗结束返回地图，玩家回到 " +
                              (BattleContext.returnToSpawn ? "出生点" : "遇怪点附近随机偏移点") +
                              "：" + returnTo);
                }
                // Runs after the player has been moved, because returnToSpawn and returnPos are
                // read above.
                BattleContext.Reset();
            }
        }

        void Update()
        {
            if (player == null)
            {
                // Retried every frame until a MapPlayer appears in the scene.
                ResolvePlayer();
            }
            if (protectTimer > 0f)
            {
                protectTimer -= Time.deltaTime;
            }
        }

        /// <summary>
        /// 找玩家：player 没配就自动找场景里带 MapPlayer 组件的物体（推荐留空，
        /// 换角色测试不用重拖），并缓存玩家的 PlayerController 和 Rigidbody2D；
        /// 出生点没配就用玩家初始位置兜底。
        /// </summary>
        void ResolvePlayer()
        {
            if (player == null)
            {
                MapPlayer found = FindObjectOfType<MapPlayer>();
                if (found != null)
                {
                    player = found.gameObject;
                    Debug.Log("[Encounter] 自动找到玩家：" + player.name, this);
                }
                else
                {
                    // Leaves the cached components and spawn point unset; the next Update tries
                    // again.
                    return;
                }
            }
            playerController = player.GetComponent<MMO.Core.PlayerController>();
            playerRb = player.GetComponent<Rigidbody2D>();
            if (!spawnPointCaptured)
            {
                spawnPoint = spawnPointAnchor != null
                    ? spawnPointAnchor.position
                    : player.transform.position;
                spawnPointCaptured = true;
            }
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsPlayer(other))
            {
                return;
            }
            playerInZone = true;
            // Entering always restarts the count from zero.
            stayTimer = 0f;
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (!IsPlayer(other))
            {
                return;
            }
            playerInZone = false;
            stayTimer = 0f;
        }

        void OnTriggerStay2D(Collider2D other)
        {
            // The playerInZone check means stay time only counts after this zone has seen an enter
            // event.
            if (!IsPlayer(other) || !playerInZone)
            {
                return;
            }
            if (isTransitioning)
            {
                return;
            }
            if (protectTimer > 0f)
            {
                return;
            }
            stayTimer += Time.deltaTime;
            // With encounterDelay 5, the trigger fires once 5 s have added up. If no monsters are
            // configured, stayTimer is not reset, so the warning repeats on every call.
            if (stayTimer >= encounterDelay)
            {
                TryTriggerEncounter();
            }
        }

        bool IsPlayer(Collider2D other)
        {
            // Uses GetComponentInParent so that colliders on child objects of the player also
            // count.
            return other.GetComponentInParent<MapPlayer>() != null;
        }

        /// <summary>
        /// 进战斗：把怪物数据存进 BattleContext，把玩家位置和场景名存进去，
        /// 然后切到战斗场景。
        /// </summary>
        public void TryTriggerEncounter()
        {
            if (isTransitioning)
            {
                return;
            }
            if (monsters == null || monsters.Length == 0 || monsters[0] == null)
            {
                Debug.LogWarning("[Encounter] 未配置怪物（monsters 数组为空），请在 Inspector 把 公鸡.asset 拖进 EncounterZone 的 monsters 列表");
                return;
            }
            // 触发概率：没中就放弃本次遇怪（停留清零，下次站满时间再重新掷骰子）
            if (Random.Range(1, 101) > encounterChance)
            {
                stayTimer = 0f;
                return;
            }

            // Cleared first so monsters from an earlier encounter are not carried into this one.
            BattleContext.monsters.Clear();
            int monsterCount = GetMonsterCount(teamSize);
            // 只有按等级缩放时才读玩家当前等级
            int playerLevel = 1;
            if (scaleByLevel)
            {
                PlayerData playerData = MMO.Core.GameManager.Instance != null
                    ? MMO.Core.GameManager.Instance.Player
                    : null;
                // Kept at 1 or more so that the step in BuildScaledMonster is never negative.
                playerLevel = playerData != null ? Mathf.Max(1, playerData.level) : 1;
            }
            for (int i = 0; i < monsterCount; i++)
            {
                MonsterData picked = monsters[Random.Range(0, monsters.Length)];
                BattleContext.monsters.Add(scaleByLevel ? BuildScaledMonster(picked, playerLevel) : picked);
            }
            // The stats in the log come from monsters[0] only.
            Debug.Log("[Encounter] 队伍 " + teamSize + " 人，遭遇 " + monsterCount + " 只怪物" +
                (scaleByLevel
                    ? "（按 Lv." + playerLevel + " 缩放：HP " + BattleContext.monsters[0].maxHp +
                      "，攻 " + BattleContext.monsters[0].attack + "，防 " + BattleContext.monsters[0].defense + "）"
                    : ""));
            // 场景名 / 玩家位置
            BattleContext.returnScene = SceneManager.GetActiveScene().name;
            // If no player is set, the return position falls back to the origin.
            BattleContext.returnPos = player != null
                ? player.transform.position
                : Vector3.zero;
            // Cleared here so a new battle starts as a non-spawn return.
            BattleContext.returnToSpawn = false;
            BattleContext.expMultiplier = expMultiplier;

            // 传玩家精灵到战斗（带图标的战斗：底座上站玩家本体）：
            // 主角是 SpriteRenderer（精灵）；绑定 Animator 的才取控制器
            if (player != null)
            {
                SpriteRenderer psr = player.GetComponent<SpriteRenderer>();
                if (psr != null)
                {
                    BattleContext.playerSprite = psr.sprite;
                }
                Animator anim = player.GetComponent<Animator>();
                if (anim != null)
                {
                    BattleContext.playerController = anim.runtimeAnimatorController;
                }
            }

            StartCoroutine(TransitionToBattle());
        }

        /// <summary>
        /// 按玩家等级克隆一份缩放后的怪物副本（不改原资产），战斗结束即可丢弃。
        /// 公式：数值 = 基准 + (等级 - 1) × 每级成长；速度 = 基准 + 等级 × 每级成长（基准和成长在本组件上配）。
        /// </summary>
        MonsterData BuildScaledMonster(MonsterData src, int lv)
        {
            // Instantiate copies the ScriptableObject, so the edits below leave the asset itself
            // unchanged.
            MonsterData m = Object.Instantiate(src);
            int step = lv - 1;
            m.monsterLevel = lv;
            // At level 5, step is 4, so HP = 130 + 4 × 20 = 210, attack = 45 + 32 = 77, and each
            // defense = 20 + 32 = 52.
            m.maxHp = scaleHpBase + step * scaleHpPerLevel;
            m.attack = scaleAtkBase + step * scaleAtkPerLevel;
            m.defense = scaleDefBase + step * scaleDefPerLevel;
            m.magicDefense = scaleDefBase + step * scaleDefPerLevel;
            // Speed scales on lv rather than step, so with the defaults level 1 gives 4 + 6 = 10
            // and level 5 gives 34.
            m.speed = scaleSpdBase + lv * scaleSpdPerLevel;
            return m;
        }

        /// <summary>
        /// 按队伍人数决定怪物数量（1人=1~3，2人=2~5，3人=3~6，4人=4~8，5人=5~10）。
        /// 超过 5 人：N~2N。
        /// </summary>
        int GetMonsterCount(int teamSize)
        {
            switch (teamSize)
            {
                case 1:
                    // Roughly equal odds of 1, 2 or 3 monsters for a solo player.
                    float r = Random.value;
                    if (r < 0.33f) return 1;
                    if (r < 0.66f) return 2;
                    return 3;
                case 2:
                    // The integer Random.Range excludes its upper bound, so Range(2, 6) yields 2
                    // to 5.
                    return Random.Range(2, 6);
                case 3:
                    return Random.Range(3, 7);
                case 4:
                    return Random.Range(4, 9);
                case 5:
                    return Random.Range(5, 11);
                default:
                    // 超过 5 人：teamSize .. teamSize*2
                    return Random.Range(teamSize, teamSize * 2 + 1);
            }
        }

        IEnumerator TransitionToBattle()
        {
            isTransitioning = true;
            Debug.Log("[Encounter] 触发遇怪！");
            // 禁止玩家输入（战斗中玩家位置不变）
            if (playerController != null)
            {
                // Stops current movement before disabling the controller, so no motion is left
                // running.
                playerController.StopMoving();
                playerController.enabled = false;
            }
            // 切战斗场景（BattleSceneController 会自动读取 BattleContext 里的怪物数据）
            SceneManager.LoadScene(battleSceneName);
            // All of the work happens synchronously before this point; the coroutine never waits a
            // frame.
            yield break;
        }
    }
}
