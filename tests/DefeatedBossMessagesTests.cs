/*
 * Checks that a boss whose defeat global key is already set loses its spawn, alerted and death
 * messages, while one whose key is unset keeps them. Boss gives an inactive body a Character and a
 * BaseAI with all three messages, then activates it, alerts it and kills it before returning the
 * AI.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DefeatedBossMessagesTests
    {
        [Fact]
        public void ADefeatedBossArrivesAlertsAndDiesQuietlyAndAnUndefeatedOneKeepsItsMessages()
        {
            _ = StartedPlugin.Plugin;
            ZoneSystem zones = ZoneSystem.instance;
            GameObject world = new GameObject("BossWorld"), defeated = new GameObject("Eikthyr"), fresh = new GameObject("gd_king");
            // In Unity, components added to an inactive object wait to awaken until it is enabled,
            // so their fields are all set first.
            defeated.SetActive(false);
            fresh.SetActive(false);
            try
            {
                ZoneSystem.instance = world.AddComponent<ZoneSystem>();
                // Only Eikthyr's key is set, so gd_king with defeated_gdking counts as not yet
                // defeated.
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                BaseAI Boss(GameObject body, string key)
                {
                    body.AddComponent<Character>().m_defeatSetGlobalKey = key;
                    BaseAI ai = body.AddComponent<BaseAI>();
                    (ai.m_spawnMessage, ai.m_alertedMessage, ai.m_deathMessage) = ("arrives", "alerted", "dies");
                    body.SetActive(true);
                    ai.SetAlerted(true);
                    body.GetComponent<Character>().OnDeath();
                    return ai;
                }
                BaseAI quiet = Boss(defeated, "defeated_eikthyr"), loud = Boss(fresh, "defeated_gdking");
                Assert.Equal(("", "", ""), (quiet.m_spawnMessage, quiet.m_alertedMessage, quiet.m_deathMessage));
                Assert.Equal(("arrives", "alerted", "dies"), (loud.m_spawnMessage, loud.m_alertedMessage, loud.m_deathMessage));
            }
            finally
            {
                ZoneSystem.instance = zones;
                foreach (GameObject each in new[] { world, defeated, fresh }) Object.Destroy(each);
            }
        }
    }
}
