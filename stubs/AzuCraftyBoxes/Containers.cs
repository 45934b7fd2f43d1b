// Stand-in for the AzuCraftyBoxes plug-in (Azumatt.AzuCraftyBoxes): its wrapper around a game chest.
using UnityEngine;

namespace AzuCraftyBoxes.IContainers
{
    public interface IContainer
    {
        Inventory GetInventory();
        string GetPrefabName();
        int ItemCount(string name);
        void RemoveItem(string name, int amount);
        void Save();
    }

    public class VanillaContainer : IContainer
    {
        private readonly Container _container;

        public VanillaContainer(Container container)
        {
            _container = container;
        }

        public Inventory GetInventory() => _container ? _container.GetInventory() : null;

        public string GetPrefabName() => global::Utils.GetPrefabName(_container.gameObject);

        public int ItemCount(string name) => GetInventory()?.CountItems(name) ?? 0;

        public void RemoveItem(string name, int amount)
        {
            GetInventory().RemoveItem(name, amount);
            Save();
        }

        public void Save() => _container.Save();
    }
}
