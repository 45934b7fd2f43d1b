/*
 * Checks the fermenter hover text and use. An empty barrel with no roof names the missing roof in
 * its title and prompt, adds a bulk hint that no nearby barrel can take a base, and takes nothing
 * when used. A fermenting barrel keeps the game's title. The world is a bare network setup whose
 * singletons and session ID are saved first and restored in finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BulkFermentingTests
    {
        [Fact]
        public void AnEmptyBarrelShowsWhyItCannotTakeABaseAndAFermentingOneKeepsTheGameText()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            long session = ZDOMan.GetSessionID();
            GameObject world = new GameObject("FermentWorld"), empty = new GameObject("FermentEmpty"), busy = new GameObject("FermentBusy");
            try
            {
                // Constructing these installs them as current instances; finally puts the saved
                // ones back.
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNetScene>();
                world.AddComponent<ZNet>().m_netTime = 1000;
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                player.m_playerID = 7;
                // The roof check starts at the barrel's own transform, and nothing is built above
                // it, so each barrel counts as under open sky.
                Fermenter Barrel(GameObject body)
                {
                    body.AddComponent<ZNetView>();
                    Fermenter barrel = body.AddComponent<Fermenter>();
                    barrel.m_roofCheckPoint = body.transform;
                    return barrel;
                }
                Fermenter open = Barrel(empty), fermenting = Barrel(busy);
                // An item and a start time of now make the second barrel read as fermenting.
                busy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_item, "MeadBaseTasty".GetHashCode());
                busy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
                // An empty barrel under the open sky names the missing roof in its title and its prompt,
                // and the bulk hint finds no nearby barrel to fill.
                string hover = open.GetHoverText();
                // The title lists both the empty state and the missing roof, and the use prompt
                // names the missing roof.
                Assert.StartsWith("Fermentation barrel ( $piece_container_empty, $piece_fermenter_needroof )\n[$KEY_Use] $piece_fermenter_needroof", hover);
                Assert.Contains("No nearby fermenter can accept an available base", hover);
                // Using it puts nothing in and tells the player so.
                Assert.False(open.Interact(player, false, false));
                Assert.Equal(0, empty.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_item));
                // A barrel that is fermenting keeps the game's own title, with the bulk hint after it.
                Assert.StartsWith("Fermentation barrel ( $piece_fermenter_fermenting )\n", fermenting.GetHoverText());
            }
            finally
            {
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                foreach (GameObject gone in new[] { world, empty, busy })
                    Object.Destroy(gone);
            }
        }
    }
}
