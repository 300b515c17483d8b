/*
 * Grants a one-time dungeon-clear reward when the player clicks this box while standing close
 * enough. The box survives scene loads but only shows and accepts clicks in the scene it was
 * created in. A teleporter calls SetTier first to pick one of four Inspector-configured tiers. A
 * click then passes OnMouseDown's guards and runs Open, which pays silver and experience scaled by
 * player level, configured items and randomly rolled level-0 equipment, shows a summary message
 * and destroys the box. DestroyAll removes every box when the player leaves for a non-instance
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using MMO.Core;
using MMO.UI;

namespace MMO.Gameplay
{
    /// <summary>
    /// 副本胜利开箱：场景里激活这只开箱物体，由 SetTier 传入奖励档位。
    /// 点它 → 按"玩家当前等级"给奖励（银币 / 经验 / 物品 / 0 级装备，各档数值全在 Inspector 配）。
    /// 装备掉落：按 equipChance 独立判定 equipCount 次，中了就随机 8 部位生成一件 0 级装备。
    /// 【交互方式照抄 RandomTeleporterNPC / SceneTeleporter.cs】：OnMouseDown + IsPlayerInRange
    /// （Vector2.Distance ≤ interactDistance）；要挂 MapPlayer 在场景里。
    /// </summary>
    public class InstanceTreasureBox : MonoBehaviour
    {
        // ==================== Inspector 配置区 ====================

        [System.Serializable]
        public class ItemGrant
        {
            [Tooltip("物品 id（普通物品 = 名字本身，如 文房四宝、鲜花名、字卡不可用——字卡是特殊物品）")]
            public string itemName;
            [Tooltip("数量（可叠加物品会叠进同一格）")]
            public int count = 1;
        }

        [System.Serializable]
        public class TreasureTier
        {
            [Tooltip("银币 = 玩家等级 × 此倍率（支持小数，四舍五入取整）。填 30 → 10 级开箱得 300 银币")]
            public float silverPerLevel;
            [Tooltip("经验 = 玩家等级 × 此倍率（支持小数，四舍五入取整）")]
            public float expPerLevel;

            [Tooltip("0 级装备的掉落概率（0~1：填 0.2 = 20% 概率掉，填 0 = 不掉）")]
            [Range(0f, 1f)]
            public float equipChance;
            [Tooltip("0 级装备的判定次数（配合上面的概率：判定 Equip Count 次，每次按概率独立掷骰）。8 部位随机、未质检")]
            public int equipCount;

            [Tooltip("额外物品（可加多条；背包满的会跳过并在提示里说明）")]
            public List<ItemGrant> items = new List<ItemGrant>();
        }

        /// <summary>
        /// Index 0 is the best tier. SetTier clamps into this array, and Open falls back to an
        /// empty tier when the slot is unfilled, so a missing entry pays nothing rather than
        /// throwing.
        /// </summary>
        [Header("=== 四档奖励（0=箱1 最好 … 3=箱4 最差） ===")]
        [Tooltip("四档奖励配置。下标 0 = 8 对勾的箱1，下标 3 = 1~3 对勾的箱4")]
        public TreasureTier[] tiers = new TreasureTier[4];

        [Tooltip("开箱需要的交互距离（玩家离太远点不动）")]
        public float interactDistance = 5f;

        // ==================== 运行时 ====================

        int tierIndex = 3;     // 奖励档下标；没设就默认 3（最差档）
        /// <summary>
        /// Only read by the log line in Open; it has no effect on rewards.
        /// </summary>
        int tickCount;         // 通关了几勾，开箱时打日志看
        MapPlayer player;
        /// <summary>
        /// Set at the very start of Open, so a second click before the deferred Destroy takes
        /// effect cannot pay out twice.
        /// </summary>
        bool opened;
        string homeScene;                     // 本箱所属副本场景名
        SpriteRenderer sprite;
        Collider2D col;

        void Awake()
        {
            // This must be read before DontDestroyOnLoad, which moves the object into Unity's
            // DontDestroyOnLoad scene and would change gameObject.scene.name.
            homeScene = gameObject.scene.name;
            DontDestroyOnLoad(gameObject);     // 跨场景保留，离开副本时由 DestroyAll 清掉
            sprite = GetComponent<SpriteRenderer>();
            col = GetComponent<Collider2D>();
        }

        void Update()
        {
            // The box outlives scene loads, so in every other scene it hides its sprite and
            // disables its collider; with the collider off, OnMouseDown cannot fire there.
            bool visible = SceneManager.GetActiveScene().name == homeScene;
            if (sprite) sprite.enabled = visible;
            if (col) col.enabled = visible;
        }

        /// <summary>销毁所有箱子（离开副本时由传送 NPC 调）。</summary>
        public static void DestroyAll()
        {
            // Boxes hidden by Update are still found here, because only their renderer and
            // collider are disabled while the GameObject stays active.
            foreach (var b in FindObjectsOfType<InstanceTreasureBox>())
                if (b != null) Destroy(b.gameObject);
        }

        /// <summary>传档位（四档奖励）和通关多少勾（日志看）。</summary>
        public void SetTier(int index, int ticks)
        {
            // Out-of-range indices are clamped: with four tiers, 7 becomes 3 and -1 becomes 0.
            tierIndex = Mathf.Clamp(index, 0, tiers != null ? tiers.Length - 1 : 3);
            tickCount = ticks;
        }

        void OnMouseDown()
        {
            if (opened) return;
            // Any open panel blocks opening, which is the same guard RandomTeleporterNPC uses for
            // its click.
            if (NpcDialogPanel.IsOpen || TaskBoardPanel.IsOpen || VillagerDialogPanel.IsOpen || StudentDialogPanel.IsOpen
                || QuizPanel.IsOpen || CookPanel.IsOpen || TeleportConfirmPanel.IsOpen || SkillPanel.IsOpen) return;
            if (UIPointer.IsOverUI()) return;
            if (!IsPlayerInRange()) return;
            Open();
        }

        void Open()
        {
            opened = true;
            var p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Without player data the box is destroyed and nothing is granted.
            if (p == null) { Destroy(gameObject); return; }   // 兜底：没存档数据就直接消失

            // 本次用的奖励档（配置有缺项就用空档，兜底不报错）
            TreasureTier tier = tiers != null && tiers.Length > tierIndex && tiers[tierIndex] != null
                ? tiers[tierIndex] : new TreasureTier();

            // ---- 银币 / 经验：玩家等级 × 倍率（小数四舍五入后为 0 就不发）----
            int silver = Mathf.Max(0, Mathf.RoundToInt(p.level * tier.silverPerLevel));
            // Worked example: at level 7 with expPerLevel 1.3 the product is 9.1, which rounds to
            // 9. A negative multiplier is floored to 0 by Mathf.Max.
            int exp = Mathf.Max(0, Mathf.RoundToInt(p.level * tier.expPerLevel));
            p.silver += silver;
            // Silver is added even when it is 0, but AddExp is only called with a positive amount.
            if (exp > 0) p.AddExp(exp);

            // ---- 物品：背包满的记一笔（提示里说明） ----
            int overflow = 0;
            if (tier.items != null)
                foreach (var g in tier.items)
                {
                    // Entries with no name or a count of 0 or less are skipped, and the message
                    // loop below applies the same filter.
                    if (g == null || string.IsNullOrEmpty(g.itemName) || g.count <= 0) continue;
                    // Grants count of them, one at a time; each one that does not fit counts as overflow.
                    for (int k = 0; k < g.count; k++)
                        if (!p.AddItemToBackpack(g.itemName, g.itemName, "", 0)) overflow++;
                }

            // ---- 0 级装备：几率 × 判定次数（每次按 equipChance 独立掷骰，着了就 EquipmentTable 出一件 0 级；未质检） ----
            int equipGot = 0;
            // Example: with equipChance 0.25 and equipCount 4 there are four rolls, each hitting
            // when Random.value is below 0.25, so between 0 and 4 pieces can drop.
            for (int i = 0; i < tier.equipCount; i++)
            {
                if (tier.equipChance <= 0f) break;          // 概率 0 = 不掉，省掉判定次数的空转
                if (Random.value >= tier.equipChance) continue; // 这一条没中
                // Random.Range with int arguments excludes the upper bound, so the slot runs from
                // 0 to EQUIP_SLOT_COUNT - 1.
                var eq = EquipmentTable.Create(Random.Range(0, PlayerData.EQUIP_SLOT_COUNT), 0);  // 随机 8 部位, 0 级
                if (eq != null && p.AddEquipment(eq)) equipGot++; else overflow++;  // 装备没生成或背包满都记 overflow（提示里合并说明）
            }

            // ---- 提示语（只显示本档实际给了的项，再拼背包满的说明）----
            var parts = new System.Collections.Generic.List<string>();
            if (silver != 0) parts.Add($"{silver} 银币");
            if (exp != 0) parts.Add($"{exp} 经验");
            // Items are listed with their configured count even when some did not fit; the
            // shortfall is reported separately by the overflow part.
            if (tier.items != null)
                foreach (var g in tier.items)
                    if (g != null && !string.IsNullOrEmpty(g.itemName) && g.count > 0)
                        parts.Add($"【{g.itemName}】×{g.count}");
            if (equipGot > 0) parts.Add($"0 级装备×{equipGot}");
            if (overflow > 0) parts.Add($"（背包满，{overflow} 件没装下）");
            // With no reward at all the message is just the prefix, because string.Join of an
            // empty array gives an empty string.
            BattleRewardHUD.ShowMessage("开箱！" + string.Join("，", parts.ToArray()));
            Debug.Log($"[InstanceTreasureBox] 开箱：箱{tierIndex + 1}（{tickCount} 勾）银 {silver} 经验 {exp} 物品 {tier.items?.Count ?? 0} 项 装备 {equipGot}/{tier.equipCount} 件（概率 {tier.equipChance:P0}）");
            Destroy(gameObject);
        }

        /// <summary>
        /// Finds the MapPlayer once and caches it; while none exists, the box cannot be opened.
        /// </summary>
        bool IsPlayerInRange()
        {
            if (player == null)
            {
                player = FindObjectOfType<MapPlayer>();
                if (player == null) return false;
            }
            return Vector2.Distance(transform.position, player.transform.position) <= interactDistance;
        }
    }
}
