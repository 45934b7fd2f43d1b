/*
 * Saves a player carrying a Staff_shield into a PlayerProfile and loads that data into a fresh
 * Player. The shield must come back with its duration, elapsed time, absorb total and damage
 * taken. A second save, after the elapsed time passes the duration, must load with no shield. The
 * finally block restores the static ObjectDB and local player that the test replaces.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionBubbleLogoutTests
    {
        [Fact]
        public void ProtectionBubbleOutlastsALogoutOnce()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("BubbleDb"), before = new GameObject("BubblePlayer"), after = new GameObject("BubblePlayer");
            try
            {
                SE_Shield prefab = ScriptableObject.CreateInstance<SE_Shield>();
                (prefab.name, prefab.m_ttl, prefab.m_absorbDamage) = ("Staff_shield", 600f, 80f);
                // The shield prefab is registered in a fresh ObjectDB, and the restored copy is
                // looked up by the prefab's name hash.
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(prefab);
                PlayerProfile profile = new PlayerProfile();
                // A bubble 120 s into its ten minutes that took 12 of its 80 damage.
                Player player = Player.m_localPlayer = before.AddComponent<Player>();
                SE_Shield shield = (SE_Shield)player.GetSEMan().AddStatusEffect(prefab);
                (shield.m_time, shield.m_damage) = (120f, 12f);
                // SavePlayerData fills profile.m_playerData, which each following Load reads.
                profile.SavePlayerData(player);
                // The next session's player gets it back as it was.
                Player next = Player.m_localPlayer = after.AddComponent<Player>();
                next.Load(new ZPackage(profile.m_playerData));
                SE_Shield restored = (SE_Shield)next.GetSEMan().GetStatusEffect(prefab.NameHash());
                Assert.Equal((600f, 120f, 80f, 12f), (restored.m_ttl, restored.m_time, restored.m_totalAbsorbDamage, restored.m_damage));
                // A shield that has expired is not saved; nor is one of a dead player.
                shield.m_time = 700f;
                profile.SavePlayerData(player);
                // A new player object is made because the previous one already holds the shield
                // restored above.
                Object.Destroy(after);
                next = Player.m_localPlayer = (after = new GameObject("BubblePlayer")).AddComponent<Player>();
                next.Load(new ZPackage(profile.m_playerData));
                Assert.Null(next.GetSEMan().GetStatusEffect(prefab.NameHash()));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { world, before, after }) Object.Destroy(gameObject);
                (ObjectDB.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
