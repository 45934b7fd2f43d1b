/*
 * Saves a player with PvP on, then off, and loads each save into a second player set to the
 * opposite state, expecting the saved choice. For each loaded player, an InventoryGui is shown and
 * its pvp toggle must match. Finally, a package holding only an int 0 must leave a player's PvP
 * state as it was.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PvpPersistenceTests
    {
        [Fact]
        public void PvpChoiceIsSavedWithThePlayerRestoredOnLoadAndShownInTheInventory()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject world = new GameObject("PvpWorld");
            try
            {
                Player Spawn(string name)
                {
                    // Each spawn gets a ZDO assigned to m_initZDO before its ZNetView is added.
                    // The ID's second part is the name length, so "Viking" and "Viking again"
                    // differ.
                    ZNetView.m_initZDO = new ZDO();
                    ZNetView.m_initZDO.Init(new ZDOID(9L, (uint)name.Length), Vector3.zero);
                    GameObject body = new GameObject(name, typeof(ZNetView));
                    body.transform.SetParent(world.transform);
                    return body.AddComponent<Player>();
                }
                foreach (bool pvp in new[] { true, false })
                {
                    Player before = Spawn("Viking"), after = Spawn("Viking again");
                    // The two players start in opposite states, so the assertion passes only if
                    // Load sets the value.
                    before.SetPVP(pvp);
                    after.SetPVP(!pvp);
                    ZPackage saved = new ZPackage();
                    before.Save(saved);
                    after.Load(new ZPackage(saved.GetArray()));
                    Assert.Equal(pvp, after.IsPVPEnabled());
                    // The inventory's toggle shows the loaded choice.
                    InventoryGui gui = world.AddComponent<InventoryGui>();
                    gui.m_pvp = new GameObject("pvp").AddComponent<Toggle>();
                    gui.m_pvp.transform.SetParent(world.transform);
                    // The toggle starts opposite and is set without notification, so only Show can
                    // bring it into line.
                    gui.m_pvp.SetIsOnWithoutNotify(!pvp);
                    Player.m_localPlayer = after;
                    gui.Show(null);
                    Assert.Equal(pvp, gui.m_pvp.isOn);
                    Object.Destroy(gui);
                }
                // A player saved before this version keeps the state it loaded with.
                Player old = Spawn("Old");
                old.SetPVP(true);
                ZPackage empty = new ZPackage();
                // The package holds just an int 0 with nothing after it.
                empty.Write(0);
                old.Load(new ZPackage(empty.GetArray()));
                Assert.True(old.IsPVPEnabled());
            }
            finally
            {
                Object.Destroy(world);
                Player.m_localPlayer = local;
            }
        }
    }
}
