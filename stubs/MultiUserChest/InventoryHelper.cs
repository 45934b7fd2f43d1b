// Stand-in for the MultiUserChest plug-in: its inventory helper, whose deep clone the plug-in patches.
using System.Reflection;

namespace MultiUserChest
{
    public static class InventoryHelper
    {
        private static readonly MethodInfo ShallowCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        // A copy of the item that also has its own copy of the shared data.
        public static ItemDrop.ItemData CloneDeeper(ItemDrop.ItemData item)
        {
            var clone = item.Clone();
            clone.m_shared = (ItemDrop.ItemData.SharedData)ShallowCopy.Invoke(item.m_shared, null);
            return clone;
        }
    }
}
