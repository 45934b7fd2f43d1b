/*
 * Runs after the game's terrain check on a cargo crate this client owns. It merges the bounds of
 * the crate's solid colliders, and if their centre is under the ground, it lifts the crate and its
 * rigidbody clear and stops the motion.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Floating), nameof(Floating.TerrainCheck))]
static class BuriedCargoCrates
{
    private static void Postfix(Floating __instance, ZNetView ___m_nview)
    {
        if (!___m_nview.IsValid() || !___m_nview.IsOwner() ||
            Utils.GetPrefabName(__instance.gameObject) != "CargoCrate")
        {
            return;
        }

        var colliders = __instance.GetComponentsInChildren<Collider>()
          .Where(collider => collider.enabled && !collider.isTrigger).ToList();

        if (colliders.Count == 0)
        {
            return;
        }

        // Collider bounds come from the physics scene, so pending transform changes must be
        // applied before they are read.
        Physics.SyncTransforms();

        var bounds = colliders.Select(collider => collider.bounds)
          .Aggregate((all, next) =>
          {
              all.Encapsulate(next);

              return all;
          });

        float ground = ZoneSystem.instance.GetGroundHeight(bounds.center);

        if (bounds.center.y >= ground)
        {
            return;
        }

        var position = __instance.transform.position;
        // Raising by ground minus the bounds' bottom plus 0.05 puts the bottom just above ground:
        // ground 10 and bottom 8.5 give a rise of 1.55.
        position.y += ground - bounds.min.y + 0.05f;

        __instance.transform.position = position;

        if (__instance.GetComponent<Rigidbody>() is {} rigidbody)
        {
            rigidbody.position = position;
            rigidbody.linearVelocity = Vector3.zero;
        }

        Physics.SyncTransforms();
    }
}
