/*
 * Checks that a player's published luck is rounded down to a whole number in the ZDO, while the
 * local player's loot roll keeps the fraction, and that a remote player counts with the whole
 * number it published. Both players stand 10 m apart at one spot, and their ZDO extra data is
 * released afterwards.
 */
using EpicLoot;
using EpicLoot.Multiplayer_Player_Patch;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LuckPrecisionTests
    {
        [Fact]
        public void LootLuckKeepsTheFractionOfThePublishedLuck()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject mine = new GameObject("PrecisionLocal"), theirs = new GameObject("PrecisionRemote");
            try
            {
                new ZDOMan(64);
                Player Lucky(GameObject gameObject, float x)
                {
                    gameObject.transform.position = new Vector3(x, 0f, -7000f);
                    Player player = gameObject.AddComponent<Player>();
                    player.m_nview = gameObject.AddComponent<ZNetView>();
                    return player;
                }
                // Only the first player is local, and the second stands 10 m away with its own
                // ZNetView.
                Player player = Player.m_localPlayer = Lucky(mine, 0f), other = Lucky(theirs, 10f);
                // The local player's 10.5 luck is published as 10 and keeps its half in the loot roll.
                EquipmentEffectCache.Store(player, MagicEffectType.Luck, 10.5f);
                WatchMultiplayerMagicEffects_Player_Patch.UpdateRichesAndLuck(player);
                Assert.Equal(10, player.m_nview.GetZDO().GetInt("el-luk"));
                // 10.5 luck gives 0.105, so the local share comes from the cached 10.5, not the
                // published 10.
                Assert.Equal(0.105f, LootRoller.GetLuckFactor(new Vector3(0f, 0f, -7000f)), 4);
                // A player whose client published only the whole number counts just that.
                other.m_nview.GetZDO().Set("el-luk", 20);
                // Adding the other player's 20 gives (10.5 + 20) / 100 = 0.305.
                Assert.Equal(0.305f, LootRoller.GetLuckFactor(new Vector3(0f, 0f, -7000f)), 4);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { mine, theirs })
                {
                    // The null-conditional covers an object whose ZNetView was never added.
                    if (gameObject.GetComponent<ZNetView>()?.GetZDO() is ZDO zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(gameObject);
                }
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
