/*
 * Draws and runs the player's bag window. It rebuilds one UI slot per bag index from the
 * PlayerData that GameManager holds, and turns clicks on those slots into pick-up, drop, swap,
 * use, equip, identify and discard requests to PlayerData, rebuilding after each one. A
 * click-to-pick, click-to-drop drag keeps its state in dragFromSlot, a floating icon and a
 * full-screen mask that catches clicks outside the slots; the mask or a mouse release can pass the
 * dragged item to the merge or craft panels, or open a discard confirmation. While the window is
 * open, Update polls every 0.5 seconds, refreshing money and rebuilding when a content fingerprint
 * or the selected blueprint changes. Equipment slots, a hover tooltip, a gold-to-silver exchange
 * panel and a timed hint line share the same lookup and hint helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using MMO.Core;
using MMO.Gameplay;

namespace MMO.UI
{
    /// <summary>
    /// 背包面板（纯代码自绘 UI）。
    /// Inspector 里自己摆：
    ///   1. 一个面板物体 panelRoot（黑底那块）
    ///   2. 面板里一个文字 Text  → 拖给 titleText（显示"背包"）
    ///   3. 一个空物体（Vertical Layout Group）→ 拖给 itemContainer
    ///   4. 一个文字 Text（TextMeshProUGUI）→ 拖给 hintText（显示物品名）
    ///   5. 做一个预制体：Image（背景）+ 子物体 IconImage（Image）+ 子物体 CountText（TextMeshProUGUI，右下角数量）→ 拖给 itemSlotTemplate
    ///   6. 面板里一个按钮 → 拖给 closeButton
    /// 打开/关闭：
    ///   - 点 HUD 的「背包」按钮 → PlayerHUD.OnBagClicked → BagPanel.Toggle()（靠脚本订阅，不用在按钮 OnClick 里选对象/方法）
    ///   - BagPanel.IsOpen 可供其他脚本（如 PlayerController）判断背包是否打开
    /// </summary>
    public class BagPanel : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Applied once to the floating icon in EnsureDragIcon, so the dragged icon has this size
        /// whatever size the slot it came from has.
        /// </summary>
        private const float DragIconSize = 80f; // 拖拽浮层固定大小，随鼠标走
        /// <summary>
        /// Set on the source slot's IconImage alpha in BeginDrag; RestoreSlotIcon puts it back to 1
        /// on cancel, while a successful drop or discard rebuilds the slots instead.
        /// </summary>
        private const float DragDimAlpha = 0.35f; // 被拖物品在原格的半透明程度

        [Header("=== 组件（拖拽绑定） ===")]
        public GameObject panelRoot;               // 整个背包面板根节点（控制显示/隐藏）
        public TextMeshProUGUI titleText;          // 标题文字（显示"背包"）
        /// <summary>
        /// Parent for every instantiated slot; OnPointerClick also treats any click on a descendant
        /// of this transform as a click on the grid, so it does not cancel a drag.
        /// </summary>
        public RectTransform itemContainer;        // 格子容器（挂 Vertical Layout Group）

        /// <summary>
        /// Each copy must have an Image on its root (used as the frame by RefreshQualityHighlight)
        /// and children named exactly IconImage and CountText, because the code finds them by name.
        /// </summary>
        public GameObject itemSlotTemplate;        // 格子模板预制体
        public Button closeButton;                 // 关闭按钮
        /// <summary>
        /// gridCapacity sets both how many slots RebuildList draws and how many indices
        /// BuildBagFingerprint reads; RebuildList draws at least one slot even when it is zero or
        /// negative.
        /// </summary>
        [Header("=== 网格 ===")]
        [Tooltip("背包总格数（默认 5×8 = 40，与 PlayerData.BagSlots 一致）")]
        public int gridCapacity = 40;              // 网格容量（和 PlayerData.BagSlots 保持一致）

        /// <summary>
        /// goldText and silverText are only written by RefreshMoney, which runs on open, after a
        /// successful exchange and on each 0.5-second tick while the window is open.
        /// </summary>
        [Header("=== 货币显示（拖数值 Text，标签自己摆） ===")]
        [Tooltip("金币数字文字（显示数字那个 Text，如 1200；前面的\"金币：\"标签另做一个不用拖）")]
        public TextMeshProUGUI goldText;           // 金币数字文字（只拖数字那个 Text）

        [Tooltip("银币数字文字（显示数字那个 Text，如 1200；前面的\"银币：\"标签另做一个不用拖）")]
        public TextMeshProUGUI silverText;         // 银币数字文字（只拖数字那个 Text）

        [Header("=== 文案 ===")]
        public string panelTitle = "背包";         // 标题文字，可自己改成 背包 / 物品栏 等

        [Header("=== 外观 ===")]
        [Tooltip("没配置图标的物品，格子显示的纯色占位")]
        public Color placeholderColor = new Color(0.55f, 0.55f, 0.55f, 1f); // 格子占位色

        /// <summary>
        /// Both controllers are optional; SpawnPotionEffect returns without creating anything when
        /// the one for the potion type is null.
        /// </summary>
        [Header("=== 用药特效（地图场景，出在玩家身上：回血红 / 回蓝蓝） ===")]
        [Tooltip("回血特效动画控制器（拖 VFX/加血特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController healEffectController;

        [Tooltip("回蓝特效动画控制器（拖 VFX/加蓝特效.controller）。留空 = 不播，不报错")]
        public RuntimeAnimatorController manaEffectController;

        /// <summary>
        /// The spawned effect object is destroyed after this many seconds whether or not its
        /// animation has finished.
        /// </summary>
        [Tooltip("回血特效播放时长（秒），播完自动销毁；素材实际 0.72 秒，别小于它")]
        public float healEffectDuration = 0.8f;

        [Tooltip("回蓝特效播放时长（秒），播完自动销毁；按素材实际时长填，别小于它")]
        public float manaEffectDuration = 0.8f;

        /// <summary>
        /// Added to the player's world Y position when the effect is spawned; the X and Z offsets
        /// are always zero.
        /// </summary>
        [Tooltip("特效上下偏移（世界单位）：特效出现在脚上就调大它")]
        public float potionEffectOffsetY;

        /// <summary>
        /// Written to the SpriteRenderer sortingOrder of the spawned effect.
        /// </summary>
        [Tooltip("特效渲染层级：地图角色都是 0，要比它们大才盖在角色前面")]
        public int potionEffectOrder = 100;

        [Tooltip("特效缩放：1 = 图片原始大小，嫌小就调大")]
        public float potionEffectScale = 1f;

        /// <summary>
        /// Shared by ShowHint (hidden after 2 seconds) and ShowHintPersist (stays until another
        /// hint replaces it or HideHint runs); every hint is skipped when this is null.
        /// </summary>
        [Header("=== 提示（吃药反馈，面板底部一行文字） ===")]
        [Tooltip("面板底部的一行提示文字（TextMeshPro），吃成功/满血提示都显示在这")]
        public TextMeshProUGUI hintText;           // 面板底部提示文字

        /// <summary>
        /// Shown by UseItem when PlayerData refuses a satiety item; the item is not consumed in
        /// that case.
        /// </summary>
        public string hintFullHungerText = "已经吃饱了，无法使用";
        public string hintNoEffectText = "该物品暂不能使用";

        [Header("=== 穿戴（背包右键已质检装备穿上；右键装备格脱下） ===")]
        [Tooltip("右键未质检装备的提示")]
        public string hintNeedQualityText = "先质检才能穿戴";
        /// <summary>
        /// Formatted with string.Format using the item's requiredLevel, so the text must contain no
        /// other brace placeholders.
        /// </summary>
        [Tooltip("等级不够的提示，{0} = 要求的等级")]
        public string hintLevelNotEnoughFormat = "{0}级才能穿";
        [Tooltip("穿上成功的提示，{0} = 装备名")]
        public string hintEquipDoneFormat = "已穿上 {0}";
        [Tooltip("脱下成功的提示，{0} = 装备名")]
        public string hintUnequipDoneFormat = "已脱下 {0}";
        [Tooltip("背包满脱不下的提示")]
        public string hintBagFullUnequipText = "背包已满，无法脱下";

        /// <summary>
        /// Array index is passed as the equipment type to PlayerData.GetEquipped, EquipFromBag and
        /// UnequipToBag, so the order of entries decides which part each slot shows.
        /// </summary>
        [Header("=== 装备格（8 个按部位顺序拖进数组：0武器 1项链 2帽子 3腰带 4戒指 5上衣 6裤子 7鞋子） ===")]
        [Tooltip("背包面板里的 8 个装备格物体（位置自定义），下标 = 部位。每个格子里要有名为 IconImage 的子物体显示图标")]
        public GameObject[] equipSlots = new GameObject[8];

        [Header("=== 装备质检（右键质检工具进入质检模式 → 左键点击未质检装备） ===")]
        [Tooltip("进入质检模式的提示")]
        public string hintQualityModeOnText = "质检模式：左键点击未质检装备";
        [Tooltip("退出质检模式的提示")]
        public string hintQualityModeOffText = "已退出质检模式";
        [Tooltip("背包里没有质检工具时的提示")]
        public string hintNoQualityToolText = "没有质检工具，去商店买一个吧";
        [Tooltip("质检模式下左键点到已质检装备的提示")]
        public string hintAlreadyIdentifiedText = "该装备已质检";
        [Tooltip("装备质检完成（没有词缀的白板）的提示")]
        public string hintIdentifyDoneText = "质检完成！";
        /// <summary>
        /// Applied to the slot frame only while quality mode is on and only to equipment that is
        /// not identified; a selected blueprint or material's grey takes priority over it.
        /// </summary>
        [Tooltip("质检模式中：未质检装备格子框的高亮颜色（一眼看出哪些能点）")]
        public Color qualityHighlightColor = new Color(1f, 0.85f, 0f, 1f); // 黄色
        /// <summary>
        /// Replaced by the template root Image's colour the first time RefreshQualityHighlight
        /// finds one; white stays only if the template has no Image.
        /// </summary>
        Color slotFrameDefault = Color.white; // 格子框原色（首次刷新时自动记录）
        /// <summary>
        /// Once true, the default frame colour is never read from the template again, so changing
        /// the template's colour at runtime does not affect it.
        /// </summary>
        private bool frameColorCaptured;      // 格子框原色是否已记录

        /// <summary>
        /// The grey is used for both the icon tint in CreateSlot and the frame colour in
        /// RefreshQualityHighlight, for blueprints selected in the craft panel and for materials
        /// selected in the merge panel.
        /// </summary>
        [Header("=== 制作装备（裁缝店：右键/双击图纸放入制作槽，图纸变灰） ===")]
        [Tooltip("图纸被放进制作槽后，格子框和图标显示的灰色（制作成功后恢复）")]
        public Color blueprintDimColor = new Color(0.45f, 0.45f, 0.45f, 1f); // 置灰提示色
        [Tooltip("制作面板没开时，右键图纸的提示")]
        public string hintBlueprintUseText = "在裁缝处打开【制作装备】才能使用图纸";
        [Tooltip("图纸放进制作槽的提示")]
        public string hintBlueprintSelectedText = "图纸已放入制作槽";
        [Tooltip("拖着东西落在制作面板上、但没放到图纸槽时的提示")]
        public string hintDropToCraftSlotText = "请把图纸拖到制作面板的图纸槽里";

        [Header("=== 材料合成（裁缝店：右键/双击/拖动材料进合成槽） ===")]
        [Tooltip("合成面板没开时，右键材料的提示")]
        public string hintMaterialUseText = "在裁缝处打开【材料合成】才能使用材料";
        [Tooltip("材料放进合成槽的提示")]
        public string hintMaterialSelectedText = "材料已放入合成槽";
        [Tooltip("拖着材料落在合成面板上、但没放到槽里的提示")]
        public string hintDropToMergeSlotText = "请把材料拖到对应的材料槽里";

        [Header("=== 悬停提示框（鼠标指到道具显示：名字/说明/效果） ===")]
        [Tooltip("提示框面板（Image 背景，默认隐藏；放 BagPanel 面板内，代码显示时会自动盖到最上层）")]
        public GameObject tooltipPanel;
        [Tooltip("提示框第一行文字：道具名字（TextMeshPro）")]
        public TextMeshProUGUI tooltipNameText;
        [Tooltip("提示框第二行文字：道具说明（TextMeshPro，配置表 Description 填的内容）")]
        public TextMeshProUGUI tooltipDescText;
        [Tooltip("提示框第三行文字：效果（TextMeshPro，配置表 Effect Text 填的内容）")]
        public TextMeshProUGUI tooltipEffectText;
        /// <summary>
        /// MoveTooltipToMouse uses only the absolute values, so the sign typed here does not
        /// matter; InitTooltip resets both parts to 18 when either exceeds 60.
        /// </summary>
        [Tooltip("提示框左上角相对鼠标的间距（放在鼠标右下；代码取绝对值，右边/下边放不下会自动翻到左侧/上方）")]
        public Vector2 tooltipOffset = new Vector2(18f, -18f);

        [Header("=== 丢弃确认弹窗（拿着物品点背包外 = 弹窗确认丢弃整格） ===")]
        [Tooltip("确认弹窗面板（建议自带 Canvas 盖住背包，默认隐藏）")]
        public GameObject discardConfirmPanel;
        [Tooltip("确认弹窗的提示文字（TextMeshPro，代码自动填\"物品名 x数量\"）")]
        public TextMeshProUGUI discardConfirmText;
        [Tooltip("【确定】按钮：确认丢弃，整格删除（叠加数全丢）")]
        public Button discardYesButton;
        [Tooltip("【取消】按钮：不丢，物品放回原格")]
        public Button discardNoButton;
        /// <summary>
        /// Filled by ShowDiscardConfirm with the item's display name and its whole stack count,
        /// since a confirmed discard clears the entire slot.
        /// </summary>
        [Tooltip("确认文案格式：{0} = 物品名，{1} = 数量")]
        public string discardConfirmFormat = "确定丢弃 \"{0}\" x{1} 吗？";
        /// <summary>
        /// Only ShowDiscardConfirm sets this, always with dragFromSlot, so while the window is open
        /// it names the slot still being dragged; Update closes the window as soon as that drag
        /// ends.
        /// </summary>
        int discardSlot = -1;                    // 正在确认丢弃的格子（-1 = 没开确认窗）

        [Header("=== 金币兑换银币（银币旁 [+] 弹出的小面板） ===")]
        [Tooltip("银币右侧的 [+] 按钮，点它弹出兑换面板")]
        public Button silverPlusButton;
        [Tooltip("兑换面板（Image 背景，默认隐藏，代码控制开关）")]
        public GameObject exchangePanel;
        /// <summary>
        /// The number of gold sent by each button is fixed in InitExchange; the silver received is
        /// decided by PlayerData.TryExchangeGoldToSilver.
        /// </summary>
        [Tooltip("【兑换1】按钮：1 金币 → 10 银币")]
        public Button exchangeButton1;                 // 兑换1按钮
        [Tooltip("【兑换10】按钮：10 金币 → 100 银币")]
        public Button exchangeButton10;               // 兑换10按钮
        [Tooltip("兑换面板的【关闭】按钮")]
        public Button exchangeCloseButton;            // 关闭按钮
        [Tooltip("兑换面板里的提示文字（兑换成功 / 金币不足）")]
        public TextMeshProUGUI exchangeHintText;       // 兑换面板提示文字（如"兑换成功""金币不足"）
        /// <summary>
        /// Kept so a second exchange message can stop the earlier 2-second timer instead of having
        /// it blank the new text early.
        /// </summary>
        private Coroutine exchangeHintCoroutine;

        // ---------------------------------------------------------------- 运行时
        private MMO.Core.PlayerController player;
        /// <summary>
        /// Entry i is the UI object for bag slot i: CreateSlot's early return does not depend on
        /// the index, so either every index is added or none is, and RefreshQualityHighlight,
        /// SetSlotIconAlpha and CopySlotIconToDrag index this list by slot number.
        /// </summary>
        private readonly List<GameObject> slots = new List<GameObject>();
        /// <summary>
        /// Holds the pending auto-hide from ShowHint; ShowHintPersist and HideHint stop it so it
        /// cannot hide a newer message.
        /// </summary>
        private Coroutine hintCoroutine;
        /// <summary>
        /// Starts as an empty string, so the first tick with the window open rebuilds if CraftPanel
        /// reports a null or non-empty selection; SetVisible(true) syncs it first to avoid that.
        /// </summary>
        private string lastBlueprintId = "";          // 上次看到的选中图纸（变了就重建格子）
        /// <summary>
        /// Starts at 0.5, so the first check runs half a second after the component starts.
        /// </summary>
        private float moneyRefreshTimer = 0.5f;       // 金币/银币刷新计时（每 0.5 秒一次）

        // ---------------------------------------------------------------- 拖拽（直接在背包拖）
        private int dragFromSlot = -1;                     // 被拖格子 index，-1 = 未拖拽
        /// <summary>
        /// Created lazily by EnsureDragIcon and then reused for every drag; it is hidden rather
        /// than destroyed when a drag ends.
        /// </summary>
        private Image dragIcon;                            // 拖拽浮层图标（Canvas 最上层，raycastTarget 关闭）
        /// <summary>
        /// Unlike the icon, the mask is destroyed in EndDragCleanup and built again in every
        /// BeginDrag.
        /// </summary>
        private GameObject dragMask;                       // 全屏透明遮罩（放下时用它接落点）
        /// <summary>
        /// Cleared by ExitQualityMode, by closing the window, after a successful identification,
        /// and when no quality tool is found.
        /// </summary>
        private bool qualityMode;                          // 质检模式中（右键质检工具进入）

        /// <summary>
        /// Assigned in Awake and never cleared, so if several BagPanels exist, IsOpen and
        /// ShowGlobalHint use whichever woke last.
        /// </summary>
        public static BagPanel Instance { get; private set; }

        /// <summary>背包面板是否打开（供其他脚本判断）</summary>
        public static bool IsOpen => Instance != null && Instance.panelRoot != null && Instance.panelRoot.activeSelf;

        /// <summary>是否正在拖拽格子</summary>
        public bool IsDragging => dragFromSlot >= 0;

        /// <summary>通用提示：找到场景 BagPanel 实例就显示面板底提示，没有则退回 Console</summary>
        public static void ShowGlobalHint(string msg)
        {
            // Falls back to the console when there is no instance, and also silently drops the
            // message when the instance has no hintText.
            if (Instance != null) Instance.ShowHint(msg);
            else Debug.Log("[提示] " + msg);
        }

        void Awake()
        {
            Instance = this;
            // Hiding in Awake makes the window start closed even if panelRoot was left active in
            // the scene, so IsOpen is false until something opens it.
            if (panelRoot != null) panelRoot.SetActive(false); // 默认关闭
        }

        void Start()
        {
            // The title is written once at start, so changing panelTitle later has no effect until
            // the next play.
            if (titleText != null) titleText.text = panelTitle;
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            // Looked up once; the result is stored in player and not read anywhere else in this
            // class.
            player = FindObjectOfType<MMO.Core.PlayerController>();

            // The HUD is looked up once here, so a PlayerHUD created after Start is not connected
            // to Toggle.
            SubscribeBagClick(); // 订阅 HUD「背包」点击 → 切换打开/关闭

            // InitTooltip runs before InitEquipSlots so the tooltip's pivot, slicing and raycast
            // settings are already in place when a hover on an equipment slot first shows it.
            InitTooltip();       // 提示框初始化（锚点/射线遮挡）
            InitExchange();      // 兑换面板初始化
            InitDiscardConfirm();// 确认弹窗初始化
            InitEquipSlots();    // 装备格初始化（8 个槽位，显示穿戴项；右键脱下）
        }

        /// <summary>
        /// 装备格初始化：数组每个槽挂 ItemSlotClick（右键/双击脱下）
        /// + ItemSlotHover（悬停提示 = 穿着的那件装备）
        /// </summary>
        void InitEquipSlots()
        {
            // EnsureEquipSlots is called before the loop so GetEquipped can be read for every part
            // index in RefreshEquipSlots.
            PlayerData pd = GetPlayerData();
            if (pd != null) pd.EnsureEquipSlots();

            for (int i = 0; i < equipSlots.Length; i++)
            {
                GameObject go = equipSlots[i];
                // A missing slot only logs a warning with the part name from
                // EquipmentTable.TypeNameOf; other slots still work.
                if (go == null) { Debug.LogWarning($"[BagPanel] 装备格 {i}（{MMO.Core.EquipmentTable.TypeNameOf(i)}）没拖，跳过"); continue; }
                // A copy is needed because lambdas created in a for loop share the single loop
                // variable; without it every slot would act on equipSlots.Length.
                int capturedType = i;
                ItemSlotClick click = go.GetComponent<ItemSlotClick>();
                // Components are added when missing, so the equipment slot objects need no script
                // attached in the editor.
                if (click == null) click = go.AddComponent<ItemSlotClick>(); // 没挂 → 代码补上
                // Single click is a no-op on equipment slots, so equipment cannot be dragged; both
                // right click and double click unequip.
                click.Setup(
                    () => { },                                    // 单击：不处理
                    () => OnEquipSlotRightClicked(capturedType),  // 右键 → 脱下
                    () => OnEquipSlotDoubleClicked(capturedType)); // 双击 → 脱下
                ItemSlotHover hover = go.GetComponent<ItemSlotHover>();
                if (hover == null) hover = go.AddComponent<ItemSlotHover>();
                hover.Setup(
                    () => ShowEquipSlotTooltip(capturedType),
                    HideSlotTooltip);
            }
            // Draws the current equipment once at start; later refreshes happen only after equip
            // or unequip in this class.
            RefreshEquipSlots();
        }

        /// <summary>把 8 个装备格刷新成「该部位当前穿着」（没穿 = 隐藏图标）</summary>
        void RefreshEquipSlots()
        {
            PlayerData pd = GetPlayerData();
            for (int i = 0; i < equipSlots.Length; i++)
            {
                GameObject go = equipSlots[i];
                if (go == null) continue;
                PlayerItem eq = pd != null ? pd.GetEquipped(i) : null;
                // FindInChildren includes inactive objects, which matters because a previous
                // refresh may have deactivated this IconImage when the part was empty.
                Image img = FindInChildren<Image>(go, "IconImage");
                // A slot without a child named IconImage is left unchanged.
                if (img == null) continue;
                if (eq != null)
                {
                    // Same icon rule as CreateSlot: a configured or Resources sprite shown in
                    // white, otherwise no sprite tinted with placeholderColor.
                    Sprite shopIcon = FindShopIcon(eq.itemId);
                    img.gameObject.SetActive(true);
                    if (shopIcon != null)
                    {
                        img.sprite = shopIcon;
                        img.color = Color.white;
                    }
                    else
                    {
                        img.sprite = null;
                        img.color = placeholderColor;
                    }
                }
                else
                {
                    // Hiding the icon object leaves the slot's own background visible as an empty
                    // slot.
                    img.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>右键脱下：装备放回背包（背包满就不脱）</summary>
        void OnEquipSlotRightClicked(int equipType)
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            PlayerItem eq = pd.GetEquipped(equipType);
            if (eq == null) return;
            // The display name is taken before UnequipToBag, while GetEquipped still returns this
            // item; an item missing from the shop table shows its raw id.
            ItemData data = FindShopItem(eq.itemId);
            string equipName = data != null ? data.itemName : eq.itemId;
            // When UnequipToBag returns false, nothing is rebuilt and only the full-bag hint
            // appears.
            if (!pd.UnequipToBag(equipType)) { ShowHint(hintBagFullUnequipText); return; }
            // Both views are redrawn because the item leaves the equipment slot and lands in a bag
            // slot.
            RebuildList();
            RefreshEquipSlots();
            ShowHint(string.Format(hintUnequipDoneFormat, equipName));
        }

        /// <summary>鼠标悬停装备格 → 提示框显示穿着的那件装备（等级 + 主属性 + 词缀）</summary>
        void ShowEquipSlotTooltip(int equipType)
        {
            if (tooltipPanel == null) return;
            PlayerData pd = GetPlayerData();
            PlayerItem eq = pd != null ? pd.GetEquipped(equipType) : null;
            // An empty part or an id missing from the shop table leaves the tooltip unchanged
            // rather than hiding it.
            if (eq == null) return;
            ItemData data = FindShopItem(eq.itemId);
            if (data == null) return;
            if (tooltipNameText != null) tooltipNameText.text = data.itemName;
            // For equipment the description line shows the required level instead of the
            // configured description.
            if (tooltipDescText != null) tooltipDescText.text = "等级：" + data.requiredLevel;
            if (tooltipEffectText != null)
            {
                StringBuilder sb = new StringBuilder();
                // The main stat line comes from equipPoints; each affix then takes its own line.
                sb.Append(EquipmentTable.MainDisplay(data.equipType, eq.equipPoints));
                if (eq.affixes != null)
                    foreach (Affix af in eq.affixes) sb.Append('\n').Append(EquipmentTable.AffixDisplay(af));
                tooltipEffectText.text = sb.ToString();
            }
            tooltipPanel.SetActive(true);
            // Moving the tooltip to the last sibling draws it above the slots and equipment slots
            // sharing its parent.
            tooltipPanel.transform.SetAsLastSibling(); // 盖到面板内子级之上
            // Layout runs before positioning because MoveTooltipToMouse uses the new height to
            // decide whether to flip above the cursor.
            LayoutTooltip();
            MoveTooltipToMouse();
        }

        /// <summary>确认弹窗初始化：默认关闭 + 绑按钮</summary>
        void InitDiscardConfirm()
        {
            // Hidden here so the confirmation never shows until ShowDiscardConfirm opens it.
            if (discardConfirmPanel != null) discardConfirmPanel.SetActive(false);
            if (discardYesButton != null) discardYesButton.onClick.AddListener(ConfirmDiscard);
            if (discardNoButton != null) discardNoButton.onClick.AddListener(CancelDiscard);
        }

        /// <summary>兑换面板初始化：默认关闭 + 绑按钮</summary>
        void InitExchange()
        {
            if (exchangePanel != null) exchangePanel.SetActive(false);
            if (silverPlusButton != null) silverPlusButton.onClick.AddListener(OpenExchange);
            // Each lambda fixes the gold amount sent for its button: 1 or 10.
            if (exchangeButton1 != null) exchangeButton1.onClick.AddListener(() => OnExchangeClicked(1));
            if (exchangeButton10 != null) exchangeButton10.onClick.AddListener(() => OnExchangeClicked(10));
            if (exchangeCloseButton != null) exchangeCloseButton.onClick.AddListener(CloseExchange);
        }

        void OpenExchange()
        {
            if (exchangePanel == null) return;
            // Clearing any old message first means each opening starts with an empty hint line.
            HideExchangeHint();
            exchangePanel.SetActive(true);
        }

        void CloseExchange()
        {
            if (exchangePanel != null) exchangePanel.SetActive(false);
        }

        void OnExchangeClicked(int goldAmount)
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            // PlayerData decides whether the exchange succeeds and changes gold and silver; this
            // method only reports and redraws.
            if (pd.TryExchangeGoldToSilver(goldAmount))
            {
                // The message assumes 10 silver per gold, so a 10-gold exchange reads as 100
                // silver.
                ShowExchangeHint($"兑换成功：{goldAmount}金币 → {goldAmount * 10}银币");
                RefreshMoney();
            }
            else
            {
                // Distinguishes no gold at all from too little gold for the chosen amount, for
                // example 5 gold when pressing the 10-gold button.
                ShowExchangeHint(pd.gold <= 0 ? "没有金币可兑换" : "金币不足");
            }
        }

        void ShowExchangeHint(string msg)
        {
            if (exchangeHintText == null) return;
            exchangeHintText.text = msg;
            // Restarting the timer lets each new message stay the full 2 seconds.
            if (exchangeHintCoroutine != null) StopCoroutine(exchangeHintCoroutine);
            exchangeHintCoroutine = StartCoroutine(HideExchangeHintLater());
        }

        void HideExchangeHint()
        {
            if (exchangeHintCoroutine != null)
            {
                StopCoroutine(exchangeHintCoroutine);
                exchangeHintCoroutine = null;
            }
            // The text is blanked instead of hiding its object, unlike HideHint for the bag hint.
            if (exchangeHintText != null) exchangeHintText.text = "";
        }

        IEnumerator HideExchangeHintLater()
        {
            yield return new WaitForSeconds(2f);
            // HideExchangeHint would stop this coroutine, but it is the running one and has
            // already finished waiting, so it just clears the reference and text.
            HideExchangeHint();
            exchangeHintCoroutine = null;
        }

        /// <summary>
        /// 悬停提示框初始化：默认隐藏，左上角对齐鼠标。
        /// 背景 Image sprite 有边框 → type 改 Sliced，避免按 sprite 原生尺寸把框撑大。
        /// </summary>
        void InitTooltip()
        {
            if (tooltipPanel == null) return;
            tooltipPanel.SetActive(false);
            var rt = tooltipPanel.GetComponent<RectTransform>();
            // A top-left pivot makes localPosition the corner that MoveTooltipToMouse places and
            // clamps.
            if (rt != null) rt.pivot = new Vector2(0f, 1f); // 左上角对齐鼠标（提示从鼠标右下方冒出）
            var bg = tooltipPanel.GetComponent<Image>();
            // Only sprites with a nine-slice border are switched, so the frame stretches to the
            // size LayoutTooltip computes without distorting corners.
            if (bg != null && bg.sprite != null && bg.sprite.border != Vector4.zero)
                bg.type = Image.Type.Sliced;
            // Inspector 里偏移填得过大也兜底改成贴近鼠标
            if (Mathf.Abs(tooltipOffset.x) > 60f || Mathf.Abs(tooltipOffset.y) > 60f)
                tooltipOffset = new Vector2(18f, -18f);
            // 提示框内所有 Graphic 射线关掉：别挡着 ItemSlotHover 的进出判定
            foreach (var g in tooltipPanel.GetComponentsInChildren<Graphic>(true))
                g.raycastTarget = false;
        }

        void Update()
        {
            // 金币/银币显示刷新（背包没开就不刷），顺带检查背包内容是否变了
            moneyRefreshTimer -= Time.deltaTime;
            // Reset to a fixed 0.5 rather than adding it, so one long frame causes one check, not
            // several.
            if (moneyRefreshTimer <= 0f)
            {
                moneyRefreshTimer = 0.5f;
                // A closed window does no refresh work at all, including the fingerprint check.
                if (panelRoot != null && panelRoot.activeSelf)
                {
                    RefreshMoney();
                    // Runs before the blueprint check, so a content change and a blueprint change
                    // on the same tick can cause two rebuilds.
                    RefreshBagIfChanged();
                    // 「选中图纸」变了 → 格子该变灰就变灰 / 恢复
                    string bp = CraftPanel.SelectedBlueprintId;
                    // Rebuilding during a drag or open confirmation would recreate the slots
                    // without the dimmed source icon; lastBlueprintId is left unchanged so the
                    // rebuild is retried on a later tick.
                    if (bp != lastBlueprintId && !IsDragging && discardSlot < 0)
                    {
                        lastBlueprintId = bp;
                        RebuildList();
                    }
                }
            }

            // 悬停提示框跟随鼠标
            if (tooltipPanel != null && tooltipPanel.activeSelf) MoveTooltipToMouse();

            // 确认弹窗打开时拖拽被取消 → 自动关弹窗
            if (discardSlot >= 0 && !IsDragging) CloseDiscardConfirm();

            // Esc：开着确认弹窗 → 取消丢弃；质检模式 → 退出；拖拽 → 取消回原格
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Escape handles one state per press, in this priority: discard window, then
                // quality mode, then drag.
                if (discardSlot >= 0) CancelDiscard();
                else if (qualityMode) ExitQualityMode();
                else if (IsDragging) CancelDrag();
                // Returning here skips the drop test and icon follow for the frame in which Escape
                // was pressed.
                return;
            }

            // 拖拽中松开左键 → 先试合成面板（材料），再试制作面板（图纸）
            if (IsDragging && Input.GetMouseButtonUp(0))
            {
                // Releasing the button over the merge panel, then the craft panel, lets them take
                // the item; if neither accepts, the drag continues and a later click places it.
                if (MaterialMergePanel.TryAcceptDropAt(Input.mousePosition)) return;
                if (CraftPanel.TryAcceptDropAt(Input.mousePosition)) return;
            }
            // Without an active drag nothing below applies.
            if (!IsDragging) return;
            if (dragIcon != null) FollowMouse(); // 拖拽浮层跟随鼠标
        }

        /// <summary>
        /// 订阅 PlayerHUD 的 OnBagClicked 事件：点 HUD「背包」按钮切换背包开关。
        /// </summary>
        void SubscribeBagClick()
        {
            PlayerHUD hud = FindObjectOfType<PlayerHUD>();
            if (hud != null)
            {
                // Toggle runs each time the HUD raises OnBagClicked; this class shows no matching
                // unsubscribe.
                hud.OnBagClicked += Toggle;             // HUD「背包」按钮 → 切换背包面板开关
                Debug.Log("[BagPanel] 已订阅 HUD 背包按钮 → 切换背包面板开关");
            }
            else
            {
                Debug.LogWarning("[BagPanel] 场景中未找到 PlayerHUD，背包按钮无法切换面板");
            }
        }

        /// <summary>
        /// 统一显隐入口
        /// true  = 显示面板、刷新格子与金币/银币
        /// false = 隐藏面板
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (visible)
            {
                // Clears any leftover drag so the slot rebuild below does not leave dragFromSlot
                // pointing at a dimmed slot.
                if (IsDragging) CancelDrag(); // 打开时保险收掉残留拖拽
                if (panelRoot != null) panelRoot.SetActive(true);
                HideHint(); // 打开时清掉残留提示
                // Syncing here stops the next Update tick from seeing a change and rebuilding
                // again.
                lastBlueprintId = CraftPanel.SelectedBlueprintId;
                // The rebuild also reapplies frame colours and blueprint greys for the current
                // selection.
                RebuildList(); // 打开时刷新格子（按当前置灰态重建）
                // Called after RebuildList because it forces a canvas update so the scroll range
                // includes the new slots.
                ResetScrollToTop(); // 背包滚到顶
                RefreshMoney();
            }
            else
            {
                // The confirmation is closed before the drag is cancelled; the reverse order would
                // leave discardSlot set while the drag is gone.
                if (discardSlot >= 0) CloseDiscardConfirm(); // 关背包前先收掉确认窗
                if (IsDragging) CancelDrag(); // 背包合上前先收掉拖拽，放回原格
                // Unlike ExitQualityMode, this shows no hint, since the window is about to hide.
                qualityMode = false; // 关闭时同步退出质检模式（避免下次打开还残留状态）
                HideSlotTooltip();   // 关闭时收掉提示框
                CloseExchange();
                if (panelRoot != null) panelRoot.SetActive(false);
            }
        }

        /// <summary>显示背包面板（等价于 SetVisible(true)）</summary>
        public void Open() { SetVisible(true); }

        /// <summary>关闭背包面板（等价于 SetVisible(false)）</summary>
        public void Close() { SetVisible(false); }

        /// <summary>切换背包面板开关（供背包按钮使用）</summary>
        public void Toggle()
        {
            // Without a panelRoot the toggle does nothing, because the current state cannot be
            // read.
            if (panelRoot != null) SetVisible(!panelRoot.activeSelf);
        }

        /// <summary>
        /// 点击背包面板：确认窗开着且没点在窗内 → 取消丢弃；
        /// 拖拽中点到格子容器以外 → 取消拖拽（放回原格）
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // While the confirmation is open, any click on the bag outside that window cancels the
            // discard and returns the item to its slot.
            if (discardSlot >= 0)
            {
                GameObject hit = eventData.pointerCurrentRaycast.gameObject;
                if (hit != null && discardConfirmPanel != null && hit.transform.IsChildOf(discardConfirmPanel.transform)) return;
                CancelDiscard();
                return;
            }
            if (!IsDragging) return;
            GameObject target = eventData.pointerCurrentRaycast.gameObject;
            // Clicks on the grid are left to the slot handlers, which drop or swap; only clicks
            // elsewhere on the panel cancel the drag.
            if (target != null && itemContainer != null && target.transform.IsChildOf(itemContainer)) return;
            CancelDrag();
        }

        /// <summary>
        /// 按当前网格容量重建格子界面
        /// 背包总格 = gridCapacity（5×8 网格），一格一物
        /// </summary>
        public void RebuildList()
        {
            // Hiding first avoids the tooltip staying up for a slot object that is about to be
            // destroyed.
            HideSlotTooltip(); // 重建前收掉提示框（避免残留指向被销毁的格子）

            // 清掉旧格子
            foreach (var s in slots) if (s != null) Destroy(s);
            slots.Clear();

            PlayerData pd = GetPlayerData();
            // Makes sure PlayerData has PlayerData.BagSlots entries before GetBagItem is read for
            // each index.
            if (pd != null) pd.EnsureBagSlots(PlayerData.BagSlots);

            // A capacity of 0 or less still draws one slot.
            int total = Mathf.Max(1, gridCapacity); // 总格数 = 网格容量 5×8 = 40
            for (int slot = 0; slot < total; slot++)
            {
                // With no PlayerData every slot is drawn empty.
                var item = pd != null ? pd.GetBagItem(slot) : null;
                CreateSlot(item, slot);
            }
            // Frame colours live on the new objects, so they must be applied again after every
            // rebuild.
            RefreshQualityHighlight(); // 格子重建后质检高亮重新套上
        }

        /// <summary>背包滚动到最顶（格子容器所在的 ScrollRect）</summary>
        void ResetScrollToTop()
        {
            if (itemContainer == null) return;
            // The ScrollRect is looked for on the container or its parents; without one, or
            // without a content rect, nothing scrolls.
            ScrollRect sr = itemContainer.GetComponentInParent<ScrollRect>();
            if (sr == null) return;
            if (sr.content == null) return;
            Canvas.ForceUpdateCanvases(); // 先刷布局（格子刚重建，布局可能还没刷）
            // 1 is the top of the vertical range and 0 the left of the horizontal range.
            sr.verticalNormalizedPosition = 1f;
            sr.horizontalNormalizedPosition = 0f;
        }

        /// <summary>刷新右上角金币/银币数字（只更新数值，标签由你自己摆；只拖数值 Text）</summary>
        public void RefreshMoney()
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            // Only numbers are written; labels are separate objects.
            if (goldText != null) goldText.text = pd.gold.ToString();
            if (silverText != null) silverText.text = pd.silver.ToString();
        }

        /// <summary>
        /// 背包定时检查靠它跳过无变化：只在内容真的变了才重建格子。
        /// </summary>
        string bagFingerprint;

        void RefreshBagIfChanged()
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            string fp = BuildBagFingerprint(pd);
            // bagFingerprint starts as null, so the first check with PlayerData available always
            // rebuilds.
            if (fp == bagFingerprint) return;
            bagFingerprint = fp;
            // Rebuilding while dragging resets the source icon's dimming, since new slot objects
            // replace the old ones.
            RebuildList();
        }

        /// <summary>背包内容指纹：每格的物品/数量/装备点数/质检状态/词缀</summary>
        string BuildBagFingerprint(PlayerData pd)
        {
            StringBuilder sb = new StringBuilder();
            // Loops to gridCapacity, matching the number of slots RebuildList draws when that
            // capacity is positive.
            for (int slot = 0; slot < gridCapacity; slot++)
            {
                PlayerItem it = pd.GetBagItem(slot);
                // For an item with id A, count 3, 0 points and not identified in slot 0, and an
                // empty slot 1, the text so far is "0:A,3,0,0|1:-|".
                if (it != null)
                {
                    // 词缀也进指纹 → 同 id 装备换词缀时会触发重刷
                    sb.Append(slot).Append(':').Append(it.itemId).Append(',')
                       .Append(it.count).Append(',').Append(it.equipPoints).Append(',')
                       .Append(it.identified ? '1' : '0');
                    // Each affix adds ",attrId-value", so identifying equipment changes the string
                    // even when id and count stay the same.
                    if (it.affixes != null) foreach (var af in it.affixes) sb.Append(',').Append(af.attrId).Append('-').Append(af.value);
                }
                else sb.Append(slot).Append(":-");
                // The separator keeps one slot's data from running into the next slot's number.
                sb.Append('|');
            }
            return sb.ToString();
        }

        /// <summary>
        /// 创建一个格子（模板 Image 背景 + 子物体 IconImage 图标 + 子物体 CountText 数量）
        /// item 为 null 表示空格（不显示图标和数量）。
        /// </summary>
        void CreateSlot(PlayerItem item, int slotIndex)
        {
            // 模板 + 容器任缺一 → 放弃创建
            if (itemSlotTemplate == null || itemContainer == null) return;

            // Parented without extra arguments to the container so its layout group positions the
            // new slot.
            GameObject s = Instantiate(itemSlotTemplate, itemContainer.transform);
            s.SetActive(true);                         // 模板若处于禁用态也能显示
            // Names repeat when two slots hold the same id; only the list index identifies a slot.
            s.name = item != null ? "Slot_" + item.itemId : "Slot_Empty_" + slotIndex;
            slots.Add(s);
            Image iconImg = FindInChildren<Image>(s, "IconImage");
            if (iconImg != null)
            {
                if (item != null)
                {
                    Sprite shopIcon = FindShopIcon(item.itemId);
                    // Reactivated because a template or earlier state may have the icon hidden.
                    iconImg.gameObject.SetActive(true);
                    if (shopIcon != null)
                    {
                        iconImg.sprite = shopIcon;      // 只显示手动配置的图标
                        iconImg.color = Color.white;
                    }
                    else
                    {
                        iconImg.sprite = null;          // 不猜路径：没配置就用占位色
                        iconImg.color = placeholderColor;
                    }
                    // A blueprint is greyed when it is selected in the craft panel, and any item
                    // when the merge panel reports it as a selected material; the grey replaces
                    // the white or placeholder tint.
                    if ((CraftTable.IsBlueprint(item.itemId) && CraftPanel.IsBlueprintSelected(item.itemId))
                        || MaterialMergePanel.IsMaterialSelected(item.itemId))
                    {
                        // 图纸放进了制作槽 / 材料放进了合成槽 → 置灰
                        iconImg.color = blueprintDimColor;
                    }
                }
                else
                {
                    // Empty slots keep their background but show no icon.
                    iconImg.gameObject.SetActive(false); // 空格不显示图标
                }
            }

            // 数量（> 1 时显示）
            TextMeshProUGUI countText = FindInChildren<TextMeshProUGUI>(s, "CountText");
            // Count 1 and empty slots both show an empty string, so only stacks of 2 or more show
            // a number.
            if (countText != null)
                countText.text = (item != null && item.count > 1) ? item.count.ToString() : ""; // 空/数量 1 不显示

            // 点击：左键拿起/放下，右键使用，双击使用
            ItemSlotClick click = s.GetComponent<ItemSlotClick>();
            if (click == null) click = s.AddComponent<ItemSlotClick>();
            // slotIndex is a parameter, so each lambda keeps its own slot number without an extra
            // copy.
            click.Setup(
                () => OnSlotClicked(slotIndex),
                () => OnSlotRightClicked(slotIndex),
                () => OnSlotDoubleClicked(slotIndex));

            // 悬停提示
            ItemSlotHover hover = s.GetComponent<ItemSlotHover>();
            if (hover == null) hover = s.AddComponent<ItemSlotHover>();
            // The hover callbacks read the bag again at hover time, so the tooltip reflects the
            // slot's current contents.
            hover.Setup(
                () => ShowSlotTooltip(slotIndex),
                HideSlotTooltip);
        }

        /// <summary>
        /// 从商品表匹配图标：先 ItemData.ShopItems，没有再 Resources.Load("Icons/" + id)。
        /// </summary>
        Sprite FindShopIcon(string itemId)
        {
            // The first shop entry with a matching id and a non-null icon wins; entries with no
            // icon are skipped, not treated as a miss.
            var all = ItemData.ShopItems;
            if (all == null || string.IsNullOrEmpty(itemId)) return null;
            foreach (ItemData data in all)
            {
                if (data.id == itemId && data.icon != null) return data.icon;
            }
            // Reached when no entry has an icon; returns null when Resources has no sprite at that
            // path.
            return Resources.Load<Sprite>("Icons/" + itemId);
        }

        /// <summary>在 GameObject 的后代里按名字查找组件（含未激活的子物体）</summary>
        T FindInChildren<T>(GameObject root, string name) where T : Component
        {
            // Inactive descendants are included, and the first object with the exact name is
            // returned, so two children named IconImage resolve to whichever comes first.
            var arr = root.GetComponentsInChildren<T>(true);
            foreach (var a in arr)
            {
                if (a.gameObject.name == name) return a;
            }
            return null;
        }

        /// <summary>
        /// 左键点击格子
        /// 1) 质检模式 → 点未质检装备 = 质检
        /// 2) 没拖拽 + 格子有物 → 拿起
        /// 3) 已在拖拽中 → 放到这一格
        /// </summary>
        void OnSlotClicked(int slot)
        {
            // 丢弃确认窗开着时，背包点击 = 取消丢弃
            if (discardSlot >= 0) { CancelDiscard(); return; }

            // Quality mode replaces normal left clicks entirely: no drags start, and clicks on
            // empty slots or non-equipment do nothing.
            if (qualityMode)
            {
                // 质检模式：左键点装备 → 用 1 个质检工具质检它
                PlayerItem clicked = GetItemAt(slot);
                if (clicked == null) return;
                ItemData data = FindShopItem(clicked.itemId);
                // equipType of 0 or more marks an item as equipment.
                if (data != null && data.equipType >= 0)
                {
                    if (clicked.identified) { ShowHint(hintAlreadyIdentifiedText); return; }
                    TryIdentifyEquipment(slot, clicked);
                }
                return;
            }

            // An empty slot cannot be picked up.
            if (!IsDragging)
            {
                if (GetItemAt(slot) == null) return;
                BeginDrag(slot);
                return;
            }
            // With a drag active, clicking any slot, including empty ones, is a drop; DropTo
            // treats the source slot itself as a cancel.
            DropTo(slot);
        }

        /// <summary>当前正拖着的物品（没在拖则 null）</summary>
        public PlayerItem GetDraggingItem()
        {
            if (!IsDragging) return null;
            // Reads the bag at the dragged index, so it returns what is there now, not what was
            // there when the drag began.
            return GetItemAt(dragFromSlot);
        }

        /// <summary>外部取消拖拽（物品放回原格）</summary>
        public void CancelDragExternal()
        {
            // Public route for other panels; it does nothing when no drag is active.
            CancelDrag();
        }

        /// <summary>
        /// 右键格子：质检工具 → 进/出质检模式；图纸 → 放进制作槽；材料 → 放进合成槽；
        /// 装备 → 已质检且等级够就穿上；字卡 → 填字；文房四宝 → 打开写字面板；其它 → 使用（吃药等）
        /// </summary>
        void OnSlotRightClicked(int slot)
        {
            // 丢弃确认窗开着时，背包点击 = 取消丢弃
            if (discardSlot >= 0) { CancelDiscard(); return; }
            // A right click during a drag only cancels it; the item is not used.
            if (IsDragging) { CancelDrag(); return; }

            PlayerItem item = GetItemAt(slot);

            // 质检工具：切换质检模式
            if (item != null && item.itemId == "quality_tool")
            {
                if (qualityMode) ExitQualityMode();
                else EnterQualityMode();
                return;
            }

            // 图纸：制作面板开着就放进制作槽
            if (item != null && CraftTable.IsBlueprint(item.itemId))
            {
                if (CraftPanel.IsOpen)
                {
                    CraftPanel.SelectBlueprint(item.itemId);
                    ShowHint(hintBlueprintSelectedText);
                    return;
                }
                ShowHint(hintBlueprintUseText);
                return;
            }

            // 材料：合成面板开着就放进合成槽
            if (item != null && CraftTable.TryParseMaterial(item.itemId, out bool isNeedle, out int matTier))
            {
                if (MaterialMergePanel.IsOpen)
                {
                    MaterialMergePanel.SelectMaterial(isNeedle, matTier);
                    ShowHint(hintMaterialSelectedText);
                    return;
                }
                ShowHint(hintMaterialUseText);
                return;
            }

            // 装备：已质检 → 穿上；未质检 → 提示先质检
            if (item != null)
            {
                ItemData equipData = FindShopItem(item.itemId);
                // Equipment that fails a check shows a hint and stays in the bag; the level check
                // compares against requiredLevel from the shop table.
                if (equipData != null && equipData.equipType >= 0)
                {
                    if (!item.identified) { ShowHint(hintNeedQualityText); return; }
                    PlayerData pd = GetPlayerData();
                    if (pd == null) return;
                    if (pd.level < equipData.requiredLevel)
                    {
                        ShowHint(string.Format(hintLevelNotEnoughFormat, equipData.requiredLevel));
                        return;
                    }
                    // The return value of EquipFromBag is not read, so the equip hint appears
                    // whatever PlayerData did.
                    pd.EquipFromBag(slot, equipData.equipType);
                    RebuildList();
                    RefreshEquipSlots();
                    ShowHint(string.Format(hintEquipDoneFormat, equipData.itemName));
                    return;
                }
            }

            // 字卡：填字面板开着就往里填
            if (item != null && WordCardTable.IsWordCard(item.itemId))
            {
                WordFillPanel fill = WordFillPanel.Active;
                if (fill != null)
                {
                    string word = WordCardTable.ItemIdToWord(item.itemId);
                    if (fill.TryFillWord(word))
                    {
                        PlayerData pd = GetPlayerData();
                        // One card is removed by id only after TryFillWord accepts the word, so a
                        // wrong placement keeps the card.
                        if (pd != null) pd.RemoveItemById(item.itemId, 1);
                        RebuildList();
                        ShowHint("「" + word + "」填对了！（这张字卡已用掉）");
                        return;
                    }
                    ShowHint("「" + word + "」放这儿不对，字还在背包里。");
                    return;
                }
            }

            // 文房四宝：打开写字面板
            if (item != null && item.itemId == WriteMaterialTable.ID)
            {
                WritePanel write = WritePanel.Active;
                if (write == null)
                {
                    Debug.LogError("[BagPanel] 要用文房四宝写字，但场景里找不到写字面板（WritePanel）。请在场景里放一个写字面板（挂 WritePanel 脚本，平时隐藏就行）", this);
                    ShowHint("场景里没挂写字面板，找程序员检查一下。");
                    return;
                }
                // The result handler is replaced each time so messages from the writing panel go
                // to this bag's hint line; RebuildList is passed so the bag redraws when the panel
                // calls back.
                write.onResult = msg => ShowHint(msg);
                write.Open(RebuildList);
                return;
            }

            // Everything not handled above goes to UseItem, which shows a no-effect hint for items
            // it cannot use.
            UseItem(slot);
        }

        /// <summary>双击格子 = 右键（使用 / 穿戴）</summary>
        void OnSlotDoubleClicked(int slot)
        {
            // Cancelling first matters because OnSlotRightClicked only cancels and returns when a
            // drag is active; without this a double click would never use the item.
            CancelDrag();
            Debug.Log($"[BagPanel] 双击使用 slot={slot}");
            OnSlotRightClicked(slot);
        }

        /// <summary>双击装备格 = 右键（脱下）</summary>
        void OnEquipSlotDoubleClicked(int equipType)
        {
            Debug.Log($"[BagPanel] 双击脱下装备 type={equipType}");
            OnEquipSlotRightClicked(equipType);
        }

        // ---------------------------------------------------------------- 质检模式（右键质检工具进入 → 左键点装备）
        void EnterQualityMode()
        {
            qualityMode = true;
            // The persistent hint keeps the instructions on screen for as long as the mode lasts.
            ShowHintPersist(QualityModeOnHint());
            RefreshQualityHighlight();
        }

        /// <summary>进入质检模式提示（手机端把「左键/右键」换成「单击/双击」）</summary>
        string QualityModeOnHint()
        {
            // Only Android gets the rewritten text; every other platform adds the Escape reminder.
            if (Application.platform != RuntimePlatform.Android)
                return hintQualityModeOnText + "（Esc 退出）";
            string txt = string.IsNullOrEmpty(hintQualityModeOnText) ? "质检模式" : hintQualityModeOnText;
            // Words are replaced in the configured text, so custom text without those words is
            // only given the Android suffix.
            return txt.Replace("左键", "单击").Replace("右键", "双击") + "（双击使用或穿戴，双击质检工具退出）";
        }

        void ExitQualityMode()
        {
            // The guard stops the exit hint from showing when Escape is pressed while not in the
            // mode.
            if (!qualityMode) return;
            qualityMode = false;
            ShowHint(hintQualityModeOffText);
            RefreshQualityHighlight();
        }

        /// <summary>文字常住显示（质检模式提示用 ShowHint 的话 2 秒就被关了）</summary>
        void ShowHintPersist(string msg)
        {
            if (hintText == null) return;
            // Stopping the timer keeps an earlier ShowHint from hiding this message after 2
            // seconds.
            if (hintCoroutine != null) { StopCoroutine(hintCoroutine); hintCoroutine = null; }
            hintText.gameObject.SetActive(true);
            hintText.text = msg;
        }

        /// <summary>
        /// 重刷格子框颜色：选中的图纸/材料 = 灰框；质检模式下未质检装备 = 黄框；其余 = 原色
        /// （首次刷新时记下模板原色）
        /// </summary>
        void RefreshQualityHighlight()
        {
            PlayerData pd = GetPlayerData();
            if (slots == null) return;
            // The template's colour is read once, from the prefab, because the live slots may
            // already carry a highlight or grey.
            if (!frameColorCaptured && itemSlotTemplate != null)
            {
                Image tplImg = itemSlotTemplate.GetComponent<Image>();
                if (tplImg != null) { slotFrameDefault = tplImg.color; frameColorCaptured = true; }
            }
            for (int i = 0; i < slots.Count; i++)
            {
                GameObject slotGo = slots[i];
                if (slotGo == null) continue;
                Image frame = slotGo.GetComponent<Image>();
                if (frame == null) continue;
                PlayerItem item = pd != null ? pd.GetBagItem(i) : null;
                ItemData data = item != null ? FindShopItem(item.itemId) : null;
                // data is non-null only when item is, so reading item.identified here is guarded.
                bool unidentifiedEquip = qualityMode && data != null && data.equipType >= 0 && !item.identified;
                bool blueprintSelected = item != null && CraftTable.IsBlueprint(item.itemId) && CraftPanel.IsBlueprintSelected(item.itemId);
                bool materialSelected = item != null && MaterialMergePanel.IsMaterialSelected(item.itemId);
                // Grey for a selected blueprint or material wins over the quality highlight; all
                // other slots get the captured default.
                frame.color = (blueprintSelected || materialSelected) ? blueprintDimColor
                    : unidentifiedEquip ? qualityHighlightColor : slotFrameDefault;
            }
        }

        // ---------------------------------------------------------------- 格子点击拖拽（直接在背包里拖）

        /// <summary>开始拖拽：记下被拖格子，原格图标半透明，建拖拽浮层 + 遮罩</summary>
        void BeginDrag(int slot)
        {
            dragFromSlot = slot;
            // Dimming the source slot shows where the item will return on cancel.
            SetSlotIconAlpha(slot, DragDimAlpha);
            // The icon must exist before copying and positioning, since both of those return early
            // when it is null.
            EnsureDragIcon();
            CopySlotIconToDrag(slot);
            // Positioned before being shown so the first visible frame is already under the
            // cursor.
            FollowMouse();
            dragIcon.gameObject.SetActive(true);
            // The mask is made last and placed as the first sibling of its canvas, so UI drawn
            // after it, including the slots, still gets clicks while empty areas hit the mask.
            CreateDragMask();
        }

        /// <summary>放到目标格：交给 PlayerData 放置/交换，成功就重建格子</summary>
        void DropTo(int targetSlot)
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) { CancelDrag(); return; }
            // Dropping onto the source slot is a cancel, so PlayerData never receives a move to
            // the same index.
            if (targetSlot == dragFromSlot) { CancelDrag(); return; }
            bool placed = pd.PlaceBagItem(dragFromSlot, targetSlot);
            // A refused move counts as a cancel, so the source icon is restored.
            if (!placed) { CancelDrag(); return; }
            // No icon restore is needed here because the rebuild replaces both slot objects.
            EndDragCleanup();
            // The rebuild redraws both slots.
            RebuildList();
        }

        /// <summary>取消拖拽：把原格图标恢复、收掉拖拽浮层 + 遮罩</summary>
        void CancelDrag()
        {
            if (!IsDragging) return;
            // The icon alpha goes back to 1 before dragFromSlot is cleared, since the restore
            // needs that index.
            RestoreSlotIcon(dragFromSlot);
            EndDragCleanup();
        }

        /// <summary>清拖拽态（不动原格图标）</summary>
        void EndDragCleanup()
        {
            dragFromSlot = -1;
            if (dragIcon != null) dragIcon.gameObject.SetActive(false);
            // The mask is destroyed each time, so CreateDragMask builds a fresh one at the next
            // drag.
            if (dragMask != null) { Destroy(dragMask); dragMask = null; }
        }

        /// <summary>
        /// 拖拽遮罩被点击 = 落在格子以外：
        /// 先试合成面板 / 制作面板接收；落在面板上但没落到槽 → 提示；都不是 → 弹确认窗丢弃
        /// </summary>
        void OnMaskClicked()
        {
            // A mask click while the confirmation is open counts as a cancel.
            if (discardSlot >= 0) { CancelDiscard(); return; }
            if (!IsDragging) return;
            if (MaterialMergePanel.TryAcceptDropAt(Input.mousePosition)) return;
            if (CraftPanel.TryAcceptDropAt(Input.mousePosition)) return;
            // Over a panel but not on one of its slots, the drag stays active and only a hint
            // appears.
            if (MaterialMergePanel.IsPointOverPanel(Input.mousePosition)) { ShowHint(hintDropToMergeSlotText); return; }
            if (CraftPanel.IsPointOverPanel(Input.mousePosition)) { ShowHint(hintDropToCraftSlotText); return; }
            // Only a drop outside every known target asks for a discard.
            ShowDiscardConfirm(dragFromSlot);
        }

        /// <summary>弹出丢弃确认窗（物品名 x数量）；没配置确认窗就放回原格</summary>
        void ShowDiscardConfirm(int slot)
        {
            PlayerItem item = GetItemAt(slot);
            // A slot emptied during the drag is not offered for discard; the drag is just
            // cancelled.
            if (item == null) { CancelDrag(); return; } // 格子已经空了直接收手，不弹窗

            if (discardConfirmPanel == null)
            {
                Debug.LogWarning("[BagPanel] 丢弃确认窗未配置（discardConfirmPanel 为空），物品放回原位");
                CancelDrag();
                return;
            }

            ItemData data = FindShopItem(item.itemId);
            string itemName = data != null ? data.itemName : item.itemId;
            // The drag stays active while the window is open; only the floating icon is hidden.
            discardSlot = slot;
            if (dragIcon != null) dragIcon.gameObject.SetActive(false);
            if (discardConfirmText != null) discardConfirmText.text = string.Format(discardConfirmFormat, itemName, item.count);
            discardConfirmPanel.SetActive(true);
            // Moving to the last sibling draws the window over the slots that share its parent.
            discardConfirmPanel.transform.SetAsLastSibling();
        }

        /// <summary>确认丢弃：整格清空</summary>
        void ConfirmDiscard()
        {
            if (discardSlot < 0) return;
            PlayerItem item = GetItemAt(discardSlot);
            ItemData data = item != null ? FindShopItem(item.itemId) : null;
            // Name and stack are read before ClearBagSlot so the hint can describe what was thrown
            // away.
            string itemName = item != null ? (data != null ? data.itemName : item.itemId) : "";
            PlayerData pd = GetPlayerData();
            // The whole slot is cleared, whatever the stack count.
            if (pd != null) pd.ClearBagSlot(discardSlot);
            CloseDiscardConfirm();
            // EndDragCleanup is used instead of CancelDrag because the source icon no longer needs
            // restoring; the rebuild replaces it.
            EndDragCleanup();
            RebuildList();
            ShowHint("已丢弃 " + itemName + (item != null ? " x" + item.count : ""));
        }

        /// <summary>取消丢弃：关窗，物品放回原格</summary>
        void CancelDiscard()
        {
            if (discardSlot < 0) return;
            // Closing first clears discardSlot, so the cancelled drag does not make Update close
            // the window a second time.
            CloseDiscardConfirm();
            CancelDrag();
        }

        void CloseDiscardConfirm()
        {
            discardSlot = -1;
            if (discardConfirmPanel != null) discardConfirmPanel.SetActive(false);
        }

        /// <summary>拖拽浮层/遮罩挂的父节点：优先自身下的 Canvas，其次场景里任一 Canvas</summary>
        Transform DragLayerParent()
        {
            // A Canvas on this object or its children is preferred, including inactive ones;
            // otherwise any Canvas in the scene.
            Canvas canvas = GetComponentInChildren<Canvas>(true);
            if (canvas == null) canvas = FindObjectOfType<Canvas>();
            if (canvas != null) return canvas.transform;
            // Without any Canvas, the drag objects go under this object's parent, or this object
            // itself.
            return transform.parent != null ? transform.parent : transform;
        }

        /// <summary>建拖拽浮层图标（只建一次）</summary>
        void EnsureDragIcon()
        {
            if (dragIcon != null) return;
            GameObject go = new GameObject("BagDragIcon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(DragLayerParent(), false);
            // Last sibling draws the icon above the rest of that canvas.
            go.transform.SetAsLastSibling();
            dragIcon = go.GetComponent<Image>();
            // The icon must not take raycasts, or it would sit under the cursor and block clicks
            // meant for slots and the mask.
            dragIcon.raycastTarget = false;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(DragIconSize, DragIconSize);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            dragIcon.gameObject.SetActive(false);
        }

        /// <summary>把原格的图标/颜色复制到拖拽浮层</summary>
        void CopySlotIconToDrag(int slot)
        {
            if (dragIcon == null) return;
            Sprite sprite = null;
            Color color = placeholderColor;
            // An index outside the list leaves the placeholder colour and no sprite.
            if (slot >= 0 && slot < slots.Count && slots[slot] != null)
            {
                Image icon = FindInChildren<Image>(slots[slot], "IconImage");
                if (icon != null)
                {
                    sprite = icon.sprite;
                    color = icon.color;
                    // A missing sprite always uses the placeholder colour, ignoring the dimmed or
                    // greyed tint read from the slot.
                    if (sprite == null) color = placeholderColor;
                }
            }
            dragIcon.sprite = sprite;
            dragIcon.color = color;
        }

        /// <summary>拖拽浮层跟随鼠标</summary>
        void FollowMouse()
        {
            if (dragIcon == null) return;
            // The canvas is looked up every frame from the icon's parents, so the icon follows
            // whichever canvas it was parented under.
            Canvas canvas = dragIcon.GetComponentInParent<Canvas>();
            if (canvas == null) return;
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                // In overlay mode, screen and world positions match, so the mouse position is used
                // directly.
                dragIcon.rectTransform.position = Input.mousePosition;
                return;
            }
            RectTransform canvasRt = canvas.transform as RectTransform;
            if (canvasRt == null) return;
            // Camera and world-space canvases need the mouse converted into the canvas's local
            // space using its camera; if that fails the icon stays where it was.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, Input.mousePosition, canvas.worldCamera, out Vector2 local))
                dragIcon.rectTransform.localPosition = local;
        }

        void SetSlotIconAlpha(int slot, float alpha)
        {
            // Out-of-range or destroyed slots are ignored.
            if (slot < 0 || slot >= slots.Count || slots[slot] == null) return;
            Image icon = FindInChildren<Image>(slots[slot], "IconImage");
            if (icon == null) return;
            // Only alpha changes, so a placeholder or grey tint keeps its colour while dimmed.
            Color c = icon.color;
            c.a = alpha;
            icon.color = c;
        }

        void RestoreSlotIcon(int slot)
        {
            // Alpha returns to 1 rather than to any earlier value.
            SetSlotIconAlpha(slot, 1f);
        }

        /// <summary>建全屏透明遮罩：拖拽中点到格子以外由它接住</summary>
        void CreateDragMask()
        {
            // The guard keeps one mask per drag even if this is called twice.
            if (dragMask != null) return;
            GameObject go = new GameObject("BagDragMask", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(DragLayerParent(), false);
            go.transform.SetAsFirstSibling();
            Image img = go.GetComponent<Image>();
            // The near-zero alpha keeps the mask practically invisible while it still takes
            // raycasts.
            img.color = new Color(0f, 0f, 0f, 0.02f);
            img.raycastTarget = true;
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            // Anchors stretched from 0 to 1 with zero offsets make the mask fill its parent
            // canvas.
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // The mask forwards its clicks to OnMaskClicked through the nested handler below.
            go.AddComponent<DragMaskClick>().panel = this;
            dragMask = go;
        }

        // ---------------------------------------------------------------- 使用道具 / 质检

        /// <summary>使用道具：回血 / 回蓝 / 饱腹，用掉 1 个</summary>
        void UseItem(int slotIndex)
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            PlayerItem item = pd.GetBagItem(slotIndex);
            if (item == null) return;
            ItemData data = FindShopItem(item.itemId);
            // Items missing from the shop table cannot be used.
            if (data == null) { ShowHint(hintNoEffectText); return; }

            string msg = null;
            bool isPotion = false;
            bool isHeal = false;
            // Only one effect applies, in the order heal, mana, satiety; an item with both heal
            // and mana amounts restores only health.
            if (data.healAmount > 0)
            {
                int healed = pd.UseHpItem(data.healAmount);
                // A potion is consumed even when nothing was restored; the message then says it
                // was wasted.
                msg = healed > 0 ? "使用" + data.itemName + "，生命 +" + healed : "使用" + data.itemName + "，生命已满，白喝了";
                isPotion = true;
                isHeal = true;
            }
            else if (data.manaAmount > 0)
            {
                int restored = pd.UseMpItem(data.manaAmount);
                msg = restored > 0 ? "使用" + data.itemName + "，魔法 +" + restored : "使用" + data.itemName + "，魔法已满，白喝了";
                isPotion = true;
            }
            else if (data.satietyAmount > 0)
            {
                // Food is refused, and not consumed, when PlayerData reports the player is full.
                if (!pd.TryUseHungerItem(data.satietyAmount)) { ShowHint(hintFullHungerText); return; }
                msg = "吃下" + data.itemName + "，饱腹 +" + data.satietyAmount;
            }
            else
            {
                ShowHint(hintNoEffectText);
                return;
            }

            // The count is reduced on the stored item itself; at 0 the slot is cleared, so a stack
            // of 1 leaves an empty slot.
            item.count--;
            if (item.count <= 0) pd.ClearBagSlot(slotIndex);
            // Effect and sound play only for health and mana items, not food.
            if (isPotion)
            {
                SpawnPotionEffect(isHeal);
                if (AudioManager.Instance != null) AudioManager.Instance.PlayPotionSound();
            }
            ShowHint(msg);
            // The rebuild shows the new count or the emptied slot right away instead of waiting
            // for the next fingerprint tick.
            RebuildList();
        }

        /// <summary>质检装备：消耗背包里 1 个质检工具，生成词缀</summary>
        void TryIdentifyEquipment(int slotIndex, PlayerItem item)
        {
            PlayerData pd = GetPlayerData();
            if (pd == null) return;
            int toolSlot = -1;
            // Reads pd.backpack directly and takes the first quality tool in slot order.
            for (int i = 0; i < pd.backpack.Count; i++)
            {
                PlayerItem it = pd.backpack[i];
                if (it != null && it.itemId == "quality_tool") { toolSlot = i; break; }
            }
            if (toolSlot < 0)
            {
                ShowHint(hintNoQualityToolText);
                // With no tool, quality mode is left directly so the no-tool hint is not replaced
                // by the exit hint.
                qualityMode = false;
                RefreshQualityHighlight();
                return;
            }
            PlayerItem tool = pd.backpack[toolSlot];
            // One tool is removed before Identify runs; at count 0 its slot is cleared.
            tool.count = tool.count - 1;
            if (tool.count <= 0) pd.ClearBagSlot(toolSlot);

            // When Identify returns false, the no-effect hint is shown and the bag redrawn.
            if (!EquipmentTable.Identify(item))
            {
                ShowHint(hintNoEffectText);
                RebuildList();
                return;
            }
            // Every new affix is listed after the done text, separated by spaces; a result with no
            // affixes shows only the done text.
            if (item.affixes != null && item.affixes.Count > 0)
            {
                StringBuilder sb = new StringBuilder(hintIdentifyDoneText);
                foreach (Affix af in item.affixes) sb.Append(" ").Append(EquipmentTable.AffixDisplay(af));
                ShowHint(sb.ToString());
            }
            else
            {
                ShowHint(hintIdentifyDoneText);
            }
            // One identification ends quality mode; the player must right-click the tool again to
            // identify another item.
            qualityMode = false;
            RebuildList();
        }

        /// <summary>在地图玩家身上播回血/回蓝特效（没配控制器或找不到玩家就不播）</summary>
        void SpawnPotionEffect(bool isHeal)
        {
            // The duration below is chosen with the same flag.
            RuntimeAnimatorController ctrl = isHeal ? healEffectController : manaEffectController;
            if (ctrl == null) return;
            // The effect appears only when a MapPlayer exists in the scene.
            MapPlayer mapPlayer = FindObjectOfType<MapPlayer>();
            if (mapPlayer == null) return;
            GameObject fx = new GameObject("PotionEffect");
            // Placed once at the player's position; the effect does not follow the player
            // afterwards.
            fx.transform.position = mapPlayer.transform.position + new Vector3(0f, potionEffectOffsetY, 0f);
            fx.transform.localScale = Vector3.one * potionEffectScale;
            // A SpriteRenderer is added so the Animator's clips have a renderer to draw their
            // sprite frames on.
            fx.AddComponent<SpriteRenderer>().sortingOrder = potionEffectOrder;
            fx.AddComponent<Animator>().runtimeAnimatorController = ctrl;
            // The object is destroyed after the configured time, whatever state the animation is
            // in.
            Destroy(fx, isHeal ? healEffectDuration : manaEffectDuration);
        }

        /// <summary>按 id 查商品配置</summary>
        ItemData FindShopItem(string itemId)
        {
            // Linear search returning the first entry whose id matches; null or empty ids return
            // null without searching.
            var all = ItemData.ShopItems;
            if (all == null || string.IsNullOrEmpty(itemId)) return null;
            foreach (ItemData data in all)
            {
                if (data.id == itemId) return data;
            }
            return null;
        }

        // ---------------------------------------------------------------- 悬停提示框

        /// <summary>鼠标悬停格子 → 提示框显示名字 / 说明 / 效果（装备显示等级 + 主属性 + 词缀）</summary>
        void ShowSlotTooltip(int slotIndex)
        {
            if (tooltipPanel == null) return;
            PlayerItem item = GetItemAt(slotIndex);
            // Empty slots and unknown ids hide the tooltip rather than show stale text.
            if (item == null) { HideSlotTooltip(); return; }
            ItemData data = FindShopItem(item.itemId);
            if (data == null) { HideSlotTooltip(); return; }

            if (tooltipNameText != null) tooltipNameText.text = data.itemName;
            if (data.equipType >= 0)
            {
                if (tooltipDescText != null) tooltipDescText.text = "等级：" + data.requiredLevel;
                if (tooltipEffectText != null)
                {
                    // Unidentified equipment hides its stats; identified equipment shows main stat
                    // and affixes as in the equipment slot tooltip.
                    if (!item.identified)
                    {
                        tooltipEffectText.text = "属性未知（商品未质检）";
                    }
                    else
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append(EquipmentTable.MainDisplay(data.equipType, item.equipPoints));
                        if (item.affixes != null)
                            foreach (Affix af in item.affixes) sb.Append('\n').Append(EquipmentTable.AffixDisplay(af));
                        tooltipEffectText.text = sb.ToString();
                    }
                }
            }
            else
            {
                // Other items show their configured description and effect text; a null effect
                // text becomes empty so the line collapses in LayoutTooltip.
                if (tooltipDescText != null) tooltipDescText.text = data.GetDescription();
                if (tooltipEffectText != null) tooltipEffectText.text = data.effectText ?? "";
            }
            tooltipPanel.SetActive(true);
            tooltipPanel.transform.SetAsLastSibling();
            // Layout runs before positioning so the flip test uses the new height.
            LayoutTooltip();
            MoveTooltipToMouse();
        }

        void HideSlotTooltip()
        {
            if (tooltipPanel != null) tooltipPanel.SetActive(false);
        }

        /// <summary>按三行文字的高度排版提示框（框高 = 上下边距 + 三行 + 行距）</summary>
        void LayoutTooltip()
        {
            if (tooltipPanel == null) return;
            RectTransform rt = tooltipPanel.GetComponent<RectTransform>();
            if (rt == null) return;
            float width = rt.rect.width;
            // A width under 100 is treated as not yet laid out and replaced with 340 for
            // measuring.
            if (width < 100f) width = 340f;
            // 32 matches the 16-unit padding passed to PlaceTooltipText on each side, with at
            // least 40 left for text.
            float textWidth = Mathf.Max(40f, width - 32f);
            float nameH = MeasureTooltipHeight(tooltipNameText, textWidth);
            float descH = MeasureTooltipHeight(tooltipDescText, textWidth);
            float effectH = MeasureTooltipHeight(tooltipEffectText, textWidth);
            // Heights are stacked with 14 above and below and 6 between lines; for lines of 30, 28
            // and 60 the frame is 14+30+6+28+6+60+14 = 158.
            float total = 14f + nameH + 6f + descH + 6f + effectH + 14f;
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, total);
            // Each line's top sits below the previous one's bottom by the 6-unit gap.
            float y = -14f;
            PlaceTooltipText(tooltipNameText, y, 16f, nameH);
            y -= nameH + 6f;
            PlaceTooltipText(tooltipDescText, y, 16f, descH);
            y -= descH + 6f;
            PlaceTooltipText(tooltipEffectText, y, 16f, effectH);
        }

        static float MeasureTooltipHeight(TextMeshProUGUI txt, float width)
        {
            // An empty or missing line measures 0 and takes no height, though the 6-unit gaps
            // remain.
            if (txt == null || string.IsNullOrEmpty(txt.text)) return 0f;
            // Height is measured at the fixed width with unlimited height, so wrapped text counts
            // all its lines.
            return txt.GetPreferredValues(txt.text, width, 0f).y;
        }

        static void PlaceTooltipText(TextMeshProUGUI txt, float topY, float padX, float height)
        {
            if (txt == null) return;
            RectTransform rt = txt.rectTransform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            // A negative width delta of twice the padding on a stretched anchor leaves the text 32
            // units narrower than the frame.
            rt.sizeDelta = new Vector2(-padX * 2f, height);
            rt.anchoredPosition = new Vector2(0f, topY);
            // Top alignment keeps short text at the top of its measured box.
            txt.verticalAlignment = VerticalAlignmentOptions.Top;
        }

        /// <summary>提示框放到鼠标右下方；右边/下边放不下就翻到左侧/上方，并限制在父节点范围内</summary>
        void MoveTooltipToMouse()
        {
            if (tooltipPanel == null) return;
            RectTransform rt = tooltipPanel.GetComponent<RectTransform>();
            RectTransform parentRt = rt != null ? rt.parent as RectTransform : null;
            if (parentRt == null) return;
            Canvas canvas = parentRt.GetComponentInParent<Canvas>();
            // A null camera is what the conversion needs for an overlay canvas.
            Camera cam = canvas != null ? canvas.worldCamera : null;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, Input.mousePosition, cam, out Vector2 local)) return;

            Vector2 size = rt.rect.size;
            float offX = Mathf.Abs(tooltipOffset.x);
            float offY = Mathf.Abs(tooltipOffset.y);
            // Offsets and size are in canvas units and the mouse in pixels, so both are multiplied
            // by the canvas scale before comparing with the screen.
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector2 mouse = Input.mousePosition;
            // With the mouse at x 1800 on a 1920-wide screen, offset 18, width 340 and scale 1,
            // 1800+18+340 = 2158 is past the edge, so the tooltip flips left.
            bool flipX = mouse.x + offX * scale + size.x * scale > Screen.width;
            bool flipY = mouse.y - offY * scale - size.y * scale < 0f;
            // Because the pivot is top-left, flipping left moves the corner back by offset plus
            // width, and flipping up moves it up by offset plus height.
            Vector2 pos = local + new Vector2(flipX ? -offX - size.x : offX, flipY ? offY + size.y : -offY);
            Rect area = parentRt.rect;
            if (area.width > 1f && area.height > 1f)
            {
                pos.x = Mathf.Clamp(pos.x, area.xMin, Mathf.Max(area.xMin, area.xMax - size.x));
                // Y is clamped between the bottom plus height and the top, since localPosition is
                // the tooltip's top edge.
                pos.y = Mathf.Clamp(pos.y, area.yMin + size.y, Mathf.Max(area.yMin + size.y, area.yMax));
            }
            rt.localPosition = pos;
        }

        // ---------------------------------------------------------------- 工具

        PlayerData GetPlayerData()
        {
            // Every PlayerData access in this class goes through here, so it all fails quietly
            // when GameManager or its Player is missing.
            return GameManager.Instance != null ? GameManager.Instance.Player : null;
        }

        PlayerItem GetItemAt(int slot)
        {
            PlayerData pd = GetPlayerData();
            // Returns null with no PlayerData, so callers treat a missing player like an empty
            // slot.
            return pd != null ? pd.GetBagItem(slot) : null;
        }

        /// <summary>面板底部提示，2 秒后自动隐藏</summary>
        void ShowHint(string msg)
        {
            if (hintText == null) return;
            hintText.gameObject.SetActive(true);
            hintText.text = msg;
            // A new hint restarts the 2-second timer so it is not cut short by an older one.
            if (hintCoroutine != null) StopCoroutine(hintCoroutine);
            hintCoroutine = StartCoroutine(HideHintLater());
        }

        void HideHint()
        {
            if (hintCoroutine != null)
            {
                StopCoroutine(hintCoroutine);
                hintCoroutine = null;
            }
            // Hides the text object itself; ShowHint reactivates it.
            if (hintText != null) hintText.gameObject.SetActive(false);
        }

        IEnumerator HideHintLater()
        {
            yield return new WaitForSeconds(2f);
            // This coroutine does not clear hintCoroutine, so a later HideHint may stop an already
            // finished coroutine.
            if (hintText != null) hintText.gameObject.SetActive(false);
        }

        /// <summary>拖拽遮罩的点击转发给背包面板</summary>
        private class DragMaskClick : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Set by CreateDragMask right after the component is added.
            /// </summary>
            public BagPanel panel;

            public void OnPointerClick(PointerEventData eventData)
            {
                // Forwards the click so the bag decides between panel drop, hint, discard or
                // cancel.
                if (panel != null) panel.OnMaskClicked();
            }
        }
    }
}
