// Stand-in for the MultiUserChest plug-in: how a chest request is made and answered, the owner of
// an inventory, the previews of pending requests and the cells they block.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MultiUserChest
{
    public class InventoryOwner
    {
        public ZNetView ZNetView { get; }
        public Container Container { get; }

        private InventoryOwner(Container container)
        {
            Container = container;
            ZNetView = container.GetComponent<ZNetView>();
        }

        // The chest that holds this inventory, or null.
        public static InventoryOwner GetOwner(Inventory inventory)
        {
            Container container = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).FirstOrDefault(chest => chest.GetInventory() == inventory);
            return container ? new InventoryOwner(container) : null;
        }
    }

    // Cells that a pending request will fill are blocked until it is answered.
    public class InventoryBlock
    {
        private static readonly Dictionary<Inventory, InventoryBlock> Blocks = new Dictionary<Inventory, InventoryBlock>();
        private readonly HashSet<Vector2i> blocked = new HashSet<Vector2i>();

        public static InventoryBlock Get(Inventory inventory)
        {
            if (!Blocks.TryGetValue(inventory, out InventoryBlock block))
                Blocks[inventory] = block = new InventoryBlock();
            return block;
        }

        public void BlockSlot(Vector2i slot) => blocked.Add(slot);

        public void ReleaseSlot(Vector2i slot) => blocked.Remove(slot);

        public bool IsSlotBlocked(Vector2i slot) => blocked.Contains(slot);
    }

    // The requests still waiting for an answer, per inventory, shown in its grid.
    public static class InventoryPreview
    {
        public static readonly Dictionary<Inventory, List<IResponse>> Finished = new Dictionary<Inventory, List<IResponse>>();

        public static void RemovePackage(Inventory inventory, IResponse response)
        {
            PackageHandler.RemovePackage(response.SourceID);
            if (!Finished.TryGetValue(inventory, out List<IResponse> done))
                Finished[inventory] = done = new List<IResponse>();
            done.Add(response);
        }

        // A frame later, the finished previews of the inventory are dropped.
        public static IEnumerator RemoveQueuedPackagesDelayed(Inventory inventory)
        {
            yield return null;
            Finished.Remove(inventory);
        }
    }

    public static class ContainerHandler
    {
        // Asks the chest's owner to move the item out of the chest into the destination.
        public static RequestChestRemove RemoveItemFromChest(Container container, ItemDrop.ItemData item, Inventory destinationInventory, Vector2i to, ZDOID sender, int dragAmount = -1, ItemDrop.ItemData switchItem = null)
        {
            int amount = dragAmount < 0 ? item.m_stack : Mathf.Min(dragAmount, item.m_stack);
            RequestChestRemove request = new RequestChestRemove(item.m_gridPos, to, amount, item, container.GetInventory(), destinationInventory);
            PackageHandler.AddPackage(request);
            if (to.x >= 0 && to.y >= 0)
                InventoryBlock.Get(destinationInventory).BlockSlot(to);
            InventoryHandler.RPC_RequestItemRemoveResponse(destinationInventory, ContainerRPCHandler.RequestItemRemove(container.GetInventory(), request));
            return request;
        }

        // Asks the chest's owner to take the item from the source into the chest.
        public static RequestChestAdd AddItemToChest(ItemDrop.ItemData item, Inventory sourceInventory, Vector2i to, ZDOID sender, int amount, Container container)
        {
            ItemDrop.ItemData moving = item.Clone();
            moving.m_stack = amount < 0 ? item.m_stack : Mathf.Min(amount, item.m_stack);
            RequestChestAdd request = new RequestChestAdd(to, moving, sourceInventory, container.GetInventory());
            PackageHandler.AddPackage(request);
            sourceInventory.RemoveItem(item, moving.m_stack);
            bool added = container.GetInventory().AddItem(moving);
            InventoryHandler.RPC_RequestItemAddResponse(container.GetInventory(), new RequestChestAddResponse(request.ID, added, added ? moving.m_stack : 0));
            if (!added)
                sourceInventory.AddItem(moving);
            return request;
        }
    }

    // What the chest's owner does with a request.
    public static class ContainerRPCHandler
    {
        public static RequestChestRemoveResponse RequestItemRemove(Inventory inventory, RequestChestRemove request)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(request.fromPos.x, request.fromPos.y);
            if (item == null || request.dragAmount <= 0)
                return new RequestChestRemoveResponse(request.ID, false, request.toPos, 0, null);
            int amount = Mathf.Min(request.dragAmount, item.m_stack);
            ItemDrop.ItemData taken = item.Clone();
            taken.m_stack = amount;
            inventory.RemoveItem(item, amount);
            return new RequestChestRemoveResponse(request.ID, true, request.toPos, amount, taken);
        }
    }

    // What the requesting client does with an answer.
    public static class InventoryHandler
    {
        public static void RPC_RequestItemRemoveResponse(Inventory inventory, RequestChestRemoveResponse response)
        {
            RequestChestRemove request = PackageHandler.GetPackage<RequestChestRemove>(response.SourceID);
            if (request != null && request.toPos.x >= 0)
                InventoryBlock.Get(inventory).ReleaseSlot(request.toPos);
            if (response.Success && response.responseItem != null)
            {
                ItemDrop.ItemData item = InventoryHelper.CloneDeeper(response.responseItem);
                item.m_stack = response.Amount;
                if (response.inventoryPos.x >= 0 && inventory.GetItemAt(response.inventoryPos.x, response.inventoryPos.y) == null)
                {
                    item.m_gridPos = response.inventoryPos;
                    inventory.GetAllItems().Add(item);
                    inventory.Changed();
                }
                else
                {
                    inventory.AddItem(item);
                }
            }
            InventoryPreview.RemovePackage(inventory, response);
        }

        public static void RPC_RequestItemAddResponse(Inventory inventory, RequestChestAddResponse response)
        {
            InventoryPreview.RemovePackage(inventory, response);
        }

        // The drinker feels the drink taken out of a chest.
        public static void RPC_RequestItemConsumeResponse(RequestConsumeResponse response)
        {
            Player player = Player.m_localPlayer;
            if (!response.Success || response.item == null || player == null)
                return;
            StatusEffect effect = response.item.m_shared.m_consumeStatusEffect;
            if (effect != null)
                player.GetSEMan().AddStatusEffect(effect, true, response.item.m_quality, player.GetSkillLevel(response.item.m_shared.m_skillType));
        }
    }
}

