/*
 * Checks that UndyingAbility.Trigger shields the local player with the bulwark status effect found
 * in ObjectDB. With no bulwark there, nothing is applied. A new shield gets three seconds, a
 * shield close to ending is brought back up to three, and a longer one is left alone. The global
 * ObjectDB and local player are saved first and restored in finally.
 */
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class UndyingGraceTests
    {
        [Fact]
        public void CheatingDeathShieldsTheLocalPlayerForThreeSeconds()
        {
            // The value is discarded; only the read is needed, for whatever getting the started
            // plugin sets up.
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("GraceWorld");
            Player player = new GameObject("GracePlayer").AddComponent<Player>();
            try
            {
                // No bulwark in the database: nothing happens.
                Player.m_localPlayer = player;
                // No ObjectDB holding a bulwark exists yet, so there is nothing to apply and the
                // status effect list stays empty.
                UndyingAbility.Trigger(player);
                Assert.Empty(player.GetSEMan().GetStatusEffects());
                StatusEffect bulwark = ScriptableObject.CreateInstance<StatusEffect>();
                (bulwark.name, bulwark.m_ttl) = ("BulwarkStatusEffect", 10f);
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(bulwark);
                // A new shield lasts three seconds.
                UndyingAbility.Trigger(player);
                StatusEffect shield = player.GetSEMan().GetStatusEffect(bulwark.NameHash());
                Assert.Equal(3f, shield.GetRemaningTime());
                // A shield about to end is topped up to three seconds; a longer one keeps its time.
                shield.m_time = 1.8f;
                UndyingAbility.Trigger(player);
                Assert.Equal(3f, shield.GetRemaningTime(), 3);
                shield.m_ttl = 10f;
                UndyingAbility.Trigger(player);
                // The top-up kept m_time at 1.8, so a ttl of 10 leaves 10 − 1.8 = 8.2. That is
                // over three, so the trigger leaves it unchanged.
                Assert.Equal(8.2f, shield.GetRemaningTime(), 3);
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
