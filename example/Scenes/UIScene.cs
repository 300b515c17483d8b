using MMO.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// "UIScene", loaded additively on top of the map by UISceneLoader. This file builds the base
    /// (Order 0): the PlayerHUD with the children it looks up, the bar tooltips, an image tooltip,
    /// the clock, the toast HUD, the task progress HUD, the settings panel with its open button,
    /// the custom cursor canvas and the EventSystem. Later panels (bag, skills, shop, ...) go in
    /// their own files as <c>partial class UIScene</c> with a <c>[SceneBuilder(UIScene.Name, Order =
    /// 10..)]</c> static method, parented under <see cref="Canvas"/>.
    /// </summary>
    public static partial class UIScene
    {
        public const string Name = "UIScene";

        // The objects of the current build, for later parts.
        public static GameObject Canvas { get; private set; }

        [SceneBuilder(Name, Order = 0)]
        static void Base()
        {
            Canvas = Build.Canvas("Canvas");
            Transform c = Canvas.transform;

            // Top right: portrait, name, level, four bars, bag and skill buttons.
            GameObject hud = Node("PlayerHUD", c, -320, -150, 600, 260, 1f, 1f);
            hud.AddComponent<Image>().sprite = Blank("hud_background");
            Button portrait = Button("PortraitButton", hud.transform, null, -210, 20, 150, 150);
            Image("Image", portrait.transform, null, 0, 0, 130, 130).raycastTarget = false;
            Text("NameText", hud.transform, "", -20, 95, 220, 40);
            Text("LevelText", hud.transform, "", 170, 95, 140, 40);
            Slider hp = Slider("HpBar", hud.transform, 90, 55);
            Slider mp = Slider("MpBar", hud.transform, 90, 25);
            Slider excitement = Slider("ExcitementBar", hud.transform, 90, -5);
            Slider hunger = Slider("HungerBar", hud.transform, 90, -35);
            Button("BagButton", hud.transform, "背包", 20, -95, 140, 50);
            Button("SkillButton", hud.transform, "技能", 180, -95, 140, 50);
            var playerHud = hud.AddComponent<PlayerHUD>();
            playerHud.boyPortrait = Blank("head_boy");
            playerHud.girlPortrait = Blank("head_girl");
            playerHud.childPortrait = Blank("head_child");

            // Hovering a bar shows its value in this panel.
            GameObject tips = Stretch(Node("HoverTooltip", c));
            var hover = tips.AddComponent<HoverTooltip>();
            hover.tooltipPanel = TooltipPanel("TooltipPanel", tips.transform, out hover.tooltipText);
            hover.hpBar = hp.gameObject;
            hover.mpBar = mp.gameObject;
            hover.excitementBar = excitement.gameObject;
            hover.hungerBar = hunger.gameObject;

            // Top centre: the clock, with an icon that explains it on hover.
            Image clockIcon = Image("ClockIcon", c, "icon_clock", -110, 510, 40, 40);
            var clockTip = clockIcon.gameObject.AddComponent<ImageTooltip>();
            clockTip.contentText = "北京时间";
            clockTip.tooltipPanel = TooltipPanel("ClockTooltipPanel", c, out clockTip.tooltipText);
            Text("ClockText", c, "", 20, 510, 200, 40).gameObject.AddComponent<ClockDisplay>();

            // Toasts: one message at a time.
            GameObject toast = Node("BattleRewardHUD", c, 0, 300, 900, 60);
            Text("RewardText", toast.transform, "", 0, 0, 900, 60);
            toast.AddComponent<BattleRewardHUD>();

            // Left: the current task; hidden while there is none.
            GameObject task = Node("TaskProgressHUD", c, 220, -300, 380, 90, 0f, 1f);
            task.AddComponent<Image>().sprite = Blank("icon_task");
            Text("TaskText", task.transform, "", 0, 0, 360, 80);
            task.AddComponent<TaskProgressHUD>();

            // Settings: the open button on the HUD, the panel (active at load so its Start runs
            // and hides it).
            Button open = Button("SettingsButton", c, "设置", -60, -320, 100, 50, 1f, 1f);
            GameObject settingsPanel = Panel("SettingsPanel", c, 0, 0, 600, 460);
            Text("Title", settingsPanel.transform, "设置", 0, 180, 300, 50);
            Button("CloseButton", settingsPanel.transform, "×", 260, 190, 50, 50);
            Button("ResetSaveButton", settingsPanel.transform, "重置本地存档", 0, 40, 300, 70);
            TMP_Text confirm = Text("ResetConfirmText", settingsPanel.transform, "", 0, -40, 560, 60);
            // The exit button carries ExitGameButton and the panel also binds it by name; either quits.
            Button("ExitButton", settingsPanel.transform, "退出游戏", 0, -150, 300, 70).gameObject.AddComponent<ExitGameButton>();
            var settings = settingsPanel.AddComponent<SettingsPanel>();
            settings.openButton = open;
            settings.resetConfirmText = confirm;

            // The cursor on a canvas of its own, over everything.
            GameObject cursorCanvas = Build.Canvas("CursorCanvas", 100);
            Image cursor = Image("CursorImage", cursorCanvas.transform, null, 0, 0, 48, 48);
            var cc = cursorCanvas.AddComponent<CustomCursor>();
            cc.normalSprite = Blank("cursor_normal");
            cc.hoverSprite = Blank("cursor_hand");
            cc.cursorImage = cursor;

            EventSystem();
        }

        /// <summary>A hidden-at-start tooltip panel (background + text) that doesn't catch the pointer.</summary>
        public static GameObject TooltipPanel(string name, Transform parent, out TextMeshProUGUI text)
        {
            Image bg = Image(name, parent, "tooltip_background", 0, 0, 320, 60);
            bg.raycastTarget = false;
            text = Text("TooltipText", bg.transform, "", 0, 0, 300, 50);
            return bg.gameObject;
        }
    }
}
