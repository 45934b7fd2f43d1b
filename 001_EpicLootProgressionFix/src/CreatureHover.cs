/*
 * Extends the player's hover detection to tameable creatures around the camera and to distant
 * animals being tamed, and shows their taming progress. The FindHoverObject postfix first picks a
 * tameable creature whose collider contains the camera. Failing that, and only when the game found
 * no hover object, it casts a camera ray for an animal that is tamed or being tamed. In both cases
 * hoverCreature is set, but hover is set only within interaction reach with no non-creature
 * collider in the way. The hover-text and crosshair patches reuse StartedTaming and Progress to
 * show a taming percentage.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
  internal static class CreatureHover
  {
    /// <summary>
    /// Cleared on every FindHoverObject call; afterwards it names the creature chosen in this call,
    /// if any.
    /// </summary>
    internal static Character BodyHover;
    private static readonly AccessTools.FieldRef<Player, float> InteractionDistance =
      AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance");
    private static readonly int CreatureMask =
      LayerMask.GetMask("character", "character_net", "character_ghost");
    /// <summary>
    /// Reused across frames and doubled whenever a query fills one of them.
    /// </summary>
    private static Collider[] overlapping = new Collider[16];
    private static RaycastHit[] rayHits = new RaycastHit[32];

    internal static bool StartedTaming(Tameable animal)
    {
      ZNetView view = animal.GetComponent<ZNetView>();
      // tameTimeLeft defaults to the full taming time, so only a lower value means taming has
      // begun.
      return view && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, animal.m_tamingTime) < animal.m_tamingTime;
    }

    internal static bool KnownAnimal(Character character)
    {
      Tameable animal = character.GetComponent<Tameable>();
      return animal && (character.IsTamed() || StartedTaming(animal));
    }

    private static bool Available(Character character)
    {
      // Excludes players, dead or zero-health characters, sleeping ones, and any character for
      // which FreshCreatureSpawns.Waiting returns true.
      return character && !character.IsPlayer() && !character.IsDead() && character.GetHealth() > 0f
        && !FreshCreatureSpawns.Waiting(character)
        && (!character.GetBaseAI() || !character.GetBaseAI().IsSleeping());
    }

    private static void Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
    {
      BodyHover = null;
      Camera camera = Utils.GetMainCamera();
      if (!camera || __instance.IsDead()) return;

      Vector3 cameraPosition = camera.transform.position;
      Vector3 eye = __instance.GetEyePoint();
      int mask = GameFields.InteractMask(__instance);
      // A tiny probe finds only colliders that contain the camera. Doubling on overflow
      // keeps it automatic.
      int count = Physics.OverlapSphereNonAlloc(cameraPosition, 0.001f, overlapping,
        mask & CreatureMask, QueryTriggerInteraction.Ignore);
      // A full buffer may have dropped results, so the query repeats at double the size, for
      // example 16 then 32.
      while (count == overlapping.Length)
      {
        System.Array.Resize(ref overlapping, overlapping.Length * 2);
        count = Physics.OverlapSphereNonAlloc(cameraPosition, 0.001f, overlapping,
          mask & CreatureMask, QueryTriggerInteraction.Ignore);
      }

      float best = float.PositiveInfinity;
      Vector3 bestPoint = default;
      for (int i = 0; i < count; i++)
      {
        Collider collider = overlapping[i];
        Character character = collider.GetComponentInParent<Character>();
        // The collider contains the camera when its closest point to the camera is the camera
        // position itself. Measurable limits this check to shapes that ClosestPoint supports.
        if (!Available(character) || !character.GetComponent<Tameable>() || !Measurable(collider)
            || (collider.ClosestPoint(cameraPosition) - cameraPosition).sqrMagnitude > 1e-8f) continue;
        Vector3 point = collider.ClosestPoint(eye);
        // Among creatures containing the camera, the one whose collider comes nearest the eye
        // wins.
        float distance = (point - eye).sqrMagnitude;
        if (distance >= best) continue;
        best = distance;
        bestPoint = point;
        BodyHover = character;
      }
      if (BodyHover)
      {
        hoverCreature = BodyHover;
        // The creature is shown even when it is out of interaction reach.
        hover = Vector3.Distance(eye, bestPoint) < InteractionDistance(__instance)
            + BodyHover.GetHoverOffset()
          && !Physics.Linecast(eye, bestPoint, mask & ~CreatureMask, QueryTriggerInteraction.Ignore)
          ? BodyHover.gameObject : null;
        return;
      }

      // Skips when the game already hovers an object, when there is no HUD, or when it hovers a
      // creature that is neither tamed nor being tamed.
      if (hover || !EnemyHud.instance || hoverCreature && !KnownAnimal(hoverCreature)) return;
      // Cast from the camera only for an already known, close animal, so an occluding
      // structure gives one stable target.
      float distanceLimit = EnemyHud.instance.m_maxShowDistance;
      Ray cameraRay = new Ray(cameraPosition, camera.transform.forward);
      // Adds the camera-to-player gap so the ray reaches about distanceLimit past the player, for
      // example 30 + 4 = 34.
      float rayDistance = distanceLimit
        + Vector3.Distance(cameraPosition, __instance.transform.position);
      count = Physics.RaycastNonAlloc(cameraRay, rayHits, rayDistance, mask);
      while (count == rayHits.Length)
      {
        System.Array.Resize(ref rayHits, rayHits.Length * 2);
        count = Physics.RaycastNonAlloc(cameraRay, rayHits, rayDistance, mask);
      }
      RaycastHit rayHit = default;
      best = float.PositiveInfinity;
      for (int i = 0; i < count; i++)
      {
        RaycastHit candidate = rayHits[i];
        // Takes the nearest hit that is not one of the local player's own colliders.
        if (candidate.collider.GetComponentInParent<Player>() == __instance
            || candidate.distance >= best) continue;
        rayHit = candidate;
        best = candidate.distance;
      }
      if (!rayHit.collider) return;
      Character selected = rayHit.collider.GetComponentInParent<Character>();
      // The show distance is measured from the player, not the camera.
      if (!Available(selected) || !KnownAnimal(selected) || Vector3.Distance(__instance.transform.position,
          selected.transform.position) >= distanceLimit) return;
      hoverCreature = selected;
      // Measurable colliders give their point closest to the eye; others the ray's hit point.
      bestPoint = Measurable(rayHit.collider) ? rayHit.collider.ClosestPoint(eye) : rayHit.point;
      if (Vector3.Distance(eye, bestPoint) < InteractionDistance(__instance)
            + selected.GetHoverOffset()
          && !Physics.Linecast(eye, bestPoint, mask & ~CreatureMask, QueryTriggerInteraction.Ignore))
      {
        hover = selected.gameObject;
        BodyHover = selected;
      }
    }

    private static bool Measurable(Collider collider)
    {
      return collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider
        || collider is MeshCollider mesh && mesh.convex;
    }
  }

  [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
  internal static class TamingHoverText
  {
    /// <summary>
    /// Binds the private GetTameness method once.
    /// </summary>
    private static readonly System.Func<Tameable, int> Tameness =
      AccessTools.MethodDelegate<System.Func<Tameable, int>>(AccessTools.Method(typeof(Tameable), "GetTameness"));

    // Shared by the hover text and the distant crosshair.
    internal static string Progress(Tameable animal)
    {
      return animal.GetName() + Localization.instance.Localize(
        " ( $hud_tameness " + Tameness(animal) + "%, " + animal.GetStatusString() + " )");
    }

    private static void Postfix(Tameable __instance, ref string __result)
    {
      // Only a wild animal whose taming has begun and whose tameness reads 0 gets the rewritten
      // text.
      if (!__instance.IsTamed() && CreatureHover.StartedTaming(__instance)
          // Vanilla rounds this value down, colliding with the untouched-wild status.
          && Tameness(__instance) == 0)
        __result = Progress(__instance);
    }
  }

  [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
  internal static class DistantTamingHover
  {
    private static void Postfix(Hud __instance, Player player)
    {
      // Acts only when nothing is hovered in reach, the player is alive, no doodad is in use, and
      // no text viewer is open.
      if (player.IsDead() || player.GetDoodadController() != null || player.GetHoverObject()
        || TextViewer.instance.IsVisible()) return;
      Character character = player.GetHoverCreature();
      Tameable animal = character ? character.GetComponent<Tameable>() : null;
      // Only an untamed animal that is being tamed and is within the EnemyHud show distance gets
      // the progress text.
      if (!animal || animal.IsTamed() || !CreatureHover.StartedTaming(animal) || !EnemyHud.instance
          || Vector3.Distance(player.transform.position, character.transform.position)
            >= EnemyHud.instance.m_maxShowDistance) return;
      // Rewrite the current frame's already-rendered crosshair text; no extra HUD state.
      __instance.m_hoverName.text = TamingHoverText.Progress(animal);
    }
  }
}
