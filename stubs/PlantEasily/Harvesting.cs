// Stand-in for the PlantEasily plug-in (advize.PlantEasily): bulk harvesting around an interaction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Advize_PlantEasily
{
    public static class CollisionScanner
    {
        public static int CollisionMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default_small");
    }

    public static class ModUtils
    {
        // Beehives (and pickables, where they are interactables) around the target, the target included.
        public static HashSet<Interactable> FindResourcesInRadius(GameObject target)
        {
            HashSet<Interactable> found = new();
            Transform root = target.transform.root;
            foreach (Collider collider in Physics.OverlapSphere(root.position, ModContext.config.HarvestRadius, CollisionScanner.CollisionMask))
            {
                Component resource = collider.GetComponentInParent<Pickable>();
                if (resource == null) resource = collider.GetComponentInParent<Beehive>();
                if (resource is not Interactable each) continue;
                Transform eachRoot = resource.transform.root;
                if (ModContext.config.HarvestStyle == HarvestStyle.LikeResources && eachRoot.name != root.name) continue;
                found.Add(each);
            }
            return found;
        }
    }

    public static class InteractPatches
    {
        // Runs before the player's interaction: with the harvest key held, harvests every resource
        // around the target instead of the target alone.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            ModConfig config = ModContext.config;
            if (hold || go == null || !config.ModActive || !config.EnableBulkHarvest || !ZInput.GetKey(config.KeyboardHarvestModifierKey))
                return true;
            Interactable target = go.GetComponentInParent<Interactable>();
            return target is Beehive ? Harvest(__instance, go, alt) : true;
        }

        private static bool Harvest(Player player, GameObject go, bool alt)
        {
            foreach (Interactable each in ModUtils.FindResourcesInRadius(go))
            {
                if (each is Beehive hive) hive.Interact(player, false, alt);
            }
            return false;
        }
    }
}
