/*
 * Checks that enchanting offers no rune and no legendary template whose effect could not act on
 * the item. A ModifyDamage rune and a legendary guaranteeing ModifyDamage are left out for a
 * one-handed weapon with no damage and kept for one with slash damage. A light rune is offered to
 * both. The test adds its own effect definitions and legendary entry to the shared static tables,
 * then in finally takes them out or restores the old ones.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.LegendarySystem;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantmentApplicabilityTests
    {
        /// <summary>
        /// Builds an epic magic item with the given name and type and one effect of the given type
        /// at value 10.
        /// </summary>
        private static ItemDrop.ItemData Magic(string name, ItemDrop.ItemData.ItemType type, string effect)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_name, item.m_shared.m_itemType) = (name, type);
            item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = { new MagicItemEffect(effect, 10) } });
            return item;
        }

        [Fact]
        public void RunesAndLegendaryTemplatesThatCouldNotActOnTheItemAreLeftOut()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            // Any existing ModifyDamage definition is kept, because the loop below overwrites it
            // in the shared table.
            MagicItemEffectDefinitions.AllDefinitions.TryGetValue(MagicEffectType.ModifyDamage, out MagicItemEffectDefinition damageDefinition);
            GameObject gameObject = new GameObject("ApplicabilityPlayer");
            try
            {
                // These are bare definitions, so each test effect resolves to an entry with no
                // other settings.
                foreach (string type in new[] { MagicEffectType.ModifyDamage, "ApplicabilityTestLight", "ApplicabilityTestOld" })
                    MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition { Type = type };
                UniqueLegendaryHelper.LegendaryInfo["ApplicabilityTestBlade"] = new LegendaryInfo
                {
                    ID = "ApplicabilityTestBlade",
                    GuaranteedMagicEffects = { new GuaranteedMagicEffect { Type = MagicEffectType.ModifyDamage } },
                };
                // Runes are picked from the local player's inventory, so the test player holds all
                // four items.
                Player player = Player.m_localPlayer = gameObject.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                // A stick that deals no damage, a sword that does, and a damage rune and a light rune.
                ItemDrop.ItemData stick = Magic("$applicability_stick", ItemDrop.ItemData.ItemType.OneHandedWeapon, "ApplicabilityTestOld");
                ItemDrop.ItemData sword = Magic("$applicability_sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, "ApplicabilityTestOld");
                // 20 slash damage is the only difference between the sword and the stick.
                sword.m_shared.m_damages.m_slash = 20f;
                ItemDrop.ItemData damage = Magic("$applicability_rune", ItemDrop.ItemData.ItemType.Material, MagicEffectType.ModifyDamage);
                ItemDrop.ItemData light = Magic("$applicability_rune", ItemDrop.ItemData.ItemType.Material, "ApplicabilityTestLight");
                player.m_inventory.GetAllItems().AddRange(new[] { stick, sword, damage, light });
                // ApplicabilityTestOld, the items' existing effect type, is passed along, and only
                // the two test runes are kept from the result, in its order.
                ItemDrop.ItemData[] Runes(ItemDrop.ItemData item) =>
                    EnchantingUIController.GetApplyableRunesforItem(item, "ApplicabilityTestOld").Select(entry => entry.GetItem()).Where(rune => rune == damage || rune == light).ToArray();
                // The stick deals no damage, so only the light rune remains.
                Assert.Equal(new[] { light }, Runes(stick));
                Assert.Equal(new[] { damage, light }, Runes(sword));
                // The damage legendary is no template for the stick, but is for the sword.
                Assert.DoesNotContain(UniqueLegendaryHelper.GetAvailableUniques(stick, null, ItemRarity.Legendary), template => template.ID == "ApplicabilityTestBlade");
                Assert.Contains(UniqueLegendaryHelper.GetAvailableUniques(sword, null, ItemRarity.Legendary), template => template.ID == "ApplicabilityTestBlade");
            }
            finally
            {
                UniqueLegendaryHelper.LegendaryInfo.Remove("ApplicabilityTestBlade");
                MagicItemEffectDefinitions.AllDefinitions.Remove("ApplicabilityTestLight");
                MagicItemEffectDefinitions.AllDefinitions.Remove("ApplicabilityTestOld");
                if (damageDefinition != null) MagicItemEffectDefinitions.AllDefinitions[MagicEffectType.ModifyDamage] = damageDefinition;
                else MagicItemEffectDefinitions.AllDefinitions.Remove(MagicEffectType.ModifyDamage);
                Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
