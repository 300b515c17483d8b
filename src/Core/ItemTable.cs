/*
 * Holds the item definition record used by shops and the bag, plus a static per-shop shelf
 * registry. SetShelf stores a list under a shop id and rebuilds ShopItems, which merges every
 * shelf and is the list FindById scans. GetShelf reads one shelf directly. A static constructor
 * runs three table Register calls before any static member is first used. PlayerItem is the saved
 * bag entry (id, count, rolled equipment points, affixes, identified flag), and Affix is one
 * attribute id/value pair inside it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// One item definition. Per the tooltips, the three restore amounts, the stack cap and the
    /// daily limit all use 0 to mean none or unlimited.
    /// </summary>
    [System.Serializable]
    public class ItemData
    {
        /// <summary>
        /// Lookup key for FindById, compared with ordinary case-sensitive string equality.
        /// </summary>
        public string id;
        public string itemName;
        public int price;
        public string effectText;       // 悬浮框里那一行
        public string description;      // 悬浮框里的简介
        [Tooltip("图标（拖入 Sprite，背包格子显示用；不拖则背包里纯色占位）")]
        public Sprite icon;             // 背包里这条物品的图标

        [Tooltip("使用效果：回复生命值（>0 表示这是回血药，背包里单击格子直接使用，回这么多血）")]
        public int healAmount;
        [Tooltip("使用效果：回复魔法值（>0 表示这是回蓝药，背包里单击格子直接使用，回这么多蓝）")]
        public int manaAmount;
        [Tooltip("使用效果：回复饱腹值（>0 表示这是食物，背包里单击格子直接使用，饱腹 +N）")]
        public int satietyAmount;

        [Tooltip("同种物品叠加上限（0 = 不限；如 999 表示一格最多叠 999 个）")]
        public int maxStack;

        [Tooltip("每日限购数量（0 = 不限；>0 = 每天最多买这么多，过 0 点重置）")]
        public int dailyLimit;

        // ====== 装备相关 ======
        // 装备部位（-1 = 非装备）
        // 0=武器 1=项链 2=帽子 3=腰带 4=戒指 5=上衣 6=裤子 7=鞋子
        [Tooltip("装备部位：-1 = 非装备；0=武器 1=项链 2=帽子 3=腰带 4=戒指 5=上衣 6=裤子 7=鞋子")]
        public int equipType = -1;

        [Tooltip("穿戴等级要求（0 = 无要求；配合 1~50 级）")]
        public int requiredLevel;

        /// <summary>
        /// minPoints and maxPoints give the range for the roll that is stored per item in
        /// PlayerItem.equipPoints.
        /// </summary>
        [Tooltip("装备属性点下限（获得装备时在 min~max 区间内随机摇点，摇好定死进存档）")]
        public int minPoints;
        [Tooltip("装备属性点上限")]
        public int maxPoints;

        // ====== 分货架（每个商人一张） ======
        // key = 商人 ShopId → 该商人的进货清单
        private static readonly Dictionary<string, List<ItemData>> shelves
            = new Dictionary<string, List<ItemData>>();

        // 兼容层：所有货架的商品并在一起——只读！
        // 不能往它里面 Add/Remove（那会丢数据）；要改请用 SetShelf(shopId, list) 重设某商人的货架
        public static readonly List<ItemData> ShopItems = new List<ItemData>();

        // 静态构造函数：首次用到 ItemData 时自动执行一次
        static ItemData()
        {
            // 三张表：装备/任务/书写材料（各自独立定义）
            EquipmentTable.Register();
            // C# runs this static constructor once, before ItemData's first static member access
            // or instance creation, so these Register calls finish in this order before SetShelf,
            // GetShelf or FindById run their own code.
            TaskItemTable.Register();
            WriteMaterialTable.Register();
        }

        /// <summary>给某商人的货架赋商品</summary>
        public static void SetShelf(string shopId, List<ItemData> goods)
        {
            // A null or empty shop id or a null list is ignored silently. An existing shopId has
            // its shelf replaced, not appended to.
            if (string.IsNullOrEmpty(shopId) || goods == null) return;
            // The dictionary keeps the caller's list object, so later Add/Remove on that list
            // shows in GetShelf at once but reaches ShopItems only on the next SetShelf.
            shelves[shopId] = goods;
            RebuildMergedGoods();   // 顺便重建兼容层并集
        }

        /// <summary>取某商人的货架（该商人未进货返回 null）</summary>
        public static List<ItemData> GetShelf(string shopId)
        {
            if (string.IsNullOrEmpty(shopId)) return null;
            // TryGetValue sets list to null when the shop has no shelf, and that null is what gets
            // returned.
            shelves.TryGetValue(shopId, out List<ItemData> list);
            return list;
        }

        /// <summary>按 id 从【商品目录】找一条物品的定义
        /// 注意：只查【商品目录】，不在任何货架上的 id → 返回 null</summary>
        public static ItemData FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // Linear scan of the merged list. If the same id sits on two shelves, the first one in
            // merge order wins.
            foreach (var it in ShopItems)
                if (it != null && it.id == id) return it;
            return null;
        }

        /// <summary>从各货架重建兼容层 ShopItems 并集（只有 SetShelf 会调）</summary>
        private static void RebuildMergedGoods()
        {

            // The readonly list is cleared and refilled in place, so the ShopItems object itself
            // never changes. Its order follows Dictionary enumeration.
            ShopItems.Clear();
            foreach (var kv in shelves)
                ShopItems.AddRange(kv.Value);
        }

        /// <summary>取这条物品的说明（明文 description）</summary>
        public string GetDescription()
        {
            // A null description becomes an empty string, so this never returns null.
            string main = description ?? "";
            // 安卓没有右键 → 文案里的「右键」换「双击」、「左键」换「单击」，让玩家看提示就知道怎么操作
            if (Application.platform == RuntimePlatform.Android)
                return main.Replace("右键", "双击").Replace("左键", "单击");
            return main;
        }
    }

    /// <summary>玩家背包里的一条物品（数量型：id + 数量）</summary>
    [System.Serializable]
    public class PlayerItem
    {
        /// <summary>
        /// Matches ItemData.id. The name and effect text are stored in the entry alongside the id
        /// and count.
        /// </summary>
        public string itemId;      // 物品 id
        public string itemName;
        public string effectText;
        public int count;

        // ====== 装备属性 ======
        [Tooltip("装备摇好的属性点（质检时在配置区间内随机定死；非装备恒 0。进存档）")]
        public int equipPoints;      // 装备摇好的属性点
        [Tooltip("词缀列表（装备专用：质检时随机摇好定死。未质检/无词缀为 null。进存档）")]
        public List<Affix> affixes;  // 词缀列表（未质检/无词缀 = null）
        /// <summary>是否已质检（装备专用）。
        /// 旧存档（无此字段）默认 true → 已质检，兼容老档装备。</summary>
        [Tooltip("是否已质检（装备专用：未质检时属性未知，右键用质检工具揭示。旧存档没这个字段读出来自动是 true = 已质检）")]
        public bool identified = true;
    }

    /// <summary>词缀：类型+数值（进存档）</summary>
    [System.Serializable]
    public class Affix
    {
        /// <summary>
        /// attrId selects one of the six attributes listed here, and value is the amount rolled for
        /// it.
        /// </summary>
        public int attrId;  // 0攻击力 1防御力 2穿透 3魔防 4命中 5闪避
        public int value;
    }
}