namespace MultiUserChest.Patches
{
    // Who may open or stack into a chest while another player uses it.
    [HarmonyLib.HarmonyPatch]
    public static class ContainerPatch
    {
        // A chest is in use when a player other than the asking one holds it open.
        public static bool IsContainerInUse(Container container, long uid)
        {
            return container.IsInUse() && container.GetComponent<ZNetView>() != null && container.GetComponent<ZNetView>().GetZDO() != null && container.GetComponent<ZNetView>().GetZDO().GetOwner() != uid;
        }

        [HarmonyLib.HarmonyPatch(typeof(Container), "RPC_RequestOpen"), HarmonyLib.HarmonyPrefix]
        public static bool ContainerRPC_RequestOpenPatch(Container __instance, long uid)
        {
            return !IsContainerInUse(__instance, uid);
        }

        [HarmonyLib.HarmonyPatch(typeof(Container), "RPC_RequestStack"), HarmonyLib.HarmonyPrefix]
        public static bool ContainerRPC_RequestStackPatch(Container __instance, long uid)
        {
            return !IsContainerInUse(__instance, uid);
        }
    }

    // The label of a cell whose stack waits on a request: what it has and what it will have.
    public static class InventoryGuiPatch
    {
        public static string ShowItem(ItemDrop.ItemData item, int pending)
        {
            return string.Format("{0}/{1}", item.m_stack, item.m_stack + pending);
        }
    }
}
