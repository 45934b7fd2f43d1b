using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using EpicLoot;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class EnchantmentMigrationTests : IDisposable
    {
        private const string Live = "MigrationTestLiveEffect";
        private readonly (ZNet, ZDOMan, ZNetScene, ObjectDB, ZoneSystem, DungeonDB, string) previous =
            (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, ZoneSystem.instance, DungeonDB.instance, Utils.m_saveDataPath);
        private readonly GameObject prefabs = new GameObject("MigrationPrefabs"), world = new GameObject("MigrationWorld");
        private readonly ZNet server;
        private readonly ZDO chest;
        private readonly byte[] saved;
        private readonly int valueAt;
        private readonly string report;

        // A dedicated server's world with one chest holding a sword whose ModifyDamage has nothing to act on: the sword deals no damage.
        public EnchantmentMigrationTests()
        {
            _ = StartedPlugin.Plugin;
            Utils.m_saveDataPath = Path.Combine(Path.GetTempPath(), "enchantment-migration-" + Guid.NewGuid().ToString("N"));
            report = Path.Combine(Utils.m_saveDataPath, "report.json");
            Directory.CreateDirectory(Path.GetDirectoryName(EnchantmentMigration.RequestPath));
            prefabs.SetActive(false);
            world.SetActive(false);
            GameObject sword = new GameObject("MigrationSword");
            sword.transform.SetParent(prefabs.transform);
            sword.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            (server = world.AddComponent<ZNet>()).m_isDedicated = true;
            world.AddComponent<ObjectDB>().m_items.Add(sword);
            world.AddComponent<ZNetScene>();
            world.AddComponent<ZoneSystem>();
            world.AddComponent<DungeonDB>();
            world.SetActive(true);
            MagicItemEffectDefinitions.AllDefinitions[Live] = new MagicItemEffectDefinition { Type = Live, ValuesPerRarity = new() { Magic = new() { MinValue = 3, MaxValue = 3 } } };
            chest = new ZDOMan(64).CreateNewZDO(Vector3.zero, "piece_chest_wood".GetStableHashCode());
            ZDOExtraData.Release(chest.m_uid);
            chest.Persistent = true;
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.ModifyDamage, 10) } });
            // The chest's saved items in the game's layout that the repair reads: inventory version and item count; the
            // item's stack, three bytes, its flags (prefab, custom data), prefab, custom data and a last byte.
            ZPackage items = new ZPackage();
            items.Write(109);
            items.Write((ushort)1);
            items.Write(1);
            foreach (byte value in new byte[] { 0, 0, 0, 64 | 128 })
                items.Write(value);
            items.Write("MigrationSword".GetStableHashCode());
            items.Write(1);
            items.Write(MagicItemComponent.TypeID);
            valueAt = items.GetPos();
            items.Write(item.m_customData[MagicItemComponent.TypeID]);
            items.Write((byte)0);
            chest.Set(ZDOVars.s_items, saved = items.GetArray());
        }

        public void Dispose()
        {
            ZDOExtraData.Release(chest.m_uid);
            MagicItemEffectDefinitions.AllDefinitions.Remove(Live);
            Object.Destroy(world);
            Object.Destroy(prefabs);
            Directory.Delete(Utils.m_saveDataPath, true);
            (ZNet.instance, ZDOMan.instance, ZNetScene.instance, ObjectDB.instance, ZoneSystem.instance, DungeonDB.instance, Utils.m_saveDataPath) = previous;
        }

        // Asks for a run and starts the server as the game does; true when OpenServer ran.
        private bool Open(string mode)
        {
            File.WriteAllText(EnchantmentMigration.RequestPath, new JObject { ["mode"] = mode, ["report"] = report }.ToString());
            server.m_isServer = false;
            server.OpenServer();
            return server.m_isServer;
        }

        private JObject Report => File.Exists(report) ? JObject.Parse(File.ReadAllText(report)) : new JObject();

        [Fact]
        public void ApplyRerollsTheDeadAffixOfASavedChestItemBeforeTheServerOpens()
        {
            Chainloader.PluginInfos[PluginIds.ServerCharacters] = new PluginInfo { Metadata = new BepInPlugin(PluginIds.ServerCharacters, "ServerCharacters", "1.4.17") };
            uint saves = SaveSystem.GetSaveNumber();
            try
            {
                Assert.True(Open("apply"), Report.ToString());
                Assert.Equal("applied", (string)Report["status"]);
                Assert.Equal(saves + 1, SaveSystem.GetSaveNumber());
                // The chest's record now carries the rerolled affix where the old one was.
                ZPackage stored = new ZPackage(chest.GetByteArray(ZDOVars.s_items));
                stored.SetPos(valueAt);
                ItemDrop.ItemData loaded = new ItemDrop.ItemData { m_customData = { [MagicItemComponent.TypeID] = stored.ReadString() } };
                MagicItemEffect effect = Assert.Single(loaded.GetMagicItem().Effects);
                Assert.Equal((Live, 3f), (effect.EffectType, effect.EffectValue));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(PluginIds.ServerCharacters);
            }
        }

        [Fact]
        public void GateRunsOnlyOnADedicatedServerAndKeepsItClosedWhileTheCharacterSavesAreElsewhere()
        {
            // A hosted game opens at once and leaves the request for the dedicated server.
            server.m_isDedicated = false;
            Assert.True(Open("apply"));
            Assert.Empty(Report);
            server.m_isDedicated = true;
            // Without ServerCharacters an apply writes nothing, keeps the request and the server closed.
            Assert.False(Open("apply"));
            Assert.Equal("blocked", (string)Report["status"]);
            Assert.Equal("characters: without ServerCharacters the character saves are not on this server", (string)Report["before"]["blockers"][0]);
            Assert.True(File.Exists(EnchantmentMigration.RequestPath));
            // A dry run completes anyway: it reports the planned reroll, changes nothing and lets the server open.
            Assert.True(Open("dry-run"));
            Assert.Equal(Live, (string)Report["before"]["repairs"][0]["new"]);
            Assert.False(File.Exists(EnchantmentMigration.RequestPath));
            Assert.Equal(saved, chest.GetByteArray(ZDOVars.s_items));
        }
    }
}
