// Stand-in for the MultiUserChest plug-in: the requests a client sends to a chest's owner and the
// answers it gets back, kept by id until answered.
using System.Collections.Generic;

namespace MultiUserChest
{
    public interface IPackage
    {
        ZPackage WriteToPackage();
    }

    public interface IRequest : IPackage
    {
        int ID { get; set; }
        Inventory SourceInventory { get; }
        Inventory TargetInventory { get; }
    }

    public interface IResponse : IPackage
    {
        int SourceID { get; }
        bool Success { get; }
    }

    internal static class ItemPackage
    {
        public static void Write(ZPackage package, ItemDrop.ItemData item)
        {
            package.Write(item != null);
            if (item == null)
                return;
            Inventory holder = new Inventory("", null, 1, 1);
            ItemDrop.ItemData copy = item.Clone();
            copy.m_gridPos = Vector2i.zero;
            holder.GetAllItems().Add(copy);
            ZPackage items = new ZPackage();
            holder.Save(items);
            package.Write(items);
        }

        public static ItemDrop.ItemData Read(ZPackage package)
        {
            if (!package.ReadBool())
                return null;
            Inventory holder = new Inventory("", null, 1, 1);
            holder.Load(package.ReadPackage());
            return holder.GetAllItems().Count > 0 ? holder.GetAllItems()[0] : null;
        }
    }

    public class RequestChestRemove : IRequest
    {
        public int ID { get; set; }
        public Inventory SourceInventory { get; }
        public Inventory TargetInventory { get; }
        public Vector2i fromPos;
        public Vector2i toPos;
        public int dragAmount;
        public ItemDrop.ItemData dragItem;

        public RequestChestRemove(Vector2i fromPos, Vector2i toPos, int dragAmount, ItemDrop.ItemData dragItem, Inventory sourceInventory, Inventory targetInventory)
        {
            (this.fromPos, this.toPos, this.dragAmount, this.dragItem) = (fromPos, toPos, dragAmount, dragItem);
            (SourceInventory, TargetInventory) = (sourceInventory, targetInventory);
        }

        public RequestChestRemove(ZPackage package)
        {
            ID = package.ReadInt();
            fromPos = new Vector2i(package.ReadInt(), package.ReadInt());
            toPos = new Vector2i(package.ReadInt(), package.ReadInt());
            dragAmount = package.ReadInt();
            dragItem = ItemPackage.Read(package);
        }

        public ZPackage WriteToPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(ID);
            package.Write(fromPos.x);
            package.Write(fromPos.y);
            package.Write(toPos.x);
            package.Write(toPos.y);
            package.Write(dragAmount);
            ItemPackage.Write(package, dragItem);
            return package;
        }
    }

    public class RequestChestAdd : IRequest
    {
        public int ID { get; set; }
        public Inventory SourceInventory { get; }
        public Inventory TargetInventory { get; }
        public Vector2i toPos;
        public ItemDrop.ItemData dragItem;

        public RequestChestAdd(Vector2i toPos, ItemDrop.ItemData dragItem, Inventory sourceInventory, Inventory targetInventory)
        {
            (this.toPos, this.dragItem, SourceInventory, TargetInventory) = (toPos, dragItem, sourceInventory, targetInventory);
        }

        public ZPackage WriteToPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(ID);
            package.Write(toPos.x);
            package.Write(toPos.y);
            ItemPackage.Write(package, dragItem);
            return package;
        }
    }

    public class RequestChestRemoveResponse : IResponse
    {
        public int SourceID { get; set; }
        public bool Success { get; set; }
        public int Amount { get; set; }
        public Vector2i inventoryPos;
        public ItemDrop.ItemData responseItem;

        public RequestChestRemoveResponse(int sourceID, bool success, Vector2i inventoryPos, int amount, ItemDrop.ItemData responseItem)
        {
            (SourceID, Success, this.inventoryPos, Amount, this.responseItem) = (sourceID, success, inventoryPos, amount, responseItem);
        }

        public RequestChestRemoveResponse(ZPackage package)
        {
            SourceID = package.ReadInt();
            Success = package.ReadBool();
            Amount = package.ReadInt();
            responseItem = ItemPackage.Read(package);
            // A refusal names no slot: the last flag says whether one follows.
            inventoryPos = package.ReadBool() ? new Vector2i(package.ReadInt(), package.ReadInt()) : new Vector2i(-1, -1);
        }

        public ZPackage WriteToPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(SourceID);
            package.Write(Success);
            package.Write(Amount);
            ItemPackage.Write(package, responseItem);
            package.Write(inventoryPos.x >= 0);
            if (inventoryPos.x >= 0)
            {
                package.Write(inventoryPos.x);
                package.Write(inventoryPos.y);
            }
            return package;
        }
    }

    public class RequestChestAddResponse : IResponse
    {
        public int SourceID { get; set; }
        public bool Success { get; set; }
        public int Amount { get; set; }

        public RequestChestAddResponse(int sourceID, bool success, int amount)
        {
            (SourceID, Success, Amount) = (sourceID, success, amount);
        }

        public ZPackage WriteToPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(SourceID);
            package.Write(Success);
            package.Write(Amount);
            return package;
        }
    }

    // The answer to drinking a potion out of a chest: the drink taken, for the drinker to feel.
    public class RequestConsumeResponse : IResponse
    {
        public int SourceID { get; set; }
        public bool Success { get; set; }
        public ItemDrop.ItemData item;

        public RequestConsumeResponse(int sourceID, bool success, ItemDrop.ItemData item)
        {
            (SourceID, Success, this.item) = (sourceID, success, item);
        }

        public ZPackage WriteToPackage()
        {
            ZPackage package = new ZPackage();
            package.Write(SourceID);
            package.Write(Success);
            ItemPackage.Write(package, item);
            return package;
        }
    }

    public static class PackageHandler
    {
        public static readonly Dictionary<int, IPackage> Packages = new Dictionary<int, IPackage>();
        private static int nextId = 1;

        public static int AddPackage(IRequest request)
        {
            request.ID = nextId++;
            Packages[request.ID] = request;
            return request.ID;
        }

        public static T GetPackage<T>(int id) where T : IPackage
        {
            return Packages.TryGetValue(id, out IPackage package) && package is T typed ? typed : default;
        }

        public static void RemovePackage(int id)
        {
            Packages.Remove(id);
        }
    }
}
