/*
 * Copies the configured wear rate into the running game's ash damage value when the game starts
 * and again whenever the setting changes. Before each wear update, a piece that isn't burnable, or
 * whose object has a ship, cart, vine or plant component, is flagged as having an ash roof, and
 * the component result is cached per prefab hash. The roof check itself is replaced by one upward
 * sphere cast whose hit is stored on the piece.
 */
using System;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Applies the configured Ashlands building wear rate and spares ships, carts, vines and plants from it.
internal static class AshlandsAmbientWear
{
    private static readonly AccessTools.FieldRef<WearNTear, bool> AshRoof =
        AccessTools.FieldRefAccess<WearNTear, bool>("m_haveAshRoof");

    /// <summary>
    /// The signature matches the setting's change event, so the same method serves as the handler
    /// and as the first call from Awake; nothing happens before a Game exists.
    /// </summary>
    private static void Apply(object sender, EventArgs arguments)
    {
        if (Game.instance != null) Game.instance.m_ashDamage = Plugin.AshlandsBuildingWear.Value;
    }

    [HarmonyPatch(typeof(Game), "Awake")]
    private static class Rate
    {
        private static void Postfix()
        {
            Apply(null, null);
            // Removing before adding keeps exactly one handler when Game.Awake runs again.
            Plugin.AshlandsBuildingWear.SettingChanged -= Apply;
            Plugin.AshlandsBuildingWear.SettingChanged += Apply;
        }
    }

    // A renamed field disables the patch instead of failing inside the wear update.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
    private static class Spared
    {
        private static bool Prepare() => AshRoof is not null;

        private static void Prefix(WearNTear __instance)
        {
            ref var haveAshRoof = ref AshRoof(__instance);
            // The flag is never cleared here, so a piece that has been flagged skips all the
            // checks below on later updates.
            if (haveAshRoof) return;
            if (!__instance.m_burnable) { haveAshRoof = true; return; }

            // A piece without a view or ZDO yields prefab 0.
            var prefab = GameFields.WearView(__instance)?.GetZDO()?.GetPrefab() ?? 0;
            // Prefab 0 is never cached, so such pieces repeat the component lookup on every
            // update.
            if (prefab == 0 || !SparedPrefabs.TryGetValue(prefab, out var spared))
            {
                // The bool casts use Unity's object truth test, so a missing component counts as
                // false.
                spared = (bool)__instance.GetComponent<Ship>() ||
                         (bool)__instance.GetComponent<Vagon>() ||
                         (bool)__instance.GetComponent<Vine>() ||
                         (bool)__instance.GetComponent<Plant>();
                if (prefab != 0) SparedPrefabs[prefab] = spared;
            }
            if (spared) haveAshRoof = true;
        }

        private static readonly System.Collections.Generic.Dictionary<int, bool> SparedPrefabs = new();
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveAshRoof))]
    private static class Cover
    {
        private static readonly AccessTools.FieldRef<WearNTear, UnityEngine.GameObject> Roof =
            AccessTools.FieldRefAccess<WearNTear, UnityEngine.GameObject>("m_ashroof");
        private static readonly AccessTools.FieldRef<int> Mask = AccessTools.StaticFieldRefAccess<int>(
            AccessTools.Field(typeof(WearNTear), "s_rayMask"));
        private static readonly UnityEngine.RaycastHit[] Hits = new UnityEngine.RaycastHit[128];

        // One upward sphere cast; the roof found is remembered on the piece.
        private static bool Prefix(WearNTear __instance, ref bool __result)
        {
            // A found roof object is written back into the piece, so later calls skip the cast;
            // while nothing has been found, every call casts again.
            ref var cached = ref Roof(__instance);
            if (!cached)
            {
                var transform = __instance.transform;
                // The cast starts 0.15 above the piece with radius 0.1 and reaches 100 units; at
                // most 128 hits fit in the shared buffer.
                var count = UnityEngine.Physics.SphereCastNonAlloc(
                    transform.position + UnityEngine.Vector3.up * 0.15f, 0.1f, UnityEngine.Vector3.up,
                    Hits, 100f, Mask());
                // Colliders belonging to the piece itself are skipped, and the first other hit in
                // buffer order is kept, which is not necessarily the nearest.
                for (var i = 0; i < count && !cached; i++)
                    if (!Hits[i].collider.transform.IsChildOf(transform))
                        cached = Hits[i].collider.gameObject;
            }

            __result = cached;
            // Returning false skips the original roof check, so only this cast decides the result.
            return false;
        }
    }
}
