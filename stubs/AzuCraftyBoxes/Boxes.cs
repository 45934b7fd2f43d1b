// Stand-in for the AzuCraftyBoxes plug-in (Azumatt.AzuCraftyBoxes): its registry of chests and its nearby-chest search.
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.IContainers;
using AzuCraftyBoxes.Patches;
using HarmonyLib;
using UnityEngine;

namespace AzuCraftyBoxes.Util.Functions
{
    public static class Boxes
    {
        public static readonly HashSet<Container> Containers = new HashSet<Container>();
        public static readonly HashSet<Container> ContainersToAdd = new HashSet<Container>();
        public static readonly HashSet<Container> ContainersToRemove = new HashSet<Container>();
        public static readonly HashSet<string> Excluded = new HashSet<string>();
        private static float _lastQueryTime = float.NegativeInfinity;

        public static void AddContainer(Container container) => ContainersToAdd.Add(container);

        public static void RemoveContainer(Container container) => ContainersToRemove.Add(container);

        public static void UpdateContainers()
        {
            foreach (Container container in ContainersToAdd) Containers.Add(container);
            foreach (Container container in ContainersToRemove) Containers.Remove(container);
            ContainersToAdd.Clear();
            ContainersToRemove.Clear();
            Containers.RemoveWhere(container => container == null);
        }

        public static void FlushRegistryIfNeeded()
        {
            if (ContainersToAdd.Count > 0 || ContainersToRemove.Count > 0)
                UpdateContainers();
        }

        public static void InvalidateCounts()
        {
            QueryFrame.FrameId = -1;
            UiItemBank._frameId = -1;
        }

        public static bool IsInList(Container container) => Containers.Contains(container);

        // With Leave One, one of each item stays in the chest.
        public static int CheckAndDecrement(int amount)
        {
            return AzuCraftyBoxesPlugin.leaveOne.Value && amount > 0 ? amount - 1 : amount;
        }

        public static bool OpenedBySomeoneElse(Container container)
        {
            return container.IsInUse() && !InventoryGui.IsVisible();
        }

        // Chests in range that nobody else has open and that don't ride on a cart in use.
        public static List<IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            FlushRegistryIfNeeded();
            _lastQueryTime = Time.time;
            List<IContainer> found = new List<IContainer>();
            Vector3 origin = gameObject.transform.position;
            foreach (Container container in Containers.ToList())
            {
                if (container == null || Vector3.Distance(origin, container.transform.position) > rangeToUse)
                    continue;
                if (OpenedBySomeoneElse(container))
                    continue;
                Vagon cart = container.GetComponentInParent<Vagon>();
                if (cart != null && cart.InUse())
                    continue;
                ZNetView view = container.GetComponent<ZNetView>();
                if (view != null && !CraftyToggle.PullModeAllows(view))
                    continue;
                found.Add(new VanillaContainer(container));
            }
            return found;
        }

        // One search a frame for each origin and range.
        public static class QueryFrame
        {
            public static int FrameId = -1;
            private static readonly Dictionary<(Component, float), List<IContainer>> Found = new Dictionary<(Component, float), List<IContainer>>();

            public static List<IContainer> Get<T>(T origin, float range) where T : Component
            {
                if (FrameId != Time.frameCount)
                {
                    Found.Clear();
                    FrameId = Time.frameCount;
                }
                if (!Found.TryGetValue((origin, range), out List<IContainer> containers))
                    Found[(origin, range)] = containers = GetNearbyContainers(origin, range);
                return containers;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        public static class ContainerAwakePatch
        {
            public static void Postfix(Container __instance)
            {
                if (__instance.GetInventory() != null)
                    AddContainer(__instance);
            }
        }
    }

    public static class MiscFunctions
    {
        // Pulling is prevented with no local player or with pulling turned off.
        public static bool ShouldPrevent()
        {
            return Player.m_localPlayer == null || !Player.m_localPlayer.IsPullingAllowed();
        }
    }

    public static class UiItemBank
    {
        public static int _frameId = -1;
    }
}
