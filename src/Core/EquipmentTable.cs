using System.Collections.Generic;
using UnityEngine;

namespace MMO.Core
{
    /// <summary>
    /// 装备登记表：8 个部位 × 6 个等级档（0/10/20/30/40/50），启动时登记到 equipment 货架。
    /// 部位编号和 PlayerData.ApplyEquipStats 一致：
    /// 0 武器=物理攻击×3  1 项链=法术攻击×3  2 帽子=恢复×5  3 腰带=生命×10
    /// 4 戒指=魔法×10    5 上衣=物理防御×3  6 裤子=法术防御×3  7 鞋子=速度×3
    /// 词缀 attrId 0~7 同上，8 = 暴击率%，9 = 格挡率%（不乘倍数）。
    /// 新装备是「未质检」的：属性点和词缀要用质检工具（Identify）才摇出来。
    /// </summary>
    public static class EquipmentTable
    {
        /// <summary>装备货架名</summary>
        public const string SHELF_ID = "equipment";

        /// <summary>部位名，下标 = equipType</summary>
        static readonly string[] TypeNames = { "武器", "项链", "帽子", "腰带", "戒指", "上衣", "裤子", "鞋子" };

        /// <summary>各部位主属性名，下标 = equipType（也是词缀 attrId 0~7 的名字）</summary>
        static readonly string[] AttrNames = { "物理攻击", "法术攻击", "恢复", "生命", "魔法", "物理防御", "法术防御", "速度" };

        /// <summary>每点属性折成多少实际数值，和 PlayerData.ApplyEquipStats 的倍数一致</summary>
        static readonly int[] AttrMultipliers =
        {
            PlayerData.PHYS_ATK_PER_STRENGTH, PlayerData.MAGIC_ATK_PER_SPIRIT, PlayerData.HEAL_PER_POINT,
            PlayerData.HP_PER_CONSTITUTION, PlayerData.MP_PER_MAGIC, PlayerData.PHYS_DEF_PER_POINT,
            PlayerData.MAGIC_DEF_PER_POINT, PlayerData.SPEED_PER_AGILITY
        };

        /// <summary>等级档</summary>
        internal static readonly int[] TierLevels = { 0, 10, 20, 30, 40, 50 };

        /// <summary>各等级档的名字前缀，下标同 TierLevels</summary>
        static readonly string[] TierPrefixes = { "新手", "精铁", "青铜", "白银", "黄金", "翡翠" };

        /// <summary>各等级档的属性点区间（质检时在 min~max 里摇），下标同 TierLevels</summary>
        static readonly int[] TierMinPoints = { 1, 3, 5, 7, 9, 11 };
        static readonly int[] TierMaxPoints = { 3, 6, 9, 12, 15, 18 };

        /// <summary>词缀 attrId：8 暴击率、9 格挡率</summary>
        const int AFFIX_CRIT = 8;
        const int AFFIX_BLOCK = 9;
        const int AFFIX_KINDS = 10;

        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            List<ItemData> shelf = new List<ItemData>();
            for (int type = 0; type < TypeNames.Length; type++)
            {
                for (int t = 0; t < TierLevels.Length; t++)
                {
                    int level = TierLevels[t];
                    shelf.Add(new ItemData
                    {
                        id = IdOf(type, level),
                        itemName = TierPrefixes[t] + TypeNames[type],
                        price = 0, effectText = "",
                        description = AttrNames[type] + "装备",
                        icon = null, maxStack = 1,
                        equipType = type, requiredLevel = level,
                        minPoints = TierMinPoints[t], maxPoints = TierMaxPoints[t]
                    });
                }
            }
            ItemData.SetShelf(SHELF_ID, shelf);
        }

        /// <summary>游戏启动时自动运行：从 Resources/EquipIcons/ 按装备 id 加载图标</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LoadIcons()
        {
            Register();
            int ok = 0;
            List<ItemData> shelf = ItemData.GetShelf(SHELF_ID);
            foreach (ItemData item in shelf)
            {
                item.icon = Resources.Load<Sprite>("EquipIcons/" + item.id);
                if (item.icon != null) ok++;
            }
            Debug.Log($"[EquipmentTable] 装备图标加载完成：{ok}/{shelf.Count}（缺图的装备在背包里显示纯色占位）");
        }

