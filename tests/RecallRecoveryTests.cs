/*
 * Checks that a thrown item carrying the RecallWeapon magic effect is put back in the cell it was
 * thrown from. Throw places a rare spear at (0,0), sets up a projectile with it as the spawn item,
 * and then removes it from the inventory. First the player is saved mid-flight, and one
 * Frames.Step returns the spear. Then a second spear's projectile is removed through
 * ZNetScene.Destroy, and the next step returns that one. RecallRecovery.Forget runs in finally
 * along with restoring the session ID and globals.
 */
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RecallRecoveryTests
    {
        [Fact]
        public void AThrownRecallWeaponComesBackToItsCell()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, long session, ZNetScene scene, Game previousGame, Player local) = (ZDOMan.instance, ZDOMan.GetSessionID(), ZNetScene.instance, Game.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RecallWorld");
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                world.AddComponent<Game>();
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                // Gives the player an ID of 4242.
                Traverse.Create(player).Field("m_playerID").SetValue(4242L);
                // A 3x1 inventory; (0,0) is the cell each spear returns to.
                player.m_inventory = new Inventory("Inventory", null, 3, 1);
                ItemDrop.ItemData Throw(string name)
                {
                    ItemDrop.ItemData spear = new ItemDrop.ItemData { m_gridPos = new Vector2i(0, 0) };
                    (spear.m_shared.m_name, spear.m_shared.m_maxStackSize) = (name, 1);
                    spear.SaveMagicItem(new MagicItem { Rarity = ItemRarity.Rare, Effects = { new MagicItemEffect(MagicEffectType.RecallWeapon, 1f) } });
                    // Added straight to the item list at its set grid position (0,0).
                    player.m_inventory.GetAllItems().Add(spear);
                    Projectile projectile = new GameObject("Thrown " + name, typeof(ZNetView)).AddComponent<Projectile>();
                    projectile.transform.SetParent(world.transform);
                    projectile.m_spawnItem = spear;
                    projectile.Setup(player, Vector3.forward, 0f, new HitData(), spear, null);
                    // Removed after Setup, so the flying spear is in no inventory.
                    player.m_inventory.RemoveItem(spear);
                    return spear;
                }
                // Saving while the spear flies keeps it for the player; the next frame puts it back in its cell.
                Throw("$item_spear_flint");
                player.Save(new ZPackage());
                // Just after Save the cell is still empty, because the return waits for a frame.
                Assert.Null(player.m_inventory.GetItemAt(0, 0));
                Frames.Step();
                Assert.Equal("$item_spear_flint", player.m_inventory.GetItemAt(0, 0)?.m_shared.m_name);
                // A flying spear whose projectile is removed from the world comes back the same way.
                player.m_inventory.RemoveItem(player.m_inventory.GetItemAt(0, 0));
                Throw("$item_spear_bronze");
                // The projectile is found by the name Throw gave it.
                ZNetScene.instance.Destroy(GameObject.Find("Thrown $item_spear_bronze"));
                Frames.Step();
                Assert.Equal("$item_spear_bronze", player.m_inventory.GetItemAt(0, 0)?.m_shared.m_name);
            }
            finally
            {
                RecallRecovery.Forget();
                Object.Destroy(world);
                // The private static session ID is written back through Traverse.
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZDOMan.instance, ZNetScene.instance, Game.instance, Player.m_localPlayer) = (objects, scene, previousGame, local);
            }
        }
    }
}
