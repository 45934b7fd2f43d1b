using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace EpicLootProgressionFix
{
    // BaseAI.FindPath waits before it retries a failed path.  A bounty creature whose path failed
    // while the navmesh under it or under its target was not built yet is marked as waiting:  its
    // failed path is retried sooner, and MoveTo does not report its move as finished.
    [HarmonyPatch]
    internal static class BountyRouteRetry
    {
        private static readonly ConditionalWeakTable<BaseAI, object> Waiting = new ConditionalWeakTable<BaseAI, object>();
        private static readonly object Marker = new object();

        private static readonly FieldInfo Tiles =
            AccessTools.Field(typeof(Pathfinding), "m_tiles");
        private static readonly FieldInfo TileMesh =
            AccessTools.Field(AccessTools.Inner(typeof(Pathfinding), "NavMeshTile"), "m_instance");
        private static readonly MethodInfo TileId = AccessTools.Method(
            typeof(Pathfinding), "GetTile", new[] { typeof(Vector3), typeof(Pathfinding.AgentType) });

        private static bool Unbuilt(Vector3 point, Pathfinding.AgentType agent)
        {
            var tile = ((IDictionary)Tiles.GetValue(Pathfinding.instance))[TileId.Invoke(Pathfinding.instance, new object[] { point, agent })];
            return tile == null || !((NavMeshDataInstance)TileMesh.GetValue(tile)).valid;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "FindPath")]
        private static void AskAgain(BaseAI __instance, bool ___m_lastFindPathResult, ref float ___m_lastFindPathTime)
        {
            if (!___m_lastFindPathResult && Time.time - ___m_lastFindPathTime >= 1f &&
                Waiting.TryGetValue(__instance, out _))
            {
                ___m_lastFindPathTime -= 5f;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "FindPath")]
        private static void NoteResult(BaseAI __instance, Vector3 target, ZNetView ___m_nview, float ___m_lastFindPathTime, bool __result)
        {
            if (___m_lastFindPathTime == Time.time)
            {
                Waiting.Remove(__instance);
                if (!__result)
                {
                    var zdo = ___m_nview.GetZDO();
                    if (zdo != null && zdo.GetString(BountyCreature.IdKey, "").Length > 0 &&
                        (Unbuilt(__instance.transform.position, __instance.m_pathAgentType) || Unbuilt(target, __instance.m_pathAgentType)))
                    {
                        Waiting.Add(__instance, Marker);
                    }
                }
            }
            keepDestination = !__result && Waiting.TryGetValue(__instance, out _);
        }

        private static bool keepDestination;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static void BeforeMove()
        {
            keepDestination = false;
        }

        // A failed FindPath makes MoveTo report the move as done.  While the creature waits for the
        // navmesh, report it as still under way.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(BaseAI), "MoveTo")]
        private static void AfterMove(ref bool __result)
        {
            if (keepDestination)
            {
                __result = false;
            }
            keepDestination = false;
        }
    }
}
