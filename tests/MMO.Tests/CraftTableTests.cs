/*
 * Checks CraftTable's string ids. Blueprint ids of the form blueprint_slot_level parse only when
 * EquipmentTable has that slot and level, and material ids round-trip between a needle or cloth
 * flag and levels 1 to 5, each merge giving the next level's id. A craft's needle and cloth ids
 * follow the tier of the blueprint's level, so a craft consumes exactly what merging makes. The
 * class doesn't derive from GameTest, so these checks need no engine host.
 */
using MMO.Core;
using Xunit;

namespace MMO.Tests
{
    public class CraftTableTests
    {
        [Fact]
        public void BlueprintIdsNameARegisteredSlotAndTier()
        {
            Assert.True(CraftTable.TryParseBlueprint("blueprint_3_20", out int slot, out int level));
            Assert.Equal(3, slot);
            Assert.Equal(20, level);
            Assert.NotNull(EquipmentTable.Create(slot, level));
            // Refused: slot 8, level 25, a missing level, non-numbers, another prefix, empty and
            // null.
            foreach (string bad in new[] { "blueprint_8_20", "blueprint_3_25", "blueprint_3", "blueprint_a_b", "needle_1", "", null })
                Assert.False(CraftTable.TryParseBlueprint(bad, out _, out _));
            // IsBlueprint only looks at the form of the id, so callers must still parse it.
            Assert.True(CraftTable.IsBlueprint("blueprint_x"));   // the looser check CraftPanel re-parses
            Assert.False(CraftTable.IsBlueprint(null));
        }

        [Fact]
        public void MaterialIdsRoundTripAndFiveMergeIntoTheNextLevel()
        {
            foreach (bool needle in new[] { true, false })
            {
                for (int level = 1; level <= 5; level++)
                {
                    string id = CraftTable.MaterialIdOf(needle, level);
                    Assert.True(CraftTable.TryParseMaterial(id, out bool isNeedle, out int parsed));
                    Assert.Equal(needle, isNeedle);
                    Assert.Equal(level, parsed);
                    Assert.False(CraftTable.IsBlueprint(id));
                    // Level 5 is the top, so merging is checked only from levels 1 to 4.
                    if (level < 5)
                        Assert.Equal(CraftTable.MaterialIdOf(needle, level + 1), CraftTable.MergeResultId(needle, level));
                }
            }
            Assert.NotEqual(CraftTable.MaterialIdOf(true, 1), CraftTable.MaterialIdOf(false, 1));
            foreach (string bad in new[] { "needle_0", "cloth_6", "blueprint_0_0", "", null })
                Assert.False(CraftTable.TryParseMaterial(bad, out _, out _));
        }

        [Fact]
        public void ACraftUsesNeedleAndClothOfTheBlueprintsTier()
        {
            // Levels 0 and 10 fall in tier 1, 20 and 30 in tier 2, 40 and 50 in tier 3.
            int[] levels = { 0, 10, 20, 30, 40, 50 };
            int[] tiers = { 1, 1, 2, 2, 3, 3 };
            for (int i = 0; i < levels.Length; i++)
            {
                int tier = CraftTable.TierOfLevel(levels[i]);
                Assert.Equal(tiers[i], tier);
                // The ids a craft consumes are the ones merging produces.
                Assert.Equal(CraftTable.MaterialIdOf(true, tier), CraftTable.NeedleIdOf(tier));
                Assert.Equal(CraftTable.MaterialIdOf(false, tier), CraftTable.ClothIdOf(tier));
                // A blueprint's requirement text names both materials of its tier.
                string need = CraftTable.NeedTextOf(levels[i]);
                Assert.Contains(CraftTable.MaterialNameOf(true, tier), need);
                Assert.Contains(CraftTable.MaterialNameOf(false, tier), need);
            }
        }
    }
}
