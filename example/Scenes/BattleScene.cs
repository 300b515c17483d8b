using MMO.Battle;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// "BattleScene": the camera, BattleSceneRoot (BattleSceneController + BattleUI), the unit anchors
    /// (heroes on the left, enemies on the right; the controller sets the camera to size 45 at the
    /// origin, so the view is 160 x 90 world units), the battle canvas and the HP-bar and
    /// damage-number prefabs. The units themselves are made by the controller from BattleContext.
    /// </summary>
    public static class BattleScene
    {
        public const string Name = "BattleScene";

        [SceneBuilder(Name, Order = 0)]
        static void Build()
        {
            MainCamera(0f, 0f, 45f);
            EventSystem();

            GameObject root = World("BattleSceneRoot", 0f, 0f);
            float[] py = { -5f, 9f, -19f, 23f, -33f };
            var players = new Transform[5];
            for (int i = 0; i < players.Length; i++)
                players[i] = World("PlayerPos" + (i + 1), -40f, py[i], root.transform).transform;
            var enemies = new Transform[10];
            for (int i = 0; i < enemies.Length; i++)
                enemies[i] = World("EnemyPos" + (i + 1), 25f + 18f * (i / 5), 20f - 10f * (i % 5), root.transform).transform;

            var controller = root.AddComponent<BattleSceneController>();
            controller.playerPositions = players;
            controller.enemyPositions = enemies;
            controller.boyBattleController = Controller("BoyBattle");
            controller.girlBattleController = Controller("GirlBattle");
            controller.childBattleController = Controller("ChildBattle");

            var ui = root.AddComponent<BattleUI>();
            Transform c = Canvas("BattleCanvas").transform;

            // Top left: the battle log. Top centre: the shared command countdown with its bar.
            Image logPanel = Image("LogPanel", c, "battle_log_bg", -590, 400, 700, 240);
            logPanel.raycastTarget = false;
            ui.logText = Text("LogText", logPanel.transform, "", 0, 0, 680, 230);
            ui.logText.verticalAlignment = VerticalAlignmentOptions.Top;
            GameObject timer = Node("Timer", c, 0, 480, 320, 90);
            ui.timerRoot = timer;
            ui.timerText = Text("TimerText", timer.transform, "", 0, 20, 200, 50);
            ui.timerBar = Image("TimerBar", timer.transform, "battle_timer_bar", 0, -25, 300, 16);
            ui.timerBar.type = UnityEngine.UI.Image.Type.Filled;
            ui.timerBar.raycastTarget = false;
            ui.selectHintText = Text("SelectHint", c, "", 0, 380, 900, 50);

            // Bottom: the commands, shown while the heroes give orders. Attacks are clicks on enemies.
            GameObject panel = Node("CommandPanel", c, 0, 120, 1800, 220, 0.5f, 0f);
            panel.AddComponent<Image>().sprite = Blank("battle_command_bg");
            ui.commandPanel = panel;
            ui.defendButton = Button("DefendButton", panel.transform, "防御", -800, 50, 160, 60);
            ui.fleeButton = Button("FleeButton", panel.transform, "逃跑", -800, -40, 160, 60);
            Text("ItemLabel", panel.transform, "道具", -640, 50, 100, 50);
            ui.itemButtonRoot = Node("ItemList", panel.transform, 100, 50, 1400, 70).transform;
            ui.itemButtonTemplate = Template(Button("ItemButtonTemplate", ui.itemButtonRoot, "", -580, 0, 220, 60));
            Text("SkillLabel", panel.transform, "技能", -640, -40, 100, 50);
            ui.skillButtonRoot = Node("SkillList", panel.transform, 100, -40, 1400, 70).transform;
            ui.skillButtonTemplate = Template(Button("SkillButtonTemplate", ui.skillButtonRoot, "", -580, 0, 260, 60));

            ui.hpBarTemplate = HpBarPrefab();
            ui.damageTextPrefab = DamageTextPrefab();
        }

        /// <summary>A hidden template child the UI copies from.</summary>
        static Button Template(Button b)
        {
            b.gameObject.SetActive(false);
            return b;
        }

        /// <summary>An animator controller asset (the art's states are not played here).</summary>
        static RuntimeAnimatorController Controller(string name)
        {
            return new RuntimeAnimatorController { name = name };
        }

        /// <summary>
        /// The HP bar: a world-space canvas with HpBarBinding (back + Filled fill), the name
        /// label, the HP numbers and the buff line. Nothing on it catches clicks.
        /// </summary>
        static HpBarBinding HpBarPrefab()
        {
            GameObject bar = Prefab("HpBar", typeof(RectTransform));
            ((RectTransform)bar.transform).sizeDelta = new Vector2(8f, 1f);
            bar.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var binding = bar.AddComponent<HpBarBinding>();
            binding.back = Image("Back", bar.transform, "hpbar_back", 0, 0, 8f, 1f);
            binding.fill = Image("Fill", bar.transform, "hpbar_fill", 0, 0, 8f, 1f);
            binding.fill.type = UnityEngine.UI.Image.Type.Filled;
            binding.fill.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            binding.back.raycastTarget = binding.fill.raycastTarget = false;
            Text("Value", bar.transform, "", 0, 0, 8f, 1f);
            Text("Name", bar.transform, "", 0, -3f, 10f, 1.5f);
            Text("Buffs", bar.transform, "", 0, 1.5f, 12f, 1.2f);
            return binding;
        }

        /// <summary>The floating number: a world-space canvas with DamageFloatText and its "Label".</summary>
        static DamageFloatText DamageTextPrefab()
        {
            GameObject go = Prefab("DamageFloatText", typeof(RectTransform));
            go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            Text("Label", go.transform, "", 0, 0, 6f, 2f);
            return go.AddComponent<DamageFloatText>();
        }
    }
}
