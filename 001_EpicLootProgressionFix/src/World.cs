/*
 * Holds separate world patches. The biome-found sound gets top audio priority, bird nests skip
 * SpawnOnDamaged start-up and nest production waits for a ready area, cached per zone for each
 * frame or fixed step. Camera zoom gets separate land and ship limits, and the current distance is
 * clamped to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(MessageHud), "Awake")]
    internal static class BiomeFoundStinger
    {
        private static void Postfix(MessageHud __instance)
        {
            if (!__instance.m_biomeFoundStinger) return;
            foreach (var source in __instance.m_biomeFoundStinger.GetComponentsInChildren<AudioSource>(true))
                source.priority = 0;
        }
    }

    [HarmonyPatch(typeof(SpawnOnDamaged), "Start")]
    internal static class BirdNestPoison
    {
        private static bool Prefix(SpawnOnDamaged __instance)
        {
            return Utils.GetPrefabName(__instance.gameObject) != "piece_birdnest";
        }
    }

    internal static class BirdNestProduction
    {
        private static bool batchFixedStep;
        private static double batchFixedTime;

        internal static bool MayProduce(ZNetView view, Beehive hive, bool biomeAndSpace)
        {
            var zdo = view.GetZDO();
            if (zdo.GetPrefab() != Nest) return true;
            // In an area that is not ready, the nest neither produces nor has its time touched.
            // When conditions fail in a ready area, the last-time value is set to now, so time
            // measured from it restarts at zero.
            if (!AreaReady(hive.transform.position)) return false;
            if (biomeAndSpace) return true;
            zdo.Set(ZDOVars.s_lastTime, ZNet.instance.GetTime().Ticks);
            return false;
        }

        // Area readiness is asked once per zone in each frame or fixed step.
        internal static bool AreaReady(Vector3 position)
        {
            int frame = Time.frameCount;
            bool fixedStep = Time.inFixedTimeStep;
            double fixedTime = Time.fixedTimeAsDouble;
            // A batch ends when the frame count, the fixed-step flag or the fixed time changes.
            // Each render frame, and each of several fixed steps within one frame, therefore gets
            // fresh answers.
            if (frame != batchFrame || fixedStep != batchFixedStep || fixedTime != batchFixedTime)
            {
                BatchAnswers.Clear();
                batchFrame = frame;
                batchFixedStep = fixedStep;
                batchFixedTime = fixedTime;
            }
            var zone = ZoneSystem.GetZone(position);
            if (!BatchAnswers.TryGetValue(zone, out var ready))
                BatchAnswers[zone] = ready = ZNetScene.instance.IsAreaReady(position);
            return ready;
        }

        private static readonly int Nest = "piece_birdnest".GetStableHashCode();
        private static readonly Dictionary<Vector2s, bool> BatchAnswers = new Dictionary<Vector2s, bool>();
        private static int batchFrame = -1;
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class BoatCamera
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var landLimit = AccessTools.Field(typeof(GameCamera), "m_maxDistance");
            var boatLimit = AccessTools.Field(typeof(GameCamera), "m_maxDistanceBoat");
            // Each field load pops the GameCamera, just as MaximumDistance takes one, so both
            // limit reads become its result.
            var code = Transpilers.CallInstead(instructions, x => x.LoadsField(landLimit) || x.LoadsField(boatLimit),
                AccessTools.Method(typeof(BoatCamera), nameof(MaximumDistance)), 2, "Valheim's camera zoom limits changed.");
            int index = code.FindIndex(instruction => instruction.Calls(AccessTools.Method(typeof(Character), "IsDead"))) - 1;
            if (index < 0)
                throw new InvalidOperationException("Valheim's camera update after zoom input changed.");
            var load = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]);
            // The clamp is inserted before the instruction that precedes the first IsDead call,
            // and labels move onto it so jumps reach it. A shrinking limit pulls the distance in
            // at once.
            code.InsertRange(index, new[] { load,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BoatCamera), nameof(ClampMaximumDistance))) });
            return code;
        }

        private static void ClampMaximumDistance(GameCamera camera)
        {
            Distance(camera) = Mathf.Min(Distance(camera), MaximumDistance(camera));
        }

        private static float MaximumDistance(GameCamera camera)
        {
            // On land the limit is m_maxDistance times the land multiplier, for example 6 × 1.5 =
            // 9. When either ship lookup returns a ship, it is the fixed ship distance.
            if (Ship.GetLocalShip() == null && Player.m_localPlayer.GetControlledShip() == null)
                return camera.m_maxDistance * Plugin.LandZoomMultiplier.Value;
            return Plugin.ShipZoomDistance.Value;
        }

        private static readonly AccessTools.FieldRef<GameCamera, float> Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
    }
}
