/*
 * Checks that the highest rune extraction power travels with an enchantment. It is written into
 * the item's saved magic data when a rune is built, survives a reload, moves onto gear when the
 * rune is etched, and survives socketing, failed tempering, crafting and set etching. Along the
 * way it widens the tempering range and appears in tooltips, and runes with no record count as
 * 110%. Reloads are imitated by copying the custom data into a new ItemData, etching drives a
 * RuneUI dialog with the local player swapped in, and the last test loads saved data that has null
 * entries.
 */
using System.Collections.Generic;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class RunePowerSerializationTests
    {
        /// <summary>
        /// Wraps the given effects in an Epic magic item saved onto a new ItemData; with no
        /// arguments the item is magic but has no effects.
        /// </summary>
        private static ItemDrop.ItemData Magic(params MagicItemEffect[] effects)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Epic, Effects = new List<MagicItemEffect>(effects) });
            return item;
        }

        // A copy of the item as it comes back from a save: the same custom data, read again.
        private static ItemDrop.ItemData Loaded(ItemDrop.ItemData item) =>
            new ItemDrop.ItemData { m_shared = item.m_shared, m_customData = new Dictionary<string, string>(item.m_customData) };

        // The local player, carrying both, etches the rune onto the gear at the rune dialog: over the enchantment
        // of that index, or, at -1, into the set rune's set. The rune is used up; the gear's magic is returned.
        private static MagicItem Etch(ItemDrop.ItemData gear, ItemDrop.ItemData rune, int index)
        {
            // Saved so the finally block restores the previous local player even if an assertion
            // fails.
            Player previous = Player.m_localPlayer;
            GameObject dialog = new GameObject("RuneUI", typeof(RectTransform)), character = new GameObject("EtchPlayer");
            try
            {
                Player player = Player.m_localPlayer = character.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                // Both items go into the inventory so the check below can see that the rune was
                // used up.
                player.m_inventory.GetAllItems().AddRange(new[] { gear, rune });
                RuneUI runes = dialog.AddComponent<RuneUI>();
                (runes.AvailableItems, runes.AvailableRunes) = (Chosen(dialog, gear), Chosen(dialog, rune));
                runes.EnchantmentDropdown = Ui.Child<TMP_Dropdown>(dialog, "Enchantment");
                // The index goes on the dropdown; a negative index also selects EtchSet mode on
                // the next line.
                runes.EnchantmentDropdown.value = index;
                runes.SelectMode(index < 0 ? "EtchSet" : "Etch");
                runes.OnMainButtonClicked();
                // The result is read only after a one-second step, so the etch must complete
                // within that time.
                Frames.Step(1f);
                // Only the gear remains, which shows the rune was consumed.
                Assert.Equal(new[] { gear }, player.m_inventory.GetAllItems());
                return gear.GetMagicItem();
            }
            finally
            {
                Object.Destroy(dialog);
                Object.Destroy(character);
                Player.m_localPlayer = previous;
            }
        }

        // A list in the dialog holding the one item, chosen.
        private static MultiSelectItemList Chosen(GameObject dialog, ItemDrop.ItemData item)
        {
            MultiSelectItemList list = Ui.Child<MultiSelectItemList>(dialog, "List");
            list.ListContainer = Ui.Child<RectTransform>(list.gameObject, "Rows");
            list.SetItems(new[] { new InventoryItemListElement { Item = item } });
            // Clicking the single row marks its item as chosen.
            list.ListContainer.GetComponentInChildren<MultiSelectItemListElement>().OnClicked();
            return list;
        }

        [Fact]
        public void ExtractionPowerIsSavedLoadedEtchedAndScalesTempering()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["PowerTest"] = new MagicItemEffectDefinition
            {
                Type = "PowerTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Epic = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            try
            {
                ItemDrop.ItemData source = Magic(new MagicItemEffect("PowerTest", 10));
                ItemDrop.ItemData rune = (ItemDrop.ItemData)AccessTools.Method(typeof(EnchantingUIController), "BuildEnchantedRune").Invoke(null, new object[] { source, 0, 1.5f });
                // The power is stored as a JSON field under the magic item's TypeID key.
                Assert.Contains("\"HighestRuneExtractionPower\":1.5", rune.m_customData[MagicItemComponent.TypeID]);

                // Reading from copied custom data shows the power comes from the saved text, not
                // from an object in memory.
                ItemDrop.ItemData loaded = Loaded(rune);
                MagicItemEffect effect = loaded.GetMagicItem().Effects[0];
                MagicItemEffectDefinition.ValueDef range = TemperData.GetTemperRange(loaded.GetMagicItem(), effect);
                // The Epic range 2–8 with step 1, at power 1.5, becomes 3–12 with step 1.5.
                Assert.Equal((3f, 12f, 1.5f), (range.MinValue, range.MaxValue, range.Increment));
                // The power 1.5 is shown as 150%.
                Assert.EndsWith("\n\nBest extraction power: 150%", loaded.GetTooltip());

                // Etched over the second enchantment of a piece of gear, the power goes with it into the save and the tempering preview.
                ItemDrop.ItemData gear = Magic(new MagicItemEffect("PowerOther", 4), new MagicItemEffect("PowerOther", 5));
                // Index 1 overwrites the second PowerOther effect with the rune's PowerTest effect
                // of value 15.
                Etch(gear, loaded, 1);
                // The power now sits in the gear's own saved data.
                Assert.Contains("\"HighestRuneExtractionPower\":1.5", gear.m_customData[MagicItemComponent.TypeID]);
                ItemDrop.ItemData etched = Loaded(gear);
                // The preview shows the etched 15 together with the scaled range 3–12, read from a
                // reloaded copy.
                Assert.Equal("+15 Armor [3-12]", new TemperData(etched, "PowerTest").GetTooltip());
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("PowerTest");
            }
        }

        [Fact]
        public void RunesFromBeforeThePowerRecordCountAsExtractedAtTheOldPower()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["LegacyPowerTest"] = new MagicItemEffectDefinition
            {
                Type = "LegacyPowerTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Epic = new MagicItemEffectDefinition.ValueDef { MinValue = 10, MaxValue = 20, Increment = 1 } }
            };
            try
            {
                ItemDrop.ItemData rune = RuneIcons.Rune("LegacyPowerTest", 1);
                // A rune built directly, not extracted, carries no power record.
                Assert.DoesNotContain("HighestRuneExtractionPower", rune.m_customData[MagicItemComponent.TypeID]);
                // A missing record is shown as 110%.
                Assert.EndsWith("Best extraction power: 110%", Loaded(rune).GetTooltip());
                ItemDrop.ItemData gear = Magic(new MagicItemEffect("LegacyPowerTest", 12));
                // Plain gear has no record: its range is the definition's own.
                Assert.Equal(20f, TemperData.GetTemperRange(gear.GetMagicItem(), gear.GetMagicItem().Effects[0]).MaxValue);
                // Etching over index 0 replaces the 12 with the rune's effect and brings the
                // default power along.
                MagicItem etched = Etch(gear, Loaded(rune), 0);
                MagicItemEffectDefinition.ValueDef range = TemperData.GetTemperRange(etched, etched.Effects[0]);
                // The range 10–20 at 110% becomes 11–22.
                Assert.Equal((11f, 22f), (range.MinValue, range.MaxValue));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("LegacyPowerTest");
            }
        }
            [Fact]
        public void SocketedRunesComeBackOutWithTheirPower()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["SocketPowerTest"] = new MagicItemEffectDefinition
            {
                Type = "SocketPowerTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Epic = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            // Saved because adding an ObjectDB below may replace the global instance; finally
            // restores it.
            ObjectDB objects = ObjectDB.instance;
            UnityEngine.GameObject world = new UnityEngine.GameObject("RuneWorld"), prefab = new UnityEngine.GameObject("EtchedRunestone_Epic");
            // The world is kept inactive while the ObjectDB is added, so its item list already
            // holds the rune prefab when it is activated.
            world.SetActive(false);
            try
            {
                // The prefab's item and every RuneStone share one SharedData taken from a test
                // rune.
                ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared = RuneIcons.Rune("SocketPowerTest", 1).m_shared;
                world.AddComponent<ObjectDB>().m_items.Add(prefab);
                world.SetActive(true);
                // Builds a runestone item tied to the registered prefab, holding a copy of the
                // given rune's magic data.
                ItemDrop.ItemData RuneStone(ItemDrop.ItemData rune) =>
                    new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab, m_customData = new Dictionary<string, string>(rune.m_customData) };
                ItemDrop.ItemData extracted = RuneStone((ItemDrop.ItemData)AccessTools.Method(typeof(EnchantingUIController), "BuildEnchantedRune")
                    .Invoke(null, new object[] { Magic(new MagicItemEffect("SocketPowerTest", 4)), 0, 1.5f }));
                ItemDrop.ItemData legacy = RuneStone(RuneIcons.Rune("SocketPowerTest", 1));

                // Two cases: an extracted rune expected at 150%, and a rune with no record
                // expected at the default 110%.
                foreach ((ItemDrop.ItemData rune, string power) in new[] { (extracted, "150%"), (legacy, "110%") })
                {
                    ItemDrop.ItemData gear = Magic();
                    // One socket on effectless gear, so index 0 is free for the shard.
                    gear.GetMagicItem().SocketCount = 1;
                    Assert.True(EpicLoot.ShardStones.ShardSocketManager.AddShard(gear, rune, 0));
                    // The shard is removed from a reloaded copy, so the power must have survived
                    // the save.
                    ItemDrop.ItemData returned = EpicLoot.ShardStones.ShardSocketManager.RemoveShard(Loaded(gear), 0);
                    Assert.EndsWith("Best extraction power: " + power, returned.GetTooltip());
                }
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("SocketPowerTest");
                UnityEngine.Object.Destroy(prefab);
                UnityEngine.Object.Destroy(world);
                ObjectDB.instance = objects;
            }
        }
            [Fact]
        public void FailedTemperingCraftingAndSetEtchingKeepTheEffectsPower()
        {
            _ = StartedPlugin.Plugin;
            MagicItemEffectDefinitions.AllDefinitions["CopyPowerTest"] = new MagicItemEffectDefinition
            {
                Type = "CopyPowerTest", DisplayText = "+{0} Armor",
                ValuesPerRarity = new MagicItemEffectDefinition.ValuesPerRarityDef { Epic = new MagicItemEffectDefinition.ValueDef { MinValue = 2, MaxValue = 8, Increment = 1 } }
            };
            try
            {
                ItemDrop.ItemData rune = (ItemDrop.ItemData)AccessTools.Method(typeof(EnchantingUIController), "BuildEnchantedRune")
                    .Invoke(null, new object[] { Magic(new MagicItemEffect("CopyPowerTest", 4)), 0, 1.5f });
                ItemDrop.ItemData gear = Magic(new MagicItemEffect("CopyPowerTest", 2));
                // The gear now carries the rune's effect and power 1.5.
                Etch(gear, Loaded(rune), 0);

                // A probability of 0 makes the roll fail.
                TemperData failed = new TemperData(Loaded(gear), "CopyPowerTest") { probability = 0 };
                failed.Roll();
                MagicItem tempered = failed.GetUpdatedMagicItem();
                // The maximum 8 × 1.5 = 12 still applies after the failed roll.
                Assert.Equal(12f, TemperData.GetTemperRange(tempered, tempered.Effects[0]).MaxValue);

                ItemDrop.ItemData crafted = new ItemDrop.ItemData();
                // The magic moves from a reloaded copy of the gear onto a fresh crafted item.
                global::EpicLoot.Crafting.TransferMagicalEffects.TransferMagicToCraftedItem(Loaded(gear), crafted);
                Assert.Contains("\"HighestRuneExtractionPower\":1.5", crafted.m_customData[MagicItemComponent.TypeID]);

                // An effectless Epic magic item with a set, used as the set rune.
                ItemDrop.ItemData setRune = Magic();
                setRune.GetMagicItem().SetID = "Sif";
                // Index -1 selects EtchSet, joining the reloaded gear into Sif.
                MagicItem joined = Etch(Loaded(gear), setRune, -1);
                // The set is joined and the maximum is still 12, so the power was kept.
                Assert.Equal(("Sif", 12f), (joined.SetID, TemperData.GetTemperRange(joined, joined.Effects[0]).MaxValue));
            }
            finally
            {
                MagicItemEffectDefinitions.AllDefinitions.Remove("CopyPowerTest");
            }
        }

        [Fact]
        public void AnItemSavedWithAnEmptyEffectOrSocketEntryStillLoads()
        {
            _ = StartedPlugin.Plugin;
            // An empty effect entry; an empty socket entry beside data another mod saved.
            foreach (string saved in new[] { "{\"Effects\":[null]}", "{\"OtherModData\":1,\"Sockets\":[null]}" })
            {
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                // The raw saved text is placed directly under the magic item key.
                item.m_customData[MagicItemComponent.TypeID] = saved;
                // GetMagicItem must still return an item despite the null entry.
                Assert.NotNull(item.GetMagicItem());
            }
        }
    }
}
