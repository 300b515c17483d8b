/*
 * Defines one skill as a ScriptableObject and keeps a static list of every SkillData instance that
 * has been enabled. Panels list skills through All, and code looks one up with FindById. The
 * fields describe damage type, multiplier, fixed or random hit count, costs, target count,
 * prerequisite, buff values, learning cost and per-level passive bonus. The computed properties
 * derive flags and display text from those fields. GetActualHitCount and hitCountText follow the
 * same rule for when the random range applies.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Battle
{
    /// <summary>
    /// 技能数据资产（ScriptableObject）：每个技能一份 .asset，扔哪里都行。
    ///
    /// 怎么建技能：
    ///   Project 窗口右键 Create/MMO/Skill Data → 起名
    ///   → 检查器填各字段 → 完事；技能清单自动收集（加载即注册）。
    /// </summary>
    [CreateAssetMenu(fileName = "NewSkill", menuName = "MMO/Skill Data", order = 20)]
    public class SkillData : ScriptableObject
    {
        // ===================================================================
        // 全局注册表：所有技能资产自动注册，技能面板拿清单不必拖 N 个引用
        // ===================================================================

        static readonly List<SkillData> registry = new List<SkillData>();
        /// <summary>当前加载过的全部技能（加载即自动注册）。</summary>
        public static IReadOnlyList<SkillData> All => registry;
        /// <summary>
        /// Runs when the asset is loaded or enabled. The Contains check stops duplicates when
        /// OnEnable fires again. Entries are never removed; destroyed assets compare equal to null,
        /// which FindById skips.
        /// </summary>
        void OnEnable()
        {
            if (!registry.Contains(this)) registry.Add(this);
        }

        /// <summary>按 skillId 查技能。</summary>
        public static SkillData FindById(string id)
        {
            // A null or empty id returns null without scanning, so a skill left with the default
            // empty skillId is never found.
            if (string.IsNullOrEmpty(id)) return null;
            // A linear scan; if two skills share an id, the one registered first wins.
            for (int i = 0; i < registry.Count; i++)
                if (registry[i] != null && registry[i].skillId == id) return registry[i];
            return null;
        }

        // ===================================================================
        // 基础信息
        // ===================================================================

        [Header("标识")]
        [Tooltip("技能唯一 id（代码 / 存档用，不要和别的技能重名）")]
        public string skillId = "";
        [Tooltip("技能显示名（战斗日志、技能面板都用它）")]
        public string skillName = "新技能";
        [Tooltip("技能图标（技能面板显示；没配图标的技能显示灰色占位）")]
        public Sprite icon;
        [TextArea(2, 5)]
        [Tooltip("技能说明（面板上显示）")]
        public string description = "";

        // ===================================================================
        // 战斗效果
        // ===================================================================

        [Header("效果")]
        [Tooltip("伤害类型：物理扣物防，法术扣法防")]
        public SkillDamageType damageType;
        [Tooltip("伤害倍率：1 = 一击正常伤害；1.5 = 一击半倍；2 = 两倍")]
        [Min(0.1f)]
        public float powerMultiplier = 1f;
        [Tooltip("攻击次数：连击填 2 = 冲到面前打两下（每下独立判暴击，目标第 1 下被打死就不打第 2 下）")]
        [Min(1)]
        public int hitCount = 1;

        [Header("随机攻击次数（两项都留 0 = 用上面的固定次数）")]
        [Tooltip("随机攻击次数下限：填了且大于 0 时，每次释放在 [下限, 上限] 之间随机决定打几下")]
        [Min(0)]
        public int hitCountMin = 0;
        [Tooltip("随机攻击次数上限（含）")]
        [Min(0)]
        public int hitCountMax = 0;

        [Min(0)]
        [Tooltip("魔法消耗：下达指令不扣，轮到该单位行动（结算）时才扣；魔法不够放不出来")]
        public int mpCost = 0;
        [Min(0)]
        [Tooltip("冷却回合数（0 = 不冷却。第一版只做显示，不做真正倒计时）")]
        public int cooldownTurns = 0;
        [Tooltip("解锁等级：角色等级达到才可用（第一版只做显示，不做真正限制）")]
        [Min(1)]
        public int unlockLevel = 1;

        [Header("专属命中特效（可选）")]
        [Tooltip("本技能专属的命中特效（爆在受击方身上）。留空 = 用场景里配置的全局那套法术命中特效")]
        public RuntimeAnimatorController hitEffectController;
        [Tooltip("勾上 = 用下面这几个【本技能专属】的命中特效参数（位置/缩放/时长/延迟）；\n" +
                 "不勾 = 沿用场景 BattleSceneController 上配的全局参数")]
        public bool useCustomHitEffectParams = false;
        [Tooltip("专属：命中特效的 Y 偏移（往上挪多少；单位 = 场景单位）")]
        public float hitEffectOffsetY = 0f;
        [Tooltip("专属：命中特效的缩放（1 = 原大小；素材 PPU 不同要靠它调）")]
        public float hitEffectScale = 1f;
        [Tooltip("专属：命中特效播放时长（秒，特效播完就销毁）")]
        public float hitEffectDuration = 0.8f;
        [Tooltip("专属：爆特效 → 扣血 之间的等待（秒）")]
        public float hitEffectDelay = 0.2f;

        public bool isMagic => damageType == SkillDamageType.Magic;
        public bool isBuff => skillKind == SkillKind.Buff;
        public bool isGroupAttack => targetCount > 1;
        /// <summary>
        /// Needs a min above 0 and a max strictly greater than it. For example, min 2 with max 2
        /// falls back to the fixed hitCount.
        /// </summary>
        public bool useRandomHitCount => hitCountMin > 0 && hitCountMax > hitCountMin;

        public int GetActualHitCount()
        {
            if (!useRandomHitCount)
            {
                // Max keeps the result at least 1 even if hitCount is set lower.
                return Mathf.Max(1, hitCount);
            }
            // The integer Random.Range excludes its upper bound, hence the +1: min 2, max 4 gives
            // 2, 3 or 4.
            return Random.Range(hitCountMin, hitCountMax + 1);
        }

        public string hitCountText
        {
            get
            {
                if (useRandomHitCount)
                {
                    // For example, min 2 and max 4 display as "2-4次".
                    return $"{hitCountMin}-{hitCountMax}次";
                }
                // A single hit shows no count text at all.
                if (hitCount <= 1) return "";
                return $"{hitCount}次";
            }
        }

        [Header("群攻（targetCount > 1 时生效）")]
        [Tooltip("打击目标数：1 = 单体（默认）；3 = 群攻（本体原地不动，生成 targetCount 个分身各打 1 个）")]
        [Min(1)]
        public int targetCount = 1;

        [Header("释放前置")]
        [Tooltip("释放前置：需要自己身上已有【该技能】施加的状态才能放（例：无影拳需要破锋）。\n" +
                 "把对应技能资源拖进来即可；留空 = 没有前置")]
        public SkillData requiredBuff;

        // ===================================================================
        // 技能类型与增益 buff
        // ===================================================================

        [Header("技能类型")]
        [Tooltip("攻击型（Damage）：选一个敌方目标打。\n增益型（Buff）：对自己施加状态，不用选目标，占一个回合行动")]
        public SkillKind skillKind;

        [Header("增益效果（skillKind = Buff 时才生效）")]
        [Tooltip("物理伤害加成百分比：0.15 = 物理伤害 +15%（法术不受影响）")]
        [Range(0f, 5f)]
        public float buffPhysDamagePct = 0f;
        [Tooltip("法术伤害加成百分比：0.15 = 法术伤害 +15%（物理不受影响，与物理加成互不串）")]
        [Range(0f, 5f)]
        public float buffMagicDamagePct = 0f;
        [Tooltip("增益图标（角色身上的状态提示图标；可空 = 只显示文字）")]
        public Sprite buffIcon;
        [Tooltip("增益持续回合数（含施加当回合）：3 = 施加回合 + 之后 2 个回合内有效")]
        [Min(1)]
        public int buffDurationTurns = 3;

        // ===================================================================
        // 学习 / 花费（技能面板的「学习」按钮）
        // ===================================================================

        [Min(0)]
        [Tooltip("学习这个技能要花的银币（0 = 免费学）")]
        public int learnCostSilver = 0;
        [Header("学习（技能面板的“学习”按钮）")]
        [Tooltip("默认就学会（勾上 = 新角色直接能用，不用去技能面板学）。\n" +
                 "取消勾 = 这个技能必须去技能面板点“学习”才会在战斗里出现")]
        public bool defaultLearned = true;

        [Header("学习材料")]
        [Tooltip("学习 / 升级这个技能要消耗的道具 id（技能书）。\n" +
                 "留空 = 用技能自己的 id（默认就是这样，商店里的技能书道具 id 填成技能 id 即可）")]
        public string skillBookItemId = "";

        [Header("等级加成（升级后加在角色面板的属性上，永久生效）")]
        [Tooltip("这条等级加成加到哪个属性上（None = 不带属性加成）")]
        public SkillPassiveType passiveType;
        [Tooltip("每级收益：第 1 个 = 1 级给的量，第 2 个 = 2 级给的量……\n" +
                 "满级总加成 = 前 N 个相加（例：破锋 0,10,10,15,15,15,20,20,20,30 → 10 级共 155）")]
        public float[] passiveValues = new float[10];

        /// <summary>显示文字：伤害类型（如「物理」「法术」）。</summary>
        public string damageTypeLabel => isMagic ? "法术" : "物理";

    }
}
