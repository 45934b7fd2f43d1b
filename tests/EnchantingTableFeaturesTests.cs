/*
 * Checks that enchanting tables get default upgrade levels only where a level is missing.
 * ServerLoadWorld fills in saved table ZDOs and leaves other prefabs alone. A live table is filled
 * on its next update only if this client owns its ZDO.
 */
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantingTableFeaturesTests
    {
        [Fact]
        public void SavedAndTakenOverTablesGetTheirMissingUpgradeLevelsOnly()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects) = (ZNet.instance, ZDOMan.instance);
            GameObject world = new GameObject("TableWorld");
            GameObject mine = null, theirs = null;
            try
            {
                // The test builds its own ZDOMan and ZNet, and the instances saved above are put
                // back in finally.
                ZDOMan manager = new ZDOMan(64);
                ZNet server = world.AddComponent<ZNet>();
                // A saved table with one level chosen, and a chest.
                ZDO saved = manager.CreateNewZDO(Vector3.zero, "piece_enchantingtable".GetStableHashCode());
                ZDO chest = manager.CreateNewZDO(Vector3.one, "piece_chest".GetStableHashCode());
                saved.Set("el.et.v1.Enchant", 3);
                server.ServerLoadWorld();
                // Missing Sacrifice and Convert get 2 and 1, while the chosen Enchant keeps its 3.
                Assert.Equal((2, 1, 3), (saved.GetInt("el.et.v1.Sacrifice", -1), saved.GetInt("el.et.v1.Convert", -1), saved.GetInt("el.et.v1.Enchant", -1)));
                // -1 is the GetInt default, so here it means the chest got no key.
                Assert.Equal(-1, chest.GetInt("el.et.v1.Sacrifice", -1));

                // A table this client owns is filled on its next update; another peer's is not.
                GameObject Table(string name)
                {
                    GameObject table = new GameObject(name);
                    // The table is built inactive, so both components are in place before
                    // activation starts them.
                    table.SetActive(false);
                    table.AddComponent<ZNetView>();
                    table.AddComponent<EnchantingTable>();
                    return table;
                }
                (mine, theirs) = (Table("piece_enchantingtable"), Table("piece_enchantingtable"));
                mine.SetActive(true);
                theirs.SetActive(true);
                // Another owner id makes this table's ZDO belong to another peer.
                theirs.GetComponent<ZNetView>().GetZDO().SetOwner(4711L);
                Frames.Step();
                Assert.Equal(1, mine.GetComponent<ZNetView>().GetZDO().GetInt("el.et.v1.Augment", -1));
                Assert.Equal(-1, theirs.GetComponent<ZNetView>().GetZDO().GetInt("el.et.v1.Augment", -1));
            }
            finally
            {
                // mine and theirs stay null if the test fails before they are made.
                foreach (GameObject gone in new[] { world, mine, theirs })
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance) = (net, objects);
            }
        }
    }
}
