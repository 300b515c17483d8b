/*
 * Plays the village tasks through the text host as a new player would: claiming, the task panel
 * and task line, villager help, tutoring, and the cook with his seasoning errand. The rule tests
 * then call PlayerData directly for limits, daily reset, rewards by level and completion. Many
 * steps change PlayerData fields by hand, such as daily counts and dates. Waits follow, so the UI
 * catches up before its text is read. Toasts queue at 3 s each, so Toast clears the queue before
 * acting and then reads the message the action raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MMO.Core;
using MMO.Host;
using MMO.UI;
using TMPro;
using Xunit;

namespace MMO.Tests
{
    /// <summary>The village tasks (issue 6), played through the host as a new user would, then their rules.</summary>
    public class TaskTests : GameTest
    {
        /// <summary>
        /// Runs each command line through the host and joins the returned text.
        /// </summary>
        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Host.Run));
        static string Text(string name) => Host.Host.Find(name).GetComponent<TMP_Text>().text;
        /// <summary>
        /// Any exception from Find is read as "not present".
        /// </summary>
        static bool Shown(string name) { try { Host.Host.Find(name); return true; } catch (Exception) { return false; } }
        static List<string> L(params string[] names) => names.ToList();

        /// <summary>Start, create 小明 and enter the village (the hero lands within reach of the task NPCs).</summary>
        static PlayerData Village()
        {
            Host.Host.Boot();
            Play("click LoginButton", "click CreateButton", "click BoyThumb", "type NameInput 小明", "click EnterGameButton", "wait 1");
            return GameManager.Instance.Player;
        }

        /// <summary>Lets the last toast expire, runs the lines, returns the toast they raised.</summary>
        static string Toast(params string[] lines)
        {
            // 3.2 s is longer than one toast's 3 s, so a toast from earlier steps is gone before
            // the lines run.
            Play("wait 3.2");
            Play(lines);
            Play("wait 0.1");
            // A lucky drop (1% of cook completions) toasts before the reward: read the toast after it.
            if (Shown("RewardText") && Text("RewardText").Contains("好运")) Play("wait 3.1");
            // Returns "" when no toast is on screen, so callers can compare text directly.
            return Shown("RewardText") ? Text("RewardText") : "";
        }

        /// <summary>
        /// Adds n units one call at a time, with the id also used as the name.
        /// </summary>
        static void Give(PlayerData pd, string id, int n = 1) { for (int i = 0; i < n; i++) pd.AddItemToBackpack(id, id, "", 999); }

        [Fact]
        public void Job1_TaskPanelShowsBothTabsAndTheTaskLineFollowsTheTask()
        {
            PlayerData pd = Village();
            Play("wait 1.1");
            Assert.False(Shown("TaskText"));
            Play("click ToggleButton");
            // With no task the panel says none is running and shows today's count against the
            // limit of 20.
            Assert.Equal("当前没有进行中的任务\n\n今日已领 0 / 上限 20", Text("DetailText"));

            while (!pd.ClaimCookTask() || pd.GetCookRecipe() == null) pd.cookTodayCount = 0;
            PlayerData.Recipe r = pd.GetCookRecipe();
            // The task line and panel refresh on a timer, so the test waits over a second after
            // each change.
            Play("click CookButton", "wait 1.1");
            Assert.StartsWith($"【厨师·采购】{r.name}\n{r.ingredients[0]} 0/1", Text("DetailText"));
            Assert.Contains("今日已领 1 / 上限 20", Text("DetailText"));
            // The tab of the running task is moved to the front of the tab row.
            Assert.Equal("CookButton", Host.Host.Find("Tabs").transform.GetChild(0).name);   // the running one first
            Assert.StartsWith($"【厨师】帮厨师买齐「{r.name}」的食材", Text("TaskText"));

            pd.ClaimStudyTask(L("明轩"));
            Play("click VillageButton");
            Assert.StartsWith("【辅导学习】去辅导明轩功课", Text("DetailText"));
            Assert.Equal("VillageButton", Host.Host.Find("Tabs").transform.GetChild(0).name);
            // Failing the cook task leaves the study task, and the task line switches to it with
            // its round and item counts.
            pd.FailCookTask();
            Play("wait 1.1");
            Assert.StartsWith("【辅导学习】去辅导明轩功课（今日 1/2 轮 · 本轮第 1/10 件）", Text("TaskText"));
            // With no task left, the task line is hidden and closing the panel removes it.
            pd.FailTask();
            Play("wait 1.1", "click PanelRoot/CloseButton");
            Assert.False(Shown("TaskText"));
            Assert.False(Shown("PanelRoot"));
        }

        [Fact]
        public void Job2_VillagerNamesWhatIsMissingThenTakesTheItemsAndPays()
        {
            PlayerData pd = Village();
            pd.ClaimHelpTask(L("王大妈"));
            string item = pd.taskHelpItemName;
            // At level 1 help pays 2 silver and 2 exp, doubled to 4 for a high-price item.
            int n = pd.taskHelpItemCount, pay = pd.helpTaskIsHighPrice ? 4 : 2;

            Play("click VillagerNpc");
            Assert.Equal("王大妈", Text("NpcNameText"));
            Assert.Equal($"我需要 {n} 个{item}，你还差 {n} 个，去商店买吧！", Text("DialogText"));
            // Giving with nothing in the bag only repeats how many are missing; the task stays
            // open.
            Play("click GiveButton");
            Assert.Equal($"还差 {n} 个{item}，去商店买吧！", Text("DialogText"));
            Assert.Equal(PlayerData.TASK_TYPE_HELP, pd.taskType);

            // One more than needed is given, so exactly one is left after delivery.
            Give(pd, item, n + 1);
            string toast = Toast("click VillagerNpcDialog(动态)/LeaveButton", "click VillagerNpc", "click GiveButton");
            Assert.Equal($"互帮互助完成！帮王大妈买 {n} 个{item}，任务奖励：银币 +{pay}，经验 +{pay}", toast);
            Assert.Equal((pay, pay, 1), (pd.silver, pd.exp, pd.CountIngredientInBag(item)));
            Assert.Equal(PlayerData.TASK_TYPE_NONE, pd.taskType);
            Assert.False(Shown("VillagerNpcDialog(动态)"));
        }

        [Fact]
        public void Job3_TheNamedStudentGetsAQuizOthersAreDone()
        {
            PlayerData pd = Village();
            pd.ClaimStudyTask(L("明轩"));
            // A student other than the named one answers that his homework is done instead of
            // offering a quiz.
            Assert.Equal("我的功课做完啦！！！", Toast("click Student2Npc", "click TutorButton"));

            Play("click StudentNpc");
            Assert.Equal("老师好！我有一道题不会做，能教教我吗？", Text("DialogText"));
            Play("click TutorButton");
            var quiz = Host.Host.Find("QuizPanel(动态)").GetComponent<QuizPanel>();
            // currentQuestion is private, so it is read through reflection to learn the right
            // option.
            var q = (QuizQuestion)Build.Get(quiz, "currentQuestion");
            Assert.Equal("明轩", q.student);
            Assert.Equal(q.question, Text("QuestionText"));
            // Option buttons are numbered from 1, so the correct index plus one clicks the right
            // answer.
            string toast = Toast($"click OptionButton{q.correctIndex + 1}");
            Assert.Equal("辅导学习完成！明轩恍然大悟，任务奖励：银币 +2，经验 +2", toast);
            Play("wait 1.1");
            Assert.Equal((2, PlayerData.TASK_TYPE_NONE), (pd.silver, pd.taskType));
            Assert.False(Shown("QuizPanel(动态)"));

            pd.ClaimStudyTask(L("明轩"));
            Play("click StudentNpc", "click TutorButton");
            q = (QuizQuestion)Build.Get(Host.Host.Find("QuizPanel(动态)").GetComponent<QuizPanel>(), "currentQuestion");
            // (correctIndex + 1) % 4 + 1 clicks the button after the correct one, wrapping from 4
            // to 1. With correctIndex 3 that gives button 1.
            Play($"click OptionButton{(q.correctIndex + 1) % 4 + 1}");
            Assert.Equal("答错了！", Text("QuestionText"));
            // A wrong answer pays nothing (silver still 2) and ends the task, yet the claim stays
            // in today's count (2).
            Assert.Equal((2, PlayerData.TASK_TYPE_NONE, 2), (pd.silver, pd.taskType, pd.todayTaskCount));
        }

        [Fact]
        public void Job4_CookGivesARecipeTakesTheIngredientsAndKeepsTheLimit()
        {
            PlayerData pd = Village();
            string toast = Toast("click CookNpc", "click HelpButton");
            // While the cook's claim turns out to be a seasoning errand, delivering is refused and
            // the cook is asked again until a recipe comes.
            while (pd.HasCookSeasoningTask())
            {
                Assert.Contains("老鼠叼走了【" + pd.cookSeasoningName + "】", toast);
                Assert.Equal("你还没从老鼠那里夺回【" + pd.cookSeasoningName + "】呢！", Toast("click CookNpc", "click DeliverButton"));
                toast = Toast("click CookNpc", "click HelpButton");
            }
            PlayerData.Recipe r = pd.GetCookRecipe();
            Assert.EndsWith(r.name + "，需要：" + string.Join("、", r.ingredients), toast);
            Assert.Equal("还差：" + string.Join("、", r.ingredients) + "，去商店买吧！", Toast("click CookNpc", "click DeliverButton"));

            foreach (string ing in r.ingredients) Give(pd, ing);
            // With every ingredient in the bag, delivery takes them all and pays 5 silver and 5
            // exp at level 1.
            Assert.Equal(r.name + " 做好啦！任务奖励：银币 +5，经验 +5", Toast("click CookNpc", "click DeliverButton"));
            Assert.False(pd.HasCookTask());
            Assert.All(r.ingredients, ing => Assert.Equal(0, pd.CountIngredientInBag(ing)));

            // At 20 claims today the cook refuses with the limit message and opens no dialog.
            pd.cookTodayCount = 20;
            Assert.Equal("今天的任务已经做满啦（20/20），明天再来吧。", Toast("click CookNpc", "click HelpButton"));
            Assert.False(pd.HasCookTask());
            Assert.False(Shown("CookNpcDialog(动态)"));
        }

        [Fact]
        public void Rules_DailyResetLimitsRewardsByLevelAndCompletion()
        {
            var pd = new PlayerData();
            // Limits: 20 village claims a day (a failed task counts once, by its claim), 20 cook claims.
            for (int i = 0; i < 20; i++) Assert.True(pd.ClaimStudyTask(L("明轩")));
            pd.FailTask();
            // The failed task does not count twice: the count stays at its 20 claims.
            Assert.Equal(20, pd.todayTaskCount);
            Assert.False(pd.ClaimGuardTask(L("公鸡")) || pd.ClaimHelpTask(L("王大妈")) || pd.ClaimStudyTask(L("明轩")));
            for (int i = 0; i < 20; i++) Assert.True(pd.ClaimCookTask());
            Assert.False(pd.ClaimCookTask());
            // Daily reset: a new day starts both counts again.
            pd.lastTaskDate = pd.cookLastDate = "2000-01-01";
            Assert.True(pd.ClaimStudyTask(L("明轩")) && pd.ClaimCookTask());
            Assert.Equal((1, 1), (pd.todayTaskCount, pd.cookTodayCount));

            // Rewards by level: village 2..7, cook 5..10 silver and exp; a high-price help item pays double.
            int[] levels = { 1, 10, 20, 30, 40, 50 };
            for (int i = 0; i < levels.Length; i++)
            {
                pd.level = levels[i];
                pd.ClaimGuardTask();
                Assert.Equal((2 + i, 2 + i), pd.CompleteTask());
                pd.ClaimCookTask();
                Assert.Equal((5 + i, 5 + i), pd.CompleteCookTask());
                // Counts are cleared each round so the daily cap never blocks the claims.
                pd.todayTaskCount = pd.cookTodayCount = 0;
            }
            pd.level = 1;
            // Claims help tasks until one picks a high-price item; that item is in
            // HIGH_PRICE_ITEMS and pays 4 at level 1.
            do { pd.todayTaskCount = 0; pd.ClaimHelpTask(L("王大妈")); } while (!pd.helpTaskIsHighPrice);
            Assert.Contains(pd.taskHelpItemName, PlayerData.HIGH_PRICE_ITEMS);
            Assert.Equal((4, 4), pd.CompleteTask());

            // Completion: guard kills count the named monster only; the task is cleared, the count kept.
            pd.ClaimGuardTask(L("公鸡"));
            pd.taskKillTarget = 2;
            // With a target of 2, the mixed list adds only the one named monster, so the task is
            // not yet done; one more kill completes it.
            Assert.False(pd.RecordGuardKills(L("公鸡", "大黄狗")));
            Assert.True(pd.RecordGuardKills(L("公鸡")));
            int count = pd.todayTaskCount;
            pd.CompleteTask();
            Assert.Equal((PlayerData.TASK_TYPE_NONE, count), (pd.taskType, pd.todayTaskCount));
            // A seasoning won back from the rat completes the seasoning task.
            while (!pd.ClaimCookTask() || !pd.HasCookSeasoningTask()) pd.cookTodayCount = 0;
            Assert.False(pd.IsCookSeasoningReady());
            // The seasoning is not ready until it is given; after that it can be delivered, and
            // completing the task clears it.
            Assert.True(pd.GiveCookSeasoning() && pd.DeliverCookSeasoning());
            pd.CompleteCookTask();
            Assert.False(pd.HasCookTask());
        }

        [Fact]
        public void Rules_EveryHelpItemAndIngredientIsSoldInTheVillage()
        {
            Village();
            // Items on sale are collected from the three village shelves; a shelf that returns
            // null counts as empty.
            var sold = new HashSet<string>(new[] { "药店", "裁缝店", "菜市场" }
                .SelectMany(s => ItemData.GetShelf(s) ?? new List<ItemData>()).Select(i => i.id));
            var pd = new PlayerData();
            var asked = new HashSet<string>(PlayerData.RECIPES.SelectMany(r => r.ingredients));
            // 600 help claims, with the daily count reset after each, collect the help items the
            // task can ask for, together with every recipe ingredient.
            for (int i = 0; i < 600; i++, pd.todayTaskCount = 0)
                if (pd.ClaimHelpTask(L("王大妈"))) asked.Add(pd.taskHelpItemName);
            // None of the requested items may be missing from the shops.
            Assert.Empty(asked.Where(a => !sold.Contains(a)));
        }
    }
}
