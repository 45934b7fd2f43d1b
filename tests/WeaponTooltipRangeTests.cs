/*
 * Checks that an ammunition tooltip's damage range uses the skill of an ObjectDB weapon firing
 * that ammo type, not the ammo's own skill. Arrows follow a bow's Bows skill and bolts a
 * crossbow-skilled two-handed weapon. Ammo with an empty type keeps its own Spears skill. The
 * launcher prefabs sit under an inactive parent so their ItemDrops do not wake.
 * WeaponTooltipRange.Item must be null once the tooltips are built.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WeaponTooltipRangeTests
    {
        [Fact]
        public void AmmunitionTooltipsRangeWithTheSkillOfTheWeaponThatFiresThem()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RangeWorld"), prefabs = new GameObject("RangePrefabs"), body = new GameObject("RangePlayer");
            try
            {
                prefabs.SetActive(false);
                ObjectDB objects = world.AddComponent<ObjectDB>();
                // Adds an ObjectDB item prefab whose shared data gives its item type, its skill
                // and the ammo type it fires.
                void Launcher(ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string ammo)
                {
                    GameObject prefab = new GameObject(ammo + "Launcher");
                    prefab.transform.SetParent(prefabs.transform);
                    prefab.AddComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = type, m_skillType = skill, m_ammoType = ammo };
                    objects.m_items.Add(prefab);
                }
                Launcher(ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, "$ammo_rangetestarrows");
                Launcher(ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Crossbows, "$ammo_rangetestbolts");
                body.AddComponent<Skills>();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // Bows at 50 and Crossbows at 100, against the unset Spears skill at 0, give three
                // distinct ranges to tell apart.
                player.GetSkills().GetSkill(Skills.SkillType.Bows).m_level = 50f;
                player.GetSkills().GetSkill(Skills.SkillType.Crossbows).m_level = 100f;
                // Builds an ammo item with the given ammo type and pierce damage under the Spears
                // skill, and returns the game's tooltip text for it.
                string Tooltip(string ammo, float pierce) => new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Ammo, m_skillType = Skills.SkillType.Spears,
                    m_ammoType = ammo, m_blockPower = 0f, m_damages = new HitData.DamageTypes { m_pierce = pierce } } }.GetTooltip();

                // Arrows range with the bow skill (50), bolts with the crossbow skill (100), not with their own spear skill (0).
                Assert.EndsWith("\n$inventory_pierce: <color=orange>20</color> <color=yellow>(10-16) </color>", Tooltip("$ammo_rangetestarrows", 20f));
                Assert.EndsWith("\n$inventory_pierce: <color=orange>40</color> <color=yellow>(34-40) </color>", Tooltip("$ammo_rangetestbolts", 40f));
                // Ammunition of no type keeps its own skill.
                Assert.EndsWith("\n$inventory_pierce: <color=orange>20</color> <color=yellow>(2-8) </color>", Tooltip("", 20f));
                // No weapon may stay recorded after the tooltips are built.
                Assert.Null(WeaponTooltipRange.Item);
            }
            finally
            {
                (ObjectDB.instance, Player.m_localPlayer) = (db, local);
                Object.Destroy(body);
                Object.Destroy(prefabs);
                Object.Destroy(world);
            }
        }
    }
}
