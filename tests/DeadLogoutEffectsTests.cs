/*
 * Checks that saving a player carrying a Poison effect writes the VV_LogoutData custom-data entry
 * for a living player but not for one that died before saving. Both players go through the same
 * steps in one loop and differ only in the OnDeath call.
 */
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class DeadLogoutEffectsTests
    {
        [Fact]
        public void ADeadPlayersSaveKeepsNoLogoutEffects()
        {
            _ = StartedPlugin.Plugin;
            GameObject alive = new GameObject("LogoutAlive"), dead = new GameObject("LogoutDead");
            try
            {
                // One Poison effect instance is shared by both players; only its presence in each
                // status manager matters.
                SE_Stats poison = ScriptableObject.CreateInstance<SE_Stats>();
                poison.name = "Poison";
                foreach (GameObject body in new[] { alive, dead })
                {
                    Player player = body.AddComponent<Player>();
                    player.GetSEMan().AddStatusEffect(poison);
                    if (body == dead) player.OnDeath();
                    player.Save(new ZPackage());
                }
                // LogoutTweaks keeps the living player's effects for the next login, and none of the dead one's.
                Assert.Contains("VV_LogoutData", alive.GetComponent<Player>().m_customData.Keys);
                Assert.DoesNotContain("VV_LogoutData", dead.GetComponent<Player>().m_customData.Keys);
            }
            finally
            {
                Object.Destroy(alive);
                Object.Destroy(dead);
            }
        }
    }
}
