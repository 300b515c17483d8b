/*
 * Builds UIScene's village UI: the ShopConfig shelves that the village shop NPCs read by shop id,
 * then the bag, skill, character-info and guide panels, each made from the Build helpers with its
 * widgets stored in the fields of its component. Shelves and Skills both draw on SkillList, which
 * creates the SkillData assets once and keeps them in static fields. The drugstore's skill books
 * and the SkillTable therefore share the same instances, and the book ids come from those skills.
 * Because SkillList clears the cached table whenever it rebuilds the skills, a new table is always
 * made from the current skills.
 */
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
    /// UIScene's village panels: the bag (HUD 背包), the skill panel with its skill table (HUD 技能),
    /// character info (HUD portrait), the guide with its HUD button, and the ShopConfig shelves sold
    /// by the village's shop NPCs (药店, 裁缝店, 菜市场 in GameScene.Village.cs). Prices fit a new
    /// character, whose first 10 silver comes from the task board.
    /// </summary>
    public static partial class UIScene
    {
        /// <summary>
        /// These strings are each shelf's shopId and the suffix of its GameObject name, for example
        /// ShopConfig_药店.
        /// </summary>
        public const string DrugstoreShelf = "药店", TailorShelf = "裁缝店", GroceryShelf = "菜市场";

        /// <summary>What PlayerData.ClaimHelpTask asks villagers' helpers to buy (its item pool).</summary>
        public static readonly string[] HelpTaskItems =
        {
            "大肉包", "当归", "党参", "圆白菜", "大白菜", "油麦菜", "小白菜", "生菜", "空心菜", "绿豆芽",
            "香菜", "菠菜", "平菇", "杏鲍菇", "金针菇", "香菇", "木耳", "黄豆芽", "白萝卜", "胡萝卜",
            "菜花", "西兰花", "丝瓜", "土豆", "姜", "尖椒", "山药", "彩椒", "扁豆", "毛豆",
            "洋葱", "秋葵", "红薯", "芋头", "芦笋", "苦瓜", "茄子", "莲藕", "西红柿", "西葫芦",
            "豆角", "青椒", "黄瓜", "矿泉水", "牛肉", "羊肉", "猪肉", "排骨", "红玫瑰", "百合",
            "乒乓菊", "向日葵", "康乃馨", "绣球", "芍药", "郁金香", "非洲菊", "香雪兰", "鸢尾", "洋桔梗",
            "春日信笺", "微风花信", "粉紫云影", "蓝调浪漫", "落日香槟",
        };

        [SceneBuilder(Name, Order = 20)]
        static void BuildVillagePanels()
        {
            // The shelves go under their own ShopConfigs root object, not under the canvas,
            // because they hold data and are not UI.
            VillagePanels.Shelves();
            VillagePanels.Bag(Canvas.transform);
            VillagePanels.Skills(Canvas.transform);
            VillagePanels.CharacterInfo(Canvas.transform);
            VillagePanels.Guide(Canvas.transform);
        }
    }

    /// <summary>
    /// Its static skills and table fields outlive a single scene build, so later loads reuse the
    /// same assets.
    /// </summary>
    static class VillagePanels
    {
        // ───────────── shelves ─────────────

        public static void Shelves()
        {
            GameObject shops = new GameObject("ShopConfigs");

            var drug = Shelf(shops, UIScene.DrugstoreShelf);
            // Heal and mana are stored as healAmount and manaAmount; effectText is only the label
            // shown to the player.
            drug.items.Add(Row("金创药", 2, heal: 50, effect: "生命 +50", desc: "外伤良药，右键使用回复生命。"));
            drug.items.Add(Row("回蓝药", 2, mana: 50, effect: "魔法 +50", desc: "提神醒脑，右键使用回复魔法。"));
            drug.items.Add(Row("大肉包", 1, satiety: 30, desc: "热腾腾的包子，右键吃下填饱肚子。"));
            // The limit of 2 is stored as dailyLimit; every other row keeps the default of 0.
            drug.items.Add(Row("质检工具箱", 1, id: "quality_tool", limit: 2,
                effect: "质检未质检装备", desc: "右键进入质检模式，再左键点未质检装备。"));
            // Adds one book per skill at 1 silver. The item id is the skill's skillBookItemId (for
            // example book_pofeng), so a purchase maps back to that skill.
            foreach (SkillData s in VillagePanels.SkillList)
                drug.items.Add(Row(s.skillName + "秘籍", 1, id: s.skillBookItemId, effect: "学习/升级【" + s.skillName + "】",
                    desc: "技能书：学 1 级要 1 本，升到 N 级要 N 本。"));

            var tailor = Shelf(shops, UIScene.TailorShelf);
            // The id string repeats the two arguments passed to BlueprintNameOf, so blueprint_0_0
            // names the item built from (0, 0).
            tailor.items.Add(Row(CraftTable.BlueprintNameOf(0, 0), 1, id: "blueprint_0_0", stack: 99,
                desc: "放进裁缝的制作槽，配一根针一块布做出装备。"));
            tailor.items.Add(Row(CraftTable.BlueprintNameOf(5, 0), 1, id: "blueprint_5_0", stack: 99,
                desc: "放进裁缝的制作槽，配一根针一块布做出装备。"));
            // The loop runs for levels 1 and 2 and adds two rows per level, four in all. The price
            // equals the level, so level 1 costs 1 silver and level 2 costs 2.
            for (int level = 1; level <= 2; level++)
            {
                tailor.items.Add(Row(CraftTable.MaterialNameOf(true, level), level, id: CraftTable.MaterialIdOf(true, level),
                    desc: "制作装备的材料；5 根同级针可合成 1 根高一级的。"));
                tailor.items.Add(Row(CraftTable.MaterialNameOf(false, level), level, id: CraftTable.MaterialIdOf(false, level),
                    desc: "制作装备的材料；5 块同级布可合成 1 块高一级的。"));
            }
            for (int type = 0; type < PlayerData.EQUIP_SLOT_COUNT; type++)
                tailor.equips.Add(new ShopEquipConfig { equipType = type, tierLevel = 0, price = 2 });
            tailor.equips.Add(new ShopEquipConfig { equipType = 0, tierLevel = 10, price = 3 });

            var grocery = Shelf(shops, UIScene.GroceryShelf);
            var names = new List<string>();
            // 大肉包 is left out because the drugstore already sells it.
            foreach (string item in UIScene.HelpTaskItems) if (item != "大肉包") names.Add(item);
            // Recipe ingredients are appended only when they are not already listed. The final
            // order is the help-task items as listed, followed by the new ingredients in recipe
            // order, with no duplicates.
            foreach (PlayerData.Recipe r in PlayerData.RECIPES)
                foreach (string item in r.ingredients) if (!names.Contains(item)) names.Add(item);
            foreach (string item in names)
                grocery.items.Add(Row(item, PlayerData.HIGH_PRICE_ITEMS.Contains(item) ? 2 : 1, desc: "村里人常要的东西。"));
        }

        static ShopConfig Shelf(GameObject parent, string shopId)
        {
            GameObject go = new GameObject("ShopConfig_" + shopId);
            // Passing false keeps the local transform rather than the world position, so the child
            // sits at the parent's origin.
            go.transform.SetParent(parent.transform, false);
            var shelf = go.AddComponent<ShopConfig>();
            shelf.shopId = shopId;
            return shelf;
        }

        /// <summary>
        /// Defaults: no id, no effects, no daily limit (0) and a stack of 99. Callers name only
        /// what differs.
        /// </summary>
        static ShopItemConfig Row(string name, int price, string id = "", int heal = 0, int mana = 0, int satiety = 0,
                                  int limit = 0, int stack = 99, string effect = "", string desc = "")
        {
            return new ShopItemConfig
            {
                itemName = name, itemId = id, price = price, healAmount = heal, manaAmount = mana,
                satietyAmount = satiety, dailyLimit = limit, maxStack = stack, effectText = effect, description = desc,
            };
        }

        // ───────────── bag ─────────────

        public static void Bag(Transform canvas)
        {
            // BagPanel sits on a full-screen holder, and the visible window is the separate
            // BagRoot. This lets the root be shown and hidden while the holder, together with the
            // hint line attached to it, stays alive.
            GameObject go = Stretch(Node("BagPanel", canvas));
            var bag = go.AddComponent<BagPanel>();
            GameObject root = Panel("BagRoot", go.transform, 450, -80, 840, 720);
            bag.panelRoot = root;
            Transform r = root.transform;
            bag.titleText = Text("BagTitle", r, "", 0, 320, 300, 50);
            bag.closeButton = Button("BagCloseButton", r, "×", 390, 330, 50, 50);

            // Left column: the 8 equipment slots (index = equipType).
            string[] slotNames = { "WeaponSlot", "NecklaceSlot", "HatSlot", "BeltSlot", "RingSlot", "CoatSlot", "PantsSlot", "ShoesSlot" };
            var equip = new GameObject[slotNames.Length];
            for (int i = 0; i < slotNames.Length; i++)
            {
                // The slots form two columns 90 apart and four rows 90 apart. For example, i = 0
                // is at (-360, 220), i = 1 at (-270, 220), i = 2 at (-360, 130) and i = 7 at
                // (-270, -50).
                GameObject s = Node(slotNames[i], r, -360 + (i % 2) * 90, 220 - (i / 2) * 90, 80, 80);
                s.AddComponent<Image>();
                // The icon does not take raycasts, so clicks fall through to the slot's own Image.
                Image("IconImage", s.transform, null, 0, 0, 64, 64).raycastTarget = false;
                Text("SlotName", s.transform, EquipmentTable.TypeNameOf(i), 0, -30, 80, 24);
                equip[i] = s;
            }
            bag.equipSlots = equip;

            // Right: the 5x8 grid (40 slots cloned from the template).
            bag.itemContainer = (RectTransform)Node("BagGrid", r, 90, 10, 600, 520).transform;
            // The slot is built as a prefab and stored as itemSlotTemplate instead of being placed
            // in the grid; BagPanel makes the grid's slots from it.
            GameObject slot = Prefab("BagSlot", typeof(RectTransform));
            ((RectTransform)slot.transform).sizeDelta = new Vector2(72, 72);
            slot.AddComponent<Image>();
            Image("IconImage", slot.transform, null, 0, 0, 60, 60).raycastTarget = false;
            // The count sits at the bottom right of the 72 x 72 slot, offset by (20, -22).
            Text("CountText", slot.transform, "", 20, -22, 40, 24);
            bag.itemSlotTemplate = slot;

            // Bottom: gold, silver with the [+] that opens the gold exchange.
            Text("GoldLabel", r, "金币：", -300, -300, 100, 40);
            bag.goldText = Text("GoldText", r, "0", -200, -300, 120, 40);
            Text("SilverLabel", r, "银币：", -50, -300, 100, 40);
            bag.silverText = Text("SilverText", r, "0", 50, -300, 120, 40);
            bag.silverPlusButton = Button("SilverPlusButton", r, "+", 140, -300, 40, 40);

            GameObject ex = Panel("ExchangePanel", r, 250, -200, 320, 220);
            bag.exchangePanel = ex;
            Text("ExchangeTitle", ex.transform, "金币兑换银币（1 金 = 10 银）", 0, 80, 300, 40);
            bag.exchangeButton1 = Button("Exchange1Button", ex.transform, "兑换1", -70, 20, 120, 50);
            bag.exchangeButton10 = Button("Exchange10Button", ex.transform, "兑换10", 70, 20, 120, 50);
            bag.exchangeHintText = Text("ExchangeHint", ex.transform, "", 0, -40, 300, 40);
            bag.exchangeCloseButton = Button("ExchangeCloseButton", ex.transform, "关闭", 0, -85, 120, 40);

            // The out parameters write the tooltip's three text fields straight into the bag's
            // fields.
            bag.tooltipPanel = VillageParts.Tooltip("BagTooltip", r, out bag.tooltipNameText,
                                                    out bag.tooltipDescText, out bag.tooltipEffectText);

            GameObject discard = Panel("DiscardConfirm", r, 0, 0, 480, 240);
            bag.discardConfirmText = Text("DiscardText", discard.transform, "", 0, 50, 440, 60);
            bag.discardYesButton = Button("DiscardYesButton", discard.transform, "确定", -100, -60, 160, 60);
            bag.discardNoButton = Button("DiscardNoButton", discard.transform, "取消", 100, -60, 160, 60);
            bag.discardConfirmPanel = discard;

            // The hint line sits outside the panel, so hints (e.g. an NPC's too-far hint) show with the bag closed.
            bag.hintText = Text("BagHint", go.transform, "", 0, -420, 900, 50);
            // The hint starts hidden.
            bag.hintText.gameObject.SetActive(false);
        }

        // ───────────── skills ─────────────

        static List<SkillData> skills;
        /// <summary>
        /// Cached together with skills; a null value makes Skills build a new table.
        /// </summary>
        static SkillTable table;

        /// <summary>Two physical skills (a buff with a passive, and a double hit that needs that buff) and three magic ones
        /// (a single hit, a buff, a group attack).</summary>
        public static List<SkillData> SkillList
        {
            get
            {
                // Unity's overloaded == treats destroyed objects as null. If any cached skill was
                // destroyed, the whole set of five is rebuilt instead of being returned.
                if (skills != null && skills.TrueForAll(s => s != null)) return skills;
                // The old table still points to the previous skills, so it is dropped and Skills
                // rebuilds it from the new list.
                table = null;
                SkillData pofeng = Skill("pofeng", "破锋", SkillDamageType.Physical, SkillKind.Buff, 1f, 5,
                                         "提升物理伤害，并永久增加物理攻击。", SkillPassiveType.PhysAttackFlat);
                pofeng.buffPhysDamagePct = 0.2f;
                SkillData wuying = Skill("wuyingquan", "无影拳", SkillDamageType.Physical, SkillKind.Damage, 1.2f, 8,
                                         "冲上去连打两拳；要先有【破锋】状态。", SkillPassiveType.None);
                wuying.hitCount = 2;
                // The requirement refers to this pofeng instance, so the two skills are always
                // created together.
                wuying.requiredBuff = pofeng;
                SkillData fire = Skill("huoqiu", "火球术", SkillDamageType.Magic, SkillKind.Damage, 1.5f, 10,
                                       "掷出火球造成法术伤害。", SkillPassiveType.None);
                SkillData shield = Skill("lingdun", "灵盾", SkillDamageType.Magic, SkillKind.Buff, 1f, 5,
                                         "提升法术伤害，并永久增加法术防御。", SkillPassiveType.MagicDefenseFlat);
                shield.buffMagicDamagePct = 0.2f;
                SkillData thunder = Skill("leibao", "雷暴", SkillDamageType.Magic, SkillKind.Damage, 1.2f, 12,
                                          "召来雷暴，同时打三个敌人。", SkillPassiveType.None);
                // Sets the group attack to strike three targets; the description promises three
                // enemies.
                thunder.targetCount = 3;
                // The list holds two physical skills followed by three magic skills, matching the
                // two physical rows and three magic rows that Skills builds.
                skills = new List<SkillData> { pofeng, wuying, fire, shield, thunder };
                return skills;
            }
        }

        static SkillData Skill(string id, string name, SkillDamageType type, SkillKind kind, float power, int mp,
                               string desc, SkillPassiveType passive)
        {
            var s = ScriptableObject.CreateInstance<SkillData>();
            s.name = id;
            s.skillId = id;
            s.skillName = name;
            s.description = desc;
            s.damageType = type;
            s.skillKind = kind;
            s.powerMultiplier = power;
            s.mpCost = mp;
            // No skill starts learned, so each one has to be learned with its book.
            s.defaultLearned = false;
            // The book item id is book_ followed by the skill id; the drugstore rows use it to
            // sell that skill's book.
            s.skillBookItemId = "book_" + id;
            s.passiveType = passive;
            // Both arrays have ten entries, one per level and the same length as the cost arrays:
            // all zeros for skills without a passive, all 5 for skills with one.
            s.passiveValues = passive == SkillPassiveType.None
                ? new float[10] : new float[] { 5, 5, 5, 5, 5, 5, 5, 5, 5, 5 };
            return s;
        }

        public static void Skills(Transform canvas)
        {
            // The skill table and its skills are assets: made once, shared by every load of the scene.
            if (table == null)
            {
                table = ScriptableObject.CreateInstance<SkillTable>();
                table.name = "SkillTable";
                // The table gets its own list, but it holds the same SkillData instances as
                // SkillList.
                table.skills = new List<SkillData>(SkillList);
                // Learning (level 1) fits a new character: 2 silver, 2 exp and one book.
                table.upgradeCostSilver = new[] { 2, 20, 40, 80, 160, 320, 640, 1280, 2560, 5120 };
                table.upgradeCostExp = new[] { 2, 20, 40, 80, 160, 320, 640, 1280, 2560, 5120 };
            }

            GameObject go = Stretch(Node("SkillPanel", canvas));
            var panel = go.AddComponent<SkillPanel>();
            panel.skillTable = table;
            // The window sits to the left of centre at x = -300.
            GameObject root = Panel("SkillRoot", go.transform, -300, 0, 800, 600);
            panel.panelRoot = root;
            Transform r = root.transform;
            panel.titleText = Text("SkillTitle", r, "", 0, 250, 400, 50);
            panel.closeButton = Button("SkillCloseButton", r, "×", 370, 270, 50, 50);
            panel.hintText = Text("SkillHint", r, "", 0, -260, 760, 50);

            // The category page and the skill page both stretch over the whole window, on top of
            // each other.
            GameObject category = Stretch(Node("CategoryPage", r));
            panel.categoryPage = category;
            panel.physicalButton = Button("PhysicalButton", category.transform, "物理技能", -150, 50, 240, 80);
            panel.magicButton = Button("MagicButton", category.transform, "法术技能", 150, 50, 240, 80);

            GameObject page = Stretch(Node("SkillPage", r));
            panel.skillPage = page;
            panel.backButton = Button("SkillBackButton", page.transform, "返回", -330, 250, 100, 50);
            panel.physicalRows = Stretch(Node("PhysicalRows", page.transform));
            panel.magicRows = Stretch(Node("MagicRows", page.transform));
            // Creates two physical rows and three magic rows, built under separate parents.
            panel.physicalSlots = new[] { SkillRow(panel.physicalRows, "Phys", 0), SkillRow(panel.physicalRows, "Phys", 1) };
            panel.magicSlots = new[] { SkillRow(panel.magicRows, "Magic", 0), SkillRow(panel.magicRows, "Magic", 1),
                                       SkillRow(panel.magicRows, "Magic", 2) };
        }

        static SkillPanel.SkillSlotUI SkillRow(GameObject rows, string prefix, int i)
        {
            // Rows step down 100 apart: i = 0 is at y 120, i = 1 at 20 and i = 2 at -80.
            GameObject row = Node(prefix + "Row" + i, rows.transform, 0, 120 - i * 100, 700, 80);
            Button b = Button(prefix + "SkillButton" + i, row.transform, null, 250, 0, 160, 60);
            // The button's label is a LabelText child stretched to fill the button.
            Stretch(Text("LabelText", b.transform, "").gameObject);
            return new SkillPanel.SkillSlotUI
            {
                nameText = Text("NameText", row.transform, "", -220, 0, 240, 50),
                levelText = Text("LevelText", row.transform, "", 20, 0, 120, 50),
                upgradeButton = b,
            };
        }

        // ───────────── character info ─────────────

        public static void CharacterInfo(Transform canvas)
        {
            GameObject go = Stretch(Node("CharacterInfoPanel", canvas));
            var info = go.AddComponent<CharacterInfoPanel>();
            GameObject root = Panel("CharacterInfoRoot", go.transform, -300, 0, 900, 760);
            info.panelRoot = root;
            Transform r = root.transform;
            info.nameText = Text("CharNameText", r, "", -250, 330, 260, 50);
            info.levelText = Text("CharLevelText", r, "", 0, 330, 160, 50);
            info.idText = Text("CharIdText", r, "", 200, 330, 160, 50);
            info.closeButton = Button("CharInfoCloseButton", r, "×", 420, 350, 50, 50);

            // Left: final combat stats.
            string[] statLabels = { "物理攻击", "法术攻击", "物理防御", "法术防御", "暴击率", "格挡率", "速度", "恢复" };
            // statLabels, statNames and stats are parallel arrays, and the index decides which
            // info field a text lands in (0 is physical attack … 7 is healing).
            var stats = new TextMeshProUGUI[statLabels.Length];
            string[] statNames = { "PhysAttackText", "MagicAttackText", "PhysDefenseText", "MagicDefenseText",
                                   "CritRateText", "BlockRateText", "SpeedText", "HealingText" };
            for (int i = 0; i < statLabels.Length; i++)
            {
                Text(statNames[i] + "Label", r, statLabels[i], -360, 250 - i * 55, 140, 45);
                // Each value is placed to the right of its label, and rows are 55 apart, from y
                // 250 for i = 0 down to -135 for i = 7.
                stats[i] = Text(statNames[i], r, "", -230, 250 - i * 55, 120, 45);
            }
            info.physAttackText = stats[0]; info.magicAttackText = stats[1];
            info.physDefenseText = stats[2]; info.magicDefenseText = stats[3];
            info.critRateText = stats[4]; info.blockRateText = stats[5];
            info.speedText = stats[6]; info.healingText = stats[7];

            // Right: the eight base points with + and -.
            Text("UnassignedLabel", r, "可分配点数", 60, 250, 180, 45);
            info.unassignedPointsText = Text("UnassignedPointsText", r, "", 200, 250, 80, 45);
            // The index i sets the row: y = 190 - i × 55, so Constitution is at 190 and Healing (i
            // = 7) at -195.
            Attr(r, "Constitution", "体力", 0, out info.constitutionValueText, out info.constitutionAddBtn, out info.constitutionMinusBtn);
            Attr(r, "Magic", "魔法", 1, out info.magicValueText, out info.magicAddBtn, out info.magicMinusBtn);
            Attr(r, "Strength", "筋力", 2, out info.strengthValueText, out info.strengthAddBtn, out info.strengthMinusBtn);
            Attr(r, "Spirit", "精神", 3, out info.spiritValueText, out info.spiritAddBtn, out info.spiritMinusBtn);
            Attr(r, "PhysDef", "普防", 4, out info.physDefValueText, out info.physDefAddBtn, out info.physDefMinusBtn);
            Attr(r, "MagicDef", "精防", 5, out info.magicDefValueText, out info.magicDefAddBtn, out info.magicDefMinusBtn);
            Attr(r, "Agility", "敏捷", 6, out info.agilityValueText, out info.agilityAddBtn, out info.agilityMinusBtn);
            Attr(r, "Healing", "恢复力", 7, out info.healingValueText, out info.healingAddBtn, out info.healingMinusBtn);

            // Bottom: exp bar, level up, confirm (found by name: ExpSlider, ExpText, LevelUpButton).
            Slider("ExpSlider", r, -100, -260, 400, 24);
            Text("ExpText", r, "", -100, -300, 300, 40);
            Button("LevelUpButton", r, "升级", 200, -270, 140, 60);
            info.confirmButton = Button("ConfirmButton", r, "确认加点", 360, -270, 160, 60);
        }

        /// <summary>
        /// Lays out one row from left to right: the label at x 60, minus at 160, the value at 230
        /// and plus at 300.
        /// </summary>
        static void Attr(Transform r, string key, string label, int i, out TextMeshProUGUI value, out Button add, out Button minus)
        {
            float y = 190 - i * 55;
            Text(key + "Label", r, label, 60, y, 120, 45);
            minus = Button(key + "Minus", r, "-", 160, y, 45, 45);
            value = Text(key + "Value", r, "", 230, y, 80, 45);
            add = Button(key + "Add", r, "+", 300, y, 45, 45);
        }

        // ───────────── guide ─────────────

        public static void Guide(Transform canvas)
        {
            // The open button is placed on the canvas as a sibling of the guide panel rather than
            // its child, so hiding the panel does not hide the button.
            Button open = Button("GuideButton", canvas, "指南", 880, 150, 120, 50);
            GameObject panel = Panel("GuidePanel", canvas, 0, 0, 900, 700);
            Text("GuideTitle", panel.transform, "游戏指南", 0, 300, 300, 50);
            Text("GuideText", panel.transform,
                "1. 点地面走路，点 NPC 对话（要走近）。\n2. 先去任务牌领新村民奖励（10 银币和一把武器），再领任务。\n" +
                "3. 药店买药、包子、质检工具和技能书；菜贩卖菜和花；裁缝卖图纸、针、布和装备，还能制作装备、合成材料。\n" +
                "4. 背包：左键拿起、再点一格放下；右键使用或穿戴；质检工具右键进入质检模式。\n" +
                "5. 点头像看属性、加点、升级；技能按钮学技能（物理或法术只能选一类）。",
                0, 0, 820, 520);
            var guide = panel.AddComponent<GuidePanel>();
            guide.closeButton = Button("GuideCloseButton", panel.transform, "关闭", 0, -300, 160, 60);
            guide.openButton = open;
        }
    }
}