        /// <summary>部位 + 等级档 → 装备 id（部位/等级档不合法时得到一个查不到的 id）</summary>
        public static string IdOf(int equipType, int tierLevel)
        {
            return "equip_" + equipType + "_" + tierLevel;
        }

        /// <summary>这件装备的名字（和登记表里的 itemName 一致）</summary>
        public static string NameOf(int equipType, int level)
        {
            ItemData data = Find(IdOf(equipType, level));
            return data != null ? data.itemName : IdOf(equipType, level);
        }

        /// <summary>部位名：武器 / 项链 / … / 鞋子</summary>
        public static string TypeNameOf(int equipType)
        {
            return equipType >= 0 && equipType < TypeNames.Length ? TypeNames[equipType] : "未知部位";
        }

        /// <summary>这个部位加的主属性名</summary>
        public static string AttrNameOf(int equipType)
        {
            return equipType >= 0 && equipType < AttrNames.Length ? AttrNames[equipType] : "未知属性";
        }

        /// <summary>生成一件新装备（未质检：属性点 0、没有词缀）；部位/等级查不到返回 null</summary>
        public static PlayerItem Create(int equipType, int level)
        {
            ItemData data = Find(IdOf(equipType, level));
            if (data == null) return null;
            return new PlayerItem
            {
                itemId = data.id, itemName = data.itemName, effectText = "",
                count = 1, equipPoints = 0, affixes = null, identified = false
            };
        }

        /// <summary>
        /// 质检：在登记的属性点区间里摇出属性点，再摇 0~若干条词缀（等级档越高条数、数值越大）。
        /// 不是装备 / 查不到 / 已质检过 → 什么也不做，返回 false。
        /// </summary>
        public static bool Identify(PlayerItem item)
        {
            if (item == null || item.identified) return false;
            ItemData data = Find(item.itemId);
            if (data == null) return false;

            int tierIndex = System.Array.IndexOf(TierLevels, data.requiredLevel);
            // The int Range excludes the upper bound, so +1 makes maxPoints reachable.
            item.equipPoints = Random.Range(data.minPoints, data.maxPoints + 1);

            // Tier 0/10 roll 0-1 affixes, 20/30 roll 0-2, 40/50 roll 0-3; each value is 1 to
            // tierIndex + 1, and no attribute appears twice.
            int count = Random.Range(0, 2 + tierIndex / 2);
            List<int> kinds = new List<int>();
            for (int i = 0; i < AFFIX_KINDS; i++) kinds.Add(i);
            List<Affix> affixes = new List<Affix>();
            for (int i = 0; i < count; i++)
            {
                int pick = Random.Range(0, kinds.Count);
                affixes.Add(new Affix { attrId = kinds[pick], value = Random.Range(1, 2 + tierIndex) });
                kinds.RemoveAt(pick);
            }
            // 没摇到词缀就保持 null（和「未质检/无词缀 = null」的约定一致）
            item.affixes = affixes.Count > 0 ? affixes : null;
            item.identified = true;
            return true;
        }

        /// <summary>主属性一行，如「物理攻击 +12」（点数 × 该部位倍数，和穿上后加的一样多）</summary>
        public static string MainDisplay(int equipType, int equipPoints)
        {
            return AttrNameOf(equipType) + " +" + equipPoints * MultiplierOf(equipType);
        }

        /// <summary>一条词缀，如「法术防御 +6」「暴击率 +2%」</summary>
        public static string AffixDisplay(Affix affix)
        {
            if (affix == null) return "";
            if (affix.attrId == AFFIX_CRIT) return "暴击率 +" + affix.value + "%";
            if (affix.attrId == AFFIX_BLOCK) return "格挡率 +" + affix.value + "%";
            return AttrNameOf(affix.attrId) + " +" + affix.value * MultiplierOf(affix.attrId);
        }

        static int MultiplierOf(int attrId)
        {
            return attrId >= 0 && attrId < AttrMultipliers.Length ? AttrMultipliers[attrId] : 1;
        }

        /// <summary>只在装备货架里查（商店货架里同 id 的条目是复制出来的）</summary>
        static ItemData Find(string id)
        {
            List<ItemData> shelf = ItemData.GetShelf(SHELF_ID);
            if (shelf == null) return null;
            foreach (ItemData item in shelf)
            {
                if (item.id == id) return item;
            }
            return null;
        }
    }
}
