/*
 * Turns inspector-edited rows into shop shelf entries. In Awake, each ShopItemConfig becomes a
 * stackable ItemData, and each ShopEquipConfig is resolved through EquipmentTable and
 * ItemData.FindById into a single-stack equipment ItemData. The combined list is then handed to
 * ItemData.SetShelf under shopId. The two row classes are plain serializable data with no
 * behaviour of their own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;   // Sprite

namespace MMO.Core
{
    /// <summary>
    /// 商店商品（药品/食物等消耗品）的一行配置：在 ShopConfig 组件的 items 列表里点 + 加一行即可。
    /// healAmount / manaAmount / satietyAmount 分别是回血、回蓝、饱腹量；都为 0 则是普通道具。
    /// </summary>
    [Serializable]
    public class ShopItemConfig
    {
        [Tooltip("价格（银币）。商店/背包都以银币计价，填多少就是多少银币（如 50 = 50 银）")]
        public int price;
        [Tooltip("回血量：> 0 = 回血药，使用一次 +N 生命（不超过满血）。如 100")]
        public int healAmount;
        [Tooltip("回蓝量：> 0 = 回蓝药，使用一次 +N 魔法（不超过满蓝）。如 100")]
        public int manaAmount;
        [Tooltip("饱腹量：> 0 = 食物（如包子），背包单击使用一次 +N 饱腹（不超过 100）。如 30")]
        public int satietyAmount;
        [Tooltip("每日限购数量：0 = 不限购；>0 = 每天最多买这么多（过0点重置，卖完当天格子显示售罄）")]
        public int dailyLimit;
        [Tooltip("图标：透明 PNG 拖进来（Sprite），不拖显示纯色占位")]
        public Sprite icon;
        [Tooltip("名称（显示在商店和背包）。注意：背包存档按名称关联，定好后别改")]
        public string itemName = "金创药";
        [Tooltip("道具ID：留空 = 用名称当ID（普通商品不用填）。特殊道具必填，如质检工具箱必须填 quality_tool（背包靠它识别右键质检）")]
        public string itemId = "";
        [Tooltip("叠加上限：同种药一格最多放几个。如 999")]
        public int maxStack = 999;
        [Tooltip("效果文字（手写，如：生命 +100）。显示在商店格子/背包悬停提示框。留空则按回血量自动生成")]
        public string effectText = "";
        [Tooltip("道具说明（手写，每个道具写不同的介绍）。鼠标悬停背包道具时显示在提示框第二行，可留空")]
        public string description = "";
    }

    /// <summary>
    /// 商店上架的装备（和普通商品的区别：是一件一件的，不叠加）。
    /// 买到的装备是未质检状态，质检后才知道真实属性。
    /// </summary>
    [Serializable]
    public class ShopEquipConfig
    {
        [Tooltip("等级档（只能填这六个数之一）：0 / 10 / 20 / 30 / 40 / 50")]
        public int tierLevel;

        [Tooltip("装备部位：0=武器 1=项链 2=帽子 3=腰带 4=戒指 5=上衣 6=裤子 7=鞋子")]
        public int equipType = 5;

        [Tooltip("价格（银币），自己定")]
        public int price;
    }

    /// <summary>
    /// 商店配置脚本：Awake 时把本组件的 items（消耗品）和 equips（装备）登记成以 shopId 命名的货架。
    /// 装备按部位 + 等级档从 EquipmentTable 的注册表取真实 id、名称和图标；配置无效的行跳过并打警告。
    /// shopId 留空时按"药店"登记。
    /// </summary>
    public class ShopConfig : MonoBehaviour
    {
        [Header("=== 店铺标识（区分是哪家店） ===")]
        [Tooltip("这家店叫什么：货架按这个名字存、商店面板按这个名字取货。药店这份保持默认\"药店\"即可；加新店时复制本物体，把这里和商店面板的 shopId 改成同一个新名字（如\"包子铺\"）")]
        public string shopId = "药店";

        [Header("=== 商店商品列表（药品/食物等消耗品；点 + 加一行 = 一个商品） ===")]
        public List<ShopItemConfig> items = new List<ShopItemConfig>();

        [Header("=== 装备列表（点 + 加一行 = 上架一件装备；买到的装备是未质检状态） ===")]
        public List<ShopEquipConfig> equips = new List<ShopEquipConfig>();

        void Awake()
        {
            // 把消耗品 + 装备 都登记成本商店的货架商品（和背包走同一套图标/注册表逻辑）
            List<ItemData> shop = new List<ItemData>();
            // Rows with no name are dropped. On the shelf, consumables come first and equipment
            // after, each in list order.
            foreach (ShopItemConfig i in items)
            {
                if (i == null || string.IsNullOrEmpty(i.itemName)) continue;
                // When effectText is blank, the first positive amount in the order heal, mana,
                // satiety wins. For example, heal 0, mana 50, satiety 30 shows 魔法 +50 and no
                // satiety text.
                shop.Add(new ItemData
                {
                    // 有 itemId 就用它（特殊道具必填，如质检工具箱用 quality_tool），没填就用名称当 ID
                    id = string.IsNullOrEmpty(i.itemId) ? i.itemName : i.itemId,
                    itemName = i.itemName, price = i.price,
                    effectText = !string.IsNullOrEmpty(i.effectText) ? i.effectText
                                 : (i.healAmount > 0 ? "生命 +" + i.healAmount
                                    : (i.manaAmount > 0 ? "魔法 +" + i.manaAmount
                                       : (i.satietyAmount > 0 ? "饱腹 +" + i.satietyAmount : ""))),
                    description = i.description ?? "",
                    icon = i.icon, healAmount = i.healAmount, manaAmount = i.manaAmount, satietyAmount = i.satietyAmount,
                    maxStack = i.maxStack, dailyLimit = i.dailyLimit
                });
            }
            // 装备行登记成"未质检装备"；说明文字按等级要求和部位自动生成
            foreach (ShopEquipConfig e in equips)
            {
                if (e == null) continue;
                // The row is kept only if the id from IdOf resolves to a registered item whose
                // equipType is 0 or higher.
                ItemData src = ItemData.FindById(EquipmentTable.IdOf(e.equipType, e.tierLevel));
                if (src == null || src.equipType < 0)
                {
                    Debug.LogWarning($"[ShopConfig] 装备配置无效（商店 {shopId}）：部位 {e.equipType}，等级档 {e.tierLevel}。部位要 0~7，等级档只能是 0/10/20/30/40/50");
                    continue;
                }
                // Only the price comes from the row. Id, name, icon, level and point range are
                // copied from the registry item, and maxStack 1 keeps each piece in its own slot.
                shop.Add(new ItemData
                {
                    // 背包/商店货架/存档依赖 id：沿用注册表真实 id
                    id = src.id,
                    itemName = src.itemName,
                    price = e.price,
                    effectText = src.requiredLevel > 0 ? $"{src.requiredLevel}级可穿 · 未质检" : "无等级要求 · 未质检",
                    description = $"{EquipmentTable.AttrNameOf(src.equipType)}装备（属性要质检后才知道）",
                    icon = src.icon,
                    maxStack = 1,
                    equipType = src.equipType,         // 判断"是装备"的依据不变
                    requiredLevel = src.requiredLevel, // 穿戴要求沿用注册表
                    minPoints = src.minPoints,
                    maxPoints = src.maxPoints
                });
            }
            // A blank shopId falls back to the field's default name. Because this runs in Awake,
            // the shelf exists only after this object has been awakened.
            ItemData.SetShelf(string.IsNullOrEmpty(shopId) ? "药店" : shopId, shop);
        }
    }
}
