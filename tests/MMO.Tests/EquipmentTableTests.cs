/*
 * Checks EquipmentTable against PlayerData and ItemData. New equipment starts unidentified and is
 * registered as an ItemData entry, and Identify rolls points within that entry's range plus
 * distinct affixes, only once per item. Tooltip strings must match the stat change seen when the
 * item is equipped. A shop scene's equipment rows become shelf entries, with invalid ones dropped.
 * StatOfSlot is shared by the tooltip checks, so each slot index and affix id 0 to 7 maps to the
 * PlayerData stat it raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MMO.Core;
using UnityEngine;
using Xunit;

namespace MMO.Tests
{
    public class EquipmentTableTests : GameTest
    {
        /// <summary>The stat each slot raises, in PlayerData.ApplyEquipStats order.</summary>
        static readonly Func<PlayerData, int>[] StatOfSlot =
        {
            p => p.PhysAttack, p => p.MagicAttack, p => p.Healing, p => p.MaxHp,
            p => p.MaxMp, p => p.PhysDefense, p => p.MagicDefense, p => p.Speed
        };

        [Fact]
        public void NewEquipmentIsUnidentifiedAndOnlyRegisteredSlotsAndTiersExist()
        {
            PlayerItem eq = EquipmentTable.Create(5, 30);
            Assert.Equal(EquipmentTable.IdOf(5, 30), eq.itemId);
            Assert.False(eq.identified);
            Assert.Equal(0, eq.equipPoints);
            Assert.Null(eq.affixes);
            ItemData data = ItemData.FindById(eq.itemId);
            Assert.Equal(5, data.equipType);
            Assert.Equal(30, data.requiredLevel);
            Assert.Equal(data.itemName, EquipmentTable.NameOf(5, 30));
            // Slot 8 and level 15 have no entry, so Create gives null.
            Assert.Null(EquipmentTable.Create(8, 0));
            Assert.Null(EquipmentTable.Create(0, 15));
            Assert.Null(ItemData.FindById(EquipmentTable.IdOf(-1, 0)));
        }

        [Fact]
        public void IdentifyRollsPointsInRangeAndDistinctAffixesOnlyOnce()
        {
            for (int i = 0; i < 80; i++)
            {
                // i % 8 cycles through every slot ten times at level 50, sampling the random
                // rolls.
                PlayerItem eq = EquipmentTable.Create(i % 8, 50);
                ItemData data = ItemData.FindById(eq.itemId);
                Assert.True(EquipmentTable.Identify(eq));
                Assert.True(eq.identified);
                Assert.InRange(eq.equipPoints, data.minPoints, data.maxPoints);
                if (eq.affixes != null)
                {
                    // Affix ids run from 0 to 9, and an item never repeats one.
                    Assert.All(eq.affixes, a => { Assert.InRange(a.attrId, 0, 9); Assert.True(a.value > 0); });
                    Assert.Equal(eq.affixes.Count, eq.affixes.Select(a => a.attrId).Distinct().Count());
                }
                // A second Identify on the same item is refused.
                Assert.False(EquipmentTable.Identify(eq));
            }
            // An item that isn't equipment can't be identified.
            Assert.False(EquipmentTable.Identify(new PlayerItem { itemId = "金创药", count = 1, identified = false }));
        }

        [Fact]
        public void TooltipLinesShowWhatWearingAdds()
        {
            for (int type = 0; type < 8; type++)
            {
                // The affix raises the next slot's stat, so it never equals the main stat; slot 7
                // wraps to 0.
                int affixStat = (type + 1) % 8;
                var pd = new PlayerData();
                PlayerItem eq = EquipmentTable.Create(type, 0);
                eq.identified = true;
                eq.equipPoints = 2;
                eq.affixes = new List<Affix> { new Affix { attrId = affixStat, value = 1 } };
                pd.AddEquipment(eq);
                // Stats are read before equipping, so the difference afterwards is exactly what
                // the tooltip must show.
                int main = StatOfSlot[type](pd), extra = StatOfSlot[affixStat](pd);
                // Moves bag entry 0 into the slot given by type.
                pd.EquipFromBag(0, type);
                Assert.Equal(EquipmentTable.AttrNameOf(type) + " +" + (StatOfSlot[type](pd) - main),
                             EquipmentTable.MainDisplay(type, 2));
                Assert.Equal(EquipmentTable.AttrNameOf(affixStat) + " +" + (StatOfSlot[affixStat](pd) - extra),
                             EquipmentTable.AffixDisplay(eq.affixes[0]));
            }

            var hero = new PlayerData();
            PlayerItem ring = EquipmentTable.Create(4, 0);
            // Affix ids 8 and 9 show as percents and raise crit and block rate by exactly their
            // value.
            ring.affixes = new List<Affix> { new Affix { attrId = 8, value = 3 }, new Affix { attrId = 9, value = 2 } };
            hero.AddEquipment(ring);
            int crit = hero.CritRate, block = hero.BlockRate;
            hero.EquipFromBag(0, 4);
            Assert.Equal("暴击率 +3%", EquipmentTable.AffixDisplay(ring.affixes[0]));
            Assert.Equal("格挡率 +2%", EquipmentTable.AffixDisplay(ring.affixes[1]));
            Assert.Equal(crit + 3, hero.CritRate);
            Assert.Equal(block + 2, hero.BlockRate);
        }

        [Fact]
        public void ShopEquipmentRowsTakeTheRegistryEntryAndSkipInvalidOnes()
        {
            // The scene's shop lists two rows for slot 1; tier 25 doesn't exist, so only the
            // tier-20 row reaches the shelf.
            EngineHost.RegisterScene("Shop", () =>
            {
                ShopConfig shop = new GameObject("Shop").AddComponent<ShopConfig>();
                shop.shopId = "装备铺";
                shop.equips.Add(new ShopEquipConfig { equipType = 1, tierLevel = 20, price = 300 });
                shop.equips.Add(new ShopEquipConfig { equipType = 1, tierLevel = 25, price = 1 });
            });
            EngineHost.LoadFirstScene("Shop");
            ItemData row = Assert.Single(ItemData.GetShelf("装备铺"));
            Assert.Equal(EquipmentTable.IdOf(1, 20), row.id);
            Assert.Equal(EquipmentTable.NameOf(1, 20), row.itemName);
            Assert.Equal(300, row.price);
            // The shelf text for slot 1 says its stats show only after identifying.
            Assert.Equal("法术攻击装备（属性要质检后才知道）", row.description);
            // Buying remakes the equipment from the row's type and level, giving the same id as
            // the row.
            PlayerItem bought = EquipmentTable.Create(row.equipType, row.requiredLevel);
            Assert.Equal(row.id, bought.itemId);
        }
    }
}
