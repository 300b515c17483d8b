/*
 * Plays the instance hall and its levels through the text host, then checks scene names, hero
 * positions, bag counts and PlayerData fields. Village boots the host and creates a fresh
 * character. Level takes that character through the hall into tk1. RideTo loops the random
 * teleporter until it lands in a chosen level. Each test keeps the PlayerData those helpers return
 * and changes it directly (Give, date and quiz fields) between host commands. The game sees those
 * changes at once, because the object is the one GameManager holds. Toast messages queue
 * statically, so Toast polls instead of reading the text once.
 */
using System;
using System.Linq;
using System.Reflection;
using MMO.Auth;
using MMO.Core;
using MMO.Gameplay;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The instance hall and levels (issue 8), played through the host, then their rules.</summary>
    public class InstanceTests : GameTest
    {
        /// <summary>
        /// Runs each command line through the host in order and joins the text each one returns, so
        /// callers can search the combined output.
        /// </summary>
        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Host.Run));
        static string Text(string name) => Host.Host.Find(name).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Any exception from Find is read as "not present", so a missing or inactive object both
        /// give false.
        /// </summary>
        static bool Shown(string name) { try { Host.Host.Find(name); return true; } catch (Exception) { return false; } }
        static string Scene => SceneManager.GetActiveScene().name;
        static Vector3 HeroAt => UnityEngine.Object.FindObjectOfType<MapPlayer>().transform.position;
        /// <summary>
        /// Uses the local date in the same yyyy-MM-dd form the game stores in instanceEnterDate, so
        /// the two can be compared as strings.
        /// </summary>
        static string Today => DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// Adds the item n times, one unit per call, with the id doubling as the display name; with
        /// n = 2 the bag ends up holding two more of that id.
        /// </summary>
        static void Give(PlayerData pd, string id, int n = 1) { for (int i = 0; i < n; i++) pd.AddItemToBackpack(id, id, "", 99); }
        /// <summary>
        /// Turns one character into the item id of its word card, so tests can give or count cards
        /// by the character they show.
        /// </summary>
        static string Card(char c) => WordCardTable.WordToItemId(c.ToString());

        /// <summary>Toasts show one at a time (3 s each, the queue is static): waits until one holds part.</summary>
        static bool Toast(string part)
        {
            // The check comes before the first wait, so a toast already on screen matches at once.
            // Otherwise it waits 1 s between checks, 40 checks in all, which leaves room for
            // several 3 s toasts queued ahead of the wanted one.
            for (int i = 0; i < 40; i++, Play("wait 1"))
                if (Shown("RewardText") && Text("RewardText").Contains(part)) return true;
            return false;
        }

        static PlayerData Village()
        {
            Host.Host.Boot();
            // Login, create, pick the boy look, name the hero and enter; the trailing wait lets
            // the village scene finish loading before the player is read.
            Play("click LoginButton", "click CreateButton", "click BoyThumb", "type NameInput 小明", "click EnterGameButton", "wait 1");
            return GameManager.Instance.Player;
        }

        /// <summary>Village → hall → tk1, the tk1 questioner set to ask question q (日月, 人口, 小).</summary>
        static PlayerData Level(int q = 0)
        {
            PlayerData pd = Village();
            Play("click HallTeleporterNpc", "click TeleportButton");
            // Set only after arriving in the hall: landing in the hall resets the instance
            // quizzes, so setting the question any earlier would be wiped before tk1 loads.
            pd.EnsureInstanceQuiz("tk1_QuizNpc", q);
            Play("click LevelTeleporterNpc", "click TeleportButton");
            Assert.Equal("tk1", Scene);
            return pd;
        }

        /// <summary>Rides the random teleporter until it lands in that level.</summary>
        static void RideTo(string level)
        {
            // The teleporter's destination is random, so it is ridden up to 40 times and the
            // assert then fails if the level was never reached.
            for (int i = 0; i < 40 && Scene != level; i++) Play("click RandomTeleporterNpc", "click TeleportButton");
            Assert.Equal(level, Scene);
        }

        [Fact]
        public void Job1_TeleportToTheHallIntoALevelOnceADayBackAndThroughThePortal()
        {
            PlayerData pd = Village();
            Play("click HallTeleporterNpc");
            // Clicking the hall NPC only opens its dialog; the village version offers no
            // ReturnButton, only TeleportButton.
            Assert.Equal("秘境引路人", Text("NpcNameText"));
            Assert.False(Shown("ReturnButton"));
            Play("click TeleportButton");
            Assert.Equal("hmxjScene", Scene);
            // The hall places the hero exactly on its ReturnPoint object.
            Assert.Equal(GameObject.Find("ReturnPoint").transform.position, HeroAt);
            AccountData saved = SaveSystem.LoadAccount(AccountSession.CurrentAccount);
            // The save written on the way into the hall still records the village as posScene, so
            // the reload reads "Game Scene" while the hero stands in the hall.
            Assert.Equal("Game Scene", saved.slots[AccountSession.CurrentSlot].data.posScene);

            Play("click LevelTeleporterNpc", "click TeleportButton");
            Assert.Equal("tk1", Scene);
            // Entering a level from the hall stamps today's date, which is what blocks a second
            // entry later in the same day.
            Assert.Equal(Today, pd.instanceEnterDate);
            Give(pd, Card('日'));
            Give(pd, "对勾");
            // ReturnButton on the random teleporter goes back to the village and empties instance
            // loot: the one card and the one tick given just before are both gone after the trip.
            Play("click RandomTeleporterNpc", "click ReturnButton");
            Assert.Equal("Game Scene", Scene);
            Assert.Equal(new Vector3(2f, -3f, 0f), HeroAt);
            Assert.Equal(0, pd.CountIngredientInBag(Card('日')) + pd.CountIngredientInBag("对勾"));

            // Same day, second try: the level teleporter refuses, the scene stays the hall and a
            // toast explains why.
            Play("click HallTeleporterNpc", "click TeleportButton", "click LevelTeleporterNpc", "click TeleportButton");
            Assert.Equal("hmxjScene", Scene);
            Assert.True(Toast("今天的语文副本已经进过了"));
            Play("click LevelTeleporterNpc", "click ReturnButton");
            Assert.Equal("Game Scene", Scene);

            // Walking onto the village point (-3, -7) is the portal into the hall; the hero again
            // lands on ReturnPoint.
            Play("clickat -3 -7", "wait 2");
            Assert.Equal("hmxjScene", Scene);
            Assert.Equal(GameObject.Find("ReturnPoint").transform.position, HeroAt);
        }

        [Fact]
        public void Job2_RandomTeleporterGoesToALevelKeepingLoot()
        {
            PlayerData pd = Level();
            Give(pd, Card('大'));
            Give(pd, "对勾", 2);
            Play("click RandomTeleporterNpc", "click TeleportButton");
            // The random teleporter may land in either level. The card and the two ticks given
            // before the ride are all still in the bag afterwards (1 and 2).
            Assert.Contains(Scene, new[] { "tk1", "tk2" });
            Assert.Equal((1, 2), (pd.CountIngredientInBag(Card('大')), pd.CountIngredientInBag("对勾")));
            Assert.Equal(GameObject.Find("ReturnPoint").transform.position, HeroAt);
        }

        [Fact]
        public void Job3_WordFillTakesMatchingCardsKeepsProgressAndGivesATick()
        {
            PlayerData pd = Level(0);   // 日月
            Give(pd, Card('日'));
            Give(pd, Card('月'));
            Give(pd, Card('山'));
            Play("click QuizNpc");
            // The quiz NPC's TeleportButton is reused as the help button, so its label is what
            // gets checked.
            Assert.Equal("我来帮助你", Text("TeleportButton/Text"));
            Play("click TeleportButton", "click BagButton");
            Assert.Equal("太阳和月亮，合起来叫「( )( )」。", Text("WordFill(动态)/DialogText"));
            // Question 0 has two blanks, so slots 0 and 1 exist and there is no Slot2.
            Assert.True(Shown("Slot1") && !Shown("Slot2"));

            // A card that fits no blank is refused with a bag hint and stays in the bag (count
            // still 1).
            Play("rclick Slot_字卡_山");
            Assert.Contains("放这儿不对", Text("BagHint"));
            Assert.Equal(1, pd.CountIngredientInBag(Card('山')));
            Play("click WordSubmitButton");
            Assert.Equal("先把字卡填进空格里吧！", Text("ResultText"));

            // Placing the card takes it out of the bag (count 0). Leaving and closing the bag
            // hides the panel, but the placement is kept: reopening shows the card's sprite in
            // Slot0.
            Play("rclick Slot_字卡_日", "click WordLeaveButton", "click BagCloseButton");
            Assert.Equal(0, pd.CountIngredientInBag(Card('日')));
            Assert.False(Shown("WordFill(动态)"));
            Play("click QuizNpc", "click TeleportButton", "click BagButton");
            Assert.Equal("日", Host.Host.Find("Slot0/Icon").GetComponent<UnityEngine.UI.Image>().sprite.name);

            // The second correct card completes the answer and pays exactly one tick.
            Play("rclick Slot_字卡_月", "click WordSubmitButton");
            Assert.Equal(1, pd.CountIngredientInBag("对勾"));
            Assert.True(Toast("答对啦"));
            Play("wait 2.5");
            // About 2.5 s after a right answer both the panel and the NPC are removed; riding to
            // tk2 and back shows the clear outlasts leaving the level.
            Assert.False(Shown("WordFill(动态)") || Shown("QuizNpc"));
            Play("click BagCloseButton");
            RideTo("tk2");
            RideTo("tk1");
            Assert.False(Shown("QuizNpc"));
        }

        [Fact]
        public void Job4_RewardNpcTakesTicksForAChestThatPaysOnceAndLeavingDropsIt()
        {
            PlayerData pd = Level();
            Give(pd, "对勾", 2);
            // Silver is read before the exchange so the chest's payout can be checked as a
            // difference (+5).
            int silver = pd.silver;
            Assert.DoesNotContain("dialogPrefab", Play("click RewardNpc"));   // NpcInteraction hands the click over
            Assert.Contains("2 个对勾", Text("ContentText"));
            // The reward exchange takes every tick in the bag (2 → 0) and spawns a chest object in
            // their place.
            Play("click RewardButton");
            Assert.True(Toast("交出 2 个对勾"));
            Assert.Equal(0, pd.CountIngredientInBag("对勾"));
            Assert.True(Shown("副本宝箱(动态)"));
            // Opening the chest pays 5 silver and 2 buns, then removes it, so it can pay only
            // once.
            Play("click 副本宝箱(动态)");
            Assert.Equal(silver + 5, pd.silver);
            Assert.Equal(2, pd.CountIngredientInBag("大肉包"));
            Assert.True(Toast("【大肉包】×2"));
            Assert.False(Shown("副本宝箱(动态)"));

            Give(pd, "对勾", 5);
            // A second chest spawned from 5 ticks is left unopened; going back to the village
            // leaves no InstanceTreasureBox anywhere.
            Play("click RewardNpc", "click RewardButton", "click RandomTeleporterNpc", "click ReturnButton");
            Assert.Equal("Game Scene", Scene);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<InstanceTreasureBox>());
        }

        // ───────────── rules ─────────────

        [Fact]
        public void DailyEntryIsCountedFromTheHallOnlyAndResetsNextDay()
        {
            PlayerData pd = Village();
            // Entering the hall through the village portal does not stamp the entry date; it stays
            // empty.
            Play("clickat -3 -7", "wait 2");
            Assert.Equal(("hmxjScene", ""), (Scene, pd.instanceEnterDate));
            // Setting yesterday's date stands for the next day: the hall's level teleporter lets
            // the hero in and overwrites the date with today.
            pd.instanceEnterDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            Play("click LevelTeleporterNpc", "click TeleportButton");
            Assert.Equal(("tk1", Today), (Scene, pd.instanceEnterDate));
            // With the date cleared, entering a level through the random teleporter leaves it
            // empty, so only the hall's level teleporter counts as the daily entry.
            pd.instanceEnterDate = "";
            RideTo("tk2");
            Assert.Equal("", pd.instanceEnterDate);
        }

        [Fact]
        public void TicksPickTheChestTier()
        {
            PlayerData pd = Level();
            // With no ticks the exchange gives a toast and spawns no chest.
            Play("click RewardNpc", "click RewardButton");
            Assert.True(Toast("没有对勾"));
            Assert.False(Shown("副本宝箱(动态)"));
            // Pairs of ticks handed over and expected tier: 9 and 8 give tier 0, 7 and 6 give 1, 5
            // and 4 give 2, 3 and 1 give 3. Each round starts from zero ticks because the previous
            // exchange took them all.
            foreach (var (ticks, tier) in new[] { (9, 0), (8, 0), (7, 1), (6, 1), (5, 2), (4, 2), (3, 3), (1, 3) })
            {
                Give(pd, "对勾", ticks);
                Play("click RewardNpc", "click RewardButton");
                var box = UnityEngine.Object.FindObjectOfType<InstanceTreasureBox>();
                // tierIndex is private, so it is read through reflection.
                Assert.Equal(tier, (int)typeof(InstanceTreasureBox).GetField("tierIndex", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                InstanceTreasureBox.DestroyAll();
                // Unity destroys objects at the end of a frame, so one frame runs before the next
                // round looks up the new chest.
                EngineHost.Frame();
            }
        }

        [Fact]
        public void AFullBagKeepsTheQuizOpenUntilTheTickFits()
        {
            PlayerData pd = Level(2);   // 小
            Give(pd, Card('小'));
            Play("click QuizNpc", "click TeleportButton", "click BagButton", "rclick Slot_字卡_小");
            // Adds single stones under distinct ids until AddItemToBackpack returns false, which
            // leaves the bag with no free slot for the tick.
            for (int i = 0; pd.AddItemToBackpack("石" + i, "石", "", 1); i++) { }
            Play("click WordSubmitButton");
            Assert.True(Toast("背包满了"));
            // A right answer with no room for its tick neither clears the quiz nor removes the
            // NPC, so it can be submitted again.
            Assert.False(pd.GetInstanceQuiz("tk1_QuizNpc").cleared);
            Assert.True(Shown("QuizNpc"));
            // Freeing the slot that holds the first stone makes room; the same submit then pays
            // the tick and marks the quiz cleared.
            pd.ClearBagSlot(pd.backpack.FindIndex(i => i != null && i.itemId == "石0"));
            Play("click WordSubmitButton");
            Assert.Equal(1, pd.CountIngredientInBag("对勾"));
            Assert.True(pd.GetInstanceQuiz("tk1_QuizNpc").cleared);
        }

        [Fact]
        public void AnAnswerLeftBeforeThePanelClosesIsNotPaidAgain()
        {
            PlayerData pd = Level(2);   // 小
            Give(pd, Card('小'));
            // Submits, then leaves and closes the bag before the 2.5 s close, reopens and submits
            // again. Only one tick is paid, and the NPC is gone after the wait.
            Play("click QuizNpc", "click TeleportButton", "click BagButton", "rclick Slot_字卡_小", "click WordSubmitButton",
                 "click WordLeaveButton", "click BagCloseButton", "click QuizNpc", "click TeleportButton", "click WordSubmitButton", "wait 2.5");
            Assert.Equal(1, pd.CountIngredientInBag("对勾"));
            Assert.False(Shown("QuizNpc"));
        }

        [Fact]
        public void QuizStateIsKeptBetweenLevelsAndResetInTheHall()
        {
            PlayerData pd = Level(1);   // 人口
            Give(pd, Card('人'));
            Play("click QuizNpc", "click TeleportButton", "click BagButton", "rclick Slot_字卡_人", "click WordLeaveButton", "click BagCloseButton");
            RideTo("tk2");
            RideTo("tk1");
            // After riding to tk2 and back, the quiz still holds question 1 and the placed card,
            // with filledWords stored as "人,".
            Assert.Equal(("人,", 1), (pd.GetInstanceQuiz("tk1_QuizNpc").filledWords, pd.GetInstanceQuiz("tk1_QuizNpc").questionIndex));
            Play("click QuizNpc", "click TeleportButton");
            Assert.Equal("人", Host.Host.Find("Slot0/Icon").GetComponent<UnityEngine.UI.Image>().sprite.name);

            // The village portal doesn't clear loot, but landing in the hall resets the quizzes.
            Play("click WordLeaveButton", "click RandomTeleporterNpc", "click ReturnButton");
            // The village return does not reset the quiz, so one is created again here. That way
            // the null check afterwards shows the hall landing removed it.
            pd.EnsureInstanceQuiz("tk1_QuizNpc", 2);
            Play("clickat -3 -7", "wait 2");
            Assert.Equal("hmxjScene", Scene);
            Assert.Null(pd.GetInstanceQuiz("tk1_QuizNpc"));
        }
    }
}
