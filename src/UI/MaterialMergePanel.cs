/*
 * Panel that upgrades crafting materials: a needle slot and a cloth slot each record one locked
 * material level. A merge consumes five of that material from the backpack for a 50 percent chance
 * at one of the next level. A static registry of every live instance lets bag and player code ask
 * whether any panel is visible, highlight locked materials, and route drops or selections into the
 * first visible panel. Locking, clearing, merging and closing each refresh the slot views and
 * rebuild the bag list, so bag highlights follow the slot state. Nothing is removed from the
 * backpack until a merge runs.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MMO.Core;

namespace MMO.UI
{
    /// <summary>
    /// 材料合成界面 —— 5 个同级材料 → 1 个高一级材料。
    ///
    ///   针 / 布 两个槽，各锁定一种等级的材料（从背包右键或拖进来）。
    ///   点对应的合成按钮 → 扣 5 个该材料，50% 成功得到 1 个高一级材料；失败材料照样消耗。
    ///   槽上右键 = 清空该槽。
    /// </summary>
    public class MaterialMergePanel : MonoBehaviour
    {
        /// <summary>
        /// Materials consumed per merge attempt; also the denominator of the slot counters and the
        /// number in the rule tip.
        /// </summary>
        private const int RequiredCount = 5;
        /// <summary>
        /// Valid levels are 1 to 5; a level-5 material can be locked but not merged.
        /// </summary>
        private const int MaxLevel = 5;
        /// <summary>
        /// Stack cap passed to AddItemToBackpack and used when checking whether an existing result
        /// stack still has room.
        /// </summary>
        private const int MaxStack = 999;

        [Header("=== 组件 ===")]
        public GameObject panelRoot;                 // 整个面板的根物体
        public TextMeshProUGUI titleText;
        public Button needleSlot;                    // 针材料槽
        public Image needleIcon;
        public TextMeshProUGUI needleCountText;     //   背包里还剩多少个同类材料
        public Button needleMergeButton;
        public Button clothSlot;                     // 布材料槽
        public Image clothIcon;
        public TextMeshProUGUI clothCountText;
        public Button clothMergeButton;
        public TextMeshProUGUI tipText;              // 合成规则提示
        public TextMeshProUGUI hintText;             // 操作提示（定时隐藏）
        public Button closeButton;

        [Header("=== 文案 ===")]
        public string panelTitle = "材料合成";
        public string tipFormat = "提示：{0} 个低级材料合成 1 个高级材料";
        [Tooltip("槽空着时点槽的提示")]
        public string slotHintText = "从背包右键（或拖）材料放入槽里";
        [Tooltip("点合成但槽里没锁材料")]
        public string notSelectedText = "请先从背包放入材料";
        [Tooltip("槽锁定等级的材料不足：{0}=材料名，{1}=需要数量")]
        public string notEnoughFormat = "材料不足：{0} 需要 {1} 个";
        [Tooltip("锁定的已是 5 级")]
        public string maxLevelText = "已是最高级材料，不能再合成";
        [Tooltip("合成成功：{0}=得到的材料名")]
        public string successFormat = "合成成功！获得 {0}";
        [Tooltip("合成失败（材料照样扣掉）")]
        public string failText = "合成失败，材料已消耗";
        [Tooltip("背包满放不下产物")]
        public string bagFullText = "背包已满，无法合成";
        [Tooltip("拖进来的不是这种材料")]
        public string onlyMaterialText = "这里只能放对应材料";
        [Tooltip("材料放进槽的提示")]
        public string slotAcceptedText = "材料已放入合成槽";
        [Tooltip("提示显示时长（秒）")]
        public float hintShowSeconds = 2f;

        [Header("=== 外观 ===")]
        public Color placeholderColor = new Color(0.55f, 0.55f, 0.55f, 1f);

        /// <summary>
        /// When false, Awake hides the object right after registering it, so a scene-placed panel
        /// starts closed; dynamically created panels stay active.
        /// </summary>
        [HideInInspector]
        public bool isDynamic;

        private int needleLevel = 0;                 // 针槽里锁定的等级（0=空）
        private int clothLevel = 0;                  // 布槽里锁定的等级（0=空）
        private PlayerController player;

        /// <summary>
        /// Shared by all instances: Awake adds to it and OnDestroy removes from it. Static lookups
        /// scan it in order, so when several panels are visible the earliest registered one is
        /// used.
        /// </summary>
        private static readonly List<MaterialMergePanel> allPanels = new List<MaterialMergePanel>();

        // ════ 静态访问（BagPanel / PlayerController 靠它判面板开没开、放不放东西） ════

        /// <summary>任意一个合成面板处于显示状态即为打开。</summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                    if (IsPanelVisible(allPanels[i])) return true;
                return false;
            }
        }

        private static bool IsPanelVisible(MaterialMergePanel p)
        {
            if (p == null || !p.gameObject.activeInHierarchy) return false;
            // When panelRoot is set it must be active as well, so hiding only the root makes the
            // panel count as closed.
            if (p.panelRoot != null && !p.panelRoot.activeInHierarchy) return false;
            return true;
        }

        private static MaterialMergePanel FindOpen()
        {
            for (int i = 0; i < allPanels.Count; i++)
                if (IsPanelVisible(allPanels[i])) return allPanels[i];
            return null;
        }

        /// <summary>关闭所有正在显示的合成面板。</summary>
        public static void CloseOpenPanels()
        {
            for (int i = 0; i < allPanels.Count; i++)
                if (IsPanelVisible(allPanels[i])) allPanels[i].Close();
        }

        /// <summary>该材料是否正锁定在打开的合成面板的槽里（背包高亮用）。</summary>
        public static bool IsMaterialSelected(string itemId)
        {
            // Ids that do not parse as materials never highlight. Otherwise the parsed level must
            // equal the matching slot's level; for example, a needle slot locked at 3 highlights
            // only level-3 needle material.
            if (!CraftTable.TryParseMaterial(itemId, out bool isNeedle, out int level)) return false;
            var panel = FindOpen();
            if (panel == null) return false;
            return isNeedle
                ? panel.needleLevel == level
                : panel.clothLevel == level;
        }

        /// <summary>拖放收口：把这种材料摆进它该去的槽（外部拖进来的入口）。</summary>
        public static bool SelectMaterial(bool needle, int level)
        {
            var panel = FindOpen();
            if (panel == null) return false;
            // Returns true whenever a panel is visible, even if LockMaterial then ignores an
            // out-of-range level.
            panel.LockMaterial(needle, level);
            return true;
        }

        /// <summary>
        /// 背包放手时问这里：落点是否落在某个材料槽上？
        /// 落在针/布槽上：对应材料放进槽里，不对应的只给提示，都返回 true 表示已处理；
        /// 不在槽上、或没有正在拖的物品时返回 false。
        /// </summary>
        public static bool TryAcceptDropAt(Vector2 screenPosition)
        {
            var panel = FindOpen();
            if (panel == null) return false;

            // Slot hit tests come first, so drops anywhere else return false without consulting
            // the bag.
            bool overNeedle = IsOver(panel.needleSlot, screenPosition);
            bool overCloth = IsOver(panel.clothSlot, screenPosition);
            if (!overNeedle && !overCloth) return false;

            var bag = BagPanel.Instance;
            if (bag == null || !bag.IsDragging) return false;
            var dragging = bag.GetDraggingItem();
            if (dragging == null) return false;

            // Rejects ids that are not materials and materials of the other kind. If both slots
            // overlap the point, the needle slot wins, because overNeedle is what gets compared.
            if (!CraftTable.TryParseMaterial(dragging.itemId, out bool isNeedle, out int level)
                || isNeedle != overNeedle)
            {
                panel.ShowHint(panel.onlyMaterialText);   // 拖来的不是这种材料
                // Returns true even on rejection, marking the drop as handled by this panel.
                return true;
            }

            // Ends the bag's drag; the item stays in the backpack, since the slot records only a
            // level.
            bag.CancelDragExternal();
            panel.LockMaterial(isNeedle, level);
            panel.ShowHint(panel.slotAcceptedText);
            return true;
        }

        /// <summary>背包放手判定：放在合成面板任何地方都算，而不只放在针/布槽上。</summary>
        public static bool IsPointOverPanel(Vector2 screenPosition)
        {
            var panel = FindOpen();
            if (panel == null) return false;
            Transform t = panel.panelRoot != null ? panel.panelRoot.transform : panel.transform;
            return IsOver(t, screenPosition);
        }

        private static bool IsOver(Component target, Vector2 screenPosition)
        {
            if (target == null) return false;
            var rt = target.transform as RectTransform;
            if (rt == null) return false;
            Canvas c = rt.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases need a null camera for the hit test; camera and
            // world-space canvases use their worldCamera.
            Camera cam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rt, screenPosition, cam);
        }

        private void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);
            if (!isDynamic) gameObject.SetActive(false);
        }

        void Start()
        {
            if (needleSlot != null) BindSlotClick(needleSlot, true);
            if (clothSlot != null) BindSlotClick(clothSlot, false);
            if (needleMergeButton != null) needleMergeButton.onClick.AddListener(OnNeedleMergeClicked);
            if (clothMergeButton != null) clothMergeButton.onClick.AddListener(OnClothMergeClicked);
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            if (tipText != null) tipText.text = string.Format(tipFormat, RequiredCount);
            // Cached player; Open searches again if none was found here.
            player = Object.FindObjectOfType<PlayerController>();
        }

        void OnDestroy()
        {
            allPanels.Remove(this);
            // Destruction clears the slots and rebuilds the bag only when a slot was locked,
            // dropping its highlights.
            if (needleLevel == 0 && clothLevel == 0) return;
            needleLevel = 0; clothLevel = 0;
            RefreshBag();
        }

        // ════ 开 / 关 ════

        public void Open()
        {
            // Both this object and panelRoot must be active for IsPanelVisible to report the panel
            // as open.
            gameObject.SetActive(true);
            if (titleText != null) titleText.text = panelTitle;
            if (panelRoot != null) panelRoot.SetActive(true);

            if (player == null) player = Object.FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();

            HideHint();
            RefreshUI();
        }

        public void Close()
        {
            // Slots are emptied before hiding and the bag is rebuilt afterwards, so no material
            // stays highlighted once the panel is closed.
            needleLevel = 0; clothLevel = 0;

            if (panelRoot != null) panelRoot.SetActive(false);
            gameObject.SetActive(false);
            RefreshBag();
        }

        /// <summary>槽上左键 = 提示怎么放材料；右键 = 清空该槽。</summary>
        private void BindSlotClick(Button slot, bool needle)
        {
            // Reuses an existing CraftSlotClick and overwrites its callbacks, so binding a slot
            // twice does not stack handlers; the needle flag is captured per slot.
            var clk = slot.GetComponent<CraftSlotClick>();
            if (clk == null) clk = slot.gameObject.AddComponent<CraftSlotClick>();
            clk.onClick = () => ShowHint(slotHintText);
            clk.onRightClick = () => ClearMaterial(needle);
        }

        /// <summary>锁定某等级的材料进槽。</summary>
        public void LockMaterial(bool needle, int level)
        {
            // Out-of-range levels are ignored with no refresh; a valid level replaces whatever
            // that slot held.
            if (level < 1 || level > MaxLevel) return;
            if (needle)
                needleLevel = level;
            else
                clothLevel = level;

            RefreshUI();
            RefreshBag();
        }

        public void ClearMaterial(bool needle)
        {
            if (needle) needleLevel = 0; else clothLevel = 0;
            RefreshUI();
            RefreshBag();
        }

        private void OnNeedleMergeClicked() => OnMergeClicked(true);

        private void OnClothMergeClicked() => OnMergeClicked(false);

        private void OnMergeClicked(bool needle)
        {
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null) return;

            // Checks run in order: a locked level, a level below the max, enough stock, then room
            // for the result. Each failure shows its hint and consumes nothing.
            int level = needle ? needleLevel : clothLevel;
            if (level <= 0)
            {
                ShowHint(notSelectedText);
                return;
            }
            if (level >= MaxLevel)
            {
                ShowHint(maxLevelText);
                return;
            }

            string sourceId = CraftTable.MaterialIdOf(needle, level);
            string resultId = CraftTable.MergeResultId(needle, level);
            string sourceName = CraftTable.MaterialNameOf(needle, level);
            string resultName = CraftTable.MaterialNameOf(needle, level + 1);

            // Counts across every stack of the source id, so 3 in one stack and 2 in another meet
            // the requirement.
            if (CountItem(pd, sourceId) < RequiredCount)
            {
                ShowHint(string.Format(notEnoughFormat, sourceName, RequiredCount));
                return;
            }
            // Space is checked before the roll, so a full bag blocks the attempt without spending
            // materials.
            if (!CanFitResult(pd, resultId, sourceId))
            {
                ShowHint(bagFullText);
                return;
            }

            // Random.value lies between 0 and 1, so this succeeds about half the time; the five
            // materials are removed whichever way the roll goes.
            bool success = Random.value < 0.5f;
            pd.RemoveItemById(sourceId, RequiredCount);

            if (success)
            {
                ItemData data = ItemData.FindById(resultId);
                // Effect text comes from the item table, or stays empty when the result id has no
                // entry.
                if (pd.AddItemToBackpack(resultId, resultName, data != null ? data.effectText : "", MaxStack))
                {
                    ShowHint(string.Format(successFormat, resultName));
                }
                else
                {
                    // If the result cannot be added, the source id is added back through the same
                    // call and the bag-full hint replaces the success message.
                    pd.AddItemToBackpack(sourceId, sourceName, "", MaxStack);
                    ShowHint(bagFullText);
                }
            }
            else
            {
                ShowHint(failText);
            }

            RefreshUI();
            RefreshBag();
        }

        // ════ 内部：刷新 ════

        private void RefreshUI()
        {
            RefreshSlot(true);
            RefreshSlot(false);
        }

        private void RefreshSlot(bool needle)
        {
            int level = needle ? needleLevel : clothLevel;
            Image image      = needle ? needleIcon : clothIcon;
            TextMeshProUGUI text = needle ? needleCountText : clothCountText;
            PlayerData pd = GameManager.Instance != null ? GameManager.Instance.Player : null;

            // An empty slot hides its icon and shows 0/5.
            if (level <= 0)
            {
                if (image != null) image.gameObject.SetActive(false);
                if (text != null) text.text = "0/" + RequiredCount;
                return;
            }

            string itemId = CraftTable.MaterialIdOf(needle, level);
            int have = pd != null ? CountItem(pd, itemId) : 0;

            if (image != null)
            {
                image.gameObject.SetActive(true);
                Sprite icon = FindIcon(itemId);
                image.sprite = icon;
                // When no sprite is found, the image stays visible, tinted with placeholderColor.
                image.color = icon != null ? Color.white : placeholderColor;
            }
            if (text != null)
            {
                // Shows stock against the requirement; holding 7 gives ×7/5, so the count may
                // exceed the requirement.
                text.text = "×" + have + "/" + RequiredCount;
            }
        }

        /// <summary>
        /// Looks first in the shop item table for a matching id with an icon, then under the
        /// CraftIcons resource folder; returns null when neither has one.
        /// </summary>
        private Sprite FindIcon(string itemId)
        {
            var items = ItemData.ShopItems;
            if (items != null)
            {
                foreach (var it in items)
                    if (it != null && it.id == itemId && it.icon != null) return it.icon;
            }
            return Resources.Load<Sprite>("CraftIcons/" + itemId);
        }

        private void RefreshBag()
        {
            if (BagPanel.Instance != null) BagPanel.Instance.RebuildList();
        }

        private int CountItem(PlayerData pd, string itemId)
        {
            if (pd == null || pd.backpack == null || string.IsNullOrEmpty(itemId)) return 0;

            int total = 0;
            foreach (var it in pd.backpack)
                if (it != null && it.itemId == itemId) total += it.count;
            return total;
        }

        /// <summary>合成产物能否放进背包：同类未满堆叠 / 有空格 / 消耗后能腾出唯一那一格。</summary>
        private bool CanFitResult(PlayerData pd, string resultId, string consumeId)
        {
            if (pd == null || pd.backpack == null) return false;

            // A result stack still below MaxStack can take the new item.
            foreach (var it in pd.backpack)
                if (it != null && it.itemId == resultId && it.count < MaxStack) return true;

            // Any null backpack entry counts as a free slot.
            foreach (var it in pd.backpack)
                if (it == null) return true;

            // The last case requires the source to occupy exactly one stack holding at most five.
            // Since the count check already demands five, that means one stack of exactly five;
            // stacks of 5 and 2 fail it.
            int consumeTotal = 0;
            int consumeSlots = 0;
            foreach (var it in pd.backpack)
            {
                if (it != null && it.itemId == consumeId)
                {
                    consumeTotal += it.count;
                    consumeSlots++;
                }
            }
            return consumeSlots == 1 && consumeTotal <= RequiredCount;
        }

        private void ShowHint(string msg)
        {
            if (hintText == null) return;
            hintText.gameObject.SetActive(true);
            hintText.text = msg;
            // Cancelling first restarts the timer, so each new hint gets the full hintShowSeconds
            // rather than vanishing on an older schedule.
            CancelInvoke(nameof(HideHint));
            Invoke(nameof(HideHint), hintShowSeconds);
        }

        private void HideHint()
        {
            if (hintText != null) hintText.gameObject.SetActive(false);
        }
    }
}
