/*
 * Checks that a creature killed by a blow leaves the world within a frame with nothing logged. It
 * also checks that a creature whose death is stopped by another mod's throwing postfix on
 * CharacterDrop.OnDeath is still removed. In that case a warning names the creature, its position
 * and the exception. Console output is captured in a StringWriter, and the patch, console and
 * singletons are restored afterwards.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class InterruptedDeathsTests
    {
        /// <summary>
        /// Used as a postfix that always throws.
        /// </summary>
        private static void FailingDropMod() => throw new InvalidOperationException("A drop mod failed.");

        [Fact]
        public void AKilledCreatureLeavesTheWorldAndOneWhoseDeathStoppedIsRemovedWithAWarning()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, TextWriter console) = (ZNetScene.instance, ZDOMan.instance, System.Console.Out);
            GameObject world = new GameObject("DeathWorld");
            Harmony faulty = new Harmony("DeathWorldFault");
            StringWriter log = new StringWriter();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                // Console output is redirected so that the warning text can be asserted.
                System.Console.SetOut(log);
                // A kill by a blow.
                bool Gone(string name)
                {
                    Character character = new GameObject(name, typeof(ZNetView), typeof(CharacterDrop)).AddComponent<Character>();
                    // 20 slash is enough to kill a fresh character.
                    character.Damage(new HitData { m_damage = { m_slash = 20f } });
                    // Unity destroys objects at the end of a frame, and the destroyed character
                    // then compares equal to null.
                    Frames.Step();
                    return character == null;
                }
                Assert.True(Gone("Boar"));
                // A normal kill logs no removal.
                Assert.DoesNotContain("Removed", log.ToString());
                // Another mod's failing drop patch stops the death before the world removes the creature.
                faulty.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath)), postfix: new HarmonyMethod(typeof(InterruptedDeathsTests), nameof(FailingDropMod)));
                Assert.True(Gone("Neck"), log.ToString());
                Assert.Contains("Removed Neck at (0.00, 0.00, 0.00): its death stopped before it left the world (InvalidOperationException: A drop mod failed.).", log.ToString());
            }
            finally
            {
                System.Console.SetOut(console);
                // Unpatched before the world is destroyed, so later tests see the original
                // OnDeath.
                faulty.UnpatchSelf();
                Object.Destroy(world);
                (ZNetScene.instance, ZDOMan.instance) = (scene, objects);
            }
        }
    }
}
