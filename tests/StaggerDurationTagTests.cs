/*
 * Checks that ModifyStaggerDuration does not tag a character that is already staggering. Each
 * target goes through the private TagTarget call and then the private RPC_TagStaggerDuration
 * handler with a 3 second stagger, both reached by reflection. The static Tagged dictionary is
 * read directly, and its two entries are removed in the finally block so they don't reach later
 * tests.
 */
using System.Collections.Generic;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaggerDurationTagTests
    {
        [Fact]
        public void StaggeringTargetsAreNotTaggedAgain()
        {
            _ = StartedPlugin.Plugin;
            GameObject troll = new GameObject("StaggerTroll"), boar = new GameObject("StaggerBoar");
            // A static dictionary from character to stagger seconds, shared by every test in the
            // run.
            var tagged = (Dictionary<Character, float>)AccessTools.Field(typeof(ModifyStaggerDuration), "Tagged").GetValue(null);
            try
            {
                Character staggering = troll.AddComponent<Character>(), standing = boar.AddComponent<Character>();
                staggering.m_staggering = true;
                foreach (Character target in new[] { staggering, standing })
                {
                    AccessTools.Method(typeof(ModifyStaggerDuration), "TagTarget").Invoke(null, new object[] { target });
                    // Sender 0 and a 3 second stagger, given to both targets.
                    AccessTools.Method(typeof(ModifyStaggerDuration), "RPC_TagStaggerDuration").Invoke(null, new object[] { target, 0L, 3f });
                }
                Assert.False(tagged.ContainsKey(staggering));
                // Only the standing boar is tagged, with the 3 seconds it was sent.
                Assert.Equal(3f, tagged[standing]);
            }
            finally
            {
                // The characters are found again through their objects, since the locals are
                // scoped to the try block.
                tagged.Remove(troll.GetComponent<Character>());
                tagged.Remove(boar.GetComponent<Character>());
                Object.Destroy(troll);
                Object.Destroy(boar);
            }
        }
    }
}
