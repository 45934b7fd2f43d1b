/*
 * Two groups of Harmony patches act on tamed creatures. The regeneration patch routes the one
 * Character.Heal call in BaseAI.UpdateRegeneration through a wrapper that heals tamed creatures
 * ten times as much and skips followers. Its postfix then gives followers a fixed share of their
 * max health on each tick where the timer reads zero. The harpoon patches record a character when
 * a harpoon status starts, and Yielding decides each frame whether that creature must be held
 * still. While it holds, they zero its movement, drop its attack root motion and replace its
 * pushback. When the harpoon effect stops, an owned, unridden tamed creature with no follow target
 * gets a new patrol point, also stored in its network data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
internal static class TamedRegeneration
{
  /// <summary>
  /// The follower heal treats this as the tick length, so each qualifying tick restores max health
  /// / 360 * 2. For example, 1000 max health gains about 5.56 per tick, and 180 ticks refill it.
  /// </summary>
  private const float RegenerationInterval = 2f;
  private const float SummonFullHealSeconds = 360f;

  private static IEnumerable<CodeInstruction>
    Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    // The matching Character.Heal(float, bool) call is sent to the static Heal below, so the
    // Character the call was made on arrives as its first argument.
    return Transpilers.CallInstead(instructions,
      instruction => instruction.Calls(AccessTools.Method(typeof(Character),
        nameof(Character.Heal), [typeof(float), typeof(bool)])),
      AccessTools.Method(typeof(TamedRegeneration), nameof(Heal)),
      1, "BaseAI.UpdateRegeneration no longer heals once");
  }

  /// <summary>
  /// Followers get nothing from this call. Tamed non-followers get ten times the amount, so 2
  /// becomes 20, and wild creatures keep the original amount.
  /// </summary>
  private static void Heal(Character creature, float amount, bool showText)
  {
    // The summon timer below covers followers fully in 360 seconds.
    if (!SummonOwnership.IsFollower(creature))
    {
      creature.Heal(amount * (creature.IsTamed() ? 10f : 1f), showText);
    }
  }

  private static void Postfix(BaseAI __instance, float ___m_regenTimer,
    Character ___m_character)
  {
    // The original's own Heal is skipped for followers, so this postfix is the only regeneration
    // they get from this method, and only while they are not alerted.
    if (___m_regenTimer != 0f || __instance.IsAlerted() ||
        !SummonOwnership.IsFollower(___m_character))
    {
      return;
    }

    ___m_character.Heal(___m_character.GetMaxHealth() /
      SummonFullHealSeconds * RegenerationInterval, false);
  }
}

internal static class TamedHarpoonMovement
{
  /// <summary>
  /// Network data key for the position Release stores. It is a stable hash of the string, so every
  /// client computes the same key.
  /// </summary>
  internal static readonly int Home =
    "valheim.epiclootprogressionfix.tame-home".GetStableHashCode();

  /// <summary>
  /// Holds characters that received a harpoon status. An entry leaves when the character is
  /// destroyed or when Yielding finds no harpoon effect left, so Yielding can return early for
  /// every other character without scanning status effects.
  /// </summary>
  private static readonly HashSet<Character> Caught = [];

  /// <summary>
  /// Direct accessors for private fields: the root motion that Motion zeroes, and the weapon that
  /// launched a projectile, which TameTarget reads.
  /// </summary>
  private static readonly AccessTools.FieldRef<Character, Vector3>
    RootMotion = AccessTools.FieldRefAccess<Character, Vector3>("m_rootMotion");

  private static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData>
    ProjectileWeapon = AccessTools.FieldRefAccess<Projectile,
      ItemDrop.ItemData>("m_weapon");

  [HarmonyPatch(typeof(SE_Harpooned), nameof(SE_Harpooned.Setup))]
  private static class Catch
  {
    private static void Prefix(Character character)
    {
      // Unity's implicit bool conversion keeps null or destroyed characters out of the set.
      if (character)
      {
        Caught.Add(character);
      }
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
  private static class Gone
  {
    private static void Prefix(Character __instance)
    {
      Caught.Remove(__instance);
    }
  }

  // Without PvP, only a chitin harpoon may hit tamed creatures that are not
  // player summons.
  [HarmonyPatch(typeof(Projectile), nameof(Projectile.IsValidTarget))]
  private static class TameTarget
  {
    private static IEnumerable<CodeInstruction>
      Transpiler(IEnumerable<CodeInstruction> instructions)
    {
      // The patch expects exactly one IsPVPEnabled call with no label on it, because a branch into
      // a labelled call would jump past the two loads inserted before it. Any other shape aborts
      // the patch.
      List<CodeInstruction> patched = instructions.ToList();
      MethodInfo pvp = AccessTools.Method(typeof(Character),
        nameof(Character.IsPVPEnabled));
      int check = patched.FindIndex(instruction =>
        instruction.Calls(pvp));
      if (check < 0 || patched.FindLastIndex(instruction =>
        instruction.Calls(pvp)) != check || patched[check].labels.Count > 0)
      {
        throw new InvalidOperationException(
          "Valheim's projectile target check changed; expected one PvP check.");
      }

      // The owner is already on the stack; the projectile and target follow it.
      patched[check] = new CodeInstruction(OpCodes.Call,
        AccessTools.Method(typeof(TameTarget),
          nameof(AllowsFriendlyHit)));
      // In this instance method argument 0 is the projectile and argument 1 the target. Inserting
      // at the call's index puts both loads between the owner and the replaced call, in the order
      // AllowsFriendlyHit takes them.
      patched.InsertRange(check,
      [
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Ldarg_1),
      ]);
      return patched;
    }

    /// <summary>
    /// With PvP on this returns true, as the original check would. Otherwise it is true only for a
    /// chitin spear projectile hitting a tamed non-player character that is not a player summon.
    /// </summary>
    private static bool AllowsFriendlyHit(Character owner,
      Projectile projectile, IDestructible target)
    {
      if (owner.IsPVPEnabled())
      {
        return true;
      }

      // Null-conditional access makes a projectile with no weapon or no drop prefab compare as
      // null, so the check fails.
      return ProjectileWeapon(projectile)?.m_dropPrefab?.name == "SpearChitin" &&
        target is Character target_character && !target_character.IsPlayer() &&
        target_character.IsTamed() && !SummonOwnership.IsPlayerSummon(target_character);
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
  private static class Motion
  {
    private static void Prefix(Character __instance)
    {
      if (!Yielding(__instance))
      {
        return;
      }

      // Clearing the direction, velocity and root motion before the original runs leaves
      // UpdateMotion nothing to move the creature with.
      GameFields.MoveDirection(__instance) = Vector3.zero;
      GameFields.CurrentVelocity(__instance) = Vector3.zero;
      RootMotion(__instance) = Vector3.zero;
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.AddPushbackForce))]
  private static class MovementVelocity
  {
    private static void Prefix(Character __instance, ref Vector3 velocity)
    {
      if (Yielding(__instance))
      {
        // While the creature yields, the incoming pushback vector is replaced with the body's
        // current linear velocity.
        velocity = __instance.GetComponent<Rigidbody>().linearVelocity;
      }
    }
  }

  [HarmonyPatch(typeof(Character), nameof(Character.AddRootMotion))]
  private static class AttackMovement
  {
    /// <summary>
    /// Returning false skips the original, so attack root motion is dropped entirely while the
    /// creature yields.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
      return !Yielding(__instance);
    }
  }

  [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
  private static class Release
  {
    private static void Postfix(StatusEffect __instance, Character ___m_character)
    {
      Character character = ___m_character;
      // Only the owning client changes the AI, and only for a living, tamed non-player that is
      // neither ridden nor attached.
      if (__instance is not SE_Harpooned || !character || character.IsPlayer() ||
        !character.IsTamed() || !character.IsOwner() || character.IsDead() ||
        character.HaveRider() || character.IsAttached())
      {
        return;
      }

      // Creatures with a follow target keep following. Only creatures without one get a new home.
      if (character.GetBaseAI() is not MonsterAI ai || ai.GetFollowTarget())
      {
        return;
      }

      // The patrol point is set at the current spot, the same position is saved under Home in the
      // network data, and then random movement is reset.
      ai.SetPatrolPoint();
      character.GetComponent<ZNetView>().GetZDO().Set(Home, character.transform.position);
      ai.ResetRandomMovement();
    }
  }

  internal static bool Yielding(Character character)
  {
    // An empty set or an unrecorded character never yields, so the status scan below runs only for
    // harpooned creatures.
    if (Caught.Count == 0 || !Caught.Contains(character))
    {
      return false;
    }

    bool active = false;
    foreach (StatusEffect effect in character.GetSEMan().GetStatusEffects())
    {
      if (effect is SE_Harpooned)
      {
        active = true;
        break;
      }
    }
    // Release does not remove entries, so a stale entry is pruned here the first time its harpoon
    // effect is found gone.
    if (!active)
    {
      Caught.Remove(character);
      return false;
    }

    // A still-harpooned creature yields only if it passes the same checks Release uses and is also
    // not standing on a ship.
    return !character.IsPlayer() && character.IsTamed() && character.IsOwner() &&
      !character.IsDead() && !character.HaveRider() && !character.IsAttached() &&
      !character.GetStandingOnShip();
  }
}
