/*
 * Checks when the summon step spends a meteor charge. A dead target spends none and refills the
 * charges to the maximum. A living target without a network view gets its meteor at once. A target
 * whose object is owned by another peer gets its meteor only on a later frame, after its health
 * has dropped. SummonMeteor is invoked by reflection, and the static charge count is read through
 * Traverse and restored at the end.
 */
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MeteorTimingTests
    {
        [Fact]
        public void MeteorAtADeadTargetRefillsChargesAndAtARemoteTargetWaitsForItsHealthToShowTheHit()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            Traverse charges = Traverse.Create(typeof(MeteorSummoner)).Field("_charges");
            int saved = charges.GetValue<int>();
            GameObject caster = new GameObject("MeteorCaster"), dead = new GameObject("MeteorDead"), near = new GameObject("MeteorNear");
            GameObject remote = null;
            try
            {
                new ZDOMan(64);
                Player player = Player.m_localPlayer = caster.AddComponent<Player>();
                // The static summon method is invoked by reflection, with a null instance, for the
                // player, the target and 10.
                void Summon(Character target) => AccessTools.Method(typeof(MeteorSummoner), "SummonMeteor").Invoke(null, new object[] { player, target, 10f });
                Character Target(GameObject gameObject, float health)
                {
                    Character target = gameObject.AddComponent<Character>();
                    target.SetHealth(health);
                    return target;
                }
                // A target already dead gets no meteor; the charges are refilled.
                charges.SetValue(1);
                Summon(Target(dead, 0f));
                // Summoning at a target with 0 health leaves the count at MaxChargeCount, not at
                // the 1 it was set to.
                Assert.Equal(MeteorSummoner.MaxChargeCount, charges.GetValue<int>());
                // A living target of this client's, hit outside a projectile burst, gets its meteor at once.
                Summon(Target(near, 100f));
                // Starting from the refilled maximum, one meteor leaves one charge fewer.
                Assert.Equal(MeteorSummoner.MaxChargeCount - 1, charges.GetValue<int>());
                // Another client's target waits until its health shows the hit.
                remote = new GameObject("MeteorRemote", typeof(ZNetView));
                // An owner id different from this client's makes the target's ZDO belong to
                // another peer.
                remote.GetComponent<ZNetView>().GetZDO().SetOwner(12345);
                Character other = Target(remote, 100f);
                Summon(other);
                // One frame with health still at 100 leaves the count unchanged, so the meteor is
                // still waiting.
                Frames.Step();
                Assert.Equal(MeteorSummoner.MaxChargeCount - 1, charges.GetValue<int>());
                other.SetHealth(80f);
                // After health falls from 100 to 80, the next frame spends the second charge.
                Frames.Step();
                Assert.Equal(MeteorSummoner.MaxChargeCount - 2, charges.GetValue<int>());
            }
            finally
            {
                charges.SetValue(saved);
                // The remote ZDO's extra data is released by its id, and only when the remote
                // object was created and still has a ZDO.
                if (remote && remote.GetComponent<ZNetView>().GetZDO() is ZDO zdo) ZDOExtraData.Release(zdo.m_uid);
                foreach (GameObject gameObject in new[] { caster, dead, near, remote })
                    if (gameObject) Object.Destroy(gameObject);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
