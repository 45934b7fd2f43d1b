/*
 * Checks that a Character added to an object named Gjall(Clone) takes the GjallBaseMass setting as
 * both its original mass and its rigidbody mass. A Character on Troll(Clone) keeps the rigidbody's
 * 20, with an original mass of 0. The setting is restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class GjallMassTests
    {
        [Fact]
        public void GjallSpawnsWithTheConfiguredMass()
        {
            _ = StartedPlugin.Plugin;
            float setting = Plugin.GjallBaseMass.Value;
            GameObject gjall = new GameObject("Gjall(Clone)", typeof(Rigidbody)), troll = new GameObject("Troll(Clone)", typeof(Rigidbody));
            try
            {
                Plugin.GjallBaseMass.Value = 250f;
                // Both start at 20, so the 250 can only come from the setting.
                gjall.GetComponent<Rigidbody>().mass = troll.GetComponent<Rigidbody>().mass = 20f;
                // Both objects are active, so adding the components runs their Awake at once and
                // the checks need no further call.
                Character spawned = gjall.AddComponent<Character>(), other = troll.AddComponent<Character>();
                Assert.Equal((250f, 250f), (spawned.m_originalMass, gjall.GetComponent<Rigidbody>().mass));
                Assert.Equal((0f, 20f), (other.m_originalMass, troll.GetComponent<Rigidbody>().mass));
            }
            finally
            {
                Plugin.GjallBaseMass.Value = setting;
                Object.Destroy(gjall);
                Object.Destroy(troll);
            }
        }
    }
}
