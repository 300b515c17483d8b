/*
 * Battles are tested two ways. The job tests boot the game with Host.Host and play scripted UI
 * commands (clicks, typing, waits) in real scenes, polling with Until while simulated time
 * advances. The rules tests build a BattleManager straight from hand-made BattleEntity units and
 * check turn order, damage, buffs, items and fleeing through its events. Console output is
 * captured for each test so asserts can search the battle log. The helpers chain: Village makes a
 * hero, Encounter walks into a zone and waits for the command panel, and NextTurn and FightToEnd
 * step through turns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMO.Auth;
using MMO.Battle;
using MMO.Core;
using MMO.Host;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MMO.Tests
{
    /// <summary>Battles (issue 7): the four jobs through the host, then the battle rules on BattleManager.</summary>
    public class BattleTests : GameTest
    {
        // Everything printed (the game's Debug.Log lines included), for reading the battle log.
        readonly System.IO.StringWriter output = new System.IO.StringWriter();
        /// <summary>
        /// Kept so Dispose can restore the real console; without it later output would keep going
        /// into this test's buffer.
        /// </summary>
        readonly System.IO.TextWriter console = Console.Out;
        /// <summary>
        /// xUnit builds one instance per test, so each test starts with an empty buffer.
        /// </summary>
        public BattleTests() { Console.SetOut(output); }
        public override void Dispose() { Console.SetOut(console); base.Dispose(); }
        /// <summary>
        /// The whole log so far, so a Contains or IndexOf check also matches lines printed several
        /// turns back.
        /// </summary>
        string Out => output.ToString();

        /// <summary>
        /// Runs the command lines in order and joins what each returns, so one assert can search
        /// every reply.
        /// </summary>
        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Host.Run));
        static string Text(string name) => Host.Host.Find(name).GetComponent<TMP_Text>().text;
        static string Scene => SceneManager.GetActiveScene().name;
        static BattleUI UI => UnityEngine.Object.FindObjectOfType<BattleUI>();
        static BattleManager Bm => UnityEngine.Object.FindObjectOfType<BattleManager>();
        /// <summary>
        /// False outside the battle scene, where no BattleUI is found.
        /// </summary>
        static bool Commanding => UI != null && UI.commandPanel.activeSelf;

        static bool Until(Func<bool> done, float seconds = 60f)
        {
            // Steps of 0.1 s, so the default 60 s allows at most 600 steps; done is checked once
            // more after the loop so a condition met on the last step still counts.
            for (float t = 0; t < seconds && !done(); t += 0.1f) EngineHost.Advance(0.1f);
            return done();
        }

        /// <summary>A new hero in the village, as the start command makes one.</summary>
        static PlayerData Village()
        {
            Host.Host.Boot();
            // Logs in, creates a boy named 小明, enters the game and waits a second in the village.
            Play("click LoginButton", "click CreateButton", "click BoyThumb", "type NameInput 小明", "click EnterGameButton", "wait 1");
            return GameManager.Instance.Player;
        }

        /// <summary>Walks into a zone and waits for the first command prompt.</summary>
        static void Encounter(float x, float y)
        {
            Play($"clickat {x} {y}");
            Assert.True(Until(() => Commanding, 30f));
        }

        /// <summary>After a command: the turn resolves, then the next prompt.</summary>
        static bool NextTurn() => Until(() => !Commanding) && Until(() => Commanding);

        /// <summary>Attacks the first living enemy each turn until the battle is over.</summary>
        static void FightToEnd()
        {
            // Each pass waits for a prompt or for leaving the battle scene, and goes on only while
            // still in battle, so the loop ends when a win changes the scene.
            while (Until(() => Commanding || Scene != "BattleScene") && Scene == "BattleScene")
            {
                BattleEntity foe = Bm.Enemies.First(e => e.IsAlive);
                Play($"clickat {foe.body.transform.position.x} {foe.body.transform.position.y}");
                // Waits for the panel to close so the next pass doesn't see the same prompt again.
                Until(() => !Commanding);
            }
            Play("wait 0.1");
        }

        [Fact]
        public void Job1_StandingInTheZoneStartsABattleWithLogTimerAndBars()
        {
            Village();
            // At (11, 1) the battle opens with 公鸡, a 30 s timer and full bars: 50/50 for it and
            // 150/150 for the hero.
            Encounter(11, 1);
            Assert.InRange(Bm.Enemies.Count, 1, 3);
            Assert.Contains("战斗开始！公鸡 出现了！", Text("LogText"));
            Assert.Equal("30", Text("TimerText"));
            Assert.Equal("50/50", Text("HpBar_公鸡/Value"));
            Assert.Equal("150/150", Text("HpBar_小明/Value"));
        }

        [Fact]
        public void Job2_FightWithDefendItemsSkillsCancelAndTimeout()
        {
            PlayerData pd = Village();
            pd.pointConstitution = 200;
            // HP 100 below MaxHp leaves room for the potion's heal to show.
            pd.currentHp = pd.MaxHp - 100;
            ItemData potion = ItemData.ShopItems.First(i => i.healAmount > 0);
            pd.AddItemToBackpack(potion.id, potion.itemName, "", 99);
            pd.LearnSkill("pofeng");
            pd.LearnSkill("wuyingquan");
            Encounter(11, -5);

            // 无影拳 needs 破锋 active, so picking it first is refused with that message.
            Assert.Contains("需要先施放【破锋】，无法使用【无影拳】", Play("click Skill_无影拳"));
            // Picking the item and then right-clicking the hero cancels the target choice without
            // using it.
            Assert.Contains("已取消选择", Play("click Item_" + potion.itemName, "rclick 小明"));
            Play("click Item_" + potion.itemName, "click 小明");
            // A floating number appearing shows the item's use has resolved.
            Assert.True(Until(() => UnityEngine.Object.FindObjectOfType<DamageFloatText>() != null));
            Assert.True(NextTurn());
            Assert.Null(pd.FindBagItem(potion.id));
            Assert.Contains($"使用了【{potion.itemName}】，生命 +{potion.healAmount}！", Out);

            int mp = pd.currentMp;
            Play("click Skill_破锋");
            Assert.True(NextTurn());
            // 破锋 costs 5 MP.
            Assert.Equal(mp - 5, pd.currentMp);
            // With 破锋 active the same skill is now accepted, and the log shows its second hit.
            Play("click Skill_无影拳", "click 大黄狗");
            Assert.True(NextTurn());
            Assert.Contains("无影拳】第 2 击", Out);
            Play("click DefendButton");
            Assert.True(NextTurn());
            Assert.Contains("（防御减伤）", Out);
            // 31 s passes the 30 s timer, so the game attacks on its own and the enemy's turn
            // follows.
            Play("wait 31");
            Assert.Contains("超时未选择，自动攻击", Out);
            Assert.Contains("大黄狗 使用了", Out);
        }

        [Fact]
        public void Job3_WinPaysExpAndGuardTaskDefeatRespawnsFleeEnds()
        {
            PlayerData pd = Village();
            pd.pointStrength = 100;
            // A guard task for 公鸡 with a kill target of 1 is finished by this single win, so
            // afterwards taskType is back to none.
            pd.ClaimGuardTask(new List<string> { "公鸡" });
            pd.taskKillTarget = 1;
            int exp = pd.exp, silver = pd.silver;
            Encounter(11, 1);
            FightToEnd();
            Assert.Equal("Game Scene", Scene);
            Assert.True(pd.exp >= exp + 15);
            Assert.True(pd.silver > silver);
            Assert.Equal(PlayerData.TASK_TYPE_NONE, pd.taskType);
            Vector3 at = UnityEngine.Object.FindObjectOfType<MMO.Gameplay.MapPlayer>().transform.position;
            // After the win the hero stands within about 2 units of the encounter point.
            Assert.True(Vector2.Distance(at, new Vector2(11, 1)) <= 2.01f);
            // Build.Get reads the private protectTimer, which must be positive in at least one
            // zone after the win.
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<EncounterManager>(), z => (float)Build.Get(z, "protectTimer") > 0f);

            // Walks out of the zone and waits, so the next encounter starts fresh.
            Play("clickat 0 0", "wait 3");
            // At 1 HP, merely defending at (11, -5) loses the fight; the defeat returns to the
            // village with HP full at (0, -1, 0).
            pd.currentHp = 1;
            Encounter(11, -5);
            Play("click DefendButton");
            Assert.True(Until(() => Scene == "Game Scene"));
            Play("wait 0.1");
            Assert.Equal(pd.MaxHp, pd.currentHp);
            Assert.Equal(new Vector3(0, -1, 0), UnityEngine.Object.FindObjectOfType<MMO.Gameplay.MapPlayer>().transform.position);

            Encounter(11, 1);
            // A flee rate of 1 makes the flee certain.
            Bm.fleeSuccessRate = 1f;
            Play("click FleeButton");
            Assert.True(Until(() => Scene == "Game Scene"));
        }

        [Fact]
        public void Job4_CookRatFightGivesTheSeasoningAndFleeingFailsTheTask()
        {
            PlayerData pd = Village();
            pd.pointStrength = 100;
            pd.cookTaskType = PlayerData.COOK_TASK_SEASONING;
            pd.cookSeasoningName = "盐罐";
            // After setting the seasoning task, the wait lets the task rat appear in the village.
            Play("wait 1.5");
            Vector3 rat = Host.Host.Find("任务老鼠(动态)").transform.position;
            // Walks beside the rat, waits to arrive, clicks it and picks Fight.
            Play($"clickat {rat.x + 2} {rat.y}", "wait 3", "click 任务老鼠(动态)", "click FightButton");
            Assert.True(Until(() => Commanding));
            Assert.True(BattleContext.isCookRatBattle);
            FightToEnd();
            Assert.True(pd.IsCookSeasoningReady());
            // Walks to the cook and delivers the found seasoning.
            Play("clickat -4.5 -2.5", "wait 3", "click CookNpc", "click DeliverButton", "wait 0.1");
            if (Text("RewardText").Contains("好运")) Play("wait 3.1");   // a 1% lucky drop toasts first
            Assert.Contains("【盐罐】找回来啦", Text("RewardText"));

            // A second seasoning task; fleeing from its rat clears the task.
            pd.cookTaskType = PlayerData.COOK_TASK_SEASONING;
            pd.cookSeasoningName = "油瓶";
            Play("wait 1.5");
            rat = Host.Host.Find("任务老鼠(动态)").transform.position;
            Play($"clickat {rat.x + 2} {rat.y}", "wait 3", "click 任务老鼠(动态)", "click FightButton");
            Assert.True(Until(() => Commanding));
            Bm.fleeSuccessRate = 1f;
            Play("click FleeButton");
            Assert.True(Until(() => Scene == "Game Scene"));
            Assert.False(pd.HasCookSeasoningTask());
        }

        // ───────────── the rules, on BattleManager itself ─────────────

        static SkillData Skill(string id, int mp, SkillKind kind = SkillKind.Damage, SkillData needs = null)
        {
            var s = ScriptableObject.CreateInstance<SkillData>();
            // Id and name are the same string so tests refer to a skill by one word.
            s.skillId = s.skillName = id;
            s.mpCost = mp;
            s.skillKind = kind;
            s.requiredBuff = needs;
            return s;
        }

        /// <summary>
        /// The same def goes to both defence arguments, and the body GameObject gives the unit a
        /// position.
        /// </summary>
        static BattleEntity Unit(string name, BattleSide side, int atk, int def, int speed, int hp = 1000) =>
            new BattleEntity(name, side, hp, atk, def, def, speed) { body = new GameObject(name) };

        /// <summary>A battle of a linked hero (speed 20, attack 30, no crit or block) against foes.</summary>
        BattleManager Fight(out PlayerData pd, out BattleEntity hero, params BattleEntity[] foes)
        {
            pd = new PlayerData();
            AccountSession.PendingPlayer = pd;
            new GameObject("GameManager").AddComponent<GameManager>();
            hero = Unit("勇者", BattleSide.Player, 30, 0, 20);
            hero.linkedPlayer = pd;
            // Foes never crit, so the damage numbers below don't vary.
            foreach (var f in foes) f.critChance = 0f;
            var bm = new GameObject("Battle").AddComponent<BattleManager>();
            bm.StartBattle(new List<BattleEntity> { hero }, foes.ToList(), null);
            return bm;
        }

        static void Prompt(BattleManager bm)
        {
            // Subscribes, waits up to 60 s for the next OnPlayerTurnStart, then unsubscribes so
            // later prompts don't touch this closure.
            bool prompted = false;
            Action a = () => prompted = true;
            bm.OnPlayerTurnStart += a;
            Assert.True(Until(() => prompted));
            bm.OnPlayerTurnStart -= a;
        }

        [Fact]
        public void Rules_TurnOrderBySpeedAndDamageWithDefenceBlockCritDefend()
        {
            BattleManager bm = Fight(out _, out BattleEntity hero, Unit("快狼", BattleSide.Enemy, 10, 0, 30),
                                     Unit("慢龟", BattleSide.Enemy, 10, 0, 5));
            Prompt(bm);
            // The start log lists units fastest first: 30, then 20, then 5.
            Assert.True(Out.IndexOf("快狼（速度 30）") < Out.IndexOf("勇者（速度 20）"));
            Assert.True(Out.IndexOf("勇者（速度 20）") < Out.IndexOf("慢龟（速度 5）"));

            // HP 100, attack 0, defences 10 and 4, speed 1; the results show physical hits use 10
            // (30 − 10 = 20) and magic hits use 4 (30 − 4 = 26).
            var u = new BattleEntity("靶子", BattleSide.Enemy, 100, 0, 10, 4, 1);
            Assert.Equal(20, u.TakeDamage(30));
            Assert.Equal(26, u.TakeDamage(30, isMagic: true));
            // 5 − 10 is negative, and a hit still deals 1.
            Assert.Equal(1, u.TakeDamage(5));
            u.Defend();
            // Defending halves the hit: (30 − 10) / 2 = 10.
            Assert.Equal(10, u.TakeDamage(30));
            u.EndTurn();
            u.blockChance = 1f;
            // EndTurn drops the defence, and a certain block cuts the 20 to 6.
            Assert.Equal(6, u.TakeDamage(30));
            Assert.True(u.lastHitBlocked);

            var hits = new List<(BattleEntity, int, bool)>();
            bm.OnDamageDealt += (t, d, c) => hits.Add((t, d, c));
            hero.critChance = 1f;
            // The hero defends; 快狼, the fastest, hits first for its 10 halved to 5 with no crit.
            bm.PlayerDefend();
            Assert.True(Until(() => hits.Count >= 2));
            Assert.Equal((hero, 5, false), hits[0]);   // 快狼 10 halved
            Prompt(bm);
            // Clicking an enemy attacks it; with crit at 1 the 30 against 慢龟's 0 defence becomes
            // 60.
            bm.OnUnitClicked(bm.Enemies[1]);
            Assert.True(Until(() => hits.Any(h => h.Item1 == bm.Enemies[1])));
            Assert.Contains((bm.Enemies[1], 60, true), hits);   // 30 doubled by the crit
        }

        [Fact]
        public void Rules_AFailedFleeWastesTheTurn()
        {
            BattleManager bm = Fight(out _, out _, Unit("狼", BattleSide.Enemy, 10, 0, 5));
            BattleEndReason? end = null;
            bm.OnBattleEnd = r => end = r;
            // A flee rate of 0 makes the flee fail; the turn is used up, the next prompt comes and
            // OnBattleEnd never fires.
            bm.fleeSuccessRate = 0f;
            Prompt(bm);
            bm.PlayerFlee();
            Prompt(bm);
            Assert.Contains("逃跑失败", Out);
            Assert.Null(end);
        }

        [Fact]
        public void Rules_BuffsRequiredBuffsMpAndSkillShapes()
        {
            // Three foes with 0 attack and 0 defence, so hero damage shows unreduced.
            BattleManager bm = Fight(out PlayerData pd, out BattleEntity hero, Unit("甲", BattleSide.Enemy, 0, 0, 1),
                                     Unit("乙", BattleSide.Enemy, 0, 0, 1), Unit("丙", BattleSide.Enemy, 0, 0, 1));
            SkillData buff = Skill("破锋", 5, SkillKind.Buff);
            buff.buffPhysDamagePct = 0.5f;
            buff.buffDurationTurns = 2;
            SkillData combo = Skill("连击", 10, needs: buff);
            combo.hitCount = 3;
            SkillData group = Skill("分身", 0);
            group.targetCount = 3;
            var hits = new List<(BattleEntity, int, bool)>();
            bm.OnDamageDealt += (t, d, c) => hits.Add((t, d, c));

            Prompt(bm);
            // 4 MP is below the cost of 5, so both the use and the check refuse, the check giving
            // "魔法 5" as its reason.
            pd.currentMp = 4;
            Assert.False(bm.PlayerUseBuffSkill(buff));
            Assert.False(bm.CanUseSkillNow(buff, out string why));
            Assert.Equal("魔法 5", why);
            pd.currentMp = 50;
            Assert.True(bm.PlayerUseBuffSkill(buff));
            Prompt(bm);
            // 50 − 5 = 45 after the buff.
            Assert.Equal(45, pd.currentMp);
            // A buffPhysDamagePct of 0.5 gives a multiplier of 1 + 0.5.
            Assert.Equal(1.5f, hero.GetPhysDamageMultiplier());
            Assert.True(bm.PlayerSelectSkillTarget(combo));
            bm.OnUnitClicked(bm.Enemies[0]);
            Prompt(bm);
            // The combo needs the buff, which is active, and costs 10: 45 − 10 = 35.
            Assert.Equal(35, pd.currentMp);
            Assert.Equal(new[] { 45, 45, 45 }, hits.Where(h => h.Item1 != hero).Select(h => h.Item2));   // 30 × 1.5, three hits
            Assert.Empty(hero.buffs);                                        // lasted its 2 turns
            hits.Clear();
            Assert.True(bm.PlayerSelectSkillTarget(group));
            bm.OnUnitClicked(bm.Enemies[1]);
            Prompt(bm);
            // targetCount 3 strikes all three foes, though only one was clicked.
            Assert.Equal(3, hits.Where(h => h.Item1 != hero).Select(h => h.Item1).Distinct().Count());

            var caster = Unit("法师", BattleSide.Player, 0, 0, 1);   // a buff cast again takes the new strengths
            caster.ApplyBuff(new BattleBuff("聚灵", "聚灵", null, 0f, 0.2f, 2));
            caster.ApplyBuff(new BattleBuff("聚灵", "聚灵", null, 0f, 0.5f, 3));
            // The recast replaces the first buff: 1 + 0.5 = 1.5, not the 1.7 the two would give
            // together.
            Assert.Equal(1.5f, caster.GetMagicDamageMultiplier());
        }

        [Fact]
        public void Rules_AnItemChosenAfterASkillHealsTheHeroAndAnEnemyClickCastsNothing()
        {
            // A test shelf makes test_potion, healing 30, known to the item lookups.
            ItemData.SetShelf("battle_test", new List<ItemData> { new ItemData { id = "test_potion", itemName = "试药", healAmount = 30 } });
            BattleManager bm = Fight(out PlayerData pd, out BattleEntity hero, Unit("狼", BattleSide.Enemy, 0, 0, 1));
            pd.AddItemToBackpack("test_potion", "试药", "", 99);
            pd.currentHp = 50;
            pd.currentMp = 50;
            int healed = 0;
            bm.OnRecovered += (t, n, mana) => healed = n;
            Prompt(bm);
            // The skill is chosen first and then replaced by the item choice; MP stays 50 below,
            // so the skill is never cast.
            Assert.True(bm.PlayerSelectSkillTarget(Skill("火球", 5)));
            Assert.True(bm.PlayerSelectItemTarget(pd.backpack.FindIndex(i => i != null && i.itemId == "test_potion")));
            bm.OnUnitClicked(bm.Enemies[0]);   // the wrong side for the item: still choosing, no cast
            Assert.True(bm.IsSelectingItemTarget);
            bm.OnUnitClicked(hero);
            Prompt(bm);
            Assert.Equal(30, healed);
            Assert.Equal(79, pd.currentHp);   // 80, then the wolf's minimum 1
            Assert.Equal(50, pd.currentMp);
            Assert.Null(pd.FindBagItem("test_potion"));
        }

        [Fact]
        public void Rules_AHeroLoadedAtZeroHpLosesAtOnceAndIsRevived()
        {
            PlayerData pd = Village();
            pd.currentHp = 0;   // as saved by a quit during the hero's death animation
            // Entering the zone starts a battle that ends at once in a loss, after which HP is
            // back to full.
            Play("clickat 11 1");
            Assert.True(Until(() => Scene == "BattleScene", 30f));
            Assert.True(Until(() => Scene == "Game Scene", 30f));
            Assert.Equal(pd.MaxHp, pd.currentHp);
        }

        [Fact]
        public void Rules_ADefaultLearnedSkillIsListedInBattleWithoutBeingLearned()
        {
            Village();
            SkillData fire = SkillTable.FindFirstLoaded().GetAll().First(s => s.skillName == "火球术");
            fire.defaultLearned = true;   // the host's skills are assets shared by every test: set back below
            try
            {
                Encounter(11, 1);
                // Every button name on screen, so the skill list is checked by its Skill_ buttons.
                var listed = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().Select(b => b.name).ToList();
                Assert.Contains("Skill_火球术", listed);
                Assert.DoesNotContain("Skill_破锋", listed);   // neither marked nor learned
            }
            finally { fire.defaultLearned = false; }
        }
    }
}
