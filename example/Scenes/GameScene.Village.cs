/*
 * Places the village's three shop NPCs and its task board under Map, each with prefabs made here.
 * Each shop NPC gets a dialog prefab whose buy button leads to a ShopPanel prefab built for one
 * shelf id. The tailor's dialog also carries the craft and merge prefabs, which are built once
 * before the NPCs. The task board is an NPC with an empty line whose NpcInteraction gets the
 * TaskBoard prefab. Each UI prefab starts from a stretched RectTransform root, and its panel
 * script's fields are filled with the children made next to it.
 */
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
    /// The village's shop and task-board NPCs. Each shop NPC opens the NpcDialog prefab; its buy
    /// button opens that shop's ShopPanel prefab (the shelf of the same shopId in UIScene), and the
    /// tailor's dialog also opens the craft and material-merge prefabs. The task board opens the
    /// TaskBoard prefab. Positions: the hero lands at (0, -1); the druggist and the tailor stand
    /// within reach (interactDistance 5), the grocer and the task board a few steps away.
    /// </summary>
    public static partial class GameScene
    {
        /// <summary>
        /// Order 20 runs after the base builder at order 0, which sets Map; every NPC below is
        /// parented to Map.
        /// </summary>
        [SceneBuilder(Name, Order = 20)]
        static void BuildVillageShops()
        {
            // These are made once and passed only to the tailor; the other two dialogs get null
            // and so get no craft or merge button.
            GameObject craft = VillageParts.CraftPrefab();
            GameObject merge = VillageParts.MergePrefab();

            // Each call chains three prefabs: the shelf id picks the ShopPanel, the ShopPanel goes
            // into the dialog, and the dialog goes to the NPC. The dialog's name ends with the
            // same title the shop receives.
            Npc("DrugstoreNpc", "药店老板", "药品、包子、质检工具和技能书都在这儿，要买点什么？", -3f, 2f, Map.transform,
                VillageParts.DialogPrefab("NpcDialog_药店", VillageParts.ShopPrefab(UIScene.DrugstoreShelf, "药店"), null, null));
            Npc("TailorNpc", "裁缝", "图纸、针和布都有卖。制作装备、合成材料也找我。", 3f, 2f, Map.transform,
                VillageParts.DialogPrefab("NpcDialog_裁缝店", VillageParts.ShopPrefab(UIScene.TailorShelf, "裁缝店"), craft, merge));
            Npc("GrocerNpc", "菜贩", "新鲜的菜、肉和花，村里人要的东西我这儿都有。", -7f, 0f, Map.transform,
                VillageParts.DialogPrefab("NpcDialog_菜市场", VillageParts.ShopPrefab(UIScene.GroceryShelf, "菜市场"), null, null));

            // The board has no line of its own; its NpcInteraction, which Npc gives it, is pointed
            // at the TaskBoard prefab.
            GameObject board = Npc("TaskBoardNpc", "任务牌", "", 7f, -2f, Map.transform);
            board.GetComponent<NpcInteraction>().taskBoardPrefab = VillageParts.TaskBoardPrefab();
        }
    }

    /// <summary>The village NPCs' objects and the prefabs their fields point at.</summary>
    static class VillageParts
    {
        static GameObject UiPrefab(string name)
        {
            // A RectTransform is requested at creation so the root is a UI object before Stretch
            // is applied.
            GameObject root = Prefab(name, typeof(RectTransform));
            Stretch(root);
            return root;
        }

        /// <summary>The NPC dialog: name, portrait, line; buy (and, for the tailor, craft and merge) and leave.</summary>
        public static GameObject DialogPrefab(string name, GameObject shop, GameObject craft, GameObject merge)
        {
            GameObject root = UiPrefab(name);
            var dialog = root.AddComponent<NpcDialogPanel>();
            // The visible box sits 300 below centre at 1100 x 340 inside the stretched root, and
            // it becomes the panel's panelRoot.
            GameObject box = Panel("DialogRoot", root.transform, 0, -300, 1100, 340);
            dialog.panelRoot = box;
            dialog.portraitImage = Image("PortraitImage", box.transform, null, -420, 0, 200, 240);
            dialog.npcNameText = Text("NpcNameText", box.transform, "", -120, 120, 300, 50);
            dialog.dialogText = Text("DialogText", box.transform, "", 120, 40, 700, 100);
            dialog.shopPrefab = shop;
            dialog.buyButton = Button("BuyButton", box.transform, "购买", -120, -100, 180, 60);
            // Button x positions are fixed (buy -120, craft 80, merge 280, leave 470). A dialog
            // without craft or merge keeps a gap there and leaves those fields unset.
            if (craft != null)
            {
                dialog.craftPanelPrefab = craft;
                dialog.craftButton = Button("CraftButton", box.transform, "制作装备", 80, -100, 180, 60);
            }
            if (merge != null)
            {
                dialog.mergePanelPrefab = merge;
                dialog.mergeButton = Button("MergeButton", box.transform, "材料合成", 280, -100, 180, 60);
            }
            dialog.leaveButton = Button("LeaveButton", box.transform, "离开", 470, -100, 140, 60);
            return root;
        }

        /// <summary>The shop: a slot per shelf item (cloned from the slot template), buy, close, hint, tooltip.</summary>
        public static GameObject ShopPrefab(string shopId, string title)
        {
            GameObject root = UiPrefab("ShopPanel_" + shopId);
            var shop = root.AddComponent<ShopPanel>();
            GameObject box = Panel("ShopRoot", root.transform, -420, 0, 960, 800);
            shop.panelRoot = box;
            shop.shopId = shopId;
            shop.shopTitle = title;
            shop.titleText = Text("ShopTitle", box.transform, title, 0, 360, 400, 50);
            // Node's object is cast to RectTransform, so the cast throws if Node does not give it
            // one. This container is where the shop places its slots.
            shop.itemContainer = (RectTransform)Node("ShopItems", box.transform, 0, 20, 900, 600).transform;

            // The slot is a prefab of its own rather than a child of the box, and the panel keeps
            // it as itemSlotTemplate. It is 200 x 130, clickable, with an icon on the left and
            // name, price, effect and count lines.
            GameObject slot = Prefab("ShopSlot", typeof(RectTransform));
            ((RectTransform)slot.transform).sizeDelta = new Vector2(200, 130);
            slot.AddComponent<Image>();
            slot.AddComponent<Button>();
            Image("IconImage", slot.transform, null, -60, 20, 60, 60);
            Text("NameText", slot.transform, "", 30, 40, 130, 36);
            Text("PriceText", slot.transform, "", 30, 5, 130, 30);
            Text("EffectText", slot.transform, "", 0, -30, 190, 30);
            Text("CountText", slot.transform, "", 70, -55, 60, 24);
            shop.itemSlotTemplate = slot;

            shop.buyButton = Button("ShopBuyButton", box.transform, "购买", 0, -350, 200, 60);
            // (450, 370) puts the close button near the top-right corner of the 960 x 800 box,
            // whose half sizes are 480 and 400.
            shop.closeButton = Button("ShopCloseButton", box.transform, "×", 450, 370, 50, 50);
            GameObject hint = Node("ShopHint", box.transform, 0, -280, 800, 50);
            shop.hintRoot = hint;
            shop.hintText = Text("ShopHintText", hint.transform, "", 0, 0, 800, 50);
            hint.SetActive(false);
            // The three out arguments write the tooltip's text references straight into the shop's
            // fields.
            shop.tooltipPanel = Tooltip("ShopTooltip", box.transform, out shop.tooltipNameText,
                                        out shop.tooltipDescText, out shop.tooltipEffectText);
            return root;
        }

        /// <summary>A hidden item tooltip: background and three lines (name, description, effect).</summary>
        public static GameObject Tooltip(string name, Transform parent, out TextMeshProUGUI nameText,
                                         out TextMeshProUGUI descText, out TextMeshProUGUI effectText)
        {
            Image bg = Image(name, parent, "tooltip_background", 0, 0, 340, 150);
            // Only the background image is kept from catching the pointer; the whole tooltip
            // starts hidden at build.
            bg.raycastTarget = false;
            nameText = Text("TooltipName", bg.transform, "", 0, 45, 310, 36);
            descText = Text("TooltipDesc", bg.transform, "", 0, 5, 310, 36);
            effectText = Text("TooltipEffect", bg.transform, "", 0, -40, 310, 50);
            bg.gameObject.SetActive(false);
            return bg.gameObject;
        }

        /// <summary>The tailor's craft panel: blueprint slot (a bag blueprint goes in by right-click or drag), craft, close.</summary>
        public static GameObject CraftPrefab()
        {
            GameObject root = UiPrefab("CraftPanel_裁缝店");
            var craft = root.AddComponent<CraftPanel>();
            // The craft and merge boxes share the same place and size: 450 left of centre, 800 x
            // 640.
            GameObject box = Panel("CraftRoot", root.transform, -450, 0, 800, 640);
            craft.panelRoot = box;
            craft.titleText = Text("CraftTitle", box.transform, "", 0, 280, 400, 50);
            Button slot = Button("BlueprintSlot", box.transform, null, 0, 130, 160, 160);
            craft.blueprintSlot = slot;
            // The icon ignores the pointer so clicks and drags land on the slot button around it.
            craft.blueprintIcon = Image("BlueprintIcon", slot.transform, null, 0, 0, 120, 120);
            craft.blueprintIcon.raycastTarget = false;
            craft.blueprintNameText = Text("BlueprintNameText", box.transform, "", 0, 10, 700, 50);
            craft.needText = Text("NeedText", box.transform, "", 0, -50, 740, 50);
            craft.proficiencyText = Text("ProficiencyText", box.transform, "", 0, -110, 400, 40);
            craft.craftButton = Button("DoCraftButton", box.transform, "制作", 0, -200, 200, 60);
            craft.closeButton = Button("CraftCloseButton", box.transform, "×", 370, 290, 50, 50);
            craft.hintText = Text("CraftHint", box.transform, "", 0, -270, 740, 50);
            craft.hintText.gameObject.SetActive(false);
            return root;
        }

        /// <summary>The tailor's material merge panel: needle and cloth slots with their merge buttons.</summary>
        public static GameObject MergePrefab()
        {
            GameObject root = UiPrefab("MaterialMergePanel_裁缝店");
            var merge = root.AddComponent<MaterialMergePanel>();
            GameObject box = Panel("MergeRoot", root.transform, -450, 0, 800, 640);
            merge.panelRoot = box;
            merge.titleText = Text("MergeTitle", box.transform, "", 0, 280, 400, 50);
            // Needle parts form the left column at x = -180 and cloth parts the right column at x
            // = 180. Each column stacks its slot, count and merge button from y = 110 down to -70.
            merge.needleSlot = Button("NeedleSlot", box.transform, null, -180, 110, 150, 150);
            merge.needleIcon = Image("NeedleIcon", merge.needleSlot.transform, null, 0, 0, 110, 110);
            merge.needleIcon.raycastTarget = false;
            merge.needleCountText = Text("NeedleCountText", box.transform, "", -180, 0, 200, 40);
            merge.needleMergeButton = Button("NeedleMergeButton", box.transform, "合成针", -180, -70, 180, 60);
            merge.clothSlot = Button("ClothSlot", box.transform, null, 180, 110, 150, 150);
            merge.clothIcon = Image("ClothIcon", merge.clothSlot.transform, null, 0, 0, 110, 110);
            merge.clothIcon.raycastTarget = false;
            merge.clothCountText = Text("ClothCountText", box.transform, "", 180, 0, 200, 40);
            merge.clothMergeButton = Button("ClothMergeButton", box.transform, "合成布", 180, -70, 180, 60);
            merge.tipText = Text("MergeTip", box.transform, "", 0, -160, 740, 40);
            merge.hintText = Text("MergeHint", box.transform, "", 0, -230, 740, 50);
            // The tip line stays visible while the hint starts hidden.
            merge.hintText.gameObject.SetActive(false);
            // (370, 290) is near the top-right of the 800 x 640 box, the same spot as the craft
            // panel's close button.
            merge.closeButton = Button("MergeCloseButton", box.transform, "×", 370, 290, 50, 50);
            return root;
        }

        /// <summary>The task board: new-villager reward, claim a task, leave, and a hint line.</summary>
        public static GameObject TaskBoardPrefab()
        {
            GameObject root = UiPrefab("TaskBoard");
            var board = root.AddComponent<TaskBoardPanel>();
            GameObject box = Panel("TaskBoardRoot", root.transform, 0, 0, 700, 520);
            board.panelRoot = box;
            Text("TaskBoardTitle", box.transform, "任务牌", 0, 210, 300, 50);
            board.newVillagerButton = Button("NewVillagerButton", box.transform, "领取新村民奖励", 0, 100, 360, 70);
            board.claimButton = Button("ClaimTaskButton", box.transform, "领取任务", 0, 0, 360, 70);
            board.closeButton = Button("TaskBoardCloseButton", box.transform, "离开", 0, -100, 360, 70);
            // The three buttons are stacked 100 apart from y = 100 down to -100, with the hint
            // below them at -200.
            board.hintText = Text("TaskBoardHint", box.transform, "", 0, -200, 660, 60);
            return root;
        }
    }
}
