/*
 * Checks two things about a troll summoned by the Trollstav's projectile. At first quality each
 * caster holds only one troll, and a new cast removes the older one. Skill a cast troll raises
 * feeds its caster's Blood Magic accumulator, while a troll spawned any other way passes nothing.
 * SpawnScene provides the troll and the local player and is disposed at the end; every troll
 * collected is destroyed in finally.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TrollstavSummonsTests
    {
        [Fact]
        public void ACastTrollIsCappedPerCasterAndItsTrainingGoesToItsCastersBloodMagic()
        {
            _ = StartedPlugin.Plugin;
            // Saved so the finally block can put the routed RPC instance back.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            using SpawnScene scene = new SpawnScene();
            List<Character> trolls = new List<Character>();
            try
            {
                new ZRoutedRpc(true);
                // Cast finds its summon among all characters by this name prefix.
                scene.Troll.name = "Troll_Summoned";
                Player caster = Player.m_localPlayer;
                (caster.m_playerID, caster.m_skills) = (42L, caster.gameObject.AddComponent<Skills>());
                Skills.Skill blood = caster.GetSkills().GetSkill(Skills.SkillType.BloodMagic);
                ItemDrop staff = ZNetScene.instance.GetPrefab("StaffRedTroll").GetComponent<ItemDrop>();
                GameObject summon = staff.m_itemData.m_shared.m_attack.m_attackProjectile;
                // The staff's projectile is made to spawn the scene's troll.
                summon.GetComponent<SpawnAbility>().m_spawnPrefab = new[] { scene.Troll };
                Character Cast()
                {
                    // Fires a projectile attack from a quality-1 staff, steps a frame, and records
                    // the newest character whose name begins with Troll_Summoned.
                    new Attack { m_attackType = Attack.AttackType.Projectile, m_character = caster, m_attackProjectile = summon,
                        m_weapon = new ItemDrop.ItemData { m_dropPrefab = staff.gameObject, m_quality = 1 } }.OnAttackTrigger();
                    Frames.Step();
                    trolls.Add(Character.GetAllCharacters().FindLast(troll => troll.name.StartsWith("Troll_Summoned")));
                    return trolls[trolls.Count - 1];
                }
                float Train(Character troll)
                {
                    // Returns how much the caster's Blood Magic accumulator grows when the troll
                    // raises Unarmed by 0.5.
                    float before = blood.m_accumulator;
                    troll.RaiseSkill(Skills.SkillType.Unarmed, 0.5f);
                    return blood.m_accumulator - before;
                }
                // A first-level Trollstav holds one troll: the second cast sends the first, a minute older, away.
                Character first = Cast();
                // Aging the first troll by 60 seconds makes it the older one when the second cast
                // arrives.
                first.GetBaseAI().m_timeSinceSpawned = 60f;
                Character second = Cast();
                // A destroyed Unity object converts to false, so the first troll is gone and the
                // second remains.
                Assert.False(first);
                Assert.True(second);
                // The cast troll passes on what it learns; a troll nobody cast passes nothing.
                Assert.Equal(0.5f, Train(second), 3);
                // A troll spawned straight from the scene has no caster, so its training adds 0.
                trolls.Add(scene.Spawn(new Vector3(10f, 0f, 10f)));
                Assert.Equal(0f, Train(trolls[trolls.Count - 1]), 3);
            }
            finally
            {
                // Trolls already destroyed convert to false and are skipped.
                foreach (Character troll in trolls) if (troll) Object.Destroy(troll.gameObject);
                ZRoutedRpc.instance = rpc;
            }
        }
    }
}
