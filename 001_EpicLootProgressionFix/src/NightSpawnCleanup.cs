/*
 * A postfix on ZDOMan.Update runs only on a dedicated server and watches for night turning into
 * day. On that change it walks the manager's per-sector object lists and destroys persistent,
 * untamed creatures flagged to despawn in daylight. Progress and counters live in static fields,
 * so each frame resumes where the last one stopped once its tick allowance is spent. Returning to
 * night at any point stops the walk. Initialize must run first to bind the field accessor and
 * install the patch.
 */
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Removes night creatures at sunrise, step by step across a number of frames.
    internal static class NightSpawnCleanup
    {
        private const string Feature = "Sunrise cleanup of night creatures";
        private static ManualLogSource logger;
        private static AccessTools.FieldRef<ZDOMan, List<ZDO>[]> sectors;
        private static bool day, walking;
        private static int next, pass, removed, frames;
        private static long started, worstFrame;

        // The allowance keeps the scan of every stored object out of a single dedicated server frame
        // without changing the result.
        private static readonly long FrameBudget = Stopwatch.Frequency / 1000L;

        internal static void Initialize(IntegrationPatches patches, ManualLogSource log)
        {
            logger = log;
            var update = AccessTools.Method(typeof(ZDOMan), "Update");
            var field = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
            // If either member is absent or the field has another type, the feature is recorded as
            // disabled and no patch is installed, so Step never runs without a bound accessor.
            if (update == null || field?.FieldType != typeof(List<ZDO>[]))
            {
                DisabledFeatures.Set(Feature, "the server's world records moved");
                return;
            }
            sectors = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>(field);
            patches.Patch(update,
                postfix: new HarmonyMethod(typeof(NightSpawnCleanup), nameof(Step)));
        }

        private static bool Marked(ZDO data)
            => data.Persistent && CreaturePrefabs.IsCreature(data) &&
               data.GetBool(ZDOVars.s_despawnInDay) && !data.GetBool(ZDOVars.s_tamed);

        private static void Step(ZDOMan __instance)
        {
            if (!ZNet.instance.IsDedicated()) return;
            var wasDay = day;
            day = EnvMan.IsDay();
            if (!day)
            {
                walking = false;
                return;
            }
            // Because day starts false, a server that starts in daytime also runs a cleanup on its
            // first frame.
            if (!wasDay)
            {
                walking = true;
                pass = 1;
                frames = removed = next = 0;
                worstFrame = 0;
                started = Stopwatch.GetTimestamp();
            }
            if (!walking) return;

            var frameStarted = Stopwatch.GetTimestamp();
            var objects = sectors(__instance);
            frames++;
            while (next < objects.Length)
            {
                var sector = objects[next++];
                if (sector == null) continue;
                foreach (var data in sector.ToArray())
                    if (Marked(data))
                    {
                        data.SetOwner(ZDOMan.GetSessionID());
                        __instance.DestroyZDO(data);
                        removed++;
                    }
                var settled = Stopwatch.GetTimestamp();
                // The allowance is checked only after a whole sector, so one large sector can
                // overrun it. next already points past that sector, so the following frame resumes
                // at the next one.
                if (settled - frameStarted >= FrameBudget)
                {
                    if (settled - frameStarted > worstFrame) worstFrame = settled - frameStarted;
                    return;
                }
            }
            var end = Stopwatch.GetTimestamp();
            if (end - frameStarted > worstFrame) worstFrame = end - frameStarted;
            // The post-increment compares the old value: pass 1 rewinds to sector 0 for a second
            // walk, and pass 2 ends the walk and logs.
            if (pass++ == 1) next = 0;
            else
            {
                walking = false;
                logger.LogInfo(string.Format(
                    "Sunrise cleanup removed {0} night creatures in {1:F0} ms over {2} frames, worst frame {3:F2} ms.",
                    removed, Milliseconds(end - started), frames, Milliseconds(worstFrame)));
            }
        }

        /// <summary>
        /// For example, 25,000 ticks at a Frequency of 10,000,000 gives 2.5 ms.
        /// </summary>
        private static double Milliseconds(long ticks) => ticks * 1000d / Stopwatch.Frequency;
    }
}
