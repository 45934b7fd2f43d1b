/*
 * Checks two lifetimes in the multi-user chest handling. Wood is added to a chest this client owns
 * and to one owned by peer 999. After two frames, only the own chest's finished preview remains. A
 * ZNet shutdown then empties the pending request packages. The preview table is cleared and the
 * globals are restored in finally.
 */
using MultiUserChest;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ChestRequestLifetimeTests
    {
        [Fact]
        public void PreviewsOfOthersChestsGoAndPendingRequestsEndWithTheSession()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, ZNet net) = (ZDOMan.instance, ZNet.instance);
            GameObject mine = new GameObject("MyChest"), theirs = new GameObject("TheirChest"), session = new GameObject("LifetimeNet");
            try
            {
                new ZDOMan(64);
                Container Chest(GameObject holder)
                {
                    holder.AddComponent<ZNetView>();
                    return holder.AddComponent<Container>();
                }
                Container own = Chest(mine), other = Chest(theirs);
                // Owner 999 differs from this session, which makes the second chest someone
                // else's.
                other.GetComponent<ZNetView>().GetZDO().SetOwner(999);
                Inventory bag = new Inventory("Bag", null, 8, 4);
                ItemDrop.ItemData Wood() => new ItemDrop.ItemData { m_stack = 5, m_shared = { m_name = "$item_lifewood", m_maxStackSize = 50 } };
                // Each chest's stack of five wood first sits in the bag, so each add request has a
                // source item to move.
                foreach (Container chest in new[] { own, other })
                {
                    ItemDrop.ItemData wood = Wood();
                    bag.AddItem(wood);
                    ContainerHandler.AddItemToChest(wood, bag, new Vector2i(-1, -1), ZDOID.None, 5, chest);
                }
                // Two frames are stepped before the previews are checked.
                Frames.Step();
                Frames.Step();
                // The finished preview of this client's chest stays; the other owner's chest drops it.
                Assert.True(InventoryPreview.Finished.ContainsKey(own.GetInventory()));
                Assert.False(InventoryPreview.Finished.ContainsKey(other.GetInventory()));
                // Leaving the world forgets requests still waiting for an answer.
                PackageHandler.AddPackage(new RequestChestRemove(Vector2i.zero, Vector2i.zero, 1, null, own.GetInventory(), bag));
                // A new ZNet is shut down at once; only its shutdown is used here.
                session.AddComponent<ZNet>().Shutdown();
                Assert.Empty(PackageHandler.Packages);
            }
            finally
            {
                InventoryPreview.Finished.Clear();
                foreach (GameObject gone in new[] { mine, theirs, session })
                    Object.Destroy(gone);
                (ZDOMan.instance, ZNet.instance) = (objects, net);
            }
        }
    }
}
