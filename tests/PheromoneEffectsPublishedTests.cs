/*
 * A boar repellent SE_Stats targeting a Boar prefab is registered in a new ObjectDB and given to
 * the local player. After a simulated second and a half, the player's ZDO carries the potion's
 * name hash under PheromonePotions.EffectsKey. A second player whose ZDO has another owner
 * receives the same value, and a boar's MonsterAI flee check must be false for that player before
 * the value is set and true after.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>PheromoneEffectsPublished and PheromoneChecks: a player's pheromones reach other clients' checks.</summary>
    public class PheromoneEffectsPublishedTests
    {
        [Fact]
        public void PublishedPheromonesCountInOtherClientsChecks()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB db, ZDOMan objects, Player local) = (ObjectDB.instance, ZDOMan.instance, Player.m_localPlayer);
            new ZDOMan(64);
            GameObject prefabs = new GameObject("PheromonePrefabs"), dbObject = new GameObject("PheromoneDB");
            GameObject hero = new GameObject("PheromoneHero", typeof(ZNetView)), peer = new GameObject("PheromonePeer", typeof(ZNetView)), beast = new GameObject("PheromoneBoar");
            // The prefab holder is inactive, so components added to the Boar prefab under it do
            // not wake up as a live creature.
            prefabs.SetActive(false);
            try
            {
                GameObject boarPrefab = new GameObject("Boar");
                boarPrefab.transform.SetParent(prefabs.transform);
                boarPrefab.AddComponent<Character>().m_name = "$enemy_boar";
                SE_Stats potion = ScriptableObject.CreateInstance<SE_Stats>();
                (potion.name, potion.m_category, potion.m_pheromoneTarget, potion.m_pheromoneFlee) = ("Potion_BoarRepellent", "pheromones", boarPrefab, true);
                dbObject.AddComponent<ObjectDB>().m_StatusEffects.Add(potion);
                Player me = hero.AddComponent<Player>();
                Player.m_localPlayer = me;
                me.GetSEMan().AddStatusEffect(potion);

                // Within a second the local player publishes its pheromones on its ZDO.
                Frames.Step(1.5f);
                // The empty default is what GetString returns when nothing has been published.
                string published = me.m_nview.GetZDO().GetString(PheromonePotions.EffectsKey, "");
                Assert.Equal(potion.NameHash().ToString(), published);

                // Another client's player: a boar here sees its pheromones once it has published them.
                Player them = peer.AddComponent<Player>();
                // The other owner id makes this player count as another client's rather than the
                // local one.
                them.m_nview.GetZDO().SetOwnerInternal(4711L);
                beast.AddComponent<Character>().m_name = "$enemy_boar";
                MonsterAI boar = beast.AddComponent<MonsterAI>();
                Assert.False(boar.PheromoneFleeCheck(them));
                them.m_nview.GetZDO().Set(PheromonePotions.EffectsKey, published);
                Assert.True(boar.PheromoneFleeCheck(them));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hero, peer })
                    if (gameObject.GetComponent<ZNetView>().GetZDO() is { } zdo) ZDOExtraData.Release(zdo.m_uid);
                foreach (GameObject gameObject in new[] { prefabs, dbObject, hero, peer, beast }) Object.Destroy(gameObject);
                (ObjectDB.instance, ZDOMan.instance, Player.m_localPlayer) = (db, objects, local);
            }
        }
    }
}
