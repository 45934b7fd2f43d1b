/*
 * Checks a Smelter on an object named piece_bathtub while the world generator reports the
 * Ashlands. Adding wood returns true, but the wood stays in the inventory and the stored fuel
 * stays 0. The wood menu is empty and unusable, and hovering shows only the name. Destroying the
 * tub while another peer owns its ZDO sets the stored fuel to zero. With the biome set to Meadows,
 * a second bathtub shows the name with its fuel count. The world generator and ZDOMan are replaced
 * and restored.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AshlandsHotTubsTests
    {
        [Fact]
        public void AnAshlandsBathtubStaysHotAndRefusesWood()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, WorldGenerator generator) = (ZDOMan.instance, WorldGenerator.instance);
            GameObject ashTub = new GameObject("piece_bathtub"), meadowTub = new GameObject("piece_bathtub"), wood = new GameObject("Wood");
            Player player = new GameObject("TubPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                // The biome is set on a fresh world generator instead of generated terrain. It is
                // switched to Meadows later for the second tub.
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.AshLands };
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                ItemDrop fuel = wood.AddComponent<ItemDrop>();
                fuel.m_itemData.m_shared.m_name = "$item_wood";
                player.m_inventory.AddItem(fuel.m_itemData.Clone());
                // Each tub gets a ZNetView for its ZDO and a wood switch parented under it. That
                // switch is passed to the fuel, menu and hover calls below.
                Smelter Tub(GameObject tub)
                {
                    tub.AddComponent<ZNetView>();
                    Smelter smelter = tub.AddComponent<Smelter>();
                    (smelter.m_name, smelter.m_fuelItem, smelter.m_addWoodSwitch) = ("Hot tub", fuel, new GameObject("TubWood").AddComponent<Switch>());
                    smelter.m_addWoodSwitch.transform.SetParent(tub.transform);
                    return smelter;
                }
                Smelter hot = Tub(ashTub);
                // In the Ashlands: wood is refused, its menu is empty and the hover shows just the name.
                Assert.True(hot.OnAddFuel(hot.m_addWoodSwitch, player, player.m_inventory.GetAllItems()[0]));
                Assert.Equal(0f, ashTub.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel));
                Assert.Equal(1, player.m_inventory.CountItems("$item_wood"));
                Assert.True(hot.TryGetItems(player, hot.m_addWoodSwitch, out var items) && items.Count == 0);
                Assert.False(hot.CanUseItems(player, hot.m_addWoodSwitch, true));
                Assert.Equal("Hot tub", hot.OnHoverAddFuel());
                // Destroyed on another peer's watch, it leaves no wood behind.
                ZDO zdo = ashTub.GetComponent<ZNetView>().GetZDO();
                zdo.Set(ZDOVars.s_fuel, 5f);
                // Raising the owner ID by one makes the ZDO owned by a peer other than this one
                // before OnDestroyed runs, with 5 fuel stored.
                zdo.SetOwner(zdo.GetOwner() + 1);
                hot.OnDestroyed();
                Assert.Equal(0f, zdo.GetFloat(ZDOVars.s_fuel));
                // A bathtub elsewhere burns wood as usual.
                WorldGenerator.instance.m_biome = Heightmap.Biome.Meadows;
                Smelter plain = Tub(meadowTub);
                // Outside the Ashlands the hover adds the fuel count out of m_maxFuel, 0 here
                // since no wood was added.
                Assert.Equal("Hot tub (0/" + plain.m_maxFuel + ")", plain.OnHoverAddFuel());
            }
            finally
            {
                foreach (GameObject gone in new[] { ashTub, meadowTub, wood, player.gameObject })
                    Object.Destroy(gone);
                (ZDOMan.instance, WorldGenerator.instance) = (objects, generator);
            }
        }
    }
}
