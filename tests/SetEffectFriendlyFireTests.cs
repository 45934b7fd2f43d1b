/*
 * Checks that three set effects skip creatures on the owner's faction. The KineticQuake and
 * ShieldThrow hit tests return false for a Players-faction character and true for an AnimalsVeg
 * one. The frost cone's trigger records only the hostile character. Each target is created with a
 * SphereCollider, so its Collider can be passed in.
 */
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SetEffectFriendlyFireTests
    {
        [Fact]
        public void SetEffectsSpareCreaturesFriendlyToTheirOwner()
        {
            _ = StartedPlugin.Plugin;
            GameObject hero = new GameObject("Hero"), cone = new GameObject("FrostCone"), friend = new GameObject("Dverger", typeof(SphereCollider)), foe = new GameObject("Greyling", typeof(SphereCollider));
            try
            {
                Player player = hero.AddComponent<Player>();
                player.m_faction = Character.Faction.Players;
                friend.AddComponent<Character>().m_faction = Character.Faction.Players;
                foe.AddComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
                Collider ally = friend.GetComponent<Collider>(), enemy = foe.GetComponent<Collider>();
                Assert.False(KineticQuake.HitCharacter(player, ally));
                Assert.True(KineticQuake.HitCharacter(player, enemy));
                Assert.False(ShieldThrow.HitCharacter(player, ally));
                Assert.True(ShieldThrow.HitCharacter(player, enemy));
                FrostAOEDamageController frost = cone.AddComponent<FrostAOEDamageController>();
                // Sets the frost controller's private owner field by reflection, so the trigger
                // has a player whose faction it compares against.
                Traverse.Create(frost).Field("_player").SetValue(player);
                frost.OnTriggerEnter(ally);
                frost.OnTriggerEnter(enemy);
                // Colliders holds the Character components that entered, not the colliders
                // themselves.
                Assert.Equal(new[] { foe.GetComponent<Character>() }, frost.Colliders);
            }
            finally
            {
                foreach (GameObject each in new[] { hero, cone, friend, foe }) Object.Destroy(each);
            }
        }
    }
}
