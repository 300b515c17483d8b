namespace MMO.Core
{
    /// <summary>
    /// 裁缝规则表：图纸、针、布的 id 和名字，制作要几级材料、加多少熟练度。
    ///
    /// - 图纸 id：blueprint_部位_等级，如 blueprint_0_10 = 10 级武器图纸（部位 0~7，等级 0/10/20/30/40/50）。
    /// - 材料 id：needle_等级 / cloth_等级，等级 1~5；5 个同级合成 1 个高一级（材料合成面板）。
    /// - 制作：1 图纸 + 1 针 + 1 布，针和布的等级 = 图纸等级对应的品质档：
    ///   0/10 级 → 1 普通，20/30 级 → 2 精制，40/50 级 → 3 精加工。
    /// </summary>
    public static class CraftTable
    {
        const string BLUEPRINT_PREFIX = "blueprint_";
        const string NEEDLE_PREFIX = "needle_";
        const string CLOTH_PREFIX = "cloth_";

        /// <summary>材料最高等级</summary>
        const int MAX_MATERIAL_LEVEL = 5;

        /// <summary>材料品质名，下标 = 等级 - 1</summary>
        static readonly string[] MaterialLevelNames = { "普通", "精制", "精加工", "上品", "极品" };

        /// <summary>放图纸前「需要」一栏的通用文案</summary>
        public const string NeedTextGeneric = "需要：图纸×1 + 针×1 + 布×1（针和布的品质看图纸等级）";

        /// <summary>是不是图纸（只看前缀；格式对不对制作时再用 TryParseBlueprint 细查）</summary>
        public static bool IsBlueprint(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && itemId.StartsWith(BLUEPRINT_PREFIX);
        }

        /// <summary>blueprint_部位_等级 → 部位 + 等级；部位不是 0~7 或等级不是登记的等级档都算无效</summary>
        public static bool TryParseBlueprint(string itemId, out int slotId, out int level)
        {
            slotId = -1;
            level = -1;
            if (!IsBlueprint(itemId)) return false;
            string[] parts = itemId.Substring(BLUEPRINT_PREFIX.Length).Split('_');
            if (parts.Length != 2) return false;
            if (!int.TryParse(parts[0], out slotId) || !int.TryParse(parts[1], out level)) return false;
            return slotId >= 0 && slotId < PlayerData.EQUIP_SLOT_COUNT
                && System.Array.IndexOf(EquipmentTable.TierLevels, level) >= 0;
        }

        /// <summary>图纸名，如「精铁武器图纸」（商品表里没登记这张图纸时用）</summary>
        public static string BlueprintNameOf(int slotId, int level)
        {
            return EquipmentTable.NameOf(slotId, level) + "图纸";
        }

        /// <summary>装备等级 → 制作要的材料品质档：1 普通 / 2 精制 / 3 精加工</summary>
        public static int TierOfLevel(int level)
        {
            if (level <= 10) return 1;
            if (level <= 30) return 2;
            return 3;
        }

        public static string NeedleIdOf(int tier)
        {
            return MaterialIdOf(true, tier);
        }

        public static string ClothIdOf(int tier)
        {
            return MaterialIdOf(false, tier);
        }

        /// <summary>材料 id：needle_等级 / cloth_等级</summary>
        public static string MaterialIdOf(bool needle, int level)
        {
            return (needle ? NEEDLE_PREFIX : CLOTH_PREFIX) + level;
        }

        /// <summary>材料名，如「精制针」「普通布」</summary>
        public static string MaterialNameOf(bool needle, int level)
        {
            string quality = level >= 1 && level <= MAX_MATERIAL_LEVEL
                ? MaterialLevelNames[level - 1] : level + "级";
            return quality + (needle ? "针" : "布");
        }

        /// <summary>认出针 / 布的 id，给出种类和等级（1~5）；不是材料返回 false</summary>
        public static bool TryParseMaterial(string itemId, out bool isNeedle, out int level)
        {
            isNeedle = false;
            level = 0;
            if (string.IsNullOrEmpty(itemId)) return false;
            string rest;
            if (itemId.StartsWith(NEEDLE_PREFIX))
            {
                isNeedle = true;
                rest = itemId.Substring(NEEDLE_PREFIX.Length);
            }
            else if (itemId.StartsWith(CLOTH_PREFIX))
            {
                rest = itemId.Substring(CLOTH_PREFIX.Length);
            }
            else return false;
            return int.TryParse(rest, out level) && level >= 1 && level <= MAX_MATERIAL_LEVEL;
        }

        /// <summary>5 个 level 级材料合成出来的东西：高一级的同种材料</summary>
        public static string MergeResultId(bool needle, int level)
        {
            return MaterialIdOf(needle, level + 1);
        }

        /// <summary>做一次（成败都算）加多少熟练度：0/10 级 1、2 点……50 级 6 点</summary>
        public static int ProficiencyOf(int level)
        {
            return 1 + level / 10;
        }

        /// <summary>放了图纸后「需要」一栏，如「需要：图纸×1 + 精制针×1 + 精制布×1」</summary>
        public static string NeedTextOf(int level)
        {
            int tier = TierOfLevel(level);
            return "需要：图纸×1 + " + MaterialNameOf(true, tier) + "×1 + " + MaterialNameOf(false, tier) + "×1";
        }
    }
}
