/*
 * Checks affix replacement and requirement rules on a one-handed sword. Two test definitions are
 * added to the global table, AffixSwapGlow with no values and AffixSwapDamage with Magic values;
 * both the augment list and LootRoller's augment roll must leave out the valueless effect in the
 * slot being replaced, while a valued effect may be offered in its own slot. A health-costing
 * requirement must fail until Bloodlust sits in a socket of the saved item. Both definitions are
 * removed in finally.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AffixReplacementsTests
    {
        [Fact]
        public void ValuelessEffectIsNotOfferedAsItsOwnReplacementAndSocketedBloodlustCounts()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinition.ValuesPerRarityDef values = new() { Magic = new MagicItemEffectDefinition.ValueDef { MinValue = 1, MaxValue = 2 } };
            MagicItemEffectDefinitions.AllDefinitions["AffixSwapGlow"] = new MagicItemEffectDefinition { Type = "AffixSwapGlow", DisplayText = "Glow" };
            MagicItemEffectDefinitions.AllDefinitions["AffixSwapDamage"] = new MagicItemEffectDefinition { Type = "AffixSwapDamage", DisplayText = "Damage", ValuesPerRarity = values };
            try
            {
                ItemDrop.ItemData sword = new ItemDrop.ItemData();
                sword.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                MagicItem glowing = new MagicItem { Effects = { new MagicItemEffect("AffixSwapGlow") } };
                sword.SaveMagicItem(glowing);
                // Slot 0 holds the glow effect being replaced, so the damage effect is the only
                // candidate left.
                Assert.Equal(new[] { "AffixSwapDamage" }, AugmentHelper.GetAvailableAugments(new AugmentHelper.AugmentRecipe { EffectIndex = 0 }, sword, glowing).Select(effect => effect.Type));
                Assert.Equal(new[] { "AffixSwapDamage" }, LootRoller.RollAugmentEffects(sword, glowing, 0).Select(effect => effect.EffectType));
                // A value effect may be rolled again in its own place.
                MagicItem striking = new MagicItem { Effects = { new MagicItemEffect("AffixSwapDamage", 1) } };
                Assert.Contains("AffixSwapDamage", AugmentHelper.GetAvailableAugments(new AugmentHelper.AugmentRecipe { EffectIndex = 0 }, sword, striking).Select(effect => effect.Type));
                // A health-costing requirement is met by Bloodlust in a socket.
                MagicItemEffectRequirements bloodCost = new MagicItemEffectRequirements { ItemUsesHealthOnAttack = true };
                Assert.False(bloodCost.CheckItemTypeRequirements(sword, glowing));
                sword.SaveMagicItem(new MagicItem { Sockets = { new SocketedEffect(new MagicItemEffect(MagicEffectType.Bloodlust), "ShardBlood", ItemRarity.Magic) } });
                // The item is read back with GetMagicItem so the check sees the socket as saved on
                // the sword.
                Assert.True(bloodCost.CheckItemTypeRequirements(sword, sword.GetMagicItem()));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("AffixSwapGlow");
                MagicItemEffectDefinitions.AllDefinitions.Remove("AffixSwapDamage");
            }
        }
    }
}
