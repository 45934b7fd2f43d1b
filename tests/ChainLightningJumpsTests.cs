/*
 * Exercises the chain lightning effect. With no prefab in the scene, triggering spawns nothing.
 * Once a ChainLightning prefab is registered, one strike appears at the target, owned by the
 * caster, with damage and chain chance taken from the stored effect value. A physics step then
 * shows that a strike's start chance goes back to that stored chance. Every spawned strike is
 * destroyed and the scene instance is put back.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChainLightningJumpsTests
    {
        /// <summary>
        /// Finds spawned strikes by leaving out the prefab itself, which is named exactly
        /// ChainLightning. Unity gives instantiated copies a different name.
        /// </summary>
        private static Aoe[] Strikes() => System.Array.FindAll(Object.FindObjectsByType<Aoe>(FindObjectsSortMode.None), aoe => aoe.name != "ChainLightning");

        [Fact]
        public void ChainLightningStrikesTheTargetAndKeepsItsChainChance()
        {
            _ = StartedPlugin.Plugin;
            ZNetScene scene = ZNetScene.instance;
            GameObject world = new GameObject("ChainWorld"), stocked = new GameObject("ChainScene"), prefab = new GameObject("ChainLightning");
            Player player = new GameObject("Caster").AddComponent<Player>();
            Character target = new GameObject("Draugr").AddComponent<Character>();
            try
            {
                // Without the prefab there is no strike.
                world.AddComponent<ZNetScene>();
                ChainLightning.TriggerChainLightningEffect(target, player);
                Assert.Empty(Strikes());
                prefab.AddComponent<Aoe>().m_damage.m_lightning = 10f;
                // The holder stays inactive while the prefab list is filled, so the scene
                // component's Awake runs only at SetActive(true), with the prefab already
                // registered.
                stocked.SetActive(false);
                stocked.AddComponent<ZNetScene>().m_prefabs.Add(prefab);
                stocked.SetActive(true);
                target.transform.position = new Vector3(3f, 0f, 4f);
                // A stored value of 2 turns the prefab's lightning of 10 into 20 and gives a chain
                // chance of 0.8, as the next assertions show.
                EquipmentEffectCache.Store(player, MagicEffectType.ChainLightning, 2f);
                ChainLightning.TriggerChainLightningEffect(target, player);
                Aoe strike = Assert.Single(Strikes());
                Assert.Equal((new Vector3(3f, 0f, 4f), 20f, 0.8f), (strike.transform.position, strike.m_damage.m_lightning, strike.m_chainChance));
                Assert.Same(player, strike.m_owner);
                // Each jump starts again from the stored chain chance.
                (strike.m_chainStartChance, strike.m_chainObj) = (0.3f, prefab);
                // The start chance was lowered to 0.3 and the chain pointed at the prefab, so one
                // step shows it set back to 0.8.
                strike.CustomFixedUpdate(0.02f);
                Assert.Equal(0.8f, strike.m_chainStartChance);
            }
            finally
            {
                foreach (Aoe strike in Strikes()) Object.Destroy(strike.gameObject);
                foreach (GameObject made in new[] { world, stocked, prefab, player.gameObject, target.gameObject }) Object.Destroy(made);
                ZNetScene.instance = scene;
            }
        }
    }
}
