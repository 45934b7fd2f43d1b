/*
 * Checks which containers API.GetNearbyContainers returns around a player when there is a chest
 * and two carts with Containers, one of them attached to the player. Marking the other cart's ZDO
 * as in use drops that cart while the attached one stays, and with no local player only the chest
 * is returned. ZDOMan.instance and the local player are replaced for the test and put back in
 * finally.
 */
using System.Linq;
using AzuCraftyBoxes;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AttachedCartMaterialsTests
    {
        [Fact]
        public void TheCartThePlayerPullsSuppliesMaterialsWhileAnotherCartInUseDoesNot()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            GameObject body = new GameObject("CartPlayer"), pulled = new GameObject("Cart"), busy = new GameObject("Cart"), chestBody = new GameObject("piece_chest_wood");
            try
            {
                // A fresh ZDOMan gives the ZNetViews added below ZDOs to write to; the original
                // instance is restored in finally.
                new ZDOMan(64);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                Container Storage(GameObject owner)
                {
                    // Each container gets a ZNetView, whose ZDO carries the in-use flag set
                    // further down.
                    owner.AddComponent<ZNetView>();
                    return owner.AddComponent<Container>();
                }
                Container chest = Storage(chestBody), pulledStorage = Storage(pulled), busyStorage = Storage(busy);
                pulled.AddComponent<Vagon>().AttachTo(body);
                busy.AddComponent<Vagon>();
                Inventory[] Supply() => API.GetNearbyContainers(player, 20f).Select(container => container.GetInventory()).ToArray();
                // Both sides are ordered by hash code, so the order in which the API returns
                // containers does not affect the assertion.
                Assert.Equal(new[] { chest.GetInventory(), pulledStorage.GetInventory(), busyStorage.GetInventory() }.OrderBy(inventory => inventory.GetHashCode()), Supply().OrderBy(inventory => inventory.GetHashCode()));
                // Someone else takes the second cart: it drops out, while the cart this player pulls stays.
                busy.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_inUse, 1);
                Assert.Equal(new[] { chest.GetInventory(), pulledStorage.GetInventory() }.OrderBy(inventory => inventory.GetHashCode()), Supply().OrderBy(inventory => inventory.GetHashCode()));
                // Without a local player, a cart in use is excluded as AzuCraftyBoxes does.
                Player.m_localPlayer = null;
                // Here only the chest's inventory is expected: neither cart is returned once there
                // is no local player.
                Assert.Equal(new[] { chest.GetInventory() }, API.GetNearbyContainers(chestBody.transform, 20f).Select(container => container.GetInventory()));
            }
            finally
            {
                foreach (GameObject gone in new[] { body, pulled, busy, chestBody })
                    Object.Destroy(gone);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
