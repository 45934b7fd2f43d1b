/*
 * Checks that Spellsword.IsSpellswordWeapon accepts a one-handed sword only when it carries magic
 * effects, and rejects a magic weapon of another skill.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpellbladeMagicSwordsTests
    {
        /// <summary>
        /// Builds a one-handed weapon of the given skill; with magic set it saves a Rare MagicItem
        /// with one ModifyDamage effect of 5, and without it nothing is saved.
        /// </summary>
        private static ItemDrop.ItemData Weapon(Skills.SkillType skill, bool magic)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_name, item.m_shared.m_skillType, item.m_shared.m_itemType) = ("$Blade", skill, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            if (magic)
            {
                MagicItem effects = new MagicItem { Rarity = ItemRarity.Rare };
                effects.Effects.Add(new MagicItemEffect(MagicEffectType.ModifyDamage, 5f));
                item.SaveMagicItem(effects);
            }
            return item;
        }

        [Fact]
        public void OnlyMagicSwordsCountAsSpellswords()
        {
            _ = StartedPlugin.Plugin;
            Assert.True(Spellsword.IsSpellswordWeapon(Weapon(Skills.SkillType.Swords, true)));
            Assert.False(Spellsword.IsSpellswordWeapon(Weapon(Skills.SkillType.Swords, false)));
            // The magic is the same but the skill is Axes, so the skill alone decides this case.
            Assert.False(Spellsword.IsSpellswordWeapon(Weapon(Skills.SkillType.Axes, true)));
        }
    }
}
