/*
 * Checks that a trophy's tooltip shows a localized sacrifice line after the weight line and a
 * blank line. The line names each shard or runestone the trophy yields once, coloured by its tier.
 * A trophy with no sacrifice products gets no such line. A temporary ObjectDB supplies the product
 * names, and afterwards the sacrifice entry is removed and the previous ObjectDB instance
 * restored.
 */
using System.Collections.Generic;
using EpicLoot.Crafting;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TrophySacrificeTooltipsTests
    {
        private static ItemDrop.ItemData Trophy(string name)
        {
            ItemDrop.ItemData trophy = new ItemDrop.ItemData();
            (trophy.m_shared.m_name, trophy.m_shared.m_itemType) = (name, ItemDrop.ItemData.ItemType.Trophy);
            return trophy;
        }

        [Fact]
        public void TrophyTooltipsNameTheShardAndRunestoneTiersTheyYieldAfterTheWeight()
        {
            _ = StartedPlugin.Plugin;
            // Saved so the finally block can restore the ObjectDB instance.
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("TrophyWorld"), shard = new GameObject("ShardRare"), rune = new GameObject("RunestoneEpic");
            try
            {
                shard.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$trophytest_shard";
                rune.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$trophytest_rune";
                // The world is kept inactive until its ObjectDB holds both prefabs, so its Awake
                // sees them.
                world.SetActive(false);
                world.AddComponent<ObjectDB>().m_items.AddRange(new[] { shard, rune });
                world.SetActive(true);
                // Repeated tiers, a number for a tier and other materials are left out.
                EnchantCostsHelper.SacrificeProducts["$TrophyTestBoar"] = new List<ItemAmountConfig>
                {
                    new() { Item = "ShardRare", Amount = 1 }, new() { Item = "RunestoneEpic", Amount = 1 },
                    new() { Item = "ShardRare", Amount = 2 }, new() { Item = "Shard1", Amount = 1 }, new() { Item = "LeatherScraps", Amount = 3 }
                };
                // The label is localized here, so the expected text matches whatever language is
                // loaded.
                string sacrifice = Localization.instance.Localize("$mod_epicloot_sacrifice");
                // Each product shows its prefab's shared name, the rare shard in #ffff75 and the
                // epic runestone in #d078ff, and the block armor line follows.
                Assert.Contains("\n$item_weight: 1.0\n\n" + sacrifice + ": <color=#ffff75>$trophytest_shard</color>, <color=#d078ff>$trophytest_rune</color>\n$item_blockarmor",
                    Trophy("$TrophyTestBoar").GetTooltip());
                // $TrophyTestDeer has no entry in the sacrifice products, so no sacrifice line
                // appears.
                Assert.DoesNotContain(sacrifice, Trophy("$TrophyTestDeer").GetTooltip());
            }
            finally
            {
                EnchantCostsHelper.SacrificeProducts.Remove("$TrophyTestBoar");
                foreach (GameObject gone in new[] { world, shard, rune })
                    Object.Destroy(gone);
                ObjectDB.instance = objects;
            }
        }
    }
}
