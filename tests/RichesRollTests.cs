/*
 * Checks that the Riches bonuses of nearby players are added into one drop roll when a monster's
 * CharacterDrop builds its drop list. The test swaps in a fresh ZDOMan, a one-entry riches table
 * and a local player. It lets the local player's total reach its ZDO by stepping time, and writes
 * the friend's total straight into the friend's ZDO. It then rolls drops at two positions. Every
 * global it replaces is saved first and put back in the finally block.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RichesRollTests
    {
        [Fact]
        public void NearbyPlayersPublishedRichesPoolIntoOneDropRoll()
        {
            // The value is thrown away; the property is read only for whatever setup its getter
            // does, which the rest of the test relies on.
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            (Dictionary<GameObject, int> table, KeyValuePair<GameObject, int> lowest) =
                (Riches_CharacterDrop_GenerateDropList_Patch.RichesTable, Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry);
            // coins is only used as a key in the riches table; monster carries the CharacterDrop,
            // which is moved between the two rolls.
            GameObject coins = new GameObject("Coins"), monster = new GameObject("RichesBoar");
            GameObject me = null, friend = null;
            try
            {
                // The new manager is built only for its effect on the global ZDOMan, which is why
                // the previous ZDOMan.instance is saved above and restored.
                new ZDOMan(64);
                (me, friend) = (new GameObject("RichesPlayer", typeof(ZNetView)), new GameObject("RichesFriend", typeof(ZNetView)));
                // A single entry with cost 1, which is also set as the lowest-cost entry, so the
                // only possible drop is coins.
                Riches_CharacterDrop_GenerateDropList_Patch.RichesTable = new Dictionary<GameObject, int> { [coins] = 1 };
                Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry = new KeyValuePair<GameObject, int>(coins, 1);
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                Player other = friend.AddComponent<Player>();
                // The local player publishes its Riches total within a second; the friend's arrives from its own client.
                EquipmentEffectCache.Store(player, MagicEffectType.Riches, 60f);
                // Stepping a little past one second lets the once-a-second publication run.
                Frames.Step(1.1f);
                Assert.Equal(60f, player.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
                Assert.Equal(0f, other.m_nview.GetZDO().GetFloat(RichesRoll.TotalKey));
                // Another client's total is written directly, because the local client never
                // writes the friend's ZDO, as asserted just above.
                other.m_nview.GetZDO().Set(RichesRoll.TotalKey, 60f);
                CharacterDrop drop = monster.AddComponent<CharacterDrop>();
                List<KeyValuePair<GameObject, int>> Drops(Vector3 at)
                {
                    // A fixed seed makes both rolls draw the same random numbers, so they differ
                    // only in where the monster stands.
                    Random.InitState(7);
                    monster.transform.position = at;
                    return drop.GenerateDropList();
                }
                // Together the two make 120%, so a stack of coins always drops.
                List<KeyValuePair<GameObject, int>> near = Drops(Vector3.zero);
                Assert.Single(near);
                Assert.Same(coins, near[0].Key);
                // With 60 + 60 = 120 pooled and a cost of 1, the test accepts any stack from 1 up
                // to 120.
                Assert.InRange(near[0].Value, 1, 120);
                // A kill beyond the loot bonus radius gets nothing.
                Assert.Empty(Drops(new Vector3(500f, 0f, 0f)));
            }
            finally
            {
                // me and friend start as null and stay null if setup throws early, so each object
                // is checked before it is destroyed.
                foreach (GameObject gameObject in new[] { coins, monster, me, friend }) if (gameObject) Object.Destroy(gameObject);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
                (Riches_CharacterDrop_GenerateDropList_Patch.RichesTable, Riches_CharacterDrop_GenerateDropList_Patch.LowestCostEntry) = (table, lowest);
            }
        }
    }
}
