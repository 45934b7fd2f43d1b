/*
 * When a creature dies and its last hit names no attacker, the game owning the corpse looks up the
 * player credited with the kill. If that player's ZDO carries the Hel's Harvest flag, it sends
 * that player a raise RPC with the corpse's position, heading and level. A second prefix on
 * HelsHarvest.Raise skips any raise over liquid deeper than DeepestWater.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Raises Hel's Harvest thralls from creatures killed by damage that carries no attacker.
    internal static class HelsHarvestRaises
    {
        /// <summary>
        /// Stable hashes, so every game derives the same keys.
        /// </summary>
        private static readonly int HarvestFlag = "el-hel".GetStableHashCode();
        private const string RaiseRpc = "el-helraise";
        private static readonly int Thrall = "EL_HelThrall".GetStableHashCode();
        // The deepest water a thrall may be raised over.
        private const float DeepestWater = 1f;

        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        internal static void Initialize(IntegrationPatches harmony)
        {
            Type type = typeof(HelsHarvestRaises);
            harmony.Patch(AccessTools.Method(typeof(Character), "OnDeath"),
                prefix: new HarmonyMethod(type, nameof(RaiseFromPeriodicKill)));
            harmony.Patch(AccessTools.Method(typeof(EpicLoot.MagicItemEffects.HelsHarvest), "Raise"),
                prefix: new HarmonyMethod(type, nameof(KeepThrallsOverDeepWater)));
        }

        private static void RaiseFromPeriodicKill(Character __instance)
        {
            ZNetView corpse = GameFields.CharacterView(__instance);
            // Only the game owning the corpse acts, and only on a wild creature whose last hit
            // names no attacker.
            if (__instance.IsPlayer() || __instance.IsTamed() || !corpse || !corpse.IsValid() ||
                !corpse.IsOwner() || corpse.GetZDO().GetPrefab() == Thrall ||
                LastHit(__instance)?.GetAttacker() != null)
            {
                return;
            }

            // The player credited with the kill raises the thrall if that player carries Hel's Harvest.
            Player credited = Player.GetPlayer(CorpseRotKillCredit.LethalPlayerOf(__instance));
            ZNetView view = credited ? GameFields.CharacterView(credited) : null;
            if (!view || !view.IsValid() || !view.GetZDO().GetBool(HarvestFlag))
            {
                return;
            }
            // The RPC goes through the credited player's own view, so the raise happens on the
            // game handling that player.
            view.InvokeRPC(RaiseRpc, __instance.transform.position,
                __instance.transform.rotation.eulerAngles.y, __instance.GetLevel());
        }

        // Skips a raise over liquid deeper than DeepestWater.
        private static bool KeepThrallsOverDeepWater(Vector3 position)
        {
            // Measure from the solid ground under the position where there is any.
            if (ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(position, out float solidHeight, 2))
            {
                position.y = solidHeight;
            }
            // Returning false skips Raise. For example, solid ground at 10 with a liquid surface
            // at 10.8 gives a depth of 0.8 and the raise goes ahead; a surface at 11.5 gives 1.5
            // and the raise is skipped. Where no solid height is found, the position's own y is
            // used.
            return Floating.GetLiquidLevel(position, DeepestWater, LiquidType.All) - position.y <= DeepestWater;
        }
    }
}
