/*
 * Checks that a player saved with the Rested effect gets it back on load, with
 * GainMaxCarryWeightFromRested tracking the reloaded effect and the comfort level the player had,
 * and that no extra custom-data key is left in the player. Each round builds a new player, saves
 * it, and loads the bytes into another; the static tracker, ObjectDB and local player are restored
 * afterwards.
 */
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class LogoutRestedComfortTests
    {
        [Fact]
        public void TheRestedComfortOutlastsAReconnect()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            (SE_Rested tracked, int comfort) = (GainMaxCarryWeightFromRested.RestedEffect, GainMaxCarryWeightFromRested.RestedComfort);
            GameObject world = new GameObject("RestedDb");
            try
            {
                SE_Rested rested = ScriptableObject.CreateInstance<SE_Rested>();
                rested.name = "Rested";
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(rested);
                // Rested at comfort 5, then at comfort 1 (no comfort is remembered): after the reconnect, at comfort 1.
                foreach ((int before, int after) in new[] { (5, 5), (1, 1) })
                {
                    // Player.m_localPlayer is set before saving and again before loading, so each
                    // step runs for the local player.
                    Player player = Player.m_localPlayer = new GameObject("RestedPlayer").AddComponent<Player>();
                    player.transform.SetParent(world.transform);
                    player.m_comfortLevel = before;
                    player.GetSEMan().AddStatusEffect(rested);
                    ZPackage saved = new ZPackage();
                    player.Save(saved);
                    Player next = Player.m_localPlayer = new GameObject("RestedPlayer").AddComponent<Player>();
                    next.transform.SetParent(world.transform);
                    next.Load(new ZPackage(saved.GetArray()));
                    // Assert.Same checks identity: the tracker must hold the effect instance the
                    // new player's SEMan holds.
                    Assert.Same(next.GetSEMan().GetStatusEffect(SEMan.s_statusEffectRested), GainMaxCarryWeightFromRested.RestedEffect);
                    Assert.Equal(after, GainMaxCarryWeightFromRested.RestedComfort);
                    // This check shows the comfort is not carried in the player's custom data.
                    Assert.DoesNotContain("valheim.epiclootprogressionfix.rested-comfort", next.m_customData.Keys);
                }
            }
            finally
            {
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (objects, local);
                (GainMaxCarryWeightFromRested.RestedEffect, GainMaxCarryWeightFromRested.RestedComfort) = (tracked, comfort);
            }
        }
    }
}
