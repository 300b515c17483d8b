/*
 * Lets the player turn one blueprint plus one needle and one cloth of the matching tier into a
 * piece of equipment, with a 50% success roll. A blueprint enters the slot when it is dropped on
 * the slot or the slot is clicked while the bag drags it, or through the static SelectBlueprint.
 * Its id is kept in selectedBlueprintId, which the bag reads through IsBlueprintSelected for
 * highlighting, so each change is followed by RefreshUI and a bag rebuild. Static helpers act on
 * the first visible registered instance. Crafting checks all three materials before removing any,
 * and empties the slot when done.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 制作面板：1 图纸 + 1 针 + 1 对应品质布 → 50% 获得对应等级装备（进背包）。
    /// 场景里搭：面板根物体 panelRoot + 图纸槽 + 「制作」按钮 + 「关闭」按钮 + 提示文字。
    ///
    /// 放入图纸的交互是「拖拽」：把背包里的图纸拖到图纸槽松手放入。
    /// 点图纸槽时若背包正拖着图纸也同样收下。
    /// 材料名与装备名由 CraftTable / EquipmentTable / ItemData 提供。
    /// </summary>
    public class CraftPanel : MonoBehaviour
    {
        [Header("=== 组件（拖拽绑定） ===")]
        public GameObject panelRoot;               // 面板根物体（整个 UI 的父物体）
        public TextMeshProUGUI titleText;
        public Button blueprintSlot;               // 图纸槽（空=显示提示；有图纸=显示图纸）
        public Image blueprintIcon;                // 图纸槽里的图标空位（基础版可省，退化成纯色框）
        public TextMeshProUGUI blueprintNameText;
        public TextMeshProUGUI needText;           // 「需要：图纸 ×1 + 精制/精加工 针×1 + 精制/精加工 布×1」
        public Button craftButton;
        public Button closeButton;
        public TextMeshProUGUI hintText;           // 成功/失败/提示
        public TextMeshProUGUI proficiencyText;    // 熟练度显示

        private PlayerController player;

        [Header("=== 文案 ===")]
        public string panelTitle = "制作装备";
        [Tooltip("图纸槽空着时显示的提示")]
        public string emptySlotText = "请打开背包，右键（手机双击）图纸放入";
        [Tooltip("点图纸槽时的提示（没有拖着图纸过来时）")]
        public string slotHintText = "从背包左键拿起图纸，拖到这里点一下放入";
        [Tooltip("拖过来的不是图纸时的提示")]
        public string onlyBlueprintText = "只能放入图纸";
        [Tooltip("图纸放入槽的提示（拖拽方式）")]
        public string slotAcceptedText = "图纸已放入制作槽";
        [Tooltip("点制作但槽里没图纸")]
        public string notSelectedText = "请先放入图纸";
        [Tooltip("图纸 id 写错时的提示")]
        public string blueprintInvalidText = "图纸无效（id 格式应为 blueprint_部位_等级）";
        [Tooltip("材料不足提示：{0}=材料名，{1}=需要数量")]
        public string missingMaterialFormat = "材料不足：缺少 {0}×{1}";
        [Tooltip("背包满放不下装备时的提示")]
        public string bagFullText = "背包已满，无法制作";
        [Tooltip("制作成功提示：{0}=装备名")]
        public string successFormat = "制作成功！获得 {0}（未质检）";
        [Tooltip("制作失败提示（图纸 + 针线 + 布都已消耗，熟练度照样加）")]
        public string failText = "制作失败，材料已消耗";
        [Tooltip("熟练度显示文字：{0}=当前熟练度")]
        public string proficiencyFormat = "熟练度：{0}";
        [Tooltip("制作成功提示后面追加的熟练度提示：{0}=本次获得的熟练度")]
        public string proficiencyGainFormat = "　熟练度 +{0}";
        [Tooltip("提示显示时长（秒）")]
        public float hintShowSeconds = 2.0f;

        [Header("=== 外观 ===")]
        [Tooltip("图纸没有图标时图纸槽里显示的纯色")]
        public Color placeholderColor = new Color(0.55f, 0.55f, 0.55f, 1f);

        // 当前放进槽里的图纸 id（""=空）。
        string selectedBlueprintId = "";
        // 运行时临时生成的面板设为 true：Awake 时不自动隐藏。
        [HideInInspector] public bool isDynamic = false;

        /// <summary>
        /// Holds every instance, hidden or not; an entry leaves only through OnDestroy.
        /// </summary>
        static readonly List<CraftPanel> allPanels = new List<CraftPanel>();

        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    if (IsPanelVisible(allPanels[i])) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Visible means the object is active in the hierarchy and panelRoot, if assigned, is too;
        /// a destroyed panel's entry compares equal to null and is skipped.
        /// </summary>
        static bool IsPanelVisible(CraftPanel p)
        {
            if (p == null || !p.gameObject.activeInHierarchy) return false;
            return p.panelRoot == null || p.panelRoot.activeInHierarchy;
        }

        public static string SelectedBlueprintId
        {
            get
            {
                CraftPanel p = FindOpen();
                // With no open panel, the selection reads as empty.
                return p != null ? p.selectedBlueprintId : "";
            }
        }

        /// <summary>背包高亮用：这件物品是不是制作槽里的图纸。</summary>
        public static bool IsBlueprintSelected(string itemId)
        {
            // An empty id never matches, so nothing is highlighted when the slot is empty or no
            // panel is open.
            return !string.IsNullOrEmpty(itemId) && itemId == SelectedBlueprintId;
        }

        /// <summary>不靠按钮/拖拽，直接把一张图纸填进已打开面板的制作槽。</summary>
        public static bool SelectBlueprint(string itemId)
        {
            CraftPanel p = FindOpen();
            if (p == null) return false;
            // SetBlueprint still rejects a non-blueprint id, but this method returns true whenever
            // a panel is open.
            p.SetBlueprint(itemId);
            return true;
        }

        // ★ 放入图纸只收「拖拽」——和扔装备、整理背包的交互习惯保持一致。
        /// <summary>
        /// 拖拽放入：screenPosition=松手时的屏幕坐标。
        /// 落在图纸槽内且背包正拖着物品时处理这次松开并返回 true
        /// （是图纸就放入槽，不是则提示）；其余情况返回 false。
        /// </summary>
        public static bool TryAcceptDropAt(Vector2 screenPosition)
        {
            CraftPanel p = FindOpen();
            if (p == null || p.blueprintSlot == null) return false;

            RectTransform slotRect = p.blueprintSlot.transform as RectTransform;
            if (slotRect == null) return false;

            Canvas canvas = slotRect.GetComponentInParent<Canvas>();
            // For a Screen Space Overlay canvas the hit test needs a null camera; other render
            // modes use the canvas camera.
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera : null;

            if (!RectTransformUtility.RectangleContainsScreenPoint(slotRect, screenPosition, cam))
                return false;                      // 点在图纸槽外：交给面板/背包正常处理

            // Only an active bag drag counts; a plain release over the slot returns false, so
            // normal handling continues.
            BagPanel bag = BagPanel.Instance;
            if (bag == null || !bag.IsDragging) return false;

            PlayerItem dragging = bag.GetDraggingItem();
            if (dragging == null) return false;
            if (!CraftTable.IsBlueprint(dragging.itemId))
            {
                p.ShowHint(p.onlyBlueprintText);
                return true;                       // 槽吃掉这次松开
            }

            // 先取消背包拖拽，再把图纸放进槽。
            bag.CancelDragExternal();
            // Only the id is stored in the slot; crafting later counts and removes the blueprint
            // from the backpack.
            p.SetBlueprint(dragging.itemId);
            p.ShowHint(p.slotAcceptedText);
            return true;
        }

        /// <summary>屏幕坐标是否落在已打开制作面板的矩形内（吞点击防止误关）。</summary>
        public static bool IsPointOverPanel(Vector2 screenPosition)
        {
            CraftPanel p = FindOpen();
            if (p == null) return false;
            // Falls back to this object's transform when panelRoot is unset; a root without a
            // RectTransform gives false.
            RectTransform root = (p.panelRoot != null ? p.panelRoot.transform : p.transform) as RectTransform;
            if (root == null) return false;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            Camera cam = (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(root, screenPosition, cam);
        }

        static CraftPanel FindOpen()
        {
            for (int i = 0; i < allPanels.Count; i++)
            {
                // Returns the first visible panel in registration order, so with several open,
                // only that one receives drops and selections.
                if (IsPanelVisible(allPanels[i])) return allPanels[i];
            }
            return null;
        }

        /// <summary>关闭所有已打开的制作面板。</summary>
        public static void CloseOpenPanels()
        {
            for (int i = 0; i < allPanels.Count; i++)
            {
                // Close hides the panel but does not change the list, so the loop index stays
                // valid.
                if (IsPanelVisible(allPanels[i])) allPanels[i].Close();
            }
        }

        void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);
            // Scene panels start hidden and Open shows them; because the object is inactive,
            // Start, and with it the button wiring, runs only after the panel is first activated.
            if (!isDynamic) gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            allPanels.Remove(this);
            // 销毁时若槽里还有图纸，清掉并刷新背包，防止背包里残留选中高亮。
            if (!string.IsNullOrEmpty(selectedBlueprintId))
            {
                selectedBlueprintId = "";
                RefreshBag();
            }
        }

        void Start()
        {
            if (blueprintSlot != null)
                blueprintSlot.onClick.AddListener(OnSlotClicked);
            if (craftButton != null)
                craftButton.onClick.AddListener(OnCraftClicked);
            if (closeButton != null)
                closeButton.onClick.AddListener(Close);
            // Cached here; Open searches again if it is still null.
            player = FindObjectOfType<PlayerController>();
        }

        public void Open()
        {
            gameObject.SetActive(true);
            if (titleText != null) titleText.text = panelTitle;
            // Both this object and panelRoot are activated, because IsPanelVisible requires both.
            if (panelRoot != null) panelRoot.SetActive(true);
            // 面板打开后让角色停下。
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
            HideHint();
            // RefreshUI also updates the proficiency label, so reopening shows the current value.
            RefreshUI();
        }

        /// <summary>关闭面板（清空槽里已选图纸，防止下次打开残留旧选择）。</summary>
        public void Close()
        {
            // The slot is cleared before hiding so the bag drops its blueprint highlight.
            ClearBlueprint();
            gameObject.SetActive(false);
            if (panelRoot != null) panelRoot.SetActive(false);
        }

        /// <summary>图纸槽被点：背包正拖着图纸就收下，否则显示「拖过来」提示。</summary>
        void OnSlotClicked()
        {
            // A click without a bag drag only shows the how-to hint.
            if (TryAcceptDraggingBlueprint()) return;
            ShowHint(slotHintText);
        }

        /// <summary>
        /// 点图纸槽时背包正拖着物品：是图纸就取消拖拽并放入槽，
        /// 不是图纸则提示。返回 true=已处理这次槽内点击。
        /// </summary>
        bool TryAcceptDraggingBlueprint()
        {
            BagPanel bag = BagPanel.Instance;
            if (bag == null || !bag.IsDragging) return false;

            PlayerItem dragging = bag.GetDraggingItem();
            if (dragging == null) return false;
            if (!CraftTable.IsBlueprint(dragging.itemId))
            {
                ShowHint(onlyBlueprintText);
                return true;
            }

            // Same steps as TryAcceptDropAt, run for a click instead of a release.
            bag.CancelDragExternal();
            SetBlueprint(dragging.itemId);
            ShowHint(slotAcceptedText);
            return true;
        }

        /// <summary>
        /// 把一张制作图纸直接填进制作槽。
        /// 非法 id 会 warning 并拒绝。
        /// </summary>
        public void SetBlueprint(string itemId)
        {
            // A rejected id leaves the current selection unchanged.
            if (!CraftTable.IsBlueprint(itemId))
            {
                ShowHint(blueprintInvalidText);
                Debug.LogWarning("[CraftPanel] 不是图纸 id：" + itemId);
                return;
            }
            selectedBlueprintId = itemId;
            RefreshUI();
            RefreshBag();
        }

        /// <summary>清空制作槽（关闭面板时调用）。</summary>
        public void ClearBlueprint()
        {
            // When the slot is already empty, no UI refresh or bag rebuild happens.
            if (string.IsNullOrEmpty(selectedBlueprintId)) return;
            selectedBlueprintId = "";
            RefreshUI();
            RefreshBag();
        }

        void OnCraftClicked()
        {
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null)
            {
                ShowHint("玩家数据未初始化");
                return;
            }
            if (string.IsNullOrEmpty(selectedBlueprintId))
            {
                ShowHint(notSelectedText);
                return;
            }

            // —— blueprint id → 部位 + 等级 ——
            int slotId;
            int level;
            // Parsing yields the equipment slot and level; the level then picks the material tier.
            if (!CraftTable.TryParseBlueprint(selectedBlueprintId, out slotId, out level))
            {
                ShowHint(blueprintInvalidText);
                return;
            }
            int tier = CraftTable.TierOfLevel(level);   // 1 普通 / 2 精制 / 3 精加工
            string needleId = CraftTable.NeedleIdOf(tier);
            string clothId = CraftTable.ClothIdOf(tier);
            string needleName = CraftTable.MaterialNameOf(true, tier);
            string clothName = CraftTable.MaterialNameOf(false, tier);

            // 材料检查必须先于扣任何一张（图纸 + 针线 + 布）
            if (CountItem(pd, selectedBlueprintId) < 1)
            {
                ShowHint(string.Format(missingMaterialFormat, "图纸", 1));
                return;
            }
            if (CountItem(pd, needleId) < 1)
            {
                ShowHint(string.Format(missingMaterialFormat, needleName, 1));
                return;
            }
            if (CountItem(pd, clothId) < 1)
            {
                ShowHint(string.Format(missingMaterialFormat, clothName, 1));
                return;
            }
            string blueprintName = BlueprintDisplayName();
            // 先扣图纸，针和布等出结果后再扣。
            if (!pd.RemoveItemById(selectedBlueprintId, 1))
            {
                ShowHint(string.Format(missingMaterialFormat, "图纸", 1));
                return;
            }

            // —— 判定 50%（Random.value 取值 [0,1)，严格小于概率才成功）——
            // ★ 成功与否都获得熟练度。
            int gain = CraftTable.ProficiencyOf(level);
            // Both branches remove one needle and one cloth and add the same level-based
            // proficiency gain; only success yields equipment.
            if (UnityEngine.Random.value < 0.5f)
            {
                PlayerItem crafted = EquipmentTable.Create(slotId, level);
                // If the equipment cannot be created or added, the blueprint goes back to the
                // backpack and the method returns before needle, cloth or proficiency change,
                // leaving the id in the slot so the player can retry.
                if (crafted == null || !pd.AddEquipment(crafted))
                {
                    // 背包满（或装备表查不到这件）：把图纸还回去，针/布还没扣。
                    pd.AddItemToBackpack(selectedBlueprintId, blueprintName, "", 999);
                    ShowHint(bagFullText);
                    RefreshBag();
                    return;                              // 图纸留在槽里
                }
                // Needle and cloth are removed only once the equipment is in the bag.
                pd.RemoveItemById(needleId, 1);
                pd.RemoveItemById(clothId, 1);
                pd.craftProficiency += gain;
                string okMsg = string.Format(successFormat, EquipmentTable.NameOf(slotId, level));
                // A zero gain adds no proficiency text to the message.
                if (gain > 0) okMsg += string.Format(proficiencyGainFormat, gain);
                ShowHint(okMsg);
            }
            else
            {
                // 失败：针和布照扣
                pd.RemoveItemById(needleId, 1);
                pd.RemoveItemById(clothId, 1);
                pd.craftProficiency += gain;   // 熟练度照样加
                string badMsg = failText;
                if (gain > 0) badMsg += string.Format(proficiencyGainFormat, gain);
                ShowHint(badMsg);
            }
            // 制作做完清槽
            selectedBlueprintId = "";
            // Both outcomes end with an empty slot, so another craft needs the blueprint placed
            // again.
            RefreshUI();
            RefreshBag();
        }

        void RefreshUI()
        {
            // 「需要」文案随制作中的图纸更新（没放图纸时显示通用文案）
            if (needText != null)
            {
                int slotId, level;
                // An id that fails to parse shows the generic need text, just as an empty slot
                // does.
                if (!string.IsNullOrEmpty(selectedBlueprintId)
                    && CraftTable.TryParseBlueprint(selectedBlueprintId, out slotId, out level))
                    needText.text = CraftTable.NeedTextOf(level);
                else
                    needText.text = CraftTable.NeedTextGeneric;
            }

            bool hasBlueprint = !string.IsNullOrEmpty(selectedBlueprintId);

            if (blueprintIcon != null)
            {
                blueprintIcon.gameObject.SetActive(hasBlueprint);
                if (hasBlueprint)
                {
                    Sprite icon = FindBlueprintIcon(selectedBlueprintId);
                    blueprintIcon.sprite = icon;
                    // With no sprite, the Image draws a plain rectangle, tinted placeholderColor
                    // here.
                    blueprintIcon.color = (icon != null) ? Color.white : placeholderColor;
                }
            }
            if (blueprintNameText != null)
            {
                if (hasBlueprint) blueprintNameText.text = BlueprintDisplayName();
                else blueprintNameText.text = emptySlotText;
            }
            RefreshProficiency();
        }

        /// <summary>刷新「熟练度：N」显示。</summary>
        void RefreshProficiency()
        {
            if (proficiencyText == null) return;
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Missing player data shows 0.
            int cur = (pd != null) ? pd.craftProficiency : 0;
            proficiencyText.text = string.Format(proficiencyFormat, cur);
        }

        /// <summary>当前图纸的显示名。</summary>
        string BlueprintDisplayName()
        {
            // The display name falls back from the item table, to a name built from the parsed
            // slot and level, to the raw id.
            ItemData bp = ItemData.FindById(selectedBlueprintId);
            if (bp != null && !string.IsNullOrEmpty(bp.itemName)) return bp.itemName;
            int slotId, level;
            if (CraftTable.TryParseBlueprint(selectedBlueprintId, out slotId, out level))
                return CraftTable.BlueprintNameOf(slotId, level);
            return selectedBlueprintId;          // 保底：id 格式非法才会走到这
        }

        /// <summary>图纸图标：优先从商品表拿（若配了 icon），否则从 Resources/CraftIcons/{id} 加载。</summary>
        Sprite FindBlueprintIcon(string itemId)
        {
            // 1) 商品表里若给图纸配了 icon 就用它
            List<ItemData> shop = ItemData.ShopItems;
            if (shop != null)
            {
                // The first matching entry with an icon wins, and matching entries without one are
                // passed over; if none has one, the Resources path below is tried, which yields
                // null when no sprite is there.
                foreach (var it in shop)
                {
                    if (it == null) continue;
                    if (it.id != itemId) continue;
                    if (it.icon != null) return it.icon;
                }
            }
            // 2) 兜底：约定资源路径 Resources/CraftIcons/{id}
            return Resources.Load<Sprite>("CraftIcons/" + itemId);
        }

        void RefreshBag()
        {
            if (BagPanel.Instance != null)
                BagPanel.Instance.RebuildList();
        }

        int CountItem(PlayerData pd, string itemId)
        {
            // Example: stacks of 3 and 2 with the same id count as 5; a null player, backpack or
            // id counts as 0.
            if (pd == null || pd.backpack == null || string.IsNullOrEmpty(itemId)) return 0;
            int n = 0;
            foreach (PlayerItem p in pd.backpack)
            {
                if (p == null) continue;
                if (p.itemId == itemId) n += p.count;
            }
            return n;
        }

        void ShowHint(string msg)
        {
            if (hintText == null) return;
            hintText.gameObject.SetActive(true);
            hintText.text = msg;
            // Cancelling first restarts the timer: with the default 2 seconds, a hint at 0 s
            // followed by another at 1.5 s hides at 3.5 s.
            CancelInvoke("HideHint");
            // Invoke finds HideHint by its name string, so renaming that method stops hints from
            // hiding.
            Invoke("HideHint", hintShowSeconds);
        }

        void HideHint()
        {
            if (hintText != null) hintText.gameObject.SetActive(false);
        }
    }
}
