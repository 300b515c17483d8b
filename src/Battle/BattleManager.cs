/*
 * Runs a turn-based battle as a chain of Unity coroutines. StartBattle launches BattleFlow, which
 * repeats RunTurn until battleEnded is set. Each turn computes one speed-sorted order.
 * CommandPhase then collects one BattleCommand per living player unit into pendingCommands, while
 * Update counts down a shared timer. After that, the same order is walked: stored player commands
 * run, and enemies attack at random. UI code only records commands through OnUnitClicked and the
 * public Player* methods; all visible effects happen later in PerformAttack and its sibling
 * coroutines. Attack paths finish with CheckResult, and EndBattle reports the outcome through
 * OnBattleEnd one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MMO.Core;

namespace MMO.Battle
{
    /// <summary>
    /// 回合制战斗管理器（梦幻西游式节奏：指令 → 速度结算）。
    ///
    /// 一回合 = 指令阶段 → 结算阶段：
    ///   1) 指令阶段（整队共享倒计时，默认 30 秒）：我方单位【按速度从快到慢】依次下达指令
    ///        - 点敌方目标 = 攻击
    ///        - 防御 / 逃跑 / 使用道具 / 技能
    ///      倒计时归零时，剩下没下指令的我方单位自动普通攻击随机敌人。
    ///   2) 结算阶段（不限时）：所有指令定下后，双方【混合按速度】逐个执行；
    ///      防御在结算开始时统一生效。
    /// </summary>
    public class BattleManager : MonoBehaviour
    {
        /// <summary>
        /// StartBattle replaces both lists wholesale. Dead units stay in them, so GetAlive filters
        /// them wherever only living units matter. Clones created for group skills are never added
        /// here, so they never count toward turn order or victory.
        /// </summary>
        public List<BattleEntity> Players { get; private set; } = new List<BattleEntity>();  // 我方
        public List<BattleEntity> Enemies { get; private set; } = new List<BattleEntity>();  // 敌方（多只）

        /// <summary>
        /// Set by BattleFlow, RunTurn, CommandPhase, EnemyAct and EndBattle, and each assignment is
        /// followed by OnPhaseChanged. After a successful flee it is left at Start rather than at a
        /// result phase.
        /// </summary>
        public BattlePhase Phase { get; private set; }
        /// <summary>
        /// Only the opening log line reads this; enemy behaviour in EnemyAct reads each enemy's own
        /// monsterData instead.
        /// </summary>
        public MonsterData MonsterData { get; set; }   // 怪物数值（来自 .asset）

        public event Action<BattlePhase> OnPhaseChanged;
        public event Action<string> OnLog;
        /// <summary>
        /// While a unit is waiting, Update sends the remaining seconds clamped at zero on every
        /// frame. CommandPhase and RunTurn also send an explicit 0 when their phase ends.
        /// </summary>
        public event Action<float> OnTurnTimer;       // 倒计时刷新（只在指令阶段 > 0），UI 秒数 + 时间条
        public event Action OnPlayerTurnStart;        // 轮到某个我方单位下达指令
        /// <summary>
        /// The int is the value returned by TakeDamage, which is also the number written to the
        /// log, not the raw pre-defence figure.
        /// </summary>
        public event Action<BattleEntity, int, bool> OnDamageDealt;  // 目标、伤害、暴击
        public event Action<BattleEntity, int, bool> OnRecovered;    // 目标、回复量、true=回蓝（false=回血）——UI 浮字"+N"
        /// <summary>战斗结束原因：玩家胜利 / 战败 / 成功逃跑，由外部决定后续处理。</summary>
        public Action<BattleEndReason> OnBattleEnd { get; set; }
        /// <summary>进入/退出"选中目标"状态（道具 / 技能）。</summary>
        public event Action<bool> OnTargetSelectionChanged;

        // ---- 战斗配置参数 ----
        [Header("回合配置")]
        [Tooltip("指令阶段整队共享倒计时（秒）；归零时还没下指令的我方单位自动普攻随机敌人")]
        public float turnTimeLimit = 30f;

        /// <summary>
        /// ExecuteBuffSkill also reuses this value as the wait after a buff skill.
        /// </summary>
        [Header("使用道具")]
        [Tooltip("使用道具时角色动作播放时长（秒），播完本回合结束。当前借用「施法」动作，以后有专门动作再换")]
        public float itemAnimTime = 0.8f;

        /// <summary>
        /// PerformFlee compares this against UnityEngine.Random.value with &lt;=. At 0.5, a roll of
        /// 0.42 succeeds and 0.61 fails. Because Random.value can return 1, a rate of 1 always
        /// succeeds.
        /// </summary>
        [Header("逃跑 / 防御")]
        [Range(0f, 1f)]
        [Tooltip("逃跑成功率（0~1），0.5 = 50%；成败在结算阶段判定")]
        public float fleeSuccessRate = 0.5f;
        /// <summary>
        /// Waited only on success, before EndBattle. A failed flee plays the same animation without
        /// waiting.
        /// </summary>
        [Tooltip("逃跑成功时，逃跑动作播放时长（秒）。播完才切回地图——设太短会看不到动作，按素材实际时长填")]
        public float fleeAnimTime = 1f;

        [Header("玩家普攻")]
        [Tooltip("玩家普攻技能名（战斗日志显示）")]
        public string playerNormalSkillName = "普通攻击";
        /// <summary>
        /// PerformAttack adds this to the x of the point from GetAttackStandPos, so it acts on top
        /// of attackStandDistance rather than replacing it.
        /// </summary>
        [Tooltip("玩家攻击冲刺的落点向右（朝敌方）额外偏移量；0 = 不偏移，值越大越贴近敌方")]
        public float playerAttackOffsetX = 5.5f;
        /// <summary>
        /// Subtracted from x for enemy attackers, mirroring playerAttackOffsetX.
        /// </summary>
        [Tooltip("敌方攻击冲刺的落点向左（朝玩家）额外偏移量；0 = 不偏移，值越大越贴近玩家")]
        public float enemyAttackOffsetX = 5f;

        /// <summary>
        /// GetAttackStandPos uses attackStandDistance. MoveTo uses dashDuration for both the dash
        /// out and the run back, including the run back that happens in parallel with a death
        /// animation.
        /// </summary>
        [Header("攻击冲刺（梦幻西游式：冲到目标面前打，打完跑回站位）")]
        [Tooltip("攻击者停在距目标多少单位的位置（贴脸距离）")]
        public float attackStandDistance = 1.5f;
        /// <summary>
        /// MoveTo clamps this to at least 0.01 seconds, so a value of 0 gives a near-instant move
        /// instead of a division by zero.
        /// </summary>
        [Tooltip("冲过去 / 跑回站位 的时长（秒），0.5 = 蓄力冲刺感")]
        public float dashDuration = 0.5f;
        /// <summary>
        /// Used for animated player attackers. Both group-skill paths also use it as the caster's
        /// wait before their hits.
        /// </summary>
        [Tooltip("攻击动画播放时长（秒），等它播完再结算伤害")]
        public float attackAnimTime = 0.9f;
        /// <summary>
        /// Chosen only when the attacker is an enemy and has an animator.
        /// </summary>
        [Tooltip("敌方（怪物）出手后等多久结算伤害。怪物动作长度各不相同，保持原来的 0.6 秒，别让战斗整体变慢")]
        public float enemyHitAnimTime = 0.6f;
        /// <summary>
        /// Waited before every hit after the first, and only while the target is still alive.
        /// </summary>
        [Tooltip("连击技能：每一击之间停顿多少秒（两下之间的顿挫感）")]
        public float comboGap = 0.25f;
        /// <summary>
        /// Chosen whenever the attacker's animator is null, on either side, in place of the two
        /// animation times above.
        /// </summary>
        [Tooltip("攻击方没有动画（如静态怪物）时，贴脸后到伤害结算的短停顿（秒）；避免目标受击慢半拍")]
        public float noAnimHitDelay = 0.2f;

        /// <summary>
        /// RunTurn waits this after each living unit's action. A unit skipped because it fell
        /// earlier waits 0.3 seconds instead.
        /// </summary>
        [Header("行动节奏")]
        [Tooltip("每个单位动作播完后，等待多少秒下一个单位才开始行动")]
        public float actionGap = 0.8f;

        /// <summary>
        /// Each effect block below feeds SpawnEffectCore with a controller, lifetime, sorting
        /// order, vertical offset and uniform scale. A null controller makes the matching Spawn
        /// method return without creating anything.
        /// </summary>
        [Header("受击特效（玩家/敌人全体通用一套）")]
        [Tooltip("受击特效动画控制器（拖 VFX/粒子特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController hitEffectController;
        /// <summary>
        /// Passed to Object.Destroy as the lifetime of the spawned effect object.
        /// </summary>
        [Tooltip("受击特效播放时长（秒），播完自动销毁。素材实际 0.77 秒，别小于它否则播不完")]
        public float hitEffectDuration = 0.8f;
        /// <summary>
        /// Becomes the SpriteRenderer.sortingOrder of the effect object.
        /// </summary>
        [Tooltip("受击特效渲染层级：战斗单位都是 0，这里要比它们大才能盖在角色前面")]
        public int hitEffectOrder = 100;
        [Tooltip("受击特效上下偏移（世界单位）：特效出现在挨打者位置 + 此高度。特效出现在脚上的话就调大它")]
        public float hitEffectOffsetY = 0f;
        [Tooltip("受击特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float hitEffectScale = 1f;

        /// <summary>
        /// SpawnHealEffect uses this block. ExecuteUseItem picks it when the item restored HP
        /// rather than MP.
        /// </summary>
        [Header("回血特效（用药/治疗）")]
        [Tooltip("回血特效动画控制器（拖 VFX/加血特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController healEffectController;
        /// <summary>
        /// Like the hit effect, this is only the object's lifetime; the animation is not stopped
        /// early by anything else.
        /// </summary>
        [Tooltip("回血特效播放时长（秒），播完自动销毁；素材实际 0.72 秒，别小于它否则播不完")]
        public float healEffectDuration = 0.8f;
        [Tooltip("回血特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int healEffectOrder = 100;
        [Tooltip("回血特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float healEffectOffsetY = 0f;
        [Tooltip("回血特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float healEffectScale = 1f;

        /// <summary>
        /// SpawnManaEffect uses this block. It plays whenever the item has no heal amount, even if
        /// the target's MP was already full.
        /// </summary>
        [Tooltip("回蓝特效动画控制器（拖 VFX/加蓝特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController manaEffectController;
        [Tooltip("回蓝特效播放时长（秒），播完自动销毁； 按素材实际时长填，别小于它否则播不完")]
        public float manaEffectDuration = 0.8f;
        [Tooltip("回蓝特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int manaEffectOrder = 100;
        [Tooltip("回蓝特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float manaEffectOffsetY = 0f;
        [Tooltip("回蓝特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float manaEffectScale = 1f;

        /// <summary>
        /// SpawnCastEffect selects one of these three controllers and its matching duration by
        /// linkedPlayer.characterId 0, 1 or 2. Any other id, or a unit without linkedPlayer, gets
        /// no cast effect.
        /// </summary>
        [Header("施法特效（玩家放法术时出在自己身上，按角色各配一套；敌方暂不配）")]
        [Tooltip("角色1（男孩 characterId=0）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController1;
        [Tooltip("角色2（女孩 characterId=1）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController2;
        [Tooltip("角色3（小孩 characterId=2）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController3;
        /// <summary>
        /// The three durations are paired by position with the three controllers above. The order,
        /// offset and scale that follow are shared by all three.
        /// </summary>
        [Tooltip("角色1 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration1 = 0.8f;
        [Tooltip("角色2 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration2 = 0.8f;
        [Tooltip("角色3 施法特效播放时长（秒），按素材实际时长填，别小于它否则播不完")]
        public float castEffectDuration3 = 0.8f;
        [Tooltip("施法特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int castEffectOrder = 100;
        [Tooltip("施法特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float castEffectOffsetY = 0f;
        [Tooltip("施法特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float castEffectScale = 1f;

        /// <summary>
        /// These globals are fallbacks. ResolveHitEffectParams prefers a skill's own controller,
        /// and it uses the skill's timing, offset and scale only when the skill enables
        /// useCustomHitEffectParams. The sorting order always comes from here.
        /// </summary>
        [Header("法术命中特效（爆在【受击方】身上；全局共用一套，所有法术都一样）")]
        [Tooltip("法术命中特效控制器（拖 VFX/法术命中.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController spellHitEffectController;
        [Tooltip("法术命中特效播放时长（秒），播完自动销毁。素材实际 0.77 秒，别小于它否则播不完")]
        public float spellHitEffectDuration = 0.8f;
        [Tooltip("法术命中特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int spellHitEffectOrder = 100;
        [Tooltip("法术命中特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float spellHitEffectOffsetY = 0f;
        [Tooltip("法术命中特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float spellHitEffectScale = 1f;
        /// <summary>
        /// The resolved delay is still waited even when no controller resolves, because
        /// ResolveHitEffectParams sets it before the null-controller return.
        /// </summary>
        [Tooltip("法术命中特效出现后，等多久再扣血（秒）：先炸效果再掉血")]
        public float spellHitEffectDelay = 0.2f;

        /// <summary>
        /// Waited by each clone in PerformAttack after its last hit, before its body is destroyed.
        /// </summary>
        [Header("群攻/分身")]
        [Tooltip("分身打完攻击动作后，再多留多久才消失（秒）。\n分身已经按玩家本体的动作时长（attackAnimTime）等过了，这里再加一点收尾，\n攻击动作才不会看起来被硬切掉。0 = 打完立刻消失")]
        public float cloneVanishDelay = 0.3f;

        /// <summary>
        /// With the defaults, each kill adds 1.07 + 0.8 + 0.2 = 2.07 seconds. The 0.5-second return
        /// dash runs inside the 0.8-second death wait, so it adds nothing.
        /// </summary>
        [Header("死亡节奏")]
        [Tooltip("血量为 0 时先播受击动画，这是受击动画的播放时长（秒），播完才播死亡动画。受击素材实际时长 1.07 秒，别小于它，否则受击没播完就被切走（画面跳变）")]
        public float hurtAnimTime = 1.07f;
        /// <summary>
        /// WaitHurtThenDie waits this after starting the Die animation. It then also waits for the
        /// attacker's return dash if that is still running.
        /// </summary>
        [Tooltip("死亡动画播放时长（秒），播完后再停 dieExtraDelay 秒才结束战斗返回地图。死亡素材实际时长 0.73 秒，等 0.8 保证完整播完")]
        public float dieAnimTime = 0.8f;
        [Tooltip("死亡动画播完后，再停多少秒才结束战斗返回地图")]
        public float dieExtraDelay = 0.2f;

        /// <summary>
        /// Only EndBattle sets this, and StartBattle never resets it. Once true, Update, the turn
        /// and command loops and CheckResult all stop doing work.
        /// </summary>
        bool battleEnded;

        // ======== 回合制指令阶段（梦幻西游整队逐人） ========

        BattleEntity currentActor;      // 指令阶段 = 正在下达指令的人；结算阶段 = 正在执行的人
        /// <summary>
        /// On timeout, Update sets this to commandQueue.Count. CommandPhase's following increment
        /// then leaves it at Count + 1, which still ends its loop.
        /// </summary>
        int commandIndex;               // 指令阶段：选到第几个（commandQueue 里的下标）
        /// <summary>
        /// CommandPhase sets this to true for each unit. SubmitCommand or a timeout clears it, and
        /// CommandPhase waits frame by frame until that happens.
        /// </summary>
        bool waitingForCommand;         // 指令阶段：等待当前单位下达指令
        /// <summary>
        /// Reset to turnTimeLimit once per command phase, not once per unit.
        /// </summary>
        float commandTimer;             // 指令阶段：整队共享倒计时，归零时没下指令的人自动普通攻击
        BattleEntity commandingUnit;    // 正在下达指令的我方单位
        /// <summary>
        /// Built from the turn order each turn, so player units appear fastest first.
        /// AutoFillRemainingCommands also reads it to find who has not yet chosen.
        /// </summary>
        List<BattleEntity> commandQueue = new List<BattleEntity>();           // 本回合按速度排好的存活我方单位
        /// <summary>
        /// Cleared at the start of every command phase and read until resolution ends.
        /// CanIssueCommand refuses a second command from a unit whose key is already present.
        /// </summary>
        Dictionary<BattleEntity, BattleCommand> pendingCommands = new Dictionary<BattleEntity, BattleCommand>();  // 已下达的指令（执行者 -> 指令，结算阶段按速度消费）

        // 使用道具：选中的背包格子
        bool selectingItemTarget;
        /// <summary>
        /// -1 means no slot. The value only matters while selectingItemTarget is true, and
        /// CancelTargetSelection resets it.
        /// </summary>
        int selectedItemSlot = -1;

        // 技能目标选择：选中后记住本回合施放的技能，等玩家点目标
        SkillData selectedSkill;

        /// <summary>当前是否处于"选中使用道具、等玩家点目标"状态。</summary>
        public bool IsSelectingItemTarget => selectingItemTarget;

        /// <summary>当前是否处于"选中技能、等玩家点敌方目标"状态。</summary>
        public bool IsSelectingSkillTarget => selectedSkill != null;

        /// <summary>当前是否处于任意"选中目标"状态（道具 / 技能）。</summary>
        public bool IsSelectingTarget => selectingItemTarget || selectedSkill != null;

        /// <summary>当前正在等候点击目标的技能。</summary>
        public SkillData SelectedSkill => selectedSkill;

        /// <summary>开始战斗：拿到双方单位后启动战斗流程。</summary>
        public void StartBattle(List<BattleEntity> players, List<BattleEntity> enemies, MonsterData monsterData)
        {
            // Assignment keeps the caller's list references, so later changes to those lists are
            // seen by every GetAlive call during the battle.
            this.Players = players;
            this.Enemies = enemies;
            this.MonsterData = monsterData;
            StartCoroutine(BattleFlow());
        }

        void Update()
        {
            // Two independent jobs run here each frame. First, a stale target selection is dropped
            // whenever commands cannot be issued, for example during resolution. Second, the
            // shared command timer counts down, but only while a unit is waiting.
            if (battleEnded) return;

            // 已经不能下指令时，残留的选中状态一并清空
            if (IsSelectingTarget && !CanIssueCommand())
                CancelTargetSelection();

            if (!waitingForCommand) return;

            // 倒计时（整队共享）：归零时还没下指令的我方单位自动普通攻击随机敌人（见 AutoFillRemainingCommands）。
            commandTimer -= Time.deltaTime;
            // The timer is shared by the whole team. With 30 seconds, if the first unit takes 25
            // to choose, the units after it have 5 seconds left between them.
            OnTurnTimer?.Invoke(Mathf.Max(0f, commandTimer));

            // Order matters on timeout. The selection is cleared first, then the missing commands
            // are filled, and only then is CommandPhase released.
            if (commandTimer <= 0f)
            {
                CancelTargetSelection();  // 时间到：把"选中目标"状态一并取消
                Log("指令时间到！未选择的我方单位自动普通攻击。");
                AutoFillRemainingCommands();  // 没下指令的我方单位自动指令
                // This index plus the cleared waitingForCommand release CommandPhase's inner wait
                // loop. Its increment afterwards moves past the end, so no further unit is
                // prompted.
                commandIndex = commandQueue.Count;  // 跳出指令阶段
                waitingForCommand = false;
            }
        }

        // ---------------- 战斗主流程 ----------------
        IEnumerator BattleFlow()
        {
            // The flow starts with a fixed 0.5-second pause after the opening log line, before any
            // result check or turn.
            Phase = BattlePhase.Start;
            OnPhaseChanged?.Invoke(Phase);
            Log("战斗开始！" + (MonsterData != null ? MonsterData.monsterName : "敌人") + " 出现了！");
            yield return new WaitForSeconds(0.5f);

            // A side that starts with no living unit (a hero saved at 0 HP) ends the battle at once.
            CheckResult();
            // Each iteration is one whole turn. The loop ends only through battleEnded, which
            // EndBattle sets when CheckResult finds a wiped side or a flee succeeds.
            while (!battleEnded)
            {
                yield return StartCoroutine(RunTurn());
                if (battleEnded) yield break;
            }
        }

        /// <summary>一整回合 = 指令阶段（整队，可点击）→ 结算阶段（按速度，不可点击）。</summary>
        IEnumerator RunTurn()
        {
            // 本回合行动顺序（按速度从快到慢），指令阶段和结算阶段都用这份顺序。
            List<BattleEntity> order = GetTurnOrder();
            // The order is computed once from the units alive at turn start and reused for both
            // phases. Units killed mid-turn stay in it and are skipped by the IsAlive check below.
            Log("本回合行动顺序（按速度）：");
            foreach (var e in order)
                Log($"  {e.displayName}（速度 {e.speed}）");
            yield return new WaitForSeconds(0.3f);

            // ---------- 指令阶段 ----------
            yield return StartCoroutine(CommandPhase(order));
            if (battleEnded) yield break;

            // ---------- 结算阶段（双方混合按速度）----------
            Phase = BattlePhase.Resolving;
            OnPhaseChanged?.Invoke(Phase);
            Log("指令已全部下达，开始按速度结算！");
            yield return new WaitForSeconds(0.2f);

            // 先把"防御"应用上（本回合内生效）
            ApplyDefendCommands(order);

            // Players and enemies are interleaved strictly by speed. A player unit runs its stored
            // command, while an enemy chooses its target and move at the moment it acts.
            foreach (var unit in order)
            {
                if (battleEnded) yield break;
                // A unit killed earlier in this turn still takes its slot in the order, costing a
                // 0.3-second pause and a log line.
                if (!unit.IsAlive)
                {
                    Log($"{unit.displayName} 已倒下，本回合无法行动。");
                    yield return new WaitForSeconds(0.3f);
                    continue;
                }

                if (unit.side == BattleSide.Player)
                    yield return StartCoroutine(ExecutePlayerCommand(unit));
                else
                    yield return StartCoroutine(EnemyAct(unit));   // 怪物没有指令，随机出手

                // A flee or a wiped side may have ended the battle inside the action, so nothing
                // after it in the order runs.
                if (battleEnded) yield break;
                yield return new WaitForSeconds(actionGap);
            }

            // 回合结束，各单位结算回合状态
            foreach (var unit in order)
                unit.EndTurn();

            // timer = 0：隐藏时间条
            OnTurnTimer?.Invoke(0f);
        }

        // ---------------- 指令阶段（梦幻西游式，整队共享倒计时）----------------

        /// <summary>让所有存活我方单位按速度降序排队下达指令，倒计时整队共享。
        /// 结算阶段按速度从快到慢依次执行指令；
        /// 倒计时归零时没下指令的我方单位自动普通攻击随机敌人。</summary>
        IEnumerator CommandPhase(List<BattleEntity> order)
        {
            // Only player units that are alive at turn start are queued. With none, the phase
            // returns at once, leaving pendingCommands empty for resolution.
            commandQueue.Clear();
            foreach (var u in order)
                if (u.side == BattleSide.Player && u.IsAlive) commandQueue.Add(u);
            pendingCommands.Clear();
            commandIndex = 0;

            // Skipping here also leaves Phase and the timer untouched, so no PlayerTurn
            // notification is sent in that case.
            if (commandQueue.Count == 0) yield break;

            commandTimer = turnTimeLimit;   // 整场指令阶段只计一次（整队共享）
            Phase = BattlePhase.PlayerTurn;
            OnPhaseChanged?.Invoke(Phase);
            OnTurnTimer?.Invoke(commandTimer);
            Log($"请下达指令（倒计时 {Mathf.CeilToInt(commandTimer)} 秒）：攻击敌方 / 防御 / 逃跑 / 使用道具。");

            // Each pass hands control to one unit, fires OnPlayerTurnStart for the UI, and then
            // spins frame by frame until SubmitCommand or the timeout clears waitingForCommand.
            while (commandIndex < commandQueue.Count && !battleEnded)
            {
                commandingUnit = commandQueue[commandIndex];
                // CanIssueCommand, the Player* methods and CanUseSkillNow all read currentActor,
                // so it must point at the commanding unit before waitingForCommand is set.
                currentActor = commandingUnit;   // 指令阶段：正在选指令的人
                waitingForCommand = true;
                OnPlayerTurnStart?.Invoke();     // 通知 UI 面板
                Log($"轮到 {commandingUnit.displayName}（速度 {commandingUnit.speed}）下达指令。");

                // 等这个角色选好指令（或整队时间到）
                while (waitingForCommand && !battleEnded)
                    yield return null;

                if (battleEnded) break;            // 战斗已结束
                commandIndex++;
            }

            // Clearing these makes any late UI call fail CanIssueCommand's waitingForCommand
            // check, so it is ignored.
            waitingForCommand = false;
            commandingUnit = null;
            // timer = 0：指令阶段结束，隐藏时间条
            if (!battleEnded) OnTurnTimer?.Invoke(0f);
        }

        /// <summary>当前能否下达指令——指令阶段等待中，且当前角色还没下过指令。</summary>
        bool CanIssueCommand()
        {
            // The dictionary check blocks a second command from the same unit during the frame
            // before CommandPhase advances. A double click in one frame therefore records only one
            // command.
            if (battleEnded || !waitingForCommand || currentActor == null) return false;
            return !pendingCommands.ContainsKey(currentActor);
        }

        /// <summary>下达指令：存进 pendingCommands，等到结算阶段再按速度执行，并结束当前角色的等待。</summary>
        void SubmitCommand(BattleCommand cmd)
        {
            // The indexer overwrites rather than throws on an existing key. Clearing
            // waitingForCommand is what lets CommandPhase move to the next unit on its next frame.
            pendingCommands[cmd.actor] = cmd;
            waitingForCommand = false;
            Log(cmd.actor.displayName + " 已选择：" + cmd.Describe());
        }

        /// <summary>共享倒计时归零：指令阶段还没下指令的我方单位自动普通攻击随机敌人。</summary>
        void AutoFillRemainingCommands()
        {
            // Starts at commandIndex because every unit before it has already submitted. The
            // current unit is included, since it was still waiting when the timer ran out. Each
            // unit filled in gets its own random target.
            for (int i = commandIndex; i < commandQueue.Count; i++)
            {
                var u = commandQueue[i];
                if (!pendingCommands.ContainsKey(u))
                {
                    // Stores a null target when no enemy is alive. The Attack case in
                    // ExecutePlayerCommand treats null as a dead target and picks again.
                    BattleEntity t = PickRandomAliveEnemy();
                    // 目标为空时，结算阶段会重新挑选存活敌人
                    pendingCommands[u] = new BattleCommand(u, BattleCommandType.Attack, t, -1, null);
                    Log(u.displayName + " 超时未选择，自动攻击" + (t != null ? t.displayName : "（没有可打的目标）") + "！");
                }
            }
        }

        BattleEntity PickRandomAliveEnemy()
        {
            // The int overload of Random.Range excludes its upper bound, so with 3 living enemies
            // the index is 0, 1 or 2.
            var alive = GetAlive(Enemies);
            return alive.Count == 0 ? null : alive[UnityEngine.Random.Range(0, alive.Count)];
        }

        /// <summary>结算前应用"防御"指令 —— 防御的单位本回合受伤减半。</summary>
        void ApplyDefendCommands(List<BattleEntity> order)
        {
            // Runs before any action in the turn, so a defending unit is protected even from
            // enemies faster than it. ExecutePlayerCommand has no Defend case, so the unit's own
            // slot in the order produces no action.
            foreach (var unit in order)
            {
                if (unit.side != BattleSide.Player || !unit.IsAlive) continue;
                if (!pendingCommands.TryGetValue(unit, out var cmd) || cmd == null) continue;
                if (cmd.type == BattleCommandType.Defend)
                {
                    unit.Defend();
                    Log(unit.displayName + " 进入防御，本回合受伤减半！");
                }
            }
        }

        /// <summary>执行一个我方单位的指令（整队下指令后，按速度从快到慢统一执行）。</summary>
        IEnumerator ExecutePlayerCommand(BattleEntity unit)
        {
            // From here on, currentActor points at the resolving unit. CanUseSkillNow reads it, so
            // outside the command phase it checks whichever unit acted last.
            currentActor = unit;
            if (!pendingCommands.TryGetValue(unit, out var cmd) || cmd == null)
            {
                // 正常不会走到这里（没下指令的人指令阶段就被自动填了普攻），防万一
                BattleEntity t = PickRandomAliveEnemy();
                if (t == null) yield break;
                Log(unit.displayName + " 没有指令，自动攻击 " + t.displayName + "！");
                yield return StartCoroutine(PerformAttack(unit, t, playerNormalSkillName, 1f, isEnemy: false));
                yield break;
            }

            // Defend has no case because ApplyDefendCommands already applied it, so that unit's
            // slot passes without any action.
            switch (cmd.type)
            {
                case BattleCommandType.Attack:
                    {
                        // A target that died earlier in the turn, or the null target of an
                        // auto-filled command, is replaced by a random living enemy. If no enemy
                        // remains, the action is skipped.
                        BattleEntity target = (cmd.target != null && cmd.target.IsAlive) ? cmd.target : PickRandomAliveEnemy();
                        if (target == null) yield break;
                        if (target != cmd.target)
                            Log(unit.displayName + " 原定目标已倒下，改为攻击 " + target.displayName + "！");
                        yield return StartCoroutine(PerformAttack(unit, target, playerNormalSkillName, 1f, isEnemy: false));
                        break;
                    }

                case BattleCommandType.Flee:
                    yield return StartCoroutine(PerformFlee(unit));
                    break;

                case BattleCommandType.UseItem:
                    yield return StartCoroutine(ExecuteUseItem(unit, cmd.bagSlot, cmd.target));
                    break;

                case BattleCommandType.Skill:
                {
                    SkillData skill = cmd.skill;
                    // A Skill command without a skill falls back to a plain attack on a random
                    // living enemy rather than failing.
                    if (skill == null)
                    {
                        var target = PickRandomAliveEnemy();
                        if (target != null)
                            yield return StartCoroutine(PerformAttack(unit, target, playerNormalSkillName, 1f, isEnemy: false));
                        break;
                    }
                    // Buff skills need no target and skip the required-buff check. MP is read from
                    // and deducted from GameManager.Instance.Player, not from the acting unit. A
                    // missing player counts as 0 MP, so any skill that costs MP fails.
                    if (skill.isBuff)
                    {
                        var playerForMp = GameManager.Instance != null ? GameManager.Instance.Player : null;
                        if (skill.mpCost > 0)
                        {
                            int mp = playerForMp != null ? playerForMp.currentMp : 0;
                            if (mp < skill.mpCost)
                            {
                                Log($"{unit.displayName} 魔法值不足（需要 {skill.mpCost}，当前 {mp}），【{skill.skillName}】施展失败！");
                                break;
                            }
                            // MP is only deducted at resolution. Selecting a skill during the
                            // command phase only compared the cost against the MP available at
                            // that moment.
                            playerForMp.currentMp = mp - skill.mpCost;
                            Log($"{unit.displayName} 消耗 {skill.mpCost} 点魔法值施展【{skill.skillName}】（剩余 {playerForMp.currentMp}）。");
                        }
                        yield return StartCoroutine(ExecuteBuffSkill(unit, skill));
                    }
                    else
                    {
                        // Targeting follows the same rule as the Attack case: dead or null targets
                        // are replaced at random, and the action is skipped if no enemy remains.
                        BattleEntity target = (cmd.target != null && cmd.target.IsAlive) ? cmd.target : PickRandomAliveEnemy();
                        if (target == null) yield break;
                        if (target != cmd.target)
                            Log($"{unit.displayName} 原定目标已倒下，改为对 {target.displayName} 使用【{skill.skillName}】！");
                        // 需要前置状态的技能：出手时身上已没有该状态 → 施展失败
                        if (!HasRequiredBuff(unit, skill))
                        {
                            // This runs before the mana deduction below, so a skill that fails
                            // this buff check costs no mana.
                            Log($"{unit.displayName} 身上已没有【{skill.requiredBuff.skillName}】状态，【{skill.skillName}】施展失败！");
                            break;
                        }
                        // 魔法值在结算阶段扣除
                        var playerForMp = GameManager.Instance != null ? GameManager.Instance.Player : null;
                        // The cost is checked again here because earlier actions this turn, by
                        // this unit or others sharing the same player MP, may have spent it. For
                        // example, 30 MP and two 20-cost skills: the first leaves 10, and the
                        // second fails.
                        if (skill.mpCost > 0)
                        {
                            int mp = playerForMp != null ? playerForMp.currentMp : 0;
                            if (mp < skill.mpCost)
                            {
                                Log($"{unit.displayName} 魔法值不足（需要 {skill.mpCost}，当前 {mp}），【{skill.skillName}】施展失败！");
                                break;
                            }
                            playerForMp.currentMp = mp - skill.mpCost;
                            Log($"{unit.displayName} 消耗 {skill.mpCost} 点魔法值施展【{skill.skillName}】（剩余 {playerForMp.currentMp}）。");
                        }
                        // Group skills split by isMagic. Magic hits every chosen target from where
                        // the caster stands, while physical group skills send clones. Both choose
                        // their extra targets themselves from the main target.
                        if (skill.isGroupAttack)
                            yield return StartCoroutine(skill.isMagic
                                ? PerformMagicAoeAttack(unit, target, skill)
                                : PerformGroupAttack(unit, target, skill));
                        else
                        {
                            // The hit count is rolled once here and passed to PerformAttack, which
                            // treats any value below 1 as 1.
                            int hits = skill.GetActualHitCount();
                            if (skill.useRandomHitCount)
                                Log($"{skill.skillName} 本次连打 {hits} 次！");
                            yield return StartCoroutine(PerformAttack(unit, target, skill.skillName,
                                skill.powerMultiplier, isEnemy: false, isMagic: skill.isMagic, hitCount: hits,
                                vanishAfterHit: false, silentLog: false, skill: skill));
                        }
                    }
                    break;
                }
            }
        }

        /// <summary>逃跑：成败在结算阶段判定。</summary>
        IEnumerator PerformFlee(BattleEntity unit)
        {
            // The flee sound plays before the roll, so it is heard on both success and failure.
            if (AudioManager.Instance != null)
                AudioManager.Instance.PlayFleeSound();   // 逃跑音效

            // With the default 0.5, a roll of 0.3 escapes; after the animation wait,
            // EndBattle(Flee) runs.
            if (UnityEngine.Random.value <= fleeSuccessRate)
            {
                Log(unit.displayName + " 逃跑成功！脱离了战斗！");

                // 播逃跑动作，播完才结束战斗
                unit.animator?.Play(BattleAction.Flee);
                yield return new WaitForSeconds(fleeAnimTime);

                // EndBattle sets battleEnded, so RunTurn's check right after this coroutine stops
                // the rest of the turn.
                EndBattle(BattleEndReason.Flee);
            }
            else
            {
                // A failed flee plays the animation without waiting, so only the actionGap in
                // RunTurn separates it from the next unit.
                Log(unit.displayName + " 逃跑失败！白白浪费了一个回合！");
                // 逃跑失败：原地播一下逃跑动作即可
                unit.animator?.Play(BattleAction.Flee);
            }
        }

        // ---------------- 怪物 AI（MonsterData 可选） ----------------
        IEnumerator EnemyAct(BattleEntity enemy)
        {
            // Phase changes to EnemyTurn for each enemy action. Player actions later in the same
            // resolution do not set it back.
            Phase = BattlePhase.EnemyTurn;
            OnPhaseChanged?.Invoke(Phase);

            var targets = GetAlive(Players);
            if (targets.Count == 0) yield break;

            // The target is chosen uniformly among living players when the enemy acts; enemies
            // have no stored command.
            BattleEntity target = targets[UnityEngine.Random.Range(0, targets.Count)];

            MonsterData md = enemy.monsterData;
            // With magicChance 0.3, a roll of 0.2 uses magicSkillName and magicMultiplier, while
            // 0.5 uses normalSkillName at 1x. Without monsterData, the enemy always makes a plain
            // 1x attack named 攻击.
            bool useMagic = md != null && UnityEngine.Random.value <= md.magicChance;
            string skillName = useMagic && md != null ? md.magicSkillName : md != null ? md.normalSkillName : "攻击";
            float mult = useMagic && md != null ? md.magicMultiplier : 1f;

            // Enemy magic still dashes to the target, because castMagicFx in PerformAttack is only
            // true for player magic.
            yield return StartCoroutine(PerformAttack(enemy, target, skillName, mult, isEnemy: true, isMagic: useMagic));
        }

        // ---------------- 回合顺序（按速度降序） ----------------
        List<BattleEntity> GetTurnOrder()
        {
            // Sorts descending by comparing b against a, so speeds 12, 20 and 8 come out as 20,
            // 12, 8. List.Sort is not stable, so units with equal speed have no fixed relative
            // order between turns.
            var list = new List<BattleEntity>();
            list.AddRange(GetAlive(Players));
            list.AddRange(GetAlive(Enemies));
            list.Sort((a, b) => b.speed.CompareTo(a.speed));   // 速度高的先行动
            return list;
        }

        /// <summary>玩家点了战场上的单位：
        /// - 选中技能 → 点敌方 = 确认目标
        /// - 选中道具 → 点我方 = 确认目标
        /// - 没有选中 → 点敌方 = 发起攻击</summary>
        public void OnUnitClicked(BattleEntity clicked)
        {
            // Selection state takes priority. While a skill is selected, clicks on allies are
            // swallowed instead of falling through to an attack. While an item is selected, clicks
            // on enemies are swallowed in the same way.
            if (battleEnded || clicked == null) return;

            // 选中技能：只有点敌方才确认
            if (selectedSkill != null)
            {
                if (clicked.side == BattleSide.Enemy)
                    ConfirmSkillTarget(clicked);
                return;
            }

            // 选中道具：只有点我方才确认
            if (selectingItemTarget)
            {
                if (clicked.side == BattleSide.Player)
                    ConfirmItemTarget(clicked);
                return;
            }

            // 没选中任何目标 + 点敌方 = 发起攻击
            if (clicked.side == BattleSide.Enemy)
                PlayerAttack(clicked);
        }

        /// <summary>玩家点击敌人发起攻击 —— 只下指令，不立刻执行。</summary>
        public void PlayerAttack(BattleEntity target)
        {
            // All three guards fail silently. Dead enemies and allies are simply ignored, with no
            // log line.
            if (!CanIssueCommand()) return;
            if (target == null || !target.IsAlive) return;
            if (target.side != BattleSide.Enemy) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Attack, target, -1, null));
        }

        /// <summary>玩家点"防御"按钮 —— 只下指令</summary>
        public void PlayerDefend()
        {
            // The selection is cancelled before the CanIssueCommand check, so pressing the button
            // always clears a pending item or skill even when no command is accepted.
            CancelTargetSelection();
            if (!CanIssueCommand()) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Defend, null, -1, null));
        }

        /// <summary>玩家点"逃跑"按钮 —— 只下指令</summary>
        public void PlayerFlee()
        {
            // Fleeing is only recorded here. The success roll happens when the unit's turn comes
            // in resolution, so faster enemies still act first.
            CancelTargetSelection();
            if (!CanIssueCommand()) return;
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Flee, null, -1, null));
        }

        // ---------------- 使用道具 ----------------

        /// <summary>玩家选道具 —— 进入"等下一次点击选我方目标"状态。
        /// 只有回血 / 回魔道具可在战斗中使用。</summary>
        public bool PlayerSelectItemTarget(int bagSlot)
        {
            // This only validates and marks the slot. The item is not consumed until
            // ExecuteUseItem runs during resolution.
            if (!CanIssueCommand()) return false;

            var player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (player == null) return false;

            PlayerItem bag = player.GetBagItem(bagSlot);
            if (bag == null || bag.count <= 0) return false;

            ItemData data = ItemData.FindById(bag.itemId);
            if (data == null) return false;

            // 战斗只接回血 / 回魔道具
            if (data.healAmount <= 0 && data.manaAmount <= 0)
            {
                // Items with neither a heal amount nor a mana amount are refused with a log line,
                // and no selection starts.
                Log("【" + data.itemName + "】在战斗中无法使用。");
                return false;
            }

            // Cancelling first clears any selected skill, so item and skill selection are never
            // active at the same time.
            CancelTargetSelection();
            selectedItemSlot = bagSlot;
            selectingItemTarget = true;
            OnTargetSelectionChanged?.Invoke(true);   // UI 标出可选目标
            Log("已选择【" + data.itemName + "】，请点击我方目标（右键取消）。");
            return true;
        }

        /// <summary>选中道具后点了我方单位：确认目标并下达使用道具指令。</summary>
        void ConfirmItemTarget(BattleEntity target)
        {
            // Dead allies pass these checks. ExecuteUseItem then consumes the item without any
            // effect.
            if (!selectingItemTarget) return;
            if (target == null || target.side != BattleSide.Player) return;

            // 只下指令 —— 真正使用道具的结算交给 ExecuteUseItem（结算阶段按速度执行）
            int slot = selectedItemSlot;
            // The slot is copied before cancelling, because CancelTargetSelection resets
            // selectedItemSlot to -1.
            CancelItemSelection();
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.UseItem, target, slot, null));
        }

        /// <summary>取消待用道具选中状态。</summary>
        public void CancelItemSelection()
        {
            // Despite the name, this also clears a selected skill, because it forwards to the
            // shared cancel.
            CancelTargetSelection();
        }

        /// <summary>取消任何"选中目标"状态（道具 / 技能），同时清空选中的格子和技能。</summary>
        public void CancelTargetSelection()
        {
            // The early return keeps OnTargetSelectionChanged(false) from firing when nothing was
            // selected.
            if (!selectingItemTarget && selectedSkill == null) return;
            // All three fields are reset together, so IsSelectingTarget and the Player* checks see
            // a consistent state afterwards.
            selectingItemTarget = false;
            selectedItemSlot = -1;
            selectedSkill = null;
            OnTargetSelectionChanged?.Invoke(false);
        }

        /// <summary>单位身上是否有技能要求的前置状态（技能没有要求时视为满足）。</summary>
        public static bool HasRequiredBuff(BattleEntity entity, SkillData skill)
        {
            // A skill with no required buff, a required skill with an empty id, or a null entity
            // counts as satisfied. Otherwise, requiredBuff.skillId must equal some buff's buffId.
            // ExecuteBuffSkill uses skillId as the buff id, or skillName when skillId is empty.
            if (entity == null || skill == null || skill.requiredBuff == null) return true;
            string id = skill.requiredBuff.skillId;
            if (string.IsNullOrEmpty(id)) return true;
            if (entity.buffs == null) return false;
            for (int i = 0; i < entity.buffs.Count; i++)
            {
                var b = entity.buffs[i];
                if (b != null && b.buffId == id) return true;
            }
            return false;
        }

        /// <summary>前置状态提示文案，UI 显示用。</summary>
        public static string GetRequiredBuffHint(SkillData skill)
        {
            // Returns an empty string when the skill has no requirement, so it reads as blank text
            // when shown.
            if (skill == null || skill.requiredBuff == null) return "";
            return "需要先施放【" + skill.requiredBuff.skillName + "】";
        }

        /// <summary>UI 检查 —— 判断技能现在能不能用。</summary>
        public bool CanUseSkillNow(SkillData skill, out string reason)
        {
            // MP is checked before the required buff, so when both fail the reason shows the MP
            // cost; for example, a cost of 20 with 15 MP yields 魔法 20. CanIssueCommand is not
            // consulted, so this can report true outside the command phase.
            reason = "";
            if (skill == null) { reason = "技能配置缺失"; return false; }
            var player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            int mp = player != null ? player.currentMp : 0;
            if (skill.mpCost > 0 && mp < skill.mpCost)
            {
                reason = $"魔法 {skill.mpCost}";
                return false;
            }
            if (!HasRequiredBuff(currentActor, skill))
            {
                reason = GetRequiredBuffHint(skill);
                return false;
            }
            return true;
        }

        /// <summary>让 UI 把提示写进战斗日志。</summary>
        public void NotifyPlayer(string msg)
        {
            // Null and empty messages are dropped, so nothing reaches OnLog in that case.
            if (!string.IsNullOrEmpty(msg)) Log(msg);
        }

        /// <summary>选中攻击技能，进入"等下一次点击选敌方目标"状态。</summary>
        /// <returns>false = 没法进入这个选中状态（魔法不够 / 缺前置状态 / 增益技能 / 不在下指令时机）。</returns>
        public bool PlayerSelectSkillTarget(SkillData skill)
        {
            // Buff skills are logged and refused here; they go through PlayerUseBuffSkill instead.
            // The MP and buff checks below match CanUseSkillNow, so the UI and this method agree
            // on what is usable.
            if (!CanIssueCommand()) return false;
            if (skill == null) return false;

            // 增益技能：直接用于自己，不需要选目标
            if (skill.isBuff)
            {
                Log($"【{skill.skillName}】是增益技能，直接对自己使用。");
                return false;
            }

            // 魔法值 / 前置状态校验（跟 CanUseSkillNow 同条件）；魔法值在结算阶段才扣
            var player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            int mp = player != null ? player.currentMp : 0;
            if (skill.mpCost > 0 && mp < skill.mpCost)
            {
                Log($"魔法值不足（需要 {skill.mpCost}，当前 {mp}），无法使用【{skill.skillName}】。");
                return false;
            }
            if (!HasRequiredBuff(currentActor, skill))
            {
                Log($"{GetRequiredBuffHint(skill)}，无法使用【{skill.skillName}】。");
                return false;
            }

            // Cancelling first ends any item selection, firing OnTargetSelectionChanged(false)
            // before the true below.
            CancelTargetSelection();
            // Setting selectedSkill is what makes IsSelectingSkillTarget true and routes the next
            // enemy click to ConfirmSkillTarget.
            selectedSkill = skill;
            OnTargetSelectionChanged?.Invoke(true);   // UI 标出可选目标
            Log($"已选择【{skill.skillName}】，请点击敌方目标（右键取消）。");
            return true;
        }

        /// <summary>玩家点增益技能直接对自己使用 —— 只下指令；魔法值在结算阶段扣除。</summary>
        public bool PlayerUseBuffSkill(SkillData skill)
        {
            // Unlike attack skills, no required-buff check is made here. The command's target is
            // the acting unit itself.
            if (!CanIssueCommand()) return false;
            if (skill == null || !skill.isBuff) return false;

            // 魔法不足时不下指令
            var player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            int mp = player != null ? player.currentMp : 0;
            if (skill.mpCost > 0 && mp < skill.mpCost)
            {
                Log($"魔法值不足（需要 {skill.mpCost}，当前 {mp}），无法使用【{skill.skillName}】。");
                return false;
            }

            CancelTargetSelection();
            // Because the skill is submitted directly, there is no selection step and no click is
            // needed.
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Skill, currentActor, -1, skill));
            return true;
        }

        /// <summary>选中技能后点了敌方：确认目标 —— 只下指令。</summary>
        void ConfirmSkillTarget(BattleEntity target)
        {
            // The skill is copied before cancelling, because CancelTargetSelection sets
            // selectedSkill to null.
            if (selectedSkill == null) return;
            if (target == null || target.side != BattleSide.Enemy) return;

            SkillData skill = selectedSkill;
            CancelTargetSelection();
            SubmitCommand(new BattleCommand(currentActor, BattleCommandType.Skill, target, -1, skill));
        }

        /// <summary>使用道具（结算阶段按速度执行）：消耗道具 + 回复 + 日志 + 特效，再等 itemAnimTime。</summary>
        IEnumerator ExecuteUseItem(BattleEntity unit, int bagSlot, BattleEntity target)
        {
            // Everything is read from the bag again at resolution. If two units chose the same
            // slot holding one item, the first consumes it and the second only logs that it is
            // gone.
            var player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (player == null) yield break;

            PlayerItem bag = player.GetBagItem(bagSlot);
            if (bag == null || bag.count <= 0)
            {
                Log(unit.displayName + " 想用的道具已经没有了。");
                yield break;
            }

            ItemData data = ItemData.FindById(bag.itemId);
            if (data == null) yield break;

            // A null target ends the routine before any item is consumed or any animation plays.
            if (target == null) yield break;   // 安全兜底

            int recovered = 0;
            // An item with both a heal and a mana amount restores HP only, because the HP branch
            // is tested first. isMana also decides which effect plays below.
            bool isMana = data.healAmount <= 0;  // 生命优先；魔药只有回魔
            // Using an item on a fallen target still consumes it further down, and only a log line
            // results.
            if (!target.IsAlive)
            {
                Log(unit.displayName + " 对倒下的 " + target.displayName + " 使用了【" + data.itemName + "】，白喝了。");
            }
            else if (data.healAmount > 0)
            {
                // Heal's return value is taken as the HP actually gained; 0 is reported as already
                // full.
                recovered = target.Heal(data.healAmount);
                if (recovered > 0)
                    Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，生命 +{recovered}！");
                else
                    Log(unit.displayName + " 对 " + target.displayName + " 使用了【" + data.itemName + "】，生命已满，白喝了。");
            }
            else
            {
                // 回魔只对关联了玩家数据的单位生效
                var linked = target.linkedPlayer;
                // Mana is stored on the linked player data, not on the battle unit, so units
                // without linkedPlayer cannot gain it.
                if (linked == null)
                {
                    Log(unit.displayName + " 对 " + target.displayName + " 使用了【" + data.itemName + "】，对方没有法力，白喝了。");
                }
                else
                {
                    int before = linked.currentMp;
                    // With 40 of 50 MP and a 30-point potion, MP becomes 50 and recovered is 10.
                    // The difference, not manaAmount, is what the log and OnRecovered report.
                    linked.currentMp = Mathf.Min(linked.MaxMp, linked.currentMp + data.manaAmount);
                    recovered = linked.currentMp - before;
                    if (recovered > 0)
                        Log($"{unit.displayName} 对 {target.displayName} 使用了【{data.itemName}】，魔法 +{recovered}！");
                    else
                        Log(unit.displayName + " 对 " + target.displayName + " 使用了【" + data.itemName + "】，魔法已满，白喝了。");
                }
            }

            // 消耗 1 个道具，用完清空格子
            bag.count--;
            // One item is consumed whether or not anything was recovered. The slot is cleared once
            // the count reaches zero.
            if (bag.count <= 0) player.ClearBagSlot(bagSlot);

            // 确实恢复了才通知 UI 浮字
            if (recovered > 0) OnRecovered?.Invoke(target, recovered, isMana);

            // The animation and effects start after the numbers have already been applied and
            // reported. The wait below only holds the turn until they finish.
            unit.animator?.Play(BattleAction.Skill);   // 用药动作（借用施法动作，以后有专门动作再换）
            PlaySfx(unit, BattleSfxType.Cast);
            SpawnCastEffect(unit);                     // 施法者身上冒施法特效（按角色配置）
            if (isMana) SpawnManaEffect(target);       // 回蓝特效
            else SpawnHealEffect(target);              // 回血特效

            // 等动作播完再结束
            yield return new WaitForSeconds(itemAnimTime);

            // Facing is restored even though nothing here turned the unit, which leaves the sprite
            // at its default direction.
            RestoreFacing(unit);
            unit.animator?.Play(BattleAction.Idle);
        }

        // ---------------- 增益技能（buff / 状态图标） ----------------
        /// <summary>增益技能：给自己挂一个可计时的 BattleBuff（物理 / 法术伤害 +N%，持续若干回合），不冲刺、不扣血。
        /// 施加当回合计第 1 回合。</summary>
        IEnumerator ExecuteBuffSkill(BattleEntity unit, SkillData skill)
        {
            // MP was already deducted in ExecutePlayerCommand, so this routine only applies and
            // shows the buff.
            unit.animator?.Play(BattleAction.Skill);
            PlaySfx(unit, BattleSfxType.Cast);
            SpawnCastEffect(unit);     // 施法者身上冒施法特效（按角色配置）

            // The buff id falls back to skillName when skillId is empty, and the duration is at
            // least 1. A buffDurationTurns of 0 or less still produces a one-turn buff.
            var buff = new BattleBuff(string.IsNullOrEmpty(skill.skillId) ? skill.skillName : skill.skillId, skill.skillName, skill.buffIcon,
                skill.buffPhysDamagePct, skill.buffMagicDamagePct, Mathf.Max(1, skill.buffDurationTurns));
            unit.ApplyBuff(buff);

            // With 0.25 and 0.1, the text becomes 物理伤害 +25%，法术伤害 +10%. If both values are 0 or
            // below, the string stays empty.
            string pct = "";
            if (skill.buffPhysDamagePct > 0f) pct += $"物理伤害 +{Mathf.RoundToInt(skill.buffPhysDamagePct * 100f)}%";
            if (skill.buffMagicDamagePct > 0f)
            {
                if (pct.Length > 0) pct += "，";
                pct += $"法术伤害 +{Mathf.RoundToInt(skill.buffMagicDamagePct * 100f)}%";
            }
            Log($"{unit.displayName} 获得【{skill.skillName}】{pct}，持续 {buff.remainingTurns} 回合（施加当回合算第 1 回合）。");

            // Nothing checks whether the battle ended during this wait; RunTurn checks right after
            // this routine returns.
            yield return new WaitForSeconds(itemAnimTime);   // 动作时长沿用 itemAnimTime

            unit.animator?.Play(BattleAction.Idle);
        }

        // ---------------- 攻击表现（冲锋 → 受击 → 死亡）----------------

        /// <summary>攻击流程（冲刺 / 出招 / 受击 / 死亡 / 跑回）。
        /// hitCount：连击段数 —— 每段各自判定暴击、各自打出伤害，段间短暂顿挫。
        /// vanishAfterHit：分身专用 —— 打完停留 cloneVanishDelay 后消失，不跑回。
        /// silentLog：分身专用 —— 不刷出招日志。</summary>
        IEnumerator PerformAttack(BattleEntity attacker, BattleEntity target, string skillName,
                                  float powerMultiplier, bool isEnemy, bool isMagic = false, int hitCount = 1,
                                  bool vanishAfterHit = false, bool silentLog = false, SkillData skill = null)
        {
            // --- 记住出发站位 ---
            Vector3 startPos = (attacker.body != null && attacker.originPos != Vector3.zero)
                ? attacker.originPos
                : (attacker.body != null ? attacker.body.transform.position : Vector3.zero);

            // startPos treats an originPos of exactly Vector3.zero as unset and uses the current
            // position instead. Only enemies are turned toward their target; player units keep
            // their default facing.
            if (isEnemy) FaceTarget(attacker, target);

            // 普通攻击 / 物理技能：冲到目标面前再打。
            // 玩家魔法：原地施法，命中特效爆在【受击方】身上。
            bool castMagicFx = isMagic && !isEnemy;
            // Player magic is cast in place. Enemy magic and all physical attacks dash. If either
            // body is missing, the attack plays without moving.
            if (!castMagicFx && attacker.body != null && target.body != null)
            {
                Vector3 standPos = GetAttackStandPos(attacker, target);
                // 落点往敌人一侧（玩家向右 / 敌方向左）额外偏移
                if (!isEnemy) standPos.x += playerAttackOffsetX;
                else standPos.x -= enemyAttackOffsetX;
                // The stand point for a target at (10, 0) and an attacker at (0, 0) is (8.5, 0). A
                // player attacker then adds playerAttackOffsetX to x.
                yield return StartCoroutine(MoveTo(attacker, standPos, dashDuration));   // 冲到目标面前
            }

            // Hit counts below 1 are raised to 1, so a single hit always happens.
            int hits = Mathf.Max(1, hitCount);
            for (int hit = 0; hit < hits; hit++)
            {
                // Between hits, the loop stops early if the target has died. A 3-hit combo that
                // kills on hit 2 skips hit 3.
                if (hit > 0)
                {
                    // 连击：目标已死就不打后面几段；每段之间顿一下
                    if (!target.IsAlive) break;
                    yield return new WaitForSeconds(comboGap);
                }

                // --- 攻击动作 ---
                attacker.animator?.Play(isMagic ? BattleAction.Skill : BattleAction.Attack);
                // The animation replays on every hit, but the cast effect appears only on the
                // first.
                if (isMagic && hit == 0)
                    SpawnCastEffect(attacker);   // 施法特效出在【自己】身上（多段只出一次）
                if (!silentLog)
                {
                    if (hit == 0)
                        Log(attacker.displayName + " 使用了【" + skillName + "】！");
                    else
                        Log(isMagic
                            ? $"{attacker.displayName} 的【{skillName}】第 {hit + 1} 次！"
                            : $"{attacker.displayName} 的【{skillName}】第 {hit + 1} 击！");
                }

                // 喊招 + 出招音效
                PlaySfx(attacker, BattleSfxType.Shout);
                PlaySfx(attacker, isMagic ? BattleSfxType.Cast : BattleSfxType.Swing);

                // --- 等攻击动作播完再结算伤害 ---
                // 攻击者没动作（如静态怪物）时不傻等满时长，改短停顿 noAnimHitDelay
                float hitDelay = attacker.animator != null ? (isEnemy ? enemyHitAnimTime : attackAnimTime)
                               : noAnimHitDelay;
                // The per-hit wait is attackAnimTime (0.9) for an animated player,
                // enemyHitAnimTime (0.6) for an animated enemy, or noAnimHitDelay (0.2) for either
                // without an animator. A 3-hit player combo therefore spends 0.9 + 0.25 + 0.9 +
                // 0.25 + 0.9 seconds on these waits.
                yield return new WaitForSeconds(hitDelay);

                // --- 魔法表现：命中特效爆在【受击方】身上，等它播一会儿再扣血
                if (castMagicFx)
                {
                    SpawnSpellHitEffect(target, skill, out float fxDelay);
                    // This waits the delay resolved for this skill, so a per-skill hit delay can
                    // lengthen or shorten each magic hit.
                    yield return new WaitForSeconds(fxDelay);
                }
                // Checked after the waits, because a parallel coroutine such as another clone may
                // have killed the target in the meantime.
                if (!target.IsAlive) break;

                // --- 伤害计算 ---
                bool crit = attacker.critChance > 0f && UnityEngine.Random.value <= attacker.critChance;
                float critMult = crit ? BattleEntity.CRIT_MULTIPLIER : 1f;
                // 普通攻击 / 物理技能 用 attack + 物理倍率，魔法技能 用 magicAttack + 魔法倍率
                float dmgMult = isMagic ? attacker.GetMagicDamageMultiplier() : attacker.GetPhysDamageMultiplier();
                // With attack 50, powerMultiplier 1.5, a physical multiplier of 1.2 and no crit:
                // 50 × 1.5 × 1.2 = 90 raw. TakeDamage then turns that into the amount that is
                // logged.
                int raw = Mathf.RoundToInt((isMagic ? attacker.magicAttack : attacker.attack) * powerMultiplier * dmgMult * critMult);

                // --- 受伤 ---
                int actual = target.TakeDamage(raw, isMagic);
                string critText = crit ? "（暴击！）" : "";
                // These tags are read right after TakeDamage, so lastHitBlocked describes this
                // hit.
                string defText = target.isDefending ? "（防御减伤）" : "";
                string blkText = target.lastHitBlocked ? "（格挡！）" : "";
                Log($"{target.displayName} 受到 {actual} 点伤害！{critText}{defText}{blkText}");
                PlaySfx(target, BattleSfxType.Hurt);
                // 受击特效只在非魔法表现时播（魔法已有命中特效）
                if (!castMagicFx) SpawnHitEffect(target);
                OnDamageDealt?.Invoke(target, actual, crit);
            }

            // 分身：打完停留一会儿就消失，不跑回
            if (vanishAfterHit)
            {
                // The clone is destroyed and its body cleared before any death sequence, so
                // WaitHurtThenDie has nothing to move. Returning here skips CheckResult;
                // PerformGroupAttack calls it after all clones finish.
                if (cloneVanishDelay > 0) yield return new WaitForSeconds(cloneVanishDelay);
                if (attacker.body != null) UnityEngine.Object.Destroy(attacker.body.gameObject);
                attacker.body = null;
                if (!target.IsAlive) { Log(target.displayName + " 倒下了！"); yield return StartCoroutine(WaitHurtThenDie(target, attacker, startPos, attackerReturns: false)); }  // 分身不跑回（已消失）
                yield break;
            }

            // A kill hands the attacker's return dash to WaitHurtThenDie, where it runs alongside
            // the death animation. Otherwise there is a 0.4-second pause before a separate dash
            // back.
            if (!target.IsAlive)
            {
                Log(target.displayName + " 倒下了！");
                yield return StartCoroutine(WaitHurtThenDie(target, attacker, startPos));
            }
            else
            {
                // 打完停顿一下再回头
                yield return new WaitForSeconds(0.4f);

                // --- 跑回站位（魔法是原地放，不跑） ---
                if (attacker.body != null && !castMagicFx)
                    yield return StartCoroutine(MoveTo(attacker, startPos, dashDuration));
            }

            // Facing and the Idle animation are reset after both the kill path and the return
            // path.
            RestoreFacing(attacker);
            attacker.animator?.Play(BattleAction.Idle);

            // Each single-target attack checks for victory or defeat itself, so the battle can end
            // in the middle of a turn.
            CheckResult();
        }

        /// <summary>群攻技能（分身同时出手）：
        ///   主目标 + 随机挑其他存活敌方，总数不超过 targetCount → 每个目标变出一个玩家分身，
        ///   各自冲向目标并同时结算；分身打完攻击动作就消失，本体原地施放。</summary>
        IEnumerator PerformGroupAttack(BattleEntity unit, BattleEntity target, SkillData skill)
        {
            // The main target always comes first. Others are taken from a Fisher-Yates shuffle of
            // the remaining living enemies. With targetCount 3 and 5 living enemies, n is 3: the
            // main target plus the first 2 shuffled others. A targetCount of 0 still yields the
            // main target, because it is added before the cap.
            var alive = GetAlive(Enemies);
            var targets = new List<BattleEntity>();
            if (target != null && target.IsAlive) targets.Add(target);

            // 其他敌方从剩余敌人池里 Fisher-Yates 洗牌抽，避免只打队尾的偏差
            var otherPool = new List<BattleEntity>();
            for (int i = 0; i < alive.Count; i++)
                if (alive[i] != target) otherPool.Add(alive[i]);
            // Each step swaps position i with a random index from 0 to i inclusive. The i + 1 is
            // needed because the int Random.Range excludes its upper bound.
            for (int i = otherPool.Count - 1; i > 0; i--)
            {
                int r = UnityEngine.Random.Range(0, i + 1);
                var t = otherPool[i]; otherPool[i] = otherPool[r]; otherPool[r] = t;
            }
            int n = Mathf.Min(skill.targetCount, alive.Count);
            for (int i = 0; i < otherPool.Count && targets.Count < n; i++)
                targets.Add(otherPool[i]);

            if (targets.Count == 0) yield break;   // 没有可打的目标
            Log($"{unit.displayName} 施展【{skill.skillName}】，{targets.Count} 个分身同时攻击 {targets.Count} 个目标！");

            // --- 分身从本体身旁弹出 ---
            var clones = new List<BattleEntity>();
            // Clones spawn relative to the body's current position, or to originPos when there is
            // no body.
            Vector3 basePos = unit.body != null ? unit.body.transform.position : unit.originPos;
            for (int i = 0; i < targets.Count; i++)
            {
                var clone = CreateClone(unit, basePos, i);
                // Cloning fails only when the owner has no body. The loop then stops, so some
                // targets get no clone.
                if (clone == null) break;
                clones.Add(clone);
            }

            unit.animator?.Play(BattleAction.Skill);
            PlaySfx(unit, BattleSfxType.Cast);
            // This counts clones, not targets. Each CloneStrike's finally block decrements it, and
            // WaitUntil resumes once it reaches zero, which is immediately when no clone was made.
            int pending = clones.Count;
            for (int i = 0; i < clones.Count; i++)
            {
                var clone = clones[i];
                var t = targets[i];
                // All clones start in the same frame and strike in parallel. Each clone is paired
                // with the target at the same index.
                StartCoroutine(CloneStrike(clone, t, skill, () => pending--));
            }

            // 本体施法 + 等分身打完
            yield return new WaitForSeconds(attackAnimTime);
            // The real unit returns to Idle after attackAnimTime, while its clones may still be
            // striking.
            unit.animator?.Play(BattleAction.Idle);
            yield return new WaitUntil(() => pending <= 0);

            // Checked once after every clone has finished, because the clones' own PerformAttack
            // calls skip CheckResult.
            CheckResult();
        }

        /// <summary>从本体复制出一个分身（复制渲染外观与战斗数值，去掉点击和碰撞组件）。</summary>
        BattleEntity CreateClone(BattleEntity owner, Vector3 basePos, int index)
        {
            // Instantiate copies the owner's body, including its current sprite state, at an
            // offset from basePos.
            if (owner == null || owner.body == null) return null;

            Vector3 pos = basePos + CloneOffset(index);
            GameObject clone = UnityEngine.Object.Instantiate(owner.body.gameObject, pos, Quaternion.identity);
            // CleanupClones finds leftover clones by exactly this name.
            clone.name = "PlayerClone";

            // 去掉无关 Component，避免分身能被点击 / 有碰撞
            var clickHandler = clone.GetComponent<BattleUnitClickHandler>();
            // Object.Destroy takes effect only at the end of the frame, so each component is also
            // disabled to stop it from reacting in between.
            if (clickHandler != null) { clickHandler.enabled = false; UnityEngine.Object.Destroy(clickHandler); }
            var collider = clone.GetComponent<BoxCollider2D>();
            if (collider != null) { collider.enabled = false; UnityEngine.Object.Destroy(collider); }
            var spr = clone.GetComponent<SpriteRenderer>();
            // The clone's colour is reset to white, undoing any tint the owner carried.
            if (spr != null) spr.color = Color.white;   // 颜色恢复为原色

            // The clone gets the owner's stats and the owner's buffs collection, so damage
            // multipliers match the owner's. It is never added to Players, so it has no turn and
            // no part in victory checks.
            return new BattleEntity(owner.displayName + "·分身", BattleSide.Player,
                owner.maxHp, owner.attack, owner.defense, owner.magicDefense, owner.speed)
            {
                magicAttack  = owner.magicAttack,
                critChance   = owner.critChance,
                blockChance  = owner.blockChance,
                characterId  = owner.characterId,
                buffs        = owner.buffs,
                body         = clone,
                animator     = clone.GetComponent<SpriteAnimator>(),
                sprite       = spr,
                originPos    = clone.transform.position,
                defaultFlipX = spr != null && spr.flipX,
            };
        }

        /// <summary>分身相对本体的偏移：依次向左排开，上下交替错开。</summary>
        static Vector3 CloneOffset(int index)
        {
            // 偶数下标偏上，奇数下标偏下
            float sign = index % 2 == 0 ? 1f : -1f;
            // Index 0 gives (-5, 3.5), index 1 gives (-9, -3.5) and index 2 gives (-13, 3.5): the
            // clones step 4 units further left each time and alternate above and below.
            return new Vector3(-5f - 4f * index, sign * 3.5f, 0f);
        }

        /// <summary>单个分身的完整出手：攻击一次目标，结束后（包括被中断时）销毁分身并通知调用方。</summary>
        System.Collections.IEnumerator CloneStrike(BattleEntity clone, BattleEntity target, SkillData skill, System.Action onDone)
        {
            try
            {
                // Each clone rolls its own hit count, so clones of one skill may strike a
                // different number of times.
                int hits = skill.GetActualHitCount();
                yield return StartCoroutine(PerformAttack(clone, target, skill.skillName, skill.powerMultiplier,
                    isEnemy: false, isMagic: skill.isMagic, hitCount: hits,
                    vanishAfterHit: true, silentLog: true, skill: skill));
            }
            finally
            {
                // 无论正常结束还是被打断，都清掉分身
                if (clone != null && clone.body != null) UnityEngine.Object.Destroy(clone.body.gameObject);
                // The finally block runs when the attack finishes, guaranteeing that the pending
                // counter in PerformGroupAttack is decremented for this clone.
                onDone?.Invoke();
            }
        }

        /// <summary>魔法 AOE 群体技能：
        /// 主目标 + 随机挑其他敌方（Fisher-Yates 洗牌），总数不超过 targetCount，
        /// 每个目标身上各爆一次法术命中特效并结算伤害。</summary>
        IEnumerator PerformMagicAoeAttack(BattleEntity unit, BattleEntity target, SkillData skill)
        {
            // Target selection is the same as in PerformGroupAttack: the main target first, then
            // shuffled others up to min(targetCount, living enemies).
            var alive = GetAlive(Enemies);
            var targets = new List<BattleEntity>();
            if (target != null && target.IsAlive) targets.Add(target);

            // 随机挑其他敌方对象（洗牌避免偏向队列尾部）
            var otherPool = new List<BattleEntity>();
            for (int i = 0; i < alive.Count; i++)
                if (alive[i] != target) otherPool.Add(alive[i]);
            for (int i = otherPool.Count - 1; i > 0; i--)
            {
                int r = UnityEngine.Random.Range(0, i + 1);
                var t = otherPool[i]; otherPool[i] = otherPool[r]; otherPool[r] = t;
            }
            int n = Mathf.Min(skill.targetCount, alive.Count);
            for (int i = 0; i < otherPool.Count && targets.Count < n; i++)
                targets.Add(otherPool[i]);

            if (targets.Count == 0) yield break;   // 没有可打的目标

            Log($"{unit.displayName} 施展【{skill.skillName}】，{targets.Count} 个目标同时被命中！");
            unit.animator?.Play(BattleAction.Skill);
            PlaySfx(unit, BattleSfxType.Shout);
            PlaySfx(unit, BattleSfxType.Cast);
            SpawnCastEffect(unit);             // 施法特效出在施法者身上
            // The caster's animation plays in full before any target is hit; the caster never
            // moves.
            yield return new WaitForSeconds(attackAnimTime);

            // 每个目标各自播一次法术命中特效 + 吃伤害
            int pending = targets.Count;
            // Every hit starts in the same frame. Each one waits its own resolved delay, so with
            // one skill all the hits land together.
            for (int i = 0; i < targets.Count; i++)
            {
                var t = targets[i];
                StartCoroutine(AoeHit(unit, t, skill, () => pending--));
            }

            // Resumes once every AoeHit has called its callback, including any death sequences
            // they waited for, and then checks the result once.
            yield return new WaitUntil(() => pending <= 0);
            CheckResult();
        }

        /// <summary>AOE 魔法命中 + 伤害：法术命中特效爆在受击方身上，先播效果 → 再扣血。</summary>
        IEnumerator AoeHit(BattleEntity caster, BattleEntity target, SkillData skill, System.Action onDone)
        {
            // Each target takes a single magic hit; there is no dash, no hit count and no ordinary
            // hit effect. Damage uses magicAttack, powerMultiplier, the magic multiplier and a
            // per-target crit roll.
            try
            {
                // 先爆效果——特效参数按这个技能解析（asset 自带优先，否则全局）
                SpawnSpellHitEffect(target, skill, out float delay);
                yield return new WaitForSeconds(delay);

                // 目标已倒下就不再结算
                if (!target.IsAlive) yield break;

                bool crit = caster.critChance > 0f && UnityEngine.Random.value <= caster.critChance;
                float critMult = crit ? BattleEntity.CRIT_MULTIPLIER : 1f;
                float dmgMult = caster.GetMagicDamageMultiplier();   // AOE 是魔法 → 只吃魔法倍率
                int raw = Mathf.RoundToInt(caster.magicAttack * skill.powerMultiplier * dmgMult * critMult);
                int actual = target.TakeDamage(raw, isMagic: true);
                string critText = crit ? "（暴击！）" : "";
                string defText = target.isDefending ? "（防御减伤）" : "";
                string blkText = target.lastHitBlocked ? "（格挡！）" : "";
                Log($"{target.displayName} 受到 {actual} 点伤害！{critText}{defText}{blkText}");
                PlaySfx(target, BattleSfxType.Hurt);
                OnDamageDealt?.Invoke(target, actual, crit);

                if (!target.IsAlive)
                {
                    Log(target.displayName + " 倒下了！");
                    // caster.originPos is passed only to fill the parameter; with attackerReturns
                    // false, no movement happens.
                    yield return StartCoroutine(WaitHurtThenDie(target, caster, caster.originPos, attackerReturns: false));  // 魔法原地放，不跑回
                }
            }
            finally
            {
                // Called in finally so the pending count still drops when the hit stops early, for
                // example on a target already dead.
                onDone?.Invoke();
            }
        }

        /// <summary>受击 → 死亡的播放与停顿（所有攻击路径共用）：
        /// 先等受击动画 hurtAnimTime，再播死亡动画；attackerReturns 时攻击者同时跑回 returnPos；
        /// 等死亡动画 dieAnimTime 和跑回完成后，再停 dieExtraDelay。</summary>
        IEnumerator WaitHurtThenDie(BattleEntity dead, BattleEntity attacker, Vector3 returnPos, bool attackerReturns = true)
        {
            // The Die animation starts only after the full hurt time, so the hurt animation that
            // TakeDamage's caller already played is not cut off.
            yield return new WaitForSeconds(hurtAnimTime);
            dead.animator?.Play(BattleAction.Die);
            PlaySfx(dead, BattleSfxType.Die);
            Coroutine backRoutine = null;
            // Clones and magic casters pass attackerReturns as false, and vanished clones have no
            // body, so in those cases nothing moves.
            if (attackerReturns && attacker.body != null)
                backRoutine = StartCoroutine(MoveTo(attacker, returnPos, dashDuration));   // 跑回站位，和死亡动画并行
            yield return new WaitForSeconds(dieAnimTime);
            // Yielding a Coroutine waits for it to finish. If the dash already ended during
            // dieAnimTime, this continues at once.
            if (backRoutine != null) yield return backRoutine;   // 等跑回来就位
            // 短暂停顿
            yield return new WaitForSeconds(dieExtraDelay);
        }

        // ---------------- 跑动工具 ----------------

        /// <summary>平滑移动某个单位到指定位置（SmoothStep 缓动）。</summary>
        IEnumerator MoveTo(BattleEntity entity, Vector3 dest, float duration)
        {
            // t advances by deltaTime / duration each frame, so a 0.5-second dash at 60 frames per
            // second takes about 30 frames. SmoothStep eases both the start and the end of the
            // move.
            if (entity.body == null) yield break;
            Transform tr = entity.body.transform;
            Vector3 from = tr.position;

            float t = 0f;
            while (t < 1f)
            {
                t += Time.deltaTime / Mathf.Max(0.01f, duration);
                tr.position = Vector3.Lerp(from, dest, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t)));
                yield return null;
            }
            // The final assignment snaps exactly onto dest, since the last frame's t can overshoot
            // before clamping.
            tr.position = dest;
        }

        /// <summary>计算攻击者冲到目标前面的站位（梦幻式：贴近目标）。</summary>
        Vector3 GetAttackStandPos(BattleEntity attacker, BattleEntity target)
        {
            // Target at (10, 0) and attacker at (0, 0): dir is (-10, 0), normalised to (-1, 0),
            // giving (10 - 1.5, 0) = (8.5, 0) with the default distance.
            Vector3 tp = target.body.transform.position;
            Vector3 dir = attacker.body.transform.position - tp;
            dir.z = 0;
            // Coincident positions would normalise to zero, so the direction is forced to the
            // right in that case.
            if (dir.sqrMagnitude < 0.001f) dir = Vector3.right;
            return tp + dir.normalized * attackStandDistance;
        }

        /// <summary>让攻击者朝向目标（只用 flipX，不用 localScale）。</summary>
        void FaceTarget(BattleEntity attacker, BattleEntity target)
        {
            // Only the horizontal difference matters: a target to the left sets flipX to true, and
            // one to the right or level sets it to false.
            if (attacker.sprite == null || attacker.body == null || target.body == null) return;
            float dir = target.body.transform.position.x - attacker.body.transform.position.x;
            // Sprite 本体朝右为 flipX=false，朝左为 flipX=true
            attacker.sprite.flipX = dir < 0;
        }

        /// <summary>恢复默认朝向。</summary>
        void RestoreFacing(BattleEntity attacker)
        {
            // defaultFlipX is the unit's resting facing. For clones, CreateClone copies it from
            // the cloned sprite.
            if (attacker.sprite != null)
                attacker.sprite.flipX = attacker.defaultFlipX;
        }

        // ---------------- 胜负 ----------------
        void CheckResult()
        {
            // Enemies are checked first, so if both sides are wiped together the result is
            // Victory.
            if (battleEnded) return;

            bool enemiesDead = GetAlive(Enemies).Count == 0;
            bool playersDead = GetAlive(Players).Count == 0;

            if (enemiesDead) EndBattle(BattleEndReason.Victory);
            else if (playersDead) EndBattle(BattleEndReason.Defeat);
        }

        /// <summary>结束战斗：不碰场景，只把结果通过 OnBattleEnd 报给外层。</summary>
        void EndBattle(BattleEndReason reason)
        {
            // Guards repeated calls from parallel AoeHit or clone coroutines and from a flee.
            if (battleEnded) return;   // 防止重复结束（群攻时可能重复触发胜负）
            battleEnded = true;
            // Clears any item or skill selection, because it forwards to CancelTargetSelection.
            CancelItemSelection();  // 取消待用道具 / 技能选中
            // Clones still on screen, such as those mid-strike when the battle ends, are removed
            // by name.
            CleanupClones();   // 没被 CloneStrike 回收的分身也要清掉

            switch (reason)
            {
                case BattleEndReason.Victory:
                    Phase = BattlePhase.Victory;
                    Log("战斗胜利！");
                    break;
                case BattleEndReason.Defeat:
                    Phase = BattlePhase.Defeat;
                    Log("战斗失败...");
                    break;
                case BattleEndReason.Flee:
                    Phase = BattlePhase.Start;   // 逃跑不算输赢
                    Log("成功脱离战斗，返回地图...");
                    break;
            }

            OnPhaseChanged?.Invoke(Phase);
            // OnPhaseChanged fires immediately, but OnBattleEnd waits one frame in DelayedEnd.
            StartCoroutine(DelayedEnd(reason));
        }

        IEnumerator DelayedEnd(BattleEndReason reason)
        {
            // 等一帧再通知外层
            yield return null;
            // OnBattleEnd is a plain delegate property rather than an event, so outside code can
            // replace the handler instead of only adding to it.
            OnBattleEnd?.Invoke(reason);
        }

        List<BattleEntity> GetAlive(List<BattleEntity> list)
        {
            // A new list is built on every call, so callers can index or change it without
            // affecting Players or Enemies.
            var r = new List<BattleEntity>();
            foreach (var e in list) if (e.IsAlive) r.Add(e);
            return r;
        }

        // ---------------- 战斗音效辅助 ----------------

        /// <summary>按单位的音色（角色 id / 怪物名）转交给 AudioManager.PlayBattleSfx 播放。</summary>
        void PlaySfx(BattleEntity unit, BattleSfxType type)
        {
            // A null unit sends character id -1 and no monster name. Units without monsterData
            // also send no name.
            if (AudioManager.Instance == null) return;
            AudioManager.Instance.PlayBattleSfx(
                unit != null ? unit.GetSfxCharacterId() : -1,
                unit != null && unit.monsterData != null ? unit.monsterData.monsterName : null,
                type);
        }

        /// <summary>受击特效 —— 出在挨打者身上，自动销毁。控制器留空时不播，不报错。</summary>
        void SpawnHitEffect(BattleEntity target)
        {
            // The effect appears at the body's position when it is spawned and does not follow the
            // unit afterwards.
            if (hitEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(hitEffectController, target.body.transform.position,
                hitEffectDuration, hitEffectOrder, hitEffectOffsetY, hitEffectScale);
        }

        /// <summary>法术命中特效（全局默认参数）—— 爆在受击角色身上。控制器留空时不播。</summary>
        void SpawnSpellHitEffect(BattleEntity target)
        {
            // Passing null for the skill selects the global controller and parameters; the
            // resolved delay is discarded.
            SpawnSpellHitEffect(target, null, out _);
        }

        /// <summary>法术命中特效（技能上下文版本），参数由 ResolveHitEffectParams 解析；
        /// delay 返回特效出现后到扣血的等待时间。</summary>
        void SpawnSpellHitEffect(BattleEntity target, SkillData skill, out float delay)
        {
            // Parameters are resolved before the null checks, so the out delay is valid even when
            // nothing is spawned.
            ResolveHitEffectParams(skill, out var ctrl, out float duration, out float offsetY, out float scale, out delay);
            if (ctrl == null) return;
            if (target == null || target.body == null) return;

            SpawnEffectCore(ctrl, target.body.transform.position,
                duration, spellHitEffectOrder, offsetY, scale);
        }

        /// <summary>法术命中特效参数解析：
        ///   素材：技能 asset 填了控制器就用它，否则用全局控制器；
        ///   时长 / 偏移 / 缩放 / 延迟：技能开了 useCustomHitEffectParams 用技能的，否则用全局的。</summary>
        void ResolveHitEffectParams(SkillData skill, out RuntimeAnimatorController ctrl, out float duration,
                                    out float offsetY, out float scale, out float delay)
        {
            // The controller and the numeric parameters are resolved independently. A skill with
            // its own controller but useCustomHitEffectParams off uses that controller with the
            // global duration, offset, scale and delay.
            bool customized = skill != null && skill.useCustomHitEffectParams;
            ctrl     = (skill != null && skill.hitEffectController != null) ? skill.hitEffectController : spellHitEffectController;
            duration = customized ? skill.hitEffectDuration : spellHitEffectDuration;
            offsetY  = customized ? skill.hitEffectOffsetY   : spellHitEffectOffsetY;
            scale    = customized ? skill.hitEffectScale     : spellHitEffectScale;
            delay    = customized ? skill.hitEffectDelay     : spellHitEffectDelay;
        }

        /// <summary>回血特效 —— 用药回血时出在目标身上，自动销毁。控制器留空时不播，不报错。</summary>
        void SpawnHealEffect(BattleEntity target)
        {
            // Same pattern as the hit effect, using the heal block's values.
            if (healEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(healEffectController, target.body.transform.position,
                healEffectDuration, healEffectOrder, healEffectOffsetY, healEffectScale);
        }

        /// <summary>回蓝特效 —— 用药回蓝时出在目标身上，自动销毁。控制器留空时不播，不报错。</summary>
        void SpawnManaEffect(BattleEntity target)
        {
            // Same pattern again, using the mana block's values.
            if (manaEffectController == null) return;
            if (target == null || target.body == null) return;
            SpawnEffectCore(manaEffectController, target.body.transform.position,
                manaEffectDuration, manaEffectOrder, manaEffectOffsetY, manaEffectScale);
        }

        /// <summary>战斗结束时清掉场上所有残留的分身。</summary>
        void CleanupClones()
        {
            // Passing true includes inactive objects. Any object named PlayerClone is destroyed,
            // whatever created it.
            var all = UnityEngine.Object.FindObjectsOfType<GameObject>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].name == "PlayerClone")
                    UnityEngine.Object.Destroy(all[i]);
        }

        /// <summary>施法特效 —— 施法者身上播角色专属施法特效（按 characterId 0/1/2 选控制器和时长）。
        /// 只对关联了玩家数据的单位生效；控制器留空时不播，不报错。</summary>
        void SpawnCastEffect(BattleEntity caster)
        {
            // The character id comes from linkedPlayer, not from the battle unit's own
            // characterId, so units without linked player data never show a cast effect.
            if (caster == null || caster.linkedPlayer == null || caster.body == null) return;
            var p = caster.linkedPlayer;
            RuntimeAnimatorController ctrl;
            float dur;
            switch (p.characterId)
            {
                case 0:  ctrl = castEffectController1; dur = castEffectDuration1; break;   // 角色1 = 男孩
                case 1:  ctrl = castEffectController2; dur = castEffectDuration2; break;   // 角色2 = 女孩
                case 2:  ctrl = castEffectController3; dur = castEffectDuration3; break;   // 角色3 = 小孩
                default: return;   // 未知 id 不播
            }
            if (ctrl == null) return;
            SpawnEffectCore(ctrl, caster.body.transform.position,
                dur, castEffectOrder, castEffectOffsetY, castEffectScale);
        }

        /// <summary>战斗特效播放核心：在指定位置生成一个带动画的空物体，duration 秒后销毁。</summary>
        void SpawnEffectCore(RuntimeAnimatorController ctrl, Vector3 pos, float duration, int order, float offsetY, float scale)
        {
            // The object starts with an empty SpriteRenderer; the Animator driven by ctrl supplies
            // its frames.
            var go = new GameObject("BattleEffect");
            go.transform.position = pos + new Vector3(0, offsetY, 0);
            go.transform.localScale = Vector3.one * scale;
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sortingOrder = order;   // 渲染层级要比战斗单位大，才能盖在角色前面
            var an = go.AddComponent<Animator>();
            an.runtimeAnimatorController = ctrl;   // 绑定特效动画控制器
            // The delayed Destroy is the only cleanup, so the lifetime is exactly duration seconds
            // whatever the animation length.
            UnityEngine.Object.Destroy(go, duration);
        }

        // ---------------- 日志 / UI ----------------
        void Log(string msg)
        {
            // The console copy carries a [Battle] prefix, while OnLog listeners receive the bare
            // message.
            Debug.Log("[Battle] " + msg);
            OnLog?.Invoke(msg);
        }
    }
}
