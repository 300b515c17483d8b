/*
 * A shop window that lists one shop's goods, lets the player select one and buys it for silver,
 * with optional daily limits. Open shows the panel and rebuilds the list from
 * ItemData.GetShelf(shopId). The rebuild clones itemSlotTemplate once per item and fills each
 * clone's texts, icon, remaining count, click handler and hover tooltip. A slot click records the
 * selected item and highlights its frame. The buy button then checks silver and the daily limit,
 * adds equipment or a stackable item to the player data, deducts the price and records the
 * purchase. Hints appear in a bar that hides itself after hintShowSeconds, and Update keeps the
 * tooltip on the mouse.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

namespace MMO.UI
{
    public class ShopPanel : MonoBehaviour
    {
        // ==================== 引用 ====================
        [Header("=== 组件（拖拽绑定） ===")]
        public GameObject panelRoot;                    // 面板根节点（打开/关闭用）
        public TextMeshProUGUI titleText;               // 药店标题
        public RectTransform itemContainer;             // 药品列表容器
        public GameObject itemSlotTemplate;             // 药品格子模板
        public Button buyButton;                        // 购买按钮
        public Button closeButton;                      // 关闭按钮
        public GameObject hintRoot;                     // 提示条根节点
        public TextMeshProUGUI hintText;                // 提示文字
        /// <summary>
        /// shopId is passed to ItemData.GetShelf on every rebuild and every buy click, so changing
        /// it changes the goods shown from the next Open.
        /// </summary>
        [Header("=== 店铺（决定显示哪家店的货） ===")]
        [Tooltip("店铺标识：打开时从这家店取货，需和 UIScene 里对应 ShopConfig 的 shopId 填成同一个名字。药店面板保持默认\"药店\"即可；复制出来的包子铺面板改成\"包子铺\"")]
        public string shopId = "药店";

        /// <summary>
        /// shopTitle is applied to titleText on each Open, so a change made in the Inspector shows
        /// on the next opening.
        /// </summary>
        [Header("=== 文案 ===")]
        public string shopTitle = "药店";
        public string noItemsText = "暂无商品";
        public string notSelectedText = "请先选择要购买的药品";
        public string notEnoughSilverText = "银币不足";
        public string buySuccessText = "购买成功！";
        public string fullBagText = "背包已满，无法购买";
        public string soldOutText = "今日售罄，明天再来";

        [Header("=== 提示 ===")]
        [Tooltip("提示显示时长（秒），到时自动消失")]
        public float hintShowSeconds = 2f;

        [Header("=== 外观 ===")]
        [Tooltip("选中格子的高亮颜色（黄色）")]
        public Color selectedColor = new Color(1f, 0.85f, 0f, 1f);
        [Tooltip("售罄商品的图标颜色（半透明灰，表示今天买不了）")]
        public Color soldOutIconColor = new Color(0.5f, 0.5f, 0.5f, 0.4f);

        /// <summary>
        /// Read once in Awake: when false, the component's own GameObject is hidden right away.
        /// </summary>
        [HideInInspector] public bool isDynamic;

        // ==================== 内部状态 ====================
        private readonly List<Slot> slots = new List<Slot>();
        /// <summary>
        /// Held by reference. It is cleared on every rebuild, so an item from an earlier list
        /// cannot be bought.
        /// </summary>
        private ItemData selectedItem;
        private PlayerController player;

        private static readonly List<ShopPanel> allPanels = new List<ShopPanel>();
        /// <summary>
        /// Unlike the other panels, this checks panelRoot rather than the component's own
        /// GameObject, so a panel with no panelRoot never counts as open.
        /// </summary>
        public static bool IsOpen
        {
            get
            {
                for (int i = 0; i < allPanels.Count; i++)
                {
                    ShopPanel p = allPanels[i];
                    if (p != null && p.panelRoot != null && p.panelRoot.activeSelf) return true;
                }
                return false;
            }
        }

        private void Awake()
        {
            if (!allPanels.Contains(this)) allPanels.Add(this);
            if (!isDynamic) gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        private void Start()
        {
            // 绑定按钮事件
            if (buyButton != null)
                buyButton.onClick.AddListener(OnBuyClicked);
            if (closeButton != null)
                closeButton.onClick.AddListener(Close);

            // Buttons are wired once here. Start only runs after the GameObject first becomes
            // active, which for a panel hidden in Awake means after its first Open.
            player = FindObjectOfType<PlayerController>();
            InitTooltip();
        }

        // ==================== 悬停提示框（鼠标指到药品格子上显示；同背包那款的写法，各面板独立一份不复用） ====================
        [Header("=== 悬停提示框（鼠标指到药品格子显示；同背包那款，各面板独立一份不复用） ===")]
        [Tooltip("提示框面板（Image 背景，默认隐藏；放商店面板内，代码显示时自动盖到最上层并跟随鼠标）")]
        public GameObject tooltipPanel;
        [Tooltip("提示框第一行文字：药品名字（TextMeshPro）")]
        public TextMeshProUGUI tooltipNameText;
        [Tooltip("提示框第二行文字：药品说明（ItemData.description 配置的内容；没填就空着）")]
        public TextMeshProUGUI tooltipDescText;
        [Tooltip("提示框第三行文字：效果（ItemData.effectText 配置的内容）")]
        public TextMeshProUGUI tooltipEffectText;
        [Tooltip("提示框相对鼠标的偏移（默认在鼠标右下）")]
        public Vector2 tooltipOffset = new Vector2(15f, -15f);

        private void Update()
        {
            // 提示框正显示着就让它跟随鼠标
            if (tooltipPanel != null && tooltipPanel.activeSelf)
                MoveTooltipToMouse();
        }

        /// <summary>打开药店界面</summary>
        public void Open()
        {
            // Both the component's GameObject and panelRoot are activated, since Awake hides the
            // former and Close hides both.
            gameObject.SetActive(true);

            // 每次打开按 Inspector 当前值刷标题
            if (titleText != null)
                titleText.text = shopTitle;

            if (panelRoot != null)
                panelRoot.SetActive(true);

            RebuildList();
            // On the first Open, Start has not run yet, so the player is looked up here too.
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();
        }

        /// <summary>关闭药店界面</summary>
        public void Close()
        {
            gameObject.SetActive(false);
            if (panelRoot != null)
                panelRoot.SetActive(false);
        }

        // ==================== 构建药品列表 ====================

        private void RebuildList()
        {
            // Hide the tooltip first, since the slot it describes may be destroyed below.
            HideItemTooltip();

            // 销毁旧格子
            foreach (var slot in slots)
            {
                if (slot.root != null)
                    Destroy(slot.root);
            }
            // Destroy takes effect at the end of the frame. Clearing the list right away means the
            // code below only works with the new slots.
            slots.Clear();
            selectedItem = null;

            var shelf = ItemData.GetShelf(shopId);
            if (shelf == null || shelf.Count == 0)
            {
                // An empty or missing shelf leaves no slots, only a hint that hides itself after
                // hintShowSeconds.
                ShowHint(noItemsText);
                return;
            }

            HideHint();

            // 用模板克隆创建格子
            foreach (var item in shelf)
            {
                CreateSlot(item);
            }

            // 强制布局重建
            if (itemContainer != null)
            {
                // Force the canvas and the container's layout to update now, so the new slots get
                // their positions in this frame rather than the next.
                Canvas.ForceUpdateCanvases();
                LayoutRebuilder.ForceRebuildLayoutImmediate(itemContainer);
            }
        }

        /// <summary>
        /// 根据 ItemData 创建一个药品格子
        /// 格子结构（对应模板）：根节点挂 Image（框）+ Button，
        ///   IconImage、NameText、PriceText、EffectText、CountText(每日剩余数量)
        /// </summary>
        private void CreateSlot(ItemData item)
        {
            if (itemSlotTemplate == null || itemContainer == null) return;

            // The clone copies the template's active state, so it is activated explicitly and
            // named after the item id.
            var go = Instantiate(itemSlotTemplate, itemContainer);
            go.SetActive(true);
            go.name = "Slot_" + item.id;

            // 按名字查找子组件
            var slot = new Slot { root = go, data = item };
            var texts = go.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var t in texts)
            {
                // Children are matched by exact GameObject name. A text with any other name keeps
                // the template's content, and a missing CountText leaves countText null.
                switch (t.gameObject.name)
                {
                    case "NameText":   t.text = item.itemName;            break;
                    case "PriceText":  t.text = item.price.ToString();    break;
                    case "EffectText": t.text = item.effectText;          break;
                    case "CountText":  slot.countText = t;                break;
                }
            }
            // 药品图标：找名为 IconImage 的子物体
            var images = go.GetComponentsInChildren<Image>(true);
            foreach (var img in images)
            {
                // Only the first Image named IconImage is used, because the loop stops at it.
                if (img.gameObject.name != "IconImage") continue;
                if (item.icon != null)
                {
                    img.gameObject.SetActive(true);
                    img.sprite = item.icon;
                    img.color = Color.white;
                }
                else
                {
                    // 没配 Sprite 的药品：藏掉图标，保留背景框
                    img.gameObject.SetActive(false);
                }
                slot.iconImage = img;
                break;
            }
            // 根节点上的 Image（框）
            slot.frameImage = go.GetComponent<Image>();
            if (slot.frameImage != null)
            {
                // Saved so SelectSlot can restore the frame when another slot is chosen.
                slot.originalColor = slot.frameImage.color;
            }

            // 每日限购：显示剩余数量，售罄则显示"售罄"
            ApplyDailyLimit(slot);

            // 绑定 Button 点击
            var btn = go.GetComponent<Button>();
            if (btn != null)
            {
                btn.onClick.AddListener(() =>
                {
                    // The closure captures this slot, so soldOut is read at click time and
                    // reflects purchases made since the list was built. A sold-out slot shows the
                    // hint and is not selected.
                    if (slot.soldOut) { ShowHint(soldOutText); return; }
                    SelectSlot(item);
                });
            }

            // 悬停提示（ItemSlotHover：指针进入→显示提示框；移开→隐藏）
            ItemSlotHover hover = go.GetComponent<ItemSlotHover>();
            if (hover == null) hover = go.AddComponent<ItemSlotHover>();
            // An ItemSlotHover already on the template is reused, and otherwise one is added.
            // Setup receives the show and hide actions for this item.
            hover.Setup(() => ShowItemTooltip(item), HideItemTooltip);
            slots.Add(slot);
        }

        // ==================== 每日限购 ====================

        /// <summary>按今天的已购数刷新格子的剩余数量显示；售罄则置灰图标，并记 slot.soldOut</summary>
        private void ApplyDailyLimit(Slot slot)
        {
            if (slot == null || slot.data == null) return;
            var item = slot.data;
            // 无限购（dailyLimit<=0）：角标清空
            if (item.dailyLimit <= 0)
            {
                if (slot.countText != null) slot.countText.text = "";
                return;
            }
            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            // Without player data the count keeps the template's text, and soldOut keeps its
            // previous value, which is false for a new slot.
            if (pd == null) return;
            // Called before GetDailyBought here and in OnBuyClicked, in both places that read the
            // count.
            pd.EnsureDailyBuyReset();
            // Example: dailyLimit 3 with 2 bought today leaves 1, which is shown. With 3 or more
            // bought, remain is 0 or below and the slot shows the sold-out text.
            int remain = item.dailyLimit - pd.GetDailyBought(item.id);
            slot.soldOut = remain <= 0;
            if (slot.countText != null)
                slot.countText.text = slot.soldOut ? "售罄" : remain.ToString();
            // 售罄：图标置灰，格子仍可见可点（点了提示"今日售罄"）
            if (slot.iconImage != null)
                slot.iconImage.color = slot.soldOut ? soldOutIconColor : Color.white;
        }

        // ==================== 选中与高亮 ====================

        /// <summary>选中一个药品格子并高亮显示</summary>
        private void SelectSlot(ItemData item)
        {
            selectedItem = item;

            foreach (var slot in slots)
            {
                if (slot.frameImage == null) continue;

                // 选中时整格高亮，否则恢复原色
                bool isSelected = slot.data == item;
                // Items are compared by reference, so only a slot holding the same ItemData object
                // as the selection is highlighted.
                slot.frameImage.color = isSelected ? selectedColor : slot.originalColor;
            }
        }

        // ==================== 购买回调 ====================

        private void OnBuyClicked()
        {
            // The shelf is fetched again, so a shop that has become empty since Open gives the
            // no-items hint instead of a purchase.
            var shelf = ItemData.GetShelf(shopId);
            if (shelf == null || shelf.Count == 0)
            {
                ShowHint(noItemsText);
                return;
            }

            if (selectedItem == null)
            {
                ShowHint(notSelectedText);
                return;
            }

            var pd = GameManager.Instance != null ? GameManager.Instance.Player : null;
            if (pd == null)
            {
                ShowHint("玩家数据未初始化");
                return;
            }

            // 检查银币是否足够
            if (pd.silver < selectedItem.price)
            {
                // Silver is checked before the daily limit, so a player who is both short of
                // silver and at the limit sees this hint.
                ShowHint(notEnoughSilverText);
                return;
            }

            // 每日限购：今日已买满 dailyLimit 就拒绝（提示售罄）
            if (selectedItem.dailyLimit > 0)
            {
                pd.EnsureDailyBuyReset();
                // Checked again here because the item stays selected after its last allowed
                // purchase, and the slot's click guard no longer applies.
                if (pd.GetDailyBought(selectedItem.id) >= selectedItem.dailyLimit)
                {
                    ShowHint(soldOutText);
                    return;
                }
            }

            // 装备分支：equipType>=0 走实例化道具，生成随机品质属性后进背包
            if (selectedItem.equipType >= 0)
            {
                // An equipType of 0 or above marks equipment. A null result or a refused
                // AddEquipment both show the full-bag hint, and no silver is taken.
                var eq = EquipmentTable.Create(selectedItem.equipType, selectedItem.requiredLevel);
                if (eq == null || !pd.AddEquipment(eq))
                {
                    ShowHint(fullBagText);
                    return;
                }
                // Silver is deducted only after the item is already in the player data. For
                // example, price 50 with 120 silver leaves 70.
                pd.silver -= selectedItem.price;
                pd.RecordDailyBuy(selectedItem.id);
                RefreshSlotLimit(selectedItem);          // 当日售罄则置灰"售罄"
                ShowHint(buySuccessText);
                return;
            }

            // 药品分支：尝试放入背包
            if (!pd.AddItemToBackpack(selectedItem.id, selectedItem.itemName, selectedItem.effectText, selectedItem.maxStack))
            {
                // If the backpack refuses the item, nothing is charged or recorded.
                ShowHint(fullBagText);
                return;
            }

            // 扣除银币
            pd.silver -= selectedItem.price;
            pd.RecordDailyBuy(selectedItem.id);
            // The selection is kept, so the next buy click repeats every check for the same item.
            RefreshSlotLimit(selectedItem);          // 当日售罄则置灰"售罄"
            ShowHint(buySuccessText);
        }

        /// <summary>买完后刷新该物的格子角标（限购物件当日售罄时置灰）</summary>
        private void RefreshSlotLimit(ItemData item)
        {
            // Only the first slot holding this same ItemData object is refreshed.
            if (item == null || item.dailyLimit <= 0) return;   // 无限购的不用刷新
            foreach (var slot in slots)
            {
                if (slot.data == item)
                {
                    ApplyDailyLimit(slot);
                    break;
                }
            }
        }

        // ==================== 提示系统 ====================
        /// <summary>把提示框藏掉并让它不挡鼠标点击</summary>
        private void InitTooltip()
        {
            if (tooltipPanel == null) return;
            tooltipPanel.SetActive(false);
            // Raycast targets are turned off on every graphic in the tooltip, so clicks and
            // pointer events pass through the box that follows the cursor.
            foreach (Graphic g in tooltipPanel.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
        }

        /// <summary>显示药品说明框（item=null 时不改动；说明/效果为空也照样显示，只是那一行是空的）</summary>
        private void ShowItemTooltip(ItemData item)
        {
            if (tooltipPanel == null || item == null) return;
            if (tooltipNameText != null) tooltipNameText.text = item.itemName;
            if (tooltipDescText != null) tooltipDescText.text = item.GetDescription();
            if (tooltipEffectText != null) tooltipEffectText.text = item.effectText ?? "";
            tooltipPanel.SetActive(true);
            tooltipPanel.transform.SetAsLastSibling();   // 盖到最上层（父容器里排最后就行）
            MoveTooltipToMouse();                        // 出现时立刻跟一下鼠标
        }

        /// <summary>隐藏药品说明框</summary>
        private void HideItemTooltip()
        {
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
        }

        /// <summary>让提示框跟随鼠标（在它父级 RectTransform 内换算成局部坐标）</summary>
        private void MoveTooltipToMouse()
        {
            if (tooltipPanel == null) return;
            RectTransform tipRT = tooltipPanel.GetComponent<RectTransform>();
            RectTransform parentRT = tipRT != null ? tipRT.parent as RectTransform : null;
            if (parentRT == null) return;

            Canvas canvas = parentRT.GetComponentInParent<Canvas>();
            Camera cam = canvas != null ? canvas.worldCamera : null;   // Screen Space Overlay 下传 null
            Vector2 mouseUI;
            // Converts the screen-space mouse position into the parent's local space, and moves
            // the tooltip only when the conversion succeeds. Example: a local point of (200, 100)
            // with the default offset (15, -15) places the tooltip at (215, 85).
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRT, (Vector2)Input.mousePosition, cam, out mouseUI))
                tipRT.localPosition = mouseUI + tooltipOffset;
        }

        private void ShowHint(string msg)
        {
            if (hintText != null)
                hintText.text = msg;
            if (hintRoot != null)
                hintRoot.SetActive(true);
            // Cancel any pending hide so each new hint gets the full duration. With the default 2
            // s, a hint at 0 s followed by another at 1.5 s stays until 3.5 s.
            CancelInvoke(nameof(HideHint));
            Invoke(nameof(HideHint), hintShowSeconds);
        }

        private void HideHint()
        {
            if (hintRoot != null)
                hintRoot.SetActive(false);
        }

        // ==================== 内部数据结构 ====================

        private class Slot
        {
            /// <summary>
            /// root is the cloned slot object, destroyed on the next rebuild. data is the item it
            /// shows, matched by reference in SelectSlot and RefreshSlotLimit.
            /// </summary>
            public GameObject root;
            public ItemData data;
            public Image frameImage;          // 根节点上的 Image（框），也是点击区域的背景
            public Color originalColor;       // 框原始颜色，用于取消选中时恢复
            public TextMeshProUGUI countText; // 每日限购角标（剩余数量；售罄显示"售罄"）
            public Image iconImage;           // 药品图标（售罄时置灰）
            public bool soldOut;              // 当日是否已售罄
        }
    }
}
