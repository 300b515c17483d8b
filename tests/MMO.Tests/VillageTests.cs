/*
 * Plays the village's panels through the host's text commands (click, rclick, hover, type, wait,
 * clickat) the way a player would, then checks both the labels on screen and the PlayerData fields
 * behind them. Each test begins with Village(), which boots the host, logs in and enters the
 * village; the GameTest base gives every test a fresh engine. Tests set PlayerData fields directly
 * (silver, exp, todayTaskCount) to reach states quickly, then go back to host input. The last test
 * drops the UI and calls PlayerData, EquipmentTable and SkillTable directly to pin down the rules
 * the panels rely on.
 */
using System;
using System.Linq;
using MMO.Battle;
using MMO.Core;
using MMO.Gameplay;
using MMO.Host;
using TMPro;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The village's panels (issue 5), played through the host as a new user would, then their rules.</summary>
    public class VillageTests : GameTest
    {
        /// <summary>
        /// Runs the lines in order and joins the host's replies, so a test can search the reply for
        /// text such as "not interactable" when a button refuses a click.
        /// </summary>
        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Host.Run));
        /// <summary>
        /// Reads the TMP_Text on an object found by name or path; a missing object or component
        /// throws, which fails the test.
        /// </summary>
        static string Text(string name) => Host.Host.Find(name).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Counts any exception from Find as not shown, so a hidden panel and a destroyed one both
        /// give false.
        /// </summary>
        static bool Shown(string name) { try { Host.Host.Find(name); return true; } catch (Exception) { return false; } }
        static int Count(PlayerData pd, string id) => pd.CountIngredientInBag(id);

        /// <summary>Start, create 小明 and enter the village, as the start command does.</summary>
        static PlayerData Village()
        {
            Host.Host.Boot();
            // Follows the login and character-creation screens in their required order; the final
            // wait advances one second before the player is checked.
            Play("click LoginButton", "click CreateButton", "click BoyThumb", "type NameInput 小明", "click EnterGameButton", "wait 1");
            Assert.NotNull(GameManager.Instance.Player);
            return GameManager.Instance.Player;
        }

        /// <summary>
        /// Adds n single items, using the id as the name and a stack cap of 999, so repeated gifts
        /// pile into one slot.
        /// </summary>
        static void Give(PlayerData pd, string id, int n = 1) { for (int i = 0; i < n; i++) pd.AddItemToBackpack(id, id, "", 999); }

        [Fact]
        public void Job1_NpcLightsUpRefusesFromFarAndTalksCloseBy()
        {
            Village();
            // Kept so the hero's position can be compared before and after each click.
            Transform hero = UnityEngine.Object.FindObjectOfType<MapPlayer>().transform;
            Vector3 start = hero.position;
            Play("hover DrugstoreNpc");
            Assert.True(Host.Host.Find("DrugstoreNpc/Highlight").GetComponent<SpriteRenderer>().enabled);
            // TaskBoardNpc is out of reach from the spawn point, so the click must show the
            // distance hint in BagHint instead of moving the hero.
            Play("click TaskBoardNpc", "wait 1");
            Assert.Contains("离得太远", Text("BagHint"));
            Assert.True(Vector3.Distance(start, hero.position) < 0.01f);   // the click didn't walk the hero
            // Starts a walk toward (-2, -1) and clicks the drugstore NPC 0.1 s later, while the
            // hero is still moving.
            Play("clickat -2 -1", "wait 0.1", "click DrugstoreNpc");
            Vector3 stopped = hero.position;
            Play("wait 0.5");
            // The x check proves the hero did walk left; the unchanged position after 0.5 s proves
            // that opening the dialog halted the walk.
            Assert.True(stopped.x < -0.3f && Vector3.Distance(stopped, hero.position) < 0.01f);   // the first dialog stops the walk
            Assert.Equal("药店老板", Text("NpcNameText"));
            Assert.Contains("要买点什么", Text("DialogText"));
            Play("click LeaveButton");
            Assert.False(Shown("DialogRoot"));
        }

        [Fact]
        public void Job2_TaskBoardRewardsOnceAndGivesTasksUpToTheDailyLimit()
        {
            PlayerData pd = Village();
            // Walks to (5, -2) for two seconds so the task board is within reach before the reward
            // is claimed.
            Play("clickat 5 -2", "wait 2", "click TaskBoardNpc", "click NewVillagerButton");
            Assert.Equal(10, pd.silver);
            // The reward weapon is equipment (0, 0), and it arrives already identified.
            PlayerItem weapon = pd.FindBagItem(EquipmentTable.IdOf(0, 0));
            Assert.True(weapon.identified);
            Assert.Contains("欢迎来到村子", Text("TaskBoardHint"));
            // The reward button is disabled after use, and the direct call also refuses, so the 10
            // silver is granted only once.
            Assert.Contains("not interactable", Play("click NewVillagerButton"));
            Assert.False(pd.ClaimNewVillagerReward());
            Assert.Equal(10, pd.silver);

            Play("click ClaimTaskButton", "wait 0.2");
            Assert.Equal(1, pd.todayTaskCount);
            // The task names its target in a different field for each task type.
            string named = pd.taskType == PlayerData.TASK_TYPE_GUARD ? pd.taskMonsterName
                         : pd.taskType == PlayerData.TASK_TYPE_HELP ? pd.taskHelpVillager : pd.taskStudyStudent;
            // The target may be a scene object, an NpcInteraction with that name, or one of two
            // names accepted without an object.
            Assert.True(GameObject.Find(named) != null || named == "公鸡" || named == "大黄狗" ||
                        UnityEngine.Object.FindObjectsOfType<NpcInteraction>().Any(n => n.npcName == named));
            Assert.Contains("已接受", Text("RewardText"));
            Assert.False(Shown("TaskBoardRoot"));

            // Twenty is the daily task limit (Rules shows the 21st claim fails), so this claim
            // must be refused and the count left unchanged.
            pd.todayTaskCount = 20;
            Play("click TaskBoardNpc", "click ClaimTaskButton");
            Assert.Contains("今日任务已全部完成", Text("TaskBoardHint"));
            Assert.Equal(20, pd.todayTaskCount);
        }

        [Fact]
        public void Job3_ShopSellsForSilverWithinDailyLimits()
        {
            PlayerData pd = Village();
            pd.silver = 5;
            PlayerController hero = UnityEngine.Object.FindObjectOfType<PlayerController>();
            Play("click DrugstoreNpc");
            // Sets a walk target directly so the hero is moving when the shop opens.
            hero.SetTarget(new Vector2(-4, -1));                     // walking, as a path-finder sets it
            Play("click BuyButton");
            Assert.False(hero.IsMoving);                             // the first shop stops it
            Play("click Slot_金创药", "click ShopBuyButton");
            // The potion costs 2 silver: 5 - 2 = 3.
            Assert.Equal(3, pd.silver);
            Assert.Equal(1, Count(pd, "金创药"));
            Assert.Equal("购买成功！", Text("ShopHintText"));
            // Three buy clicks give only two tools: the daily limit is two, and the third click
            // shows the sold-out hint.
            Play("click Slot_quality_tool", "click ShopBuyButton", "click ShopBuyButton", "click ShopBuyButton");
            Assert.Equal(2, Count(pd, "quality_tool"));
            Assert.Equal("今日售罄，明天再来", Text("ShopHintText"));
            Play("click Slot_金创药", "click ShopBuyButton");
            // The two tools cost 1 silver each, leaving 3 - 2 = 1, which is below the potion's
            // price of 2.
            Assert.Equal("银币不足", Text("ShopHintText"));
            Assert.Equal(1, pd.silver);

            pd.silver = 10;
            Play("click ShopCloseButton", "click TailorNpc", "click BuyButton", "click Slot_equip_5_0", "click ShopBuyButton");
            // The tailor's coat costs 2 silver (10 to 8) and is sold unidentified.
            Assert.Equal(8, pd.silver);
            Assert.False(pd.FindBagItem("equip_5_0").identified);
        }

        [Fact]
        public void Job4_BagUsesMovesDiscardsEquipsIdentifiesAndExchanges()
        {
            PlayerData pd = Village();
            Give(pd, "金创药", 3); Give(pd, "大肉包"); Give(pd, "quality_tool");
            // An identified weapon, an unidentified coat, a weapon that needs level 10, and two
            // identical belts with 2 points each for the even-swap check.
            PlayerItem weapon = EquipmentTable.Create(0, 0);
            EquipmentTable.Identify(weapon);
            pd.AddEquipment(weapon);
            pd.AddEquipment(EquipmentTable.Create(5, 0));
            PlayerItem high = EquipmentTable.Create(0, 10);
            EquipmentTable.Identify(high);
            pd.AddEquipment(high);
            PlayerItem[] belts = { EquipmentTable.Create(3, 0), EquipmentTable.Create(3, 0) };
            foreach (PlayerItem b in belts) { b.identified = true; b.equipPoints = 2; pd.AddEquipment(b); }
            pd.currentHp = 10;
            // Two minutes of play take hunger from 100 to 98.
            Play("wait 120");   // hunger drops one point a minute
            Assert.Equal(98, pd.currentHunger);

            Play("click BagButton");
            // The bag always shows 40 slots, whether they hold items or not.
            Assert.Equal(40, Host.Host.Find("BagGrid").transform.childCount);
            Assert.False(Shown("ExchangePanel"));
            Assert.Equal("0", Text("SilverText"));
            Play("hover Slot_金创药");
            Assert.Equal("金创药", Text("TooltipName"));
            Assert.Equal("生命 +50", Text("TooltipEffect"));

            // Right-click uses an item: the potion adds 50 HP (10 to 60) and the bun refills
            // hunger to 100, each using up one.
            Play("rclick Slot_金创药", "rclick Slot_大肉包");
            Assert.Equal(60, pd.currentHp);
            Assert.Equal(100, pd.currentHunger);
            Assert.Equal(2, Count(pd, "金创药"));
            Assert.Equal(0, Count(pd, "大肉包"));

            // Click selects a stack and a second click on an empty slot moves it there.
            Play("click Slot_金创药", "click Slot_Empty_39");
            Assert.Equal("金创药", pd.GetBagItem(39).itemId);
            // Dropping a selected stack on the drag mask asks before discarding; confirming
            // removes the whole remaining stack of 2.
            Play("click Slot_金创药", "click BagDragMask");
            Assert.Contains("金创药", Text("DiscardText"));
            Play("click DiscardYesButton");
            Assert.Equal(0, Count(pd, "金创药"));

            int attack = pd.PhysAttack;
            Play("rclick Slot_equip_0_0");
            Assert.Same(weapon, pd.GetEquipped(0));
            // Equipping raises attack, and unequipping through WeaponSlot restores exactly the
            // earlier value.
            Assert.True(pd.PhysAttack > attack);
            Play("rclick WeaponSlot");
            Assert.Null(pd.GetEquipped(0));
            Assert.Equal(attack, pd.PhysAttack);
            // An even swap of HP gear at full HP keeps every point.
            Play("rclick Slot_equip_3_0");
            pd.currentHp = pd.MaxHp;
            Play("rclick Slot_equip_3_0");
            Assert.Same(belts[1], pd.GetEquipped(3));
            Assert.Equal(pd.MaxHp, pd.currentHp);
            // The level-10 weapon is refused at level 1 and only a hint is shown.
            Play("rclick Slot_equip_0_10");
            Assert.Equal("10级才能穿", Text("BagHint"));

            // Using the tool arms it and the next click picks the target: the coat becomes
            // identified with points, and the tool is used up.
            Play("rclick Slot_quality_tool", "click Slot_equip_5_0");
            PlayerItem coat = pd.FindBagItem("equip_5_0");
            Assert.True(coat.identified && coat.equipPoints > 0);
            Assert.StartsWith("质检完成", Text("BagHint"));
            Assert.Equal(0, Count(pd, "quality_tool"));

            // One gold exchanges for 10 silver; the 10-gold button needs at least 10 gold, so with
            // 4 left it is refused.
            Play("click SilverPlusButton", "click Exchange1Button");
            Assert.Equal("没有金币可兑换", Text("ExchangeHint"));
            pd.gold = 5;
            Play("click Exchange1Button");
            Assert.Equal(10, pd.silver);
            Play("click Exchange10Button");
            Assert.Equal("金币不足", Text("ExchangeHint"));
            Assert.Equal(4, pd.gold);
        }

        [Fact]
        public void Job5_CraftNamesMissingMaterialThenConsumesAndRaisesProficiency()
        {
            PlayerData pd = Village();
            Give(pd, "blueprint_0_0"); Give(pd, "needle_1");
            // Right-clicking the blueprint while the craft panel is open places it, and the needle
            // is taken from the bag.
            Play("click TailorNpc", "click CraftButton", "click BagButton", "rclick Slot_blueprint_0_0", "click DoCraftButton");
            // The hint names the missing material and its quantity rather than failing without
            // explanation.
            Assert.Equal("材料不足：缺少 普通布×1", Text("CraftHint"));
            Give(pd, "cloth_1");
            Play("click DoCraftButton");
            // Crafting uses up all three materials and raises proficiency whether or not an item
            // comes out.
            Assert.Equal(0, Count(pd, "blueprint_0_0") + Count(pd, "needle_1") + Count(pd, "cloth_1"));
            Assert.Equal(1, pd.craftProficiency);
            PlayerItem made = pd.FindBagItem("equip_0_0");
            // Both outcomes pass: either an unidentified coat in the bag or a failure hint.
            if (made != null) Assert.False(made.identified);
            else Assert.StartsWith("制作失败", Text("CraftHint"));
        }

        [Fact]
        public void Job6_MergeTakesFiveOfALevel()
        {
            PlayerData pd = Village();
            Give(pd, "needle_1", 5); Give(pd, "cloth_1", 3);
            Play("click TailorNpc", "click MergeButton", "click BagButton", "rclick Slot_cloth_1", "click ClothMergeButton");
            // Five of one level are needed; with three cloth the merge is refused and nothing is
            // taken.
            Assert.Equal("材料不足：普通布 需要 5 个", Text("MergeHint"));
            Assert.Equal(3, Count(pd, "cloth_1"));
            Play("rclick Slot_needle_1", "click NeedleMergeButton");
            Assert.Equal(0, Count(pd, "needle_1"));
            // The five needles are used up either way, and the hint must match whether a needle_2
            // appeared.
            Assert.Equal(Count(pd, "needle_2") == 1 ? "合成成功！获得 精制针" : "合成失败，材料已消耗", Text("MergeHint"));
        }

        [Fact]
        public void Job7_SkillsLockATypeAndCostSilverExpAndBooks()
        {
            PlayerData pd = Village();
            Play("click SkillButton", "click PhysicalButton");
            // Choosing a category sets the player's skill type, which locks the other types.
            Assert.Equal(PlayerData.SkillTypePhysical, pd.skillType);
            Play("click PhysSkillButton0");
            // Silver and exp shortfalls are both listed first; the book is checked only once those
            // are met.
            Assert.Equal("银币不足（还差 2）、经验不足（还差 2）", Text("SkillHint"));
            pd.silver = 2; pd.exp = 2;
            Play("click PhysSkillButton0");
            Assert.Equal("需要 1 本【破锋】，你只有 0 本", Text("SkillHint"));
            Give(pd, "book_pofeng");
            int attack = pd.PhysAttack;
            Play("click PhysSkillButton0");
            Assert.Equal(1, pd.GetSkillLevel("pofeng"));
            Assert.Equal(0, pd.silver + pd.exp + Count(pd, "book_pofeng"));
            // The first level of this skill adds 5 physical attack, and its 2 silver, 2 exp and
            // one book are all used up.
            Assert.Equal(attack + 5, pd.PhysAttack);
            Play("click SkillBackButton", "click MagicButton");
            Assert.Contains("不能再学习其它类型", Text("SkillHint"));

            Play("click SkillCloseButton", "click PortraitButton");
            // The character panel shows the attack including the skill bonus.
            Assert.Equal((attack + 5).ToString(), Text("PhysAttackText"));
            Play("click CharInfoCloseButton");

            // Any BattleManager in the scene counts as being in battle, and the skill panel then
            // refuses to open a page.
            new GameObject("BattleManager").AddComponent<BattleManager>();
            Play("click SkillButton");
            Assert.Equal("战斗中不能学习技能", Text("SkillHint"));
            Assert.False(Shown("CategoryPage") || Shown("SkillPage"));   // no page left open to learn from
        }

        [Fact]
        public void Job8_CharacterInfoSpendsPointsAndLevelsUp()
        {
            PlayerData pd = Village();
            Play("click PortraitButton");
            Assert.Equal("小明", Text("CharNameText"));
            Assert.Equal("Lv.1", Text("CharLevelText"));
            // Level-up is disabled until there is enough exp; 100 exp allows the step from level 1
            // to 2.
            Assert.Contains("not interactable", Play("click LevelUpButton"));
            pd.exp = 100;
            Play("wait 1.1", "click LevelUpButton");
            Assert.Equal(2, pd.level);
            // Edits are held until Confirm: the label shows 12 with 5 points left, while
            // pointStrength stays 11.
            Play("click StrengthAdd", "click StrengthAdd", "click StrengthMinus");
            Assert.Equal("12", Text("StrengthValue"));
            Assert.Equal("5", Text("UnassignedPointsText"));
            Assert.Equal(11, pd.pointStrength);
            Play("click ConfirmButton");
            Assert.Equal(12, pd.pointStrength);
            Assert.Equal(5, pd.unassignedPoints);

            // Points granted elsewhere while an edit waits are kept by Confirm.
            Play("click CharInfoCloseButton", "click PortraitButton", "click StrengthAdd");
            // A level-up during the pending edit adds one strength and six points, so Confirm
            // gives 12 + 1 + 1 = 14 and 5 + 6 - 1 = 10.
            pd.LevelUp();
            Play("click ConfirmButton");
            Assert.Equal(14, pd.pointStrength);
            Assert.Equal(10, pd.unassignedPoints);
        }

        [Fact]
        public void Job9_GuideOpensAndCloses()
        {
            Village();
            // The guide panel is not shown on entry and opens only from its button.
            Assert.False(Shown("GuidePanel"));
            Play("click GuideButton");
            Assert.Contains("任务牌", Text("GuideText"));
            Play("click GuideCloseButton");
            Assert.False(Shown("GuidePanel"));
        }

        [Fact]
        public void Rules_StackingLimitsEquipStatsAndSkillCosts()
        {
            PlayerData pd = Village();
            // Stacking: the first stack fills to maxStack, then a new slot; equipment never stacks.
            pd.EnsureBagSlots();
            // With a cap of 2, three single adds give stacks of [2, 1].
            for (int i = 0; i < 3; i++) pd.AddItemToBackpack("金创药", "金创药", "", 2);
            Assert.Equal(new[] { 2, 1 }, pd.backpack.Where(it => it != null && it.itemId == "金创药").Select(it => it.count));
            pd.AddEquipment(EquipmentTable.Create(1, 0));
            pd.AddEquipment(EquipmentTable.Create(1, 0));
            Assert.Equal(2, pd.backpack.Count(it => it != null && it.itemId == "equip_1_0"));

            // Daily limits: buys and tasks count per day and reset on a new date.
            pd.EnsureDailyBuyReset();
            pd.RecordDailyBuy("quality_tool");
            Assert.Equal(1, pd.GetDailyBought("quality_tool"));
            pd.lastDailyBuyDate = "2000-01-01";
            pd.EnsureDailyBuyReset();
            Assert.Equal(0, pd.GetDailyBought("quality_tool"));
            // Guard, help and study claims share one daily count: 20 succeed, then every type is
            // refused until the date changes.
            for (int i = 0; i < 20; i++) Assert.True(pd.ClaimGuardTask());
            Assert.False(pd.ClaimGuardTask());
            Assert.False(pd.ClaimHelpTask(new System.Collections.Generic.List<string> { "村民" }));
            pd.lastTaskDate = "2000-01-01";
            Assert.True(pd.ClaimStudyTask(new System.Collections.Generic.List<string> { "学生" }));

            // Equip stats: points times the slot's multiplier, affixes raw for crit; off again on unequip.
            var ring = new PlayerItem { itemId = "equip_0_0", count = 1, equipPoints = 4,
                affixes = new System.Collections.Generic.List<Affix> { new Affix { attrId = 8, value = 3 } } };
            // Writing straight into the bag skips AddEquipment, so the item stays exactly as
            // built.
            pd.backpack[30] = ring;
            pd.EquipFromBag(30, 0);
            // 4 points times slot 0's multiplier of 3 gives 12; the crit affix (attrId 8) adds its
            // raw value of 3.
            Assert.Equal(12, pd.equipPhysAttack);
            Assert.Equal(3, pd.CritRate);
            Assert.True(pd.UnequipToBag(0));
            Assert.Equal(0, pd.equipPhysAttack + pd.CritRate);

            // Skill costs: the table clamps past its end; passives sum their per-level values.
            SkillTable table = SkillTable.FindFirstLoaded();
            // Level 1 costs 2 silver; level 15 lies past the end of the exp table and takes its
            // last entry.
            Assert.Equal(2, table.GetUpgradeCostSilver(1));
            Assert.Equal(table.upgradeCostExp.Last(), table.GetUpgradeCostExp(15));
            pd.LearnSkill("lingdun"); pd.UpgradeSkill("lingdun");
            SkillPassiveHelper.Recalculate(pd);
            // Learning and one upgrade put lingdun at level 2, and Recalculate sums the per-level
            // values to 10 flat magic defense.
            Assert.Equal(10, pd.skillMagicDefenseFlat);
        }
    }
}
