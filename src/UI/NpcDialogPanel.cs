/*
 * Shows a shop-keeper dialog with a name, portrait and text, and turns its buttons into entry
 * points for a shop, a crafting panel and a material-merge panel. Every instance registers itself
 * in a static list, so IsOpen can report whether any dialog root is showing. A non-dynamic dialog
 * hides itself in Awake, so its Start, which wires the buttons, first runs only after Open
 * activates it. Each button handler closes the dialog, instantiates its panel prefab under a
 * Canvas on first use, caches it, and calls that panel's Open. The craft and merge handlers also
 * close the other panel type first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MMO.Core;

// NPC 对话面板：点商店 NPC 时弹出，显示 NPC 名字/头像/对话，提供"购买药品"按钮
// 使用方式（Inspector 里拖）：
//  - panelRoot       = 面板根节点（打开/隐藏它）
//  - portraitImage   = 头像框里的 Image（可选）
//  - npcNameText     = 名字文字
//  - dialogText      = 对话文字
//  - buyButton       = "购买药品"按钮 → 点它打开 ShopPanel
//  - leaveButton     = 离开按钮 → 关闭对话
//  - shopPrefab      = 商店预制体（ShopPanel.prefab）→ 点"购买药品"时自动实例化弹出
namespace MMO.UI
{
    public class NpcDialogPanel : MonoBehaviour
    {
        /// <summary>
        /// Registry of live dialogs that IsOpen reads. Awake adds each instance and OnDestroy
        /// removes it, so a destroyed panel does not linger in the list.
        /// </summary>
        private static readonly List<NpcDialogPanel> allPanels = new List<NpcDialogPanel>();

        // 场景中是否有任意一个 NpcDialogPanel 处于打开状态
        public static bool IsOpen
        {
            get
            {
                // Returns true at the first registered dialog whose panelRoot is active. A dialog
                // with no panelRoot never counts as open, and an empty list gives false.
                // activeSelf ignores parents, so a root under a hidden parent still counts as
                // open.
                for (int i = 0; i < allPanels.Count; i++)
                {
                    NpcDialogPanel p = allPanels[i];
                    if (p != null && p.panelRoot != null && p.panelRoot.activeSelf)
                        return true;
                }
                return false;
            }
        }

        [Header("=== 对话框组件（拖拽绑定） ===")]
        public GameObject panelRoot;
        public Image portraitImage;
        public TextMeshProUGUI npcNameText;
        public TextMeshProUGUI dialogText;
        public Button buyButton;
        public Button leaveButton;

        [Header("=== 制作装备（裁缝店专用，其他 NPC 不用填） ===")]
        [Tooltip("制作装备按钮（裁缝对话面板上的那个）。不拖的话会自动找名字里带 Craft / 制作 的按钮")]
        public Button craftButton;
        [Tooltip("制作面板预制体（CraftPanel_裁缝店.prefab）：点'制作装备'时自动实例化弹出")]
        public GameObject craftPanelPrefab;

        private PlayerController player;
        /// <summary>
        /// Shop instance created on the first buy click and reused afterwards; the craft and merge
        /// panel fields follow the same pattern.
        /// </summary>
        private ShopPanel shopPanel;
        private CraftPanel craftPanel;

        [Header("=== 材料合成（裁缝店专用，其他 NPC 不用填） ===")]
        [Tooltip("材料合成按钮（裁缝对话面板上的那个）。不拖的话会自动找名字里带 Merge / 合成 的按钮")]
        public Button mergeButton;
        [Tooltip("材料合成面板预制体（MaterialMergePanel_裁缝店.prefab）：点'材料合成'时自动实例化弹出")]
        public GameObject mergePanelPrefab;
        private MaterialMergePanel mergePanel;

        [Header("=== 商店 ===")]
        [Tooltip("商店预制体（ShopPanel.prefab）：点'购买药品'时自动实例化弹出")]
        public GameObject shopPrefab;

        // 由动态弹出创建时为 true
        [HideInInspector] public bool isDynamic;

        private void Awake()
        {
            // The Contains check keeps an instance from being listed twice.
            if (!allPanels.Contains(this)) allPanels.Add(this);
            // 初始隐藏：动态弹出的对话面板跳过，否则会把刚弹出的窗口关掉
            if (!isDynamic) gameObject.SetActive(false);
        }
        private void OnDestroy()
        {
            allPanels.Remove(this);
        }

        private void Start()
        {
            // 没拖的话按名字自动补全
            if (buyButton == null)
                buyButton = FindChildButtonByName("buy");
            // The English name fragment is tried first and the Chinese one only if that finds
            // nothing; buyButton is searched with just one fragment.
            if (craftButton == null)
            {
                craftButton = FindChildButtonByName("craft");
                if (craftButton == null) craftButton = FindChildButtonByName("制作");
            }
            if (mergeButton == null)
            {
                mergeButton = FindChildButtonByName("merge");
                if (mergeButton == null) mergeButton = FindChildButtonByName("合成");
            }

            // Listeners are added only here, and Start runs once per component, so each handler is
            // attached a single time however often the dialog is reopened.
            if (buyButton != null) buyButton.onClick.AddListener(OnBuyClicked);
            if (craftButton != null) craftButton.onClick.AddListener(OnCraftClicked);
            if (mergeButton != null) mergeButton.onClick.AddListener(OnMergeClicked);
            if (leaveButton != null) leaveButton.onClick.AddListener(Close);

            player = FindObjectOfType<PlayerController>();
        }

        /// <summary>在本物体（含隐藏子物体）下按名字片段找 Button（不区分大小写）</summary>
        private Button FindChildButtonByName(string namePart)
        {
            // Passing true includes inactive children, and the search also covers this object
            // itself. The first match in hierarchy order wins, so "craft" matches a button named
            // "CraftButton" regardless of case.
            Button[] btns = GetComponentsInChildren<Button>(true);
            for (int i = 0; i < btns.Length; i++)
                if (btns[i].gameObject.name.IndexOf(namePart, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return btns[i];
            return null;
        }

        /// <summary>打开对话面板</summary>
        public void Open(string npcName, Sprite portrait = null, string dialog = null)
        {
            // The object is activated before panelRoot because Awake and Close deactivate it.
            // Activating it is also what lets Start run and bind the buttons.
            gameObject.SetActive(true);
            if (npcNameText != null) npcNameText.text = npcName;
            if (panelRoot != null) panelRoot.SetActive(true);
            // A null portrait or an empty dialog keeps whatever sprite or text is already shown,
            // while the name text is replaced on every call.
            if (portraitImage != null && portrait != null) portraitImage.sprite = portrait;
            if (dialogText != null && !string.IsNullOrEmpty(dialog)) dialogText.text = dialog;
            // On the first Open, Start has not run yet, so the player is looked up here too.
            if (player == null) player = FindObjectOfType<PlayerController>();
            if (player != null) player.StopMoving();   // 弹窗一开就停住角色，防止误操作移动
        }

        /// <summary>关闭对话面板</summary>
        public void Close()
        {
            // Deactivating both the object and panelRoot makes IsOpen false for this dialog.
            gameObject.SetActive(false);
            if (panelRoot != null) panelRoot.SetActive(false);
            // 注：Close() 只隐藏该对话面板，不动 CraftPanel/ShopPanel（它们是独立脚本，自己管显示/隐藏）
        }

        /// <summary>点"购买药品"：关闭对话，手动实例化商店预制体 → 打开</summary>
        private void OnBuyClicked()
        {
            // Without a prefab the dialog stays open and nothing is spawned.
            if (shopPrefab == null)
            {
                Debug.LogWarning("[NpcDialogPanel] 没拖商店预制体（shopPrefab），无法打开商店");
                return;
            }
            Close();    // 先关掉对话框
            // 按需实例化（只创建一次，复用）
            if (shopPanel == null) shopPanel = SpawnShop();
            if (shopPanel != null) { shopPanel.Open(); }
            else Debug.LogError("[NpcDialogPanel] SpawnShop 返回 null！商店预制体上没挂 ShopPanel？");
        }

        /// <summary>实例化商店预制体：名字 ShopPanel(动态) → parent 到 Canvas → 设 isDynamic → 返回 ShopPanel 组件</summary>
        private ShopPanel SpawnShop()
        {
            GameObject go = Instantiate(shopPrefab);
            go.name = "ShopPanel(动态)";
            go.SetActive(false);   // 不在这启用 —— ShopPanel.Open() 里启用
            // The first Canvas found becomes the parent. Passing false to SetParent keeps the
            // prefab's local position and size instead of preserving its world placement.
            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            else Debug.LogWarning("[NpcDialogPanel] 场景里找不到 Canvas，商店可能显示不出来");
            ShopPanel sp = go.GetComponent<ShopPanel>();
            // If the prefab lacks a ShopPanel this returns null, so OnBuyClicked logs an error and
            // tries again on the next click.
            if (sp != null) sp.isDynamic = true;
            else Debug.LogWarning("[NpcDialogPanel] 商店预制体上没挂 ShopPanel 脚本");
            return sp;
        }

        /// <summary>点"制作装备"：关闭对话，手动实例化制作面板 → 打开</summary>
        private void OnCraftClicked()
        {
            if (craftPanelPrefab == null)
            {
                Debug.LogWarning("[NpcDialogPanel] 没拖制作面板预制体（craftPanelPrefab），无法打开制作面板");
                return;
            }
            Close();    // 先关掉对话框
            // 互斥：先关掉已打开的材料合成面板
            MaterialMergePanel.CloseOpenPanels();
            // 按需实例化（只创建一次，复用）
            if (craftPanel == null) craftPanel = SpawnCraft();
            if (craftPanel != null) { craftPanel.Open(); }
            else Debug.LogError("[NpcDialogPanel] SpawnCraft 返回 null！制作面板预制体上没挂 CraftPanel？");
        }

        /// <summary>点"材料合成"：关闭对话，手动实例化合成面板 → 打开</summary>
        private void OnMergeClicked()
        {
            if (mergePanelPrefab == null)
            {
                Debug.LogWarning("[NpcDialogPanel] 没拖材料合成面板预制体（mergePanelPrefab），无法打开合成面板");
                return;
            }
            Close();    // 先关掉对话框
            // 互斥：先关掉已打开的制作装备面板
            CraftPanel.CloseOpenPanels();
            // 按需实例化（只创建一次，复用）
            if (mergePanel == null) mergePanel = SpawnMerge();
            if (mergePanel != null) { mergePanel.Open(); }
            else Debug.LogError("[NpcDialogPanel] SpawnMerge 返回 null！材料合成面板预制体上没挂 MaterialMergePanel？");
        }

        /// <summary>实例化材料合成面板预制体：名字 MaterialMergePanel(动态) → parent 到 Canvas → 设 isDynamic → 返回组件</summary>
        private MaterialMergePanel SpawnMerge()
        {
            // Same steps as SpawnShop: clone the prefab, rename it, hide it, parent it to a Canvas
            // and flag it as dynamic.
            GameObject go = Instantiate(mergePanelPrefab);
            go.name = "MaterialMergePanel(动态)";
            go.SetActive(false);   // 不在这启用 —— Open() 里启用
            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            else Debug.LogWarning("[NpcDialogPanel] 场景里找不到 Canvas，材料合成面板可能显示不出来");
            MaterialMergePanel mm = go.GetComponent<MaterialMergePanel>();
            if (mm != null) mm.isDynamic = true;
            else Debug.LogWarning("[NpcDialogPanel] 材料合成面板预制体上没挂 MaterialMergePanel 脚本");
            return mm;
        }

        /// <summary>实例化制作面板预制体：名字 CraftPanel(动态) → parent 到 Canvas → 设 isDynamic → 返回 CraftPanel 组件</summary>
        private CraftPanel SpawnCraft()
        {
            GameObject go = Instantiate(craftPanelPrefab);
            go.name = "CraftPanel(动态)";
            go.SetActive(false);   // 不在这启用 —— CraftPanel.Open() 里启用
            Canvas canvas = FindObjectOfType<Canvas>();
            if (canvas != null) go.transform.SetParent(canvas.transform, false);
            else Debug.LogWarning("[NpcDialogPanel] 场景里找不到 Canvas，制作面板可能显示不出来");
            CraftPanel cp = go.GetComponent<CraftPanel>();
            if (cp != null) cp.isDynamic = true;
            else Debug.LogWarning("[NpcDialogPanel] 制作面板预制体上没挂 CraftPanel 脚本");
            return cp;
        }
    }
}
