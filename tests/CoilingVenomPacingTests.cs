/*
 * Checks that a Character armed with CoiledVenom takes poison paced into fewer, larger ticks than
 * an ordinary one. A status effect named Poison is registered in a fresh ObjectDB so
 * AddPoisonDamage can find it, then the same 30 damage is given to a bitten and a plain character
 * and their poison effects are compared. The saved ObjectDB instance is restored at the end.
 */
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CoilingVenomPacingTests
    {
        [Fact]
        public void CoilingVenomPoisonLandsInThreeBeats()
        {
            _ = StartedPlugin.Plugin;
            ObjectDB objects = ObjectDB.instance;
            GameObject world = new GameObject("VenomWorld");
            Character bitten = new GameObject("Boar").AddComponent<Character>(), plain = new GameObject("Deer").AddComponent<Character>();
            try
            {
                SE_Poison poison = ScriptableObject.CreateInstance<SE_Poison>();
                poison.name = "Poison";
                world.AddComponent<ObjectDB>().m_StatusEffects.Add(poison);
                bitten.gameObject.AddComponent<CoiledVenom>().Armed = true;
                bitten.AddPoisonDamage(30f);
                plain.AddPoisonDamage(30f);
                SE_Poison Poison(Character character) => (SE_Poison)character.GetSEMan().GetStatusEffect(SEMan.s_statusEffectPoison);
                // 30 damage over three beats gives 10 per hit; the plain poison spreads it at 3
                // per hit.
                Assert.Equal((10f, 2.5f), (Poison(bitten).m_damagePerHit, Poison(bitten).m_ttl));
                Assert.Equal((3f, 0f), (Poison(plain).m_damagePerHit, Poison(plain).m_ttl));
                // A weaker dose does not restart the poison, so it is not paced again.
                Poison(bitten).UpdateStatusEffect(0.5f);
                bitten.AddPoisonDamage(6f);
                Assert.Equal((10f, 2.5f), (Poison(bitten).m_damagePerHit, Poison(bitten).m_ttl));
            }
            finally
            {
                Object.Destroy(bitten.gameObject);
                Object.Destroy(plain.gameObject);
                Object.Destroy(world);
                ObjectDB.instance = objects;
            }
        }
    }
}
