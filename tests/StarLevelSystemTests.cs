/*
 * Checks that a creature's taming hover text names its species from the star-level creature cache,
 * so a modifier prefix added to its name stays out. A boar with a networked view, a Character and
 * a Tameable is put partway into taming. Before it is cached its own name is shown; after caching,
 * changing its name to a prefixed one still shows the plain species.
 */
using UnityEngine;
using Xunit;
using LazyCache = global::StarLevelSystem.Data.CompositeLazyCache;

namespace EpicLootProgressionFix.Tests
{
    public class StarLevelSystemTests
    {
        [Fact]
        public void TamingProgressNamesTheSpeciesFromTheCreatureCache()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject boar = null;
            try
            {
                new ZDOMan(64);
                boar = new GameObject("Boar", typeof(ZNetView));
                Character character = boar.AddComponent<Character>();
                Tameable animal = boar.AddComponent<Tameable>();
                // One second into taming, so taming is in progress while the tameness still reads
                // 0%.
                animal.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, animal.m_tamingTime - 1f);
                // A creature the cache doesn't name keeps its own name.
                character.m_name = "$enemy_boar";
                Assert.Equal("$enemy_boar ( $hud_tameness 0%, $hud_tameinprogress )", animal.GetHoverText());
                // Once cached, a modifier's prefix on its name stays out of the species name.
                LazyCache.GetAndSetLocalCache(character);
                character.m_name = "$sls_fiery $enemy_boar";
                Assert.Equal("$enemy_boar ( $hud_tameness 0%, $hud_tameinprogress )", animal.GetHoverText());
            }
            finally
            {
                if (boar)
                {
                    // Releases the extra data held for this ZDO id before the object is destroyed
                    // right away.
                    ZDOExtraData.Release(boar.GetComponent<ZNetView>().GetZDO().m_uid);
                    Object.DestroyImmediate(boar);
                }
                ZDOMan.instance = objects;
            }
        }
    }
}
