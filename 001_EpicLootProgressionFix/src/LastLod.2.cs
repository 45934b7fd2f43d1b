using UnityEngine;

namespace EpicLootProgressionFix
{
    // Keeps the last level of detail of every LOD group visible instead of culling it.
    internal static class LastLod
    {
        internal static void Keep(Component root)
        {
            foreach (LODGroup lodGroup in root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lodGroup.GetLODs();
                if (lods.Length == 0) continue;
                // A zero transition height means the last LOD never hands over to culling.
                lods[lods.Length - 1].screenRelativeTransitionHeight = 0f;
                lodGroup.SetLODs(lods);
            }
        }
    }
}
