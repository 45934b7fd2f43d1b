/*
 * Checks the damage each arrow of a triple shot carries, and that the next plain shot is back to
 * full damage. A bow with 40 pierce fires a real arrow prefab kept under an inactive world object.
 * Each shot finds the arrows it created by name, destroys them and returns their pierce damage.
 * The triple-shot configuration and flag are saved and restored, along with the ZDOMan and the
 * local player.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;
using MultiShot = EpicLoot.MagicItemEffects.MultiShot;

namespace EpicLootProgressionFix.Tests
{
    public class MultiShotDamageTests
    {
        [Fact]
        public void EachArrowOfAMultiShotDealsItsShareOnceAndTheNextPlainShotDealsFullDamage()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            Dictionary<string, float> settings = MultiShot.TripleShotConfiguration;
            new ZDOMan(64);
            GameObject world = new GameObject("MultiShotWorld"), caster = new GameObject("MultiShotArcher", typeof(ZNetView));
            // Keeps the arrow prefab from waking; fired copies land at the scene root and wake
            // there.
            world.SetActive(false);
            try
            {
                GameObject arrow = WakingScene.Prefab<Projectile>(world, "MultiShotArrow").gameObject;
                Player player = Player.m_localPlayer = caster.AddComponent<Player>();
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                (bow.m_shared.m_damages.m_pierce, bow.m_shared.m_skillType) = (40f, Skills.SkillType.Bows);
                float[] Shoot(bool triple)
                {
                    // A value of 0 turns the effect off for the plain shot.
                    EquipmentEffectCache.Store(player, MagicEffectType.TripleBowShot, triple ? 1f : 0f);
                    new Attack { m_attackType = Attack.AttackType.Projectile, m_character = player, m_weapon = bow, m_attackProjectile = arrow }.OnAttackTrigger();
                    // The open parenthesis matches the names of instantiated copies and leaves out
                    // the prefab itself, whose name has none.
                    Projectile[] shot = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Where(p => p.name.StartsWith("MultiShotArrow(")).ToArray();
                    foreach (Projectile fired in shot) Object.Destroy(fired.gameObject);
                    return shot.Select(fired => fired.m_damage.m_pierce).ToArray();
                }
                // Three arrows, each with the triple shot's share of the bow's damage.
                Assert.Equal(new[] { 20f, 20f, 20f }, Shoot(true));
                // A configured damage share replaces the shot's own share instead of stacking on it.
                MultiShot.TripleShotConfiguration = new Dictionary<string, float>(settings) { ["Damage"] = 0.25f };
                Assert.Equal(new[] { 10f, 10f, 10f }, Shoot(true));
                // The next plain shot is one arrow at full damage.
                Assert.Equal(new[] { 40f }, Shoot(false));
            }
            finally
            {
                MultiShot.TripleShotConfiguration = settings;
                MultiShot.IsTripleShotActive = false;
                Object.Destroy(caster);
                Object.Destroy(world);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
