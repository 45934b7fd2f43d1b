/*
 * Checks that an ArmorStand slot's hover text is cached. The cache survives unrelated changes: a
 * ward being enabled, or an item added to an inventory that belongs to nobody. An item entering
 * the local player's inventory rebuilds the hint, and so does replacing the local player. The
 * steps run in one sequence on a fresh ZDOMan and ZNetScene, and each assertion reads the hint
 * again.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HoverPreviewsTests
    {
        [Fact]
        public void AHoverHintIsReusedUntilAnItemEntersAHumanoidsBagOrTheLocalPlayerIsReplaced()
        {
            _ = StartedPlugin.Plugin;
            (ZNetScene scene, ZDOMan objects, Player local) = (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("HoverWorld"), standObject = new GameObject("HoverStand"), wardObject = new GameObject("HoverWard");
            Player player = new GameObject("HoverPlayer").AddComponent<Player>(), other = new GameObject("HoverOther").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNetScene>();
                (player.m_playerID, other.m_playerID, Player.m_localPlayer) = (55, 56, player);
                standObject.AddComponent<ZNetView>();
                Switch slot = new GameObject("HoverSlot").AddComponent<Switch>();
                slot.transform.SetParent(standObject.transform);
                standObject.AddComponent<ArmorStand>().m_slots.Add(new ArmorStand.ArmorStandSlot { m_switch = slot });
                // The first read fills the cache with the swap hint.
                Assert.Contains("Swap equipment", slot.GetHoverText());
                // A ward goes up: the hint shown a moment ago is reused, though a bag nobody listens to changes...
                wardObject.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_enabled, true);
                wardObject.AddComponent<Piece>();
                wardObject.AddComponent<PrivateArea>();
                new Inventory("Loose", null, 2, 2).AddItem(new ItemDrop.ItemData());
                Assert.Contains("Swap equipment", slot.GetHoverText());
                // ...until an item lands in the player's own bag.
                player.GetInventory().AddItem(new ItemDrop.ItemData());
                // The rebuilt hint no longer offers the swap.
                Assert.DoesNotContain("Swap equipment", slot.GetHoverText());
                // The ward's owner takes over as local player: the cache is dropped.
                wardObject.GetComponent<Piece>().SetCreator(56);
                Assert.DoesNotContain("Swap equipment", slot.GetHoverText());
                // Once the ward's creator becomes the local player, the cache is dropped and the
                // swap is offered again.
                other.SetLocalPlayer();
                Assert.Contains("Swap equipment", slot.GetHoverText());
            }
            finally
            {
                // Both players are destroyed along with the scene objects.
                foreach (GameObject gone in new[] { world, standObject, wardObject, player.gameObject, other.gameObject })
                    Object.Destroy(gone);
                (ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (scene, objects, local);
            }
        }
    }
}
