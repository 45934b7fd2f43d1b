using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RowingSpeedTests
    {
        [Fact]
        public void RowingForceGrowsWithSailingSpeedAndDaySailingOnlyByDay()
        {
            _ = StartedPlugin.Plugin;
            (Player local, EnvMan previous) = (Player.m_localPlayer, EnvMan.instance);
            ZNetView.m_initZDO = new ZDO();
            ZNetView.m_initZDO.Init(new ZDOID(4L, 1u), Vector3.zero);
            ZNetView.m_initZDO.SetOwner(ZDOMan.GetSessionID());
            GameObject world = new GameObject("RowingWorld"), boat = new GameObject("Karve", typeof(Rigidbody), typeof(ZNetView));
            Ship ship = boat.AddComponent<Ship>();
            Player rower = null;
            try
            {
                EnvMan env = world.AddComponent<EnvMan>();
                Rigidbody body = boat.GetComponent<Rigidbody>();
                rower = Player.m_localPlayer = new GameObject("Rower", typeof(CapsuleCollider)).AddComponent<Player>();
                EquipmentEffectCache.Store(rower, MagicEffectType.SailingSpeed, 20f);
                EquipmentEffectCache.Store(rower, MagicEffectType.DaySailingSpeed, 10f);
                ship.Forward();
                float Row(float dayFraction)
                {
                    env.m_smoothDayFraction = dayFraction;
                    body.linearVelocity = Vector3.zero;
                    ship.CustomFixedUpdate(0.02f);
                    return body.linearVelocity.z;
                }
                // Ashore, the rower's gear does nothing for the boat.
                Assert.Equal(1f, Row(0.5f), 3);
                ship.OnTriggerEnter(rower.GetComponent<Collider>());
                Assert.Equal(1.32f, Row(0.5f), 3);
                Assert.Equal(1.2f, Row(0.9f), 3);
            }
            finally
            {
                if (rower) ship.OnTriggerExit(rower.GetComponent<Collider>());
                Object.Destroy(world);
                Object.Destroy(boat);
                if (rower) Object.Destroy(rower.gameObject);
                (Player.m_localPlayer, EnvMan.instance) = (local, previous);
            }
        }
    }
}
