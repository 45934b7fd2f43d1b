/*
 * Lets the client skip ZNetScene.CreateDestroyObjects for short stretches when nothing it depends
 * on has changed. The prefix compares the reference zone, player position, ZDO count and
 * loaded-zone count with the last pass that actually ran, and checks that no zones are still
 * loading objects. A nested postfix on CreateObject flags any creation, which forces the next pass
 * to run.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // --- Skip an empty pass only for a static active-area snapshot. ---
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    [HarmonyPriority(Priority.First)]
    internal static class LoadingPassThrottle
    {
        /// <summary>
        /// A skip is allowed only within 0.25 s of the last pass that ran and within 4 m of its
        /// position.
        /// </summary>
        private const float MaxSkipSeconds = 0.25f;
        private const float MaxMove = 4f;
        private static ZoneSystem zoneSystem;
        private static ICollection zones;
        private static ICollection loadingZones;
        /// <summary>
        /// Negative infinity makes the first call always run.
        /// </summary>
        private static float lastPass = float.NegativeInfinity;
        private static Vector3 lastPosition;
        private static Vector2s lastZone;
        private static int lastRecords;
        private static int lastZones;
        private static bool created;

        private static bool Prefix()
        {
            // Dedicated servers, or missing singletons, always run the native pass.
            if (ZNet.instance == null || ZNet.instance.IsDedicated() ||
                ZoneSystem.instance == null || ZDOMan.instance == null) return true;
            // The private zone collections are fetched by reflection once per ZoneSystem instance
            // and reread when that instance changes.
            if (!ReferenceEquals(zoneSystem, ZoneSystem.instance))
            {
                zoneSystem = ZoneSystem.instance;
                zones = (ICollection)AccessTools.Field(typeof(ZoneSystem), "m_zones").GetValue(zoneSystem);
                loadingZones = (ICollection)AccessTools.Field(typeof(ZoneSystem),
                    "m_loadingObjectsInZones").GetValue(zoneSystem);
            }
            Vector3 position = ZNet.instance.GetReferencePosition();
            Vector2s zone = ZoneSystem.GetZone(position);
            int records = ZDOMan.instance.NrOfObjects();
            int ready = zones.Count;
            float now = Time.time;
            // Example: a pass runs at t = 10.0. Frames up to 10.25 with the same zone, under 4 m
            // of movement (squared distance under 16) and unchanged counts are skipped; the next
            // frame after that runs.
            bool exactStable = !created && now - lastPass < MaxSkipSeconds &&
                zone == lastZone && (position - lastPosition).sqrMagnitude <
                MaxMove * MaxMove && records == lastRecords && ready == lastZones &&
                loadingZones.Count == 0;
            // Any creation clears this veto; exact revalidation then passes next frame.
            created = false;
            // Skipped passes leave the last-pass snapshot untouched, so the 0.25 s window counts
            // from the last real pass.
            if (exactStable) return false;
            lastPass = now;
            lastPosition = position;
            lastZone = zone;
            lastRecords = records;
            lastZones = ready;
            return true;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
        private static class Creation
        {
            /// <summary>
            /// Only a non-null created object sets the flag.
            /// </summary>
            private static void Postfix(GameObject __result)
            {
                if (__result != null) created = true;
            }
        }
    }
}
