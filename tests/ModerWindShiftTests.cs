/*
 * Checks that the wind changes five times faster while the local player is aboard a ship and
 * carries a status effect named "GP_Moder" with the SailingPower attribute. The test drives
 * EnvMan's private UpdateWindTransition with a chosen time step and reads the wind intensity after
 * each step. The local player and the EnvMan instance are restored afterwards.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ModerWindShiftTests
    {
        [Fact]
        public void WindTurnsFiveTimesFasterWhileTheLocalShipsWindControlIsActive()
        {
            _ = StartedPlugin.Plugin;
            (Player local, EnvMan previous) = (Player.m_localPlayer, EnvMan.instance);
            GameObject world = new GameObject("WindWorld"), boat = new GameObject("Karve", typeof(Rigidbody), typeof(ZNetView));
            Ship ship = boat.AddComponent<Ship>();
            Player sailor = null;
            try
            {
                EnvMan env = world.AddComponent<EnvMan>();
                // The method is private, so it is fetched by reflection and invoked with the
                // elapsed seconds as its only argument.
                var transition = AccessTools.Method(typeof(EnvMan), "UpdateWindTransition");
                sailor = Player.m_localPlayer = new GameObject("Sailor", typeof(CapsuleCollider)).AddComponent<Player>();
                // Entering the ship's trigger puts the sailor aboard, which makes it the local
                // player's ship.
                ship.OnTriggerEnter(sailor.GetComponent<Collider>());
                // On board without wind control, a second of a five-second change is a fifth of it.
                env.SetTargetWind(Vector3.forward, 1f);
                transition.Invoke(env, new object[] { 1f });
                Assert.Equal(0.6f, env.GetWindIntensity(), 3);
                // Moder's power on the sailor makes the same second count five times.
                StatusEffect moder = ScriptableObject.CreateInstance<StatusEffect>();
                (moder.name, moder.m_attributes) = ("GP_Moder", StatusEffect.StatusAttribute.SailingPower);
                sailor.GetSEMan().m_statusEffects.Add(moder);
                env.SetTargetWind(Vector3.back, 0f);
                // With the power on, half a second counts as two and a half seconds of the
                // five-second change, which is half of it: going from 0.6 toward a target of 0,
                // that leaves 0.3.
                transition.Invoke(env, new object[] { 0.5f });
                Assert.Equal(0.3f, env.GetWindIntensity(), 3);
            }
            finally
            {
                // Leaves the ship before it is destroyed, and only when the sailor was actually
                // made.
                if (sailor) ship.OnTriggerExit(sailor.GetComponent<Collider>());
                Object.Destroy(world);
                Object.Destroy(boat);
                if (sailor) Object.Destroy(sailor.gameObject);
                (Player.m_localPlayer, EnvMan.instance) = (local, previous);
            }
        }
    }
}
