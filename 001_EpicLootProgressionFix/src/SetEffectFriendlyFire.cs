/*
 * Stops three EpicLoot set effects from hitting creatures that are not hostile to the owning
 * player: the frost cone, the kinetic quake and the thrown shield. All three use IsSpared. The
 * frost cone removes such a creature from its collider set after it enters, and the two hit
 * handlers are skipped with a false result. Other players are never spared by this check.
 */
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using System;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SetEffectFriendlyFire
{
    /// <summary>
    /// Reads the cone's owning player from the private _player field.
    /// </summary>
    private static readonly AccessTools.FieldRef<FrostAOEDamageController, Player> FrostConeOwner =
        AccessTools.FieldRefAccess<FrostAOEDamageController, Player>("_player");

    internal static void Initialize(IntegrationPatches harmony)
    {
        Type patches = typeof(SetEffectFriendlyFire);
        harmony.Patch(AccessTools.Method(typeof(FrostAOEDamageController), nameof(FrostAOEDamageController.OnTriggerEnter)),
            postfix: new HarmonyMethod(patches, nameof(DropFriendFromFrostCone)));
        harmony.Patch(AccessTools.Method(typeof(KineticQuake), nameof(KineticQuake.HitCharacter)),
            prefix: new HarmonyMethod(patches, nameof(SkipFriend)));
        harmony.Patch(AccessTools.Method(typeof(ShieldThrow), nameof(ShieldThrow.HitCharacter)),
            prefix: new HarmonyMethod(patches, nameof(SkipFriend)));
    }

    // A creature that does not consider the owner hostile cannot consider that owner a target.
    internal static bool IsSpared(Player player, Character target) => target && player && !target.IsPlayer() &&
        !BaseAI.IsEnemy(player, target);

    private static void DropFriendFromFrostCone(FrostAOEDamageController __instance, Collider other)
    {
        Character target = other.GetComponent<Character>();
        if (IsSpared(FrostConeOwner(__instance), target))
        {
            __instance.Colliders.Remove(target);
        }
    }

    private static bool SkipFriend(Player player, Collider collider, ref bool __result)
    {
        GameObject? hit = Projectile.FindHitObject(collider);
        // A collider with no hit object, or one whose object is not a spared creature, goes on to
        // the original handler.
        if (!hit || !IsSpared(player, hit!.GetComponent<Character>()))
        {
            return true;
        }

        __result = false;
        return false;
    }
}
