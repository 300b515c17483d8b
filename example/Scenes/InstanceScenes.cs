using System.Collections.Generic;
using MMO.Battle;
using MMO.Core;
using MMO.Gameplay;
using MMO.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// The instance: the hall <c>hmxjScene</c> and the levels <c>tk1</c>, <c>tk2</c>. Each has the
    /// camera, GameManager, AudioManager, UISceneLoader, PlayerSpawner (hero prefabs clamped to the scene) and the
    /// landing point ReturnPoint. The hall holds the gatekeeper (TeleporterNPC into tk1, counting the
    /// day's entry, with 返回主城). A level holds the random teleporter between tk1 and tk2 (with
    /// 返回主城), an encounter zone, the word-fill questioner and the reward NPC 文墨先生 with the
    /// treasure-box prefab. Layout (hero lands at (-1, -2)): the teleporter (-3, 0), the questioner
    /// (3, 0) and 文墨先生 (0, 2) are within reach; the encounter zone lies at (7, -3), z = 1.
    /// </summary>
    public static class InstanceScenes
    {
        public const string Hall = "hmxjScene", Level1 = "tk1", Level2 = "tk2";

        [SceneBuilder(Hall, Order = 0)]
        static void BuildHall()
        {
            Transform map = Base(new Vector2(-10f, -5f), new Vector2(10f, 5f));
            GameObject gate = Npc("LevelTeleporterNpc", "秘境守门人", "语文秘境每天能进 1 次，准备好了吗？", 2f, 0f, map);
            var tele = gate.AddComponent<TeleporterNPC>();
            tele.targetSceneName = Level1;
            tele.dialogPrefab = TeleportConfirmPrefab();
            tele.showReturnButton = true;
            tele.returnSceneName = GameScene.Name;
        }

        [SceneBuilder(Level1, Order = 0)]
        static void BuildLevel1() => Level(Bank(
            Q("太阳和月亮，合起来叫「( )( )」。", "日月", "ri yue"),
            Q("一个地方住着多少人，叫这里的「( )( )」。", "人口", "ren kou"),
            Q("「大」的反义词是「( )」。", "小", "xiao")));

        [SceneBuilder(Level2, Order = 0)]
        static void BuildLevel2() => Level(Bank(
            Q("楼梯可以走( )楼，也可以走( )楼。", "上下", "shang xia"),
            Q("盖房子、修桥铺路的活儿，叫「( )( )」工程。", "土木", "tu mu"),
            Q("「小」的反义词是「( )」。", "大", "da")));

        static void Level(WordQuizBank bank)
        {
            Transform map = Base(new Vector2(-10f, -5f), new Vector2(10f, 5f));

            GameObject tele = Npc("RandomTeleporterNpc", "引路书童", "下一关在哪儿，我也说不准，走吧！", -3f, 0f, map);
            var random = tele.AddComponent<RandomTeleporterNPC>();
            random.dialogPrefab = TeleportConfirmPrefab();
            random.targetSceneNames = new[] { Level1, Level2 };
            random.showReturnButton = true;
            random.returnSceneName = GameScene.Name;

            GameObject quiz = Npc("QuizNpc", "出题人", "", 3f, 0f, map);
            var fill = quiz.AddComponent<WordFillNPC>();
            fill.quizBank = bank;
            fill.confirmPrefab = TeleportConfirmPrefab();
            fill.confirmDialogText = "我这道题怎么也填不上，你能帮帮我吗？";
            fill.dialogPrefab = WordFillPrefab();

            GameObject teacher = Npc("RewardNpc", "文墨先生", "", 0f, 2f, map);
            var reward = teacher.AddComponent<InstanceRewardNPC>();
            reward.dialogPrefab = RewardPanelPrefab();
            reward.treasurePrefab = TreasureBoxPrefab();

            // Standing in the grass starts a battle; a lost one lands the hero at the spawner.
            GameScene.Zone("EncounterZone", 7f, -3f, 4f, 3f, GameObject.Find("PlayerSpawner").transform,
                           GameScene.Monster("墨团怪", 60, 10, 3, 4, "泼墨", "墨汁喷射"));
        }

        /// <summary>Camera, managers, the spawner with the three heroes clamped to [min, max], ReturnPoint; returns the map.</summary>
        static Transform Base(Vector2 min, Vector2 max)
        {
            MainCamera(0f, 0f, 5.7f);   // shows the whole level (20 x 10)
            new GameObject("GameManager").AddComponent<GameManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("UISceneLoader").AddComponent<UISceneLoader>().uiSceneName = UIScene.Name;
            GameObject map = World("Map", 0f, 0f);

            var boundary = Prefab("InstanceBoundary").AddComponent<MapBoundary>();
            boundary.minBound = min;
            boundary.maxBound = max;
            var spawner = World("PlayerSpawner", 0f, -3f).AddComponent<PlayerSpawner>();
            spawner.boyPrefab = GameScene.Hero("Boy", "hero_boy", boundary);
            spawner.girlPrefab = GameScene.Hero("Girl", "hero_girl", boundary);
            spawner.childPrefab = GameScene.Hero("Child", "hero_child", boundary);
            World("ReturnPoint", -1f, -2f).AddComponent<SpawnPoint>();
            return map.transform;
        }
        static WordQuizQuestion Q(string text, string answer, string hints) =>
            new WordQuizQuestion { dialogText = text, correctAnswer = answer, slotHintText = hints };

        static WordQuizBank Bank(params WordQuizQuestion[] questions)
        {
            var bank = ScriptableObject.CreateInstance<WordQuizBank>();
            bank.name = "题库";
            bank.questions = new List<WordQuizQuestion>(questions);
            return bank;
        }

        // ───────────── prefabs ─────────────

        static GameObject Dialog(string name, float w, float h, float y)
        {
            GameObject root = Prefab(name, typeof(RectTransform));
            var rt = (RectTransform)root.transform;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(0f, y);
            root.AddComponent<Image>().sprite = Blank("dialog_background");
            return root;
        }

        /// <summary>The teleport confirm box (teleporters' and the questioner's first step): 传送 / 离开 / 返回主城.</summary>
        public static GameObject TeleportConfirmPrefab()
        {
            GameObject root = Dialog("TeleportConfirm", 1100f, 340f, -300f);
            var panel = root.AddComponent<TeleportConfirmPanel>();
            Transform t = root.transform;
            panel.portraitImage = Image("PortraitImage", t, null, -420, 0, 200, 240);
            panel.npcNameText = Text("NpcNameText", t, "", -120, 120, 300, 50);
            panel.dialogText = Text("DialogText", t, "", 120, 40, 700, 100);
            panel.teleportButton = Button("TeleportButton", t, "传送", -60, -100, 200, 60);
            panel.returnButton = Button("ReturnButton", t, "返回主城", 170, -100, 200, 60);
            panel.leaveButton = Button("ConfirmLeaveButton", t, "离开", 400, -100, 160, 60);
            return root;
        }

        /// <summary>The word-fill panel: question, slot row (cloned from the slot prefab), result, 提交 / 离开.</summary>
        static GameObject WordFillPrefab()
        {
            GameObject root = Dialog("WordFillPanel", 1100f, 560f, 0f);
            var panel = root.AddComponent<WordFillPanel>();
            Transform t = root.transform;
            panel.portraitImage = Image("PortraitImage", t, null, -420, 120, 200, 240);
            panel.npcNameText = Text("NpcNameText", t, "", -120, 230, 300, 50);
            panel.dialogText = Text("DialogText", t, "", 120, 150, 700, 100);
            panel.slotRoot = (RectTransform)Node("SlotRoot", t, 0, 0, 700, 120).transform;
            panel.slotPrefab = SlotPrefab();
            panel.resultText = Text("ResultText", t, "", 0, -120, 800, 50);
            panel.submitButton = Button("WordSubmitButton", t, "提交", -120, -210, 200, 60);
            panel.leaveButton = Button("WordLeaveButton", t, "离开", 120, -210, 200, 60);
            return root;
        }

        static GameObject SlotPrefab()
        {
            GameObject slot = Prefab("WordSlot", typeof(RectTransform));
            ((RectTransform)slot.transform).sizeDelta = new Vector2(100f, 100f);
            var s = slot.AddComponent<WordFillSlot>();
            s.frame = Image("Frame", slot.transform, "slot_frame", 0, 0, 100, 100);
            s.icon = Image("Icon", slot.transform, null, 0, 0, 80, 80);
            s.hint = Text("Hint", slot.transform, "", 0, 0, 100, 40);
            return slot;
        }

        /// <summary>文墨先生's exchange box: text and 兑换奖励 / 关闭 (the box itself opens and closes).</summary>
        static GameObject RewardPanelPrefab()
        {
            GameObject root = Dialog("RewardPanel", 1100f, 340f, -300f);
            var panel = root.AddComponent<InstanceRewardPanel>();
            Transform t = root.transform;
            panel.portraitImage = Image("PortraitImage", t, null, -420, 0, 200, 240);
            panel.npcNameText = Text("NpcNameText", t, "", -120, 120, 300, 50);
            panel.contentText = Text("ContentText", t, "", 120, 40, 700, 100);
            panel.rewardButton = Button("RewardButton", t, "兑换奖励", 80, -100, 200, 60);
            panel.closeButton = Button("RewardCloseButton", t, "关闭", 320, -100, 160, 60);
            return root;
        }

        /// <summary>
        /// The chest: sprite, collider, InstanceTreasureBox with four tiers (0 = 8 ticks … 3 = 1-3
        /// ticks). Items are village shelf items; tier 3 grants 大肉包 twice.
        /// </summary>
        static GameObject TreasureBoxPrefab()
        {
            GameObject box = Prefab("TreasureBox");
            Sprite(box, "treasure_box");
            Box(box, 1f, 1f);
            var chest = box.AddComponent<InstanceTreasureBox>();
            chest.tiers = new[]
            {
                Tier(30f, 20f, 0.5f, 2, ("金创药", 3), ("回蓝药", 3)),
                Tier(20f, 15f, 0.3f, 1, ("金创药", 2), ("回蓝药", 1)),
                Tier(10f, 10f, 0.2f, 1, ("金创药", 1)),
                Tier(5f, 5f, 0f, 0, ("大肉包", 2)),
            };
            return box;
        }

        static InstanceTreasureBox.TreasureTier Tier(float silver, float exp, float equipChance, int equipCount,
                                                     params (string item, int count)[] items)
        {
            var tier = new InstanceTreasureBox.TreasureTier
            {
                silverPerLevel = silver, expPerLevel = exp, equipChance = equipChance, equipCount = equipCount,
            };
            foreach (var (item, count) in items)
                tier.items.Add(new InstanceTreasureBox.ItemGrant { itemName = item, count = count });
            return tier;
        }
    }
}
