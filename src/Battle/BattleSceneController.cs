/*
 * Builds a battle when the scene starts: it sets up the main camera, adds a BattleManager to this
 * object and copies every Inspector effect setting onto it, binds the BattleUI found on the same
 * object, then creates one player unit and one unit per monster in BattleContext. Each unit is a
 * GameObject built at runtime and placed at an anchor Transform. Start runs these steps in order
 * and stops at the first one that fails, so StartBattle is only reached once the camera, manager,
 * UI and all units exist. When the manager raises OnBattleEnd, the result is written to the
 * player's data and to BattleContext flags, and then the scene named by BattleContext.returnScene
 * is loaded.
 */
using System.Collections;
using System.Collections.Generic;
using MMO.Core;
using MMO.UI;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MMO.Battle
{
    /// <summary>
    /// 战斗场景总控：调相机、挂战斗逻辑、生成双方单位、处理战斗结算并返回地图。
    /// </summary>
    public class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// Written to the camera's orthographicSize in SetupCamera unless keepManualCamera is
        /// ticked.
        /// </summary>
        [Header("相机（与地图场景一致，保证人物大小一致）")]
        [Tooltip("正交相机大小，地图场景是 45")]
        public float cameraSize = 45f;

        /// <summary>
        /// Only element 0 is ever read, because exactly one player unit is spawned; SpawnEntities
        /// fails if that slot is missing or null.
        /// </summary>
        [Header("站位配置（把场景里的站位空物体拖进来）")]
        [Tooltip("玩家站位空物体（玩家站位1~5，在 BattleScene 里创建空物体拖到这里；[0] = 1号位）")]
        public Transform[] playerPositions;

        /// <summary>
        /// Monster i is placed at element i, so this array needs at least as many non-null entries
        /// as BattleContext.monsters holds; element 0 is also checked before the player object is
        /// created.
        /// </summary>
        [Tooltip("敌方位空物体（敌方站位1~10，同上；[0] = 1号位）")]
        public Transform[] enemyPositions;

        /// <summary>
        /// Only the size and position are skipped; orthographic mode, clear flags and background
        /// colour are still forced either way.
        /// </summary>
        [Tooltip("勾选后，战斗不再自动重置相机，使用你在 Scene/Inspector 里手动调好的位置和 Size")]
        public bool keepManualCamera = false;

        /// <summary>
        /// Picked in GetBattleControllerForCurrentPlayer by characterId; any id other than 1 or 2,
        /// or a missing player, falls back to the boy controller.
        /// </summary>
        [Header("战斗形象（参照梦幻西游：地图行走用行走控制器，战斗用战斗控制器）")]
        [Tooltip("男孩战斗动画控制器（characterId = 0）。三套 controller 的参数名要一致：IsBattle + Attack/Cast/Hit/Defend/Die")]
        public RuntimeAnimatorController boyBattleController;
        [Tooltip("女孩战斗动画控制器（characterId = 1）。三套 controller 的参数名要一致：IsBattle + Attack/Cast/Hit/Defend/Die")]
        public RuntimeAnimatorController girlBattleController;
        [Tooltip("小孩战斗动画控制器（characterId = 2）。三套 controller 的参数名要一致：IsBattle + Attack/Cast/Hit/Defend/Die")]
        public RuntimeAnimatorController childBattleController;

        /// <summary>
        /// None of the effect settings below are used in this class itself; SetupBattleCore copies
        /// each one onto the BattleManager once, so editing them here after Start does not reach
        /// the running battle.
        /// </summary>
        [Header("受击特效（玩家/敌人全体通用一套）")]
        [Tooltip("受击特效动画控制器：拖 VFX/粒子特效.controller。留空 = 不播，不报错")]
        public RuntimeAnimatorController hitEffectController;
        [Tooltip("受击特效播放时长（秒），播完自动销毁；素材实际 0.77 秒，别小于它否则播不完")]
        public float hitEffectDuration = 0.8f;
        [Tooltip("受击特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int hitEffectOrder = 100;
        [Tooltip("受击特效上下偏移（世界单位）：特效出现在挨打者脚上的话就调大它")]
        public float hitEffectOffsetY = 0f;
        [Tooltip("受击特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float hitEffectScale = 1f;

        [Header("回血特效（用药/治疗）")]
        [Tooltip("回血特效动画控制器：拖 VFX/加血特效.controller。留空 = 不播，不报错")]
        public RuntimeAnimatorController healEffectController;
        [Tooltip("回血特效播放时长（秒），播完自动销毁；素材实际 0.72 秒，别小于它")]
        public float healEffectDuration = 0.8f;
        [Tooltip("回血特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int healEffectOrder = 100;
        [Tooltip("回血特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float healEffectOffsetY = 0f;
        [Tooltip("回血特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float healEffectScale = 1f;

        [Tooltip("回蓝特效动画控制器：拖 VFX/加蓝特效.controller。留空 = 不播，不报错")]
        public RuntimeAnimatorController manaEffectController;
        [Tooltip("回蓝特效播放时长（秒），播完自动销毁；按素材实际时长填，别小于它")]
        public float manaEffectDuration = 0.8f;
        [Tooltip("回蓝特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int manaEffectOrder = 100;
        [Tooltip("回蓝特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float manaEffectOffsetY = 0f;
        [Tooltip("回蓝特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float manaEffectScale = 1f;

        [Header("施法特效（玩家放法术时出在自己身上，按角色各配一套；敌方暂不配）")]
        [Tooltip("角色1（男孩 characterId=0）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController1;
        [Tooltip("角色2（女孩 characterId=1）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController2;
        [Tooltip("角色3（小孩 characterId=2）施法特效控制器。留空 = 不播，不报错")]
        public RuntimeAnimatorController castEffectController3;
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

        [Header("法术命中特效（爆在【受击方】身上；全局共用一套，所有法术都一样）")]
        [Tooltip("法术命中特效控制器（拖 VFX 里的法术命中 .controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController spellHitEffectController;
        [Tooltip("法术命中特效播放时长（秒），播完自动销毁。素材实际 0.77 秒，别小于它否则播不完")]
        public float spellHitEffectDuration = 0.8f;
        [Tooltip("法术命中特效渲染层级：战斗单位都是 0，要比它们大才盖在角色前面")]
        public int spellHitEffectOrder = 100;
        [Tooltip("法术命中特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float spellHitEffectOffsetY = 0f;
        [Tooltip("法术命中特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float spellHitEffectScale = 1f;
        [Tooltip("法术命中特效出现后，等多久再扣血（秒）：先炸效果再掉血")]
        public float spellHitEffectDelay = 0.2f;

        [Header("回合配置")]
        [Tooltip("玩家行动倒计时（秒）；0 = 用遇怪时传入的 turnTimeLimit")]
        public float turnTimeLimit = 30f;
        [Tooltip("逃跑成功率（0.5 = 50%）")]
        [Range(0f, 1f)]
        public float fleeSuccessRate = 0.5f;

        [Header("战斗结算（胜利统一奖励，不管遇到几只怪）")]
        [Tooltip("战斗胜利获得的经验（一场一份，不按怪数累加）")]
        public int victoryExpReward = 15;

        /// <summary>
        /// Added as a component in SetupBattleCore rather than placed in the scene, so there is one
        /// per load of this scene.
        /// </summary>
        private BattleManager battle;
        private BattleUI ui;
        private readonly List<BattleEntity> playerEntities = new List<BattleEntity>();
        private readonly List<BattleEntity> enemyEntities = new List<BattleEntity>();
        /// <summary>
        /// Maps each spawned body back to its BattleEntity; filled for the player and for every
        /// monster in SpawnEntities.
        /// </summary>
        private readonly Dictionary<GameObject, BattleEntity> bodyToEntity = new Dictionary<GameObject, BattleEntity>();

        private void Start()
        {
            // 确保 FrameScene UI 已加载
            UISceneLoader.EnsureLoaded("FrameScene");

            // Order matters: SpawnEntities passes battle to the click handlers and calls
            // ui.CreateHpBar, and both of these are only set by SetupBattleCore.
            if (!SetupCamera()) return;
            if (!SetupBattleCore()) return;
            if (!SpawnEntities()) return;

            // Reaching this line means GetMonsters found at least one monster in the same list, so
            // the first monster is always passed here, never null.
            battle.StartBattle(playerEntities, enemyEntities,
                BattleContext.monsters.Count > 0 ? BattleContext.monsters[0] : null);
        }

        /// <summary>调相机：与地图一致，保证人物缩放一样</summary>
        private bool SetupCamera()
        {
            Camera cam = Camera.main;
            // Returning false stops Start before any manager or unit is created.
            if (cam == null)
            {
                Debug.LogError("[Battle] 场景中没有 Main Camera！请在 BattleScene 里创建相机并打上 MainCamera 标签");
                return false;
            }
            cam.orthographic = true;
            // keepManualCamera 勾着就不动相机，保留你在 Scene 里调好的值
            if (!keepManualCamera)
            {
                cam.orthographicSize = cameraSize;
                // Centres the camera on the world origin in x and y; the z value pulls it back
                // along the view axis.
                cam.transform.position = new Vector3(0, 0, -100);
            }
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.45f, 0.72f, 0.45f);
            return true;
        }

        /// <summary>挂核心逻辑 + 绑 UI</summary>
        private bool SetupBattleCore()
        {
            // Everything the manager needs from the Inspector is assigned before StartBattle runs
            // in Start.
            battle = gameObject.AddComponent<BattleManager>();
            battle.turnTimeLimit = turnTimeLimit > 0 ? turnTimeLimit : BattleContext.turnTimeLimit;
            battle.fleeSuccessRate = fleeSuccessRate;
            battle.hitEffectController = hitEffectController;
            battle.hitEffectDuration = hitEffectDuration;
            battle.hitEffectOrder = hitEffectOrder;
            battle.hitEffectOffsetY = hitEffectOffsetY;
            battle.hitEffectScale = hitEffectScale;
            battle.healEffectController = healEffectController;
            battle.healEffectDuration = healEffectDuration;
            battle.healEffectOrder = healEffectOrder;
            battle.healEffectOffsetY = healEffectOffsetY;
            battle.healEffectScale = healEffectScale;
            battle.manaEffectController = manaEffectController;
            battle.manaEffectDuration = manaEffectDuration;
            battle.manaEffectOrder = manaEffectOrder;
            battle.manaEffectOffsetY = manaEffectOffsetY;
            battle.manaEffectScale = manaEffectScale;
            battle.castEffectController1 = castEffectController1;
            battle.castEffectDuration1 = castEffectDuration1;
            battle.castEffectController2 = castEffectController2;
            battle.castEffectDuration2 = castEffectDuration2;
            battle.castEffectController3 = castEffectController3;
            battle.castEffectDuration3 = castEffectDuration3;
            battle.castEffectOrder = castEffectOrder;
            battle.castEffectOffsetY = castEffectOffsetY;
            battle.castEffectScale = castEffectScale;
            battle.spellHitEffectController = spellHitEffectController;
            battle.spellHitEffectDuration = spellHitEffectDuration;
            battle.spellHitEffectOrder = spellHitEffectOrder;
            battle.spellHitEffectOffsetY = spellHitEffectOffsetY;
            battle.spellHitEffectScale = spellHitEffectScale;
            battle.spellHitEffectDelay = spellHitEffectDelay;
            // Subscribed before StartBattle, so an ending raised at any point during the battle
            // reaches this controller.
            battle.OnBattleEnd += OnBattleEnd;

            // BattleUI must sit on the same GameObject. If it is missing, the manager added above
            // stays on the object, but StartBattle is never called.
            ui = GetComponent<BattleUI>();
            if (ui == null)
            {
                Debug.LogError("[Battle] BattleSceneRoot 上没有 BattleUI 组件！请选中 BattleSceneRoot → Add Component → 添加 Battle UI，并把 Timer/Log/按钮/血条模板拖进字段");
                return false;
            }
            // Initialised before any health bar is created in SpawnEntities.
            ui.Init(battle);
            return true;
        }

        /// <summary>造玩家+怪物生成体（动态 SpriteRenderer + Animator，不用预制体）</summary>
        private bool SpawnEntities()
        {
            // The battle can only be built with a live GameManager that holds a player; a missing
            // manager and a missing player both end up here.
            PlayerData player = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (player == null)
            {
                Debug.LogError("[Battle] 没有玩家数据（GameManager.Instance.Player 为空），请从主地图进入战斗测试");
                return false;
            }

            // Both first anchors are checked before anything is created, so a missing enemy anchor
            // fails without leaving a player body in the scene.
            if (!TryGetSpawnPos(playerPositions, 0, out Vector3 playerPos)) return false;
            if (!TryGetSpawnPos(enemyPositions, 0, out Vector3 firstEnemyPos)) return false;

            BattleEntity pe = new BattleEntity(player.playerName, BattleSide.Player,
                player.MaxHp, player.PhysAttack, player.PhysDefense, player.MagicDefense, player.Speed);
            pe.linkedPlayer = player;
            // PlayerData keeps these rates as percentages, so a CritRate of 25 becomes a 0.25
            // chance.
            pe.critChance = player.CritRate / 100f;
            // 格挡概率，由 PlayerData.BlockRate 控制
            pe.blockChance = player.BlockRate / 100f;
            pe.magicAttack = player.MagicAttack;
            pe.characterId = player.characterId;
            GameObject playerGo = CreatePlayerObject(pe.displayName, playerPos);
            // The handler's Init reads the SpriteRenderer and BoxCollider2D that
            // CreatePlayerObject has just added.
            BattleUnitClickHandler selectHandler = playerGo.GetComponent<BattleUnitClickHandler>();
            if (selectHandler != null)
                selectHandler.Init(battle, pe);
            pe.body = playerGo;
            pe.animator = playerGo.GetComponent<SpriteAnimator>();
            pe.sprite = playerGo.GetComponent<SpriteRenderer>();
            pe.originPos = playerPos;
            // Records the renderer's flip state at spawn, or false when there is no renderer.
            pe.defaultFlipX = pe.sprite != null && pe.sprite.flipX;
            playerEntities.Add(pe);
            bodyToEntity[playerGo] = pe;

            // 敌方（可多只）
            List<MonsterData> monsters = GetMonsters();
            // Failing here leaves the player body already spawned, but the battle is never
            // started.
            if (monsters == null || monsters.Count == 0) return false;

            for (int i = 0; i < monsters.Count; i++)
            {
                MonsterData m = monsters[i];
                // A failing slot stops spawning part-way: with three monsters and two enemy
                // anchors, monsters 0 and 1 are created and monster 2 returns false.
                if (!TryGetSpawnPos(enemyPositions, i, out Vector3 monsterPos)) return false;
                BattleEntity me = new BattleEntity(m.monsterName, BattleSide.Enemy,
                    m.maxHp, m.attack, m.defense, m.magicDefense, m.speed);
                me.critChance = m.critChance;
                me.magicAttack = m.attack;   // 怪物魔法伤害 = 攻击力
                me.monsterData = m;          // 记住对应的怪物数据
                me.hpBarHeightOverride = m.hpBarHeight;
                me.nameHeightOverride = m.nameHeight;
                me.nameOffsetXOverride = m.nameOffsetX;

                GameObject body = CreateEnemyObject(m, monsterPos);
                me.body = body;
                // Null for monsters without a battleController, because CreateEnemyObject only
                // adds the SpriteAnimator when a controller is set.
                me.animator = body.GetComponent<SpriteAnimator>();
                me.sprite = body.GetComponent<SpriteRenderer>();
                me.originPos = monsterPos;
                me.defaultFlipX = me.sprite != null && me.sprite.flipX;
                // 选目标点击处理（敌人）
                BattleUnitClickHandler eh = body.GetComponent<BattleUnitClickHandler>();
                if (eh != null)
                    eh.Init(battle, me);
                enemyEntities.Add(me);
                bodyToEntity[body] = me;

                // Enemy bars are created inside the loop in monster order; the player's bar is
                // added after every monster has been built.
                ui.CreateHpBar(me);
            }

            ui.CreateHpBar(pe);
            return true;
        }

        /// <summary>玩家一侧：身体 + SpriteRenderer + Animator（用当前角色的【战斗】动画控制器）+ 自研帧播放器</summary>
        private GameObject CreatePlayerObject(string name, Vector3 pos)
        {
            // No prefab is used. The renderer starts without a sprite and only shows frames once
            // SpriteAnimator plays them from the Animator, so a missing controller leaves the
            // player blank.
            GameObject body = new GameObject(name);
            body.transform.position = pos;
            body.AddComponent<SpriteRenderer>();
            RuntimeAnimatorController controller = GetBattleControllerForCurrentPlayer();
            Animator animator = body.AddComponent<Animator>();
            if (controller != null)
                animator.runtimeAnimatorController = controller;
            else
                Debug.LogWarning("[Battle] 当前角色没拖对应的战斗动画控制器，玩家将显示空白。请在 BattleSceneRoot 的 BattleSceneController 组件上，把该角色的 BattleAnimator.controller 拖进 Boy/Girl/Child Battle Controller 字段");
            // 帧播放器：持续读 Animator 状态播放每帧
            body.AddComponent<SpriteAnimator>();
            // 点击选目标：挂碰撞体 + 点击处理
            body.AddComponent<BoxCollider2D>();
            // The collider's size is not set here; the handler's SyncCollider fits it to each new
            // sprite frame.
            body.AddComponent<BattleUnitClickHandler>();
            return body;
        }

        /// <summary>取当前角色在战斗里用的动画控制器（男孩/女孩/小孩 各一套）</summary>
        private RuntimeAnimatorController GetBattleControllerForCurrentPlayer()
        {
            // Reads the player from GameManager again instead of taking it as a parameter; a null
            // player gives id 0 and therefore the boy controller.
            PlayerData p = GameManager.Instance != null ? GameManager.Instance.Player : null;
            int id = p != null ? p.characterId : 0;
            switch (id)
            {
                case 1:  return girlBattleController;
                case 2:  return childBattleController;
                default: return boyBattleController;
            }
        }

        /// <summary>怪物一侧：身体 + SpriteRenderer + Animator + 自研帧播放器（没配战斗动画控制器时只显示立绘）</summary>
        private GameObject CreateEnemyObject(MonsterData monster, Vector3 pos)
        {
            GameObject body = new GameObject(monster.monsterName);
            body.transform.position = pos;
            // The static sprite is assigned straight away, so a monster without a battle
            // controller still shows its picture and simply never animates.
            body.AddComponent<SpriteRenderer>().sprite = monster.monsterSprite;
            if (monster.battleController != null)
            {
                Animator animator = body.AddComponent<Animator>();
                animator.runtimeAnimatorController = monster.battleController;
                body.AddComponent<SpriteAnimator>();
            }
            // 点击选目标：挂碰撞体 + 点击处理
            body.AddComponent<BoxCollider2D>();
            body.AddComponent<BattleUnitClickHandler>();
            return body;
        }

        /// <summary>取某个站位的坐标；空物体没拖进来就报清楚错，不再悄悄用默认坐标</summary>
        private bool TryGetSpawnPos(Transform[] anchors, int index, out Vector3 pos)
        {
            // A null array, an index outside the array, or an empty slot all produce the same
            // error and a zero position.
            if (anchors != null && index >= 0 && index < anchors.Length && anchors[index] != null)
            {
                pos = anchors[index].position;
                return true;
            }
            pos = Vector3.zero;
            Debug.LogError("[Battle] 站位空物体未配置！请在 BattleScene 里创建站位空物体并拖进 BattleSceneController 的 playerPositions / enemyPositions 数组");
            return false;
        }

        /// <summary>怪物阵容：只从 BattleContext 读</summary>
        private List<MonsterData> GetMonsters()
        {
            // Returns the BattleContext list itself, so the entities and the reward code below
            // read the same monsters.
            if (BattleContext.monsters != null && BattleContext.monsters.Count > 0)
                return BattleContext.monsters;

            Debug.LogError("[Battle] 未从遇怪流程进入（BattleContext.monsters 为空）！请从主地图踩暗雷进入战斗");
            return null;
        }

        /// <summary>战斗结束</summary>
        private void OnBattleEnd(BattleEndReason reason)
        {
            // Every outcome ends by setting justReturned and loading the return scene; only the
            // per-outcome changes to the player and to returnToSpawn differ.
            PlayerData player = GameManager.Instance != null ? GameManager.Instance.Player : null;

            switch (reason)
            {
                case BattleEndReason.Victory:
                    // 厨师任务的老鼠战：不给经验，只处理调料
                    if (BattleContext.isCookRatBattle)
                    {
                        // 打退老鼠的同时夺回被叼走的调料
                        if (player != null && player.HasCookSeasoningTask())
                        {
                            // The name is read before GiveCookSeasoning runs and is used in both
                            // the success message and the full-backpack message.
                            string name = player.cookSeasoningName;
                            if (player.GiveCookSeasoning())
                                BattleRewardHUD.ShowMessage($"击退老鼠，夺回了【{name}】！回厨师那里交付吧。");
                            else
                                BattleRewardHUD.ShowMessage($"背包满了，【{name}】没放下！腾出一格再去打老鼠。");
                        }
                        break;
                    }

                    if (player != null)
                    {
                        // See victoryExpReward for a worked rounding example.
                        int expGain = Mathf.RoundToInt(victoryExpReward * BattleContext.expMultiplier);
                        player.AddExp(expGain);
                        string reward = $"战斗胜利！经验 +{expGain}";

                        // 护村任务进度：这一场要是有任务要的怪，就记一笔（同名杀满数量时 RecordGuardKills 返回 true）
                        List<string> names = new List<string>();
                        // One name is added per non-null monster, so two monsters of the same kind
                        // add the same name twice.
                        foreach (var m in BattleContext.monsters)
                            if (m != null) names.Add(m.monsterName);
                        if (player.RecordGuardKills(names))
                        {
                            // The tuple's first item is shown as silver and its second as
                            // experience.
                            var r = player.CompleteTask();
                            reward += $"\n护村任务完成！任务奖励：银币 +{r.Item1}，经验 +{r.Item2}";
                        }

                        // 秘境里的胜利有一半几率获得文房四宝
                        if (InstanceSceneTable.IsInstance(BattleContext.returnScene) && Random.value < WriteMaterialTable.DROP_RATE)
                        {
                            bool got = player.AddItemToBackpack(WriteMaterialTable.ID, WriteMaterialTable.NAME,
                                WriteMaterialTable.Description, WriteMaterialTable.MAX_STACK);
                            reward += got ? "\n获得【文房四宝】×1" : "\n背包满了，【文房四宝】没放下！";
                        }

                        BattleRewardHUD.ShowMessage(reward);
                    }
                    // Tells the map to put the player back at the position they left, rather than
                    // at the spawn point.
                    BattleContext.returnToSpawn = false;
                    break;

                case BattleEndReason.Flee:
                    BattleContext.returnToSpawn = false;
                    // 逃跑：厨师任务的老鼠战算失败，原地回主地图
                    if (BattleContext.isCookRatBattle && player != null && player.HasCookSeasoningTask())
                    {
                        player.FailCookTask();
                        BattleRewardHUD.ShowMessage("没追上老鼠，调料被叼走了，厨师任务失败！");
                    }
                    break;

                case BattleEndReason.Defeat:
                    // HP is restored in full on defeat, so the player does not arrive at the spawn
                    // point with an empty bar.
                    BattleContext.returnToSpawn = true;   // 输了：回出生点复活，不能原地卡死
                    // 输了也回满血
                    if (player != null) player.currentHp = player.MaxHp;
                    // 老鼠战打输：厨师任务失败（调料没夺回来）
                    if (BattleContext.isCookRatBattle && player != null && player.HasCookSeasoningTask())
                    {
                        player.FailCookTask();
                        BattleRewardHUD.ShowMessage("被老鼠打败了，厨师任务失败！");
                    }
                    break;
            }

            // Set for every outcome, just before the map scene is loaded.
            BattleContext.justReturned = true;
            StartCoroutine(ReturnToMap());
        }

        /// <summary>返回地图场景</summary>
        private IEnumerator ReturnToMap()
        {
            // 直接加载地图场景（不用再等玩家点"返回地图"按钮）
            SceneManager.LoadScene(BattleContext.returnScene);
            // LoadScene in its default single mode unloads this scene, which also removes this
            // controller and every unit it spawned.
            yield break;
        }
    }
}
