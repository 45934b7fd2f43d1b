/*
 * Scales damage from non-player area effects, projectiles and spawned areas by
 * StarLevelSystem.DetermineDamageFactor. An Aoe gets its factor at Setup from its owner, from
 * EffectList.Create while the static creating value is set during a death or an area attack, or
 * from the SpawnAbility.Spawn coroutine. Factors live in a weak table and, on the owning client,
 * in the area's ZDO. The transpiled Aoe.OnHit multiplies each hit's damage at hit time and falls
 * back to the ZDO for areas not in the table. Projectiles are scaled once, at Setup. Each prefix
 * saves the previous creating value and its finalizer restores it, so nested calls give back the
 * outer value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // Area effects, projectiles and spawned area effects of a non-player character are scaled by
  // the Star Level System's damage factor for that character. Players keep full damage.
  internal static class CreatureAreaDamage
  {
    // The factor is also written to the area's own ZDO, so copies of it elsewhere can read it.
    private static readonly int FactorKey = StringExtensionMethods.GetStableHashCode("epicloot_progression_creature_damage_factor");
    /// <summary>
    /// Reads SpawnAbility's m_owner field, the character that owns the ability.
    /// </summary>
    private static readonly AccessTools.FieldRef<SpawnAbility, Character> SpawnerOf =
      AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");

    // Held by the Aoe itself without keeping it alive.
    private static readonly ConditionalWeakTable<Aoe, StrongBox<float>> Factors = new();

    /// <summary>
    /// Factor applied to effects created right now; 1 means none, and RememberCreated then does
    /// nothing.
    /// </summary>
    private static float creating = 1f;

    /// <summary>
    /// Bound once in Initialize; every patch that calls it is applied only after that.
    /// </summary>
    private static Func<Character, float> factorOf;

    internal static void Initialize(IntegrationPatches harmony)
    {
      // Without StarLevelSystem no patch is applied.
      if (!StarLevelSystem.Installed)
      {
        return;
      }
      var areaHit = AccessTools.Method(typeof(Aoe), nameof(Aoe.OnHit));
      var attack = AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack));
      // Spawn is a coroutine, so its body runs in the enumerator's MoveNext, which is what gets
      // transpiled.
      var spawned = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Spawn)));
      if (areaHit == null || attack == null || spawned == null)
      {
        throw new InvalidOperationException("The game's area effects changed.");
      }
      factorOf = AccessTools.MethodDelegate<Func<Character, float>>(StarLevelSystem.DetermineDamageFactor);
      var type = typeof(CreatureAreaDamage);
      harmony.Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.Setup)),
        postfix: new HarmonyMethod(type, nameof(RememberArea)));
      harmony.Patch(areaHit, transpiler: new HarmonyMethod(type, nameof(ScaleHits)));
      harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
        postfix: new HarmonyMethod(type, nameof(ScaleProjectile)));
      // Effects created while a creature dies or makes an area attack are remembered with that
      // creature's factor.
      harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
        prefix: new HarmonyMethod(type, nameof(BeginDeath)) { priority = Priority.First }, finalizer: new HarmonyMethod(type, nameof(EndCreating)));
      harmony.Patch(attack, prefix: new HarmonyMethod(type, nameof(BeginAreaAttack)) { priority = Priority.First },
        finalizer: new HarmonyMethod(type, nameof(EndCreating)));
      // EffectList.Create returns the effects it instantiates.
      harmony.Patch(AccessTools.Method(typeof(EffectList), nameof(EffectList.Create)),
        postfix: new HarmonyMethod(type, nameof(RememberCreated)));
      harmony.Patch(spawned, transpiler: new HarmonyMethod(type, nameof(RememberSpawned)));
    }

    private static float FactorFor(Character owner, HitData hitData, bool usesHit)
    {
      // A player, a missing owner, or supplied hitData that the effect uses all give 1.
      // Projectiles always pass usesHit true, so one set up with hitData is never scaled here.
      return owner == null || owner.IsPlayer() || (hitData != null && usesHit) ? 1f : factorOf(owner);
    }

    // The character on the area's own view, if the area is part of one.
    private static Character PartOf(Aoe area)
    {
      var view = GameFields.AoeView(area);
      // Unity's bool conversion treats a destroyed view as missing.
      return view ? view.GetComponent<Character>() : null;
    }

    private static void Remember(Aoe area, float factor)
    {
      // ConditionalWeakTable.Add throws on a key already present, so remove it first.
      Factors.Remove(area);
      Factors.Add(area, new StrongBox<float>(factor));
      // Only non-default factors are written, and only by the view's owner.
      var view = GameFields.AoeView(area);
      // A factor of 1 matches the default read back in Synced, so it is never written. Only the
      // owner writes, and other clients read the value.
      if (factor != 1f && view && view.IsValid() && view.IsOwner())
      {
        view.GetZDO().Set(FactorKey, factor);
      }
    }

    private static void RememberArea(Aoe __instance, Character owner, HitData? hitData)
    {
      // Areas that sit on a character's own view are not stored; Scale looks up that character's
      // factor live on every hit.
      if (!PartOf(__instance))
      {
        Remember(__instance, FactorFor(owner, hitData, __instance.m_useAttackSettings));
      }
    }

    // Scales the damage right after Aoe.GetDamage returns it.
    private static IEnumerable<CodeInstruction> ScaleHits(IEnumerable<CodeInstruction> instructions)
    {
      var damage = AccessTools.Method(typeof(Aoe), nameof(Aoe.GetDamage), Type.EmptyTypes);
      var code = instructions.ToList();
      // Exactly one GetDamage call is required; otherwise patching throws instead of inserting at
      // a guessed place.
      var matches = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(damage)).ToList();
      if (damage == null || matches.Count != 1)
      {
        throw new InvalidOperationException("The game's area hits changed.");
      }
      // With GetDamage's result on the stack, this is pushed, and Scale(damage, area) returns the
      // value that takes its place for the rest of OnHit.
      code.InsertRange(matches[0] + 1, new[] {
        new CodeInstruction(OpCodes.Ldarg_0),   // this
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureAreaDamage), nameof(Scale))),
      });
      return code;
    }

    private static HitData.DamageTypes Scale(HitData.DamageTypes damage, Aoe area)
    {
      var part = PartOf(area);
      // The view's own character wins; otherwise the table is used, and GetValue creates and
      // caches an entry through Synced on the first hit. Modify multiplies every damage type, so a
      // factor of 1.5 turns 20 damage into 30.
      var factor = part ? (part.IsPlayer() ? 1f : factorOf(part)) : Factors.GetValue(area, Synced).Value;
      if (factor != 1f)
      {
        damage.Modify(factor);
      }
      return damage;
    }

    private static StrongBox<float> Synced(Aoe area)
    {
      // An area not remembered here reads the factor from its view, or takes full damage.
      var view = GameFields.AoeView(area);
      // GetFloat defaults to 1, so an area without a stored factor deals full damage.
      return new StrongBox<float>(view && view.IsValid() ? view.GetZDO().GetFloat(FactorKey, 1f) : 1f);
    }

    private static void ScaleProjectile(Projectile __instance, Character owner, HitData? hitData)
    {
      var factor = FactorFor(owner, hitData, true);
      if (factor != 1f)
      {
        __instance.m_damage.Modify(factor);
      }
    }

    // While an owned non-player character's OnDeath runs, effects it creates take its factor.
    private static void BeginDeath(Character __instance, out float? __state)
    {
      // The old value is saved for EndCreating. Only the owner of a non-player character sets a
      // factor; other clients create effects at 1 and read the ZDO later.
      __state = creating;
      creating = __instance.IsPlayer() || !__instance.IsOwner() ? 1f : factorOf(__instance);
    }

    private static void BeginAreaAttack(Attack __instance, out float? __state)
    {
      __state = creating;
      var owner = GameFields.AttackCharacter(__instance);
      // Unlike a death, an area attack sets the factor without checking ownership.
      creating = owner && !owner.IsPlayer() ? factorOf(owner) : 1f;
    }

    private static void EndCreating(float? __state)
    {
      // Finalizers run even when the patched method throws, so creating is always restored.
      if (__state.HasValue)
      {
        creating = __state.Value;
      }
    }

    private static void RememberCreated(GameObject[]? __result)
    {
      if (creating == 1f || __result == null)
      {
        return;
      }
      foreach (var spawned in __result)
      {
        // Skips destroyed or null entries and objects without an Aoe on their root.
        if (spawned is var area && area && area.GetComponent<Aoe>() is var aoe && aoe)
        {
          Remember(aoe, creating);
        }
      }
    }

    // Hands the object SpawnAbility.Spawn instantiates to Spawned, together with the ability.
    private static IEnumerable<CodeInstruction> RememberSpawned(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
      // The coroutine's field that holds the SpawnAbility running Spawn.
      var owner = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
      var code = instructions.ToList();
      var matches = Enumerable.Range(0, code.Count)
        .Where(i => code[i].operand is MethodInfo method && method.Name == "Instantiate" && method.ReturnType == typeof(GameObject)).ToList();
      if (owner == null || matches.Count != 1)
      {
        throw new InvalidOperationException("The game's spawn ability changed.");
      }
      // The stack goes from [obj] to [obj, obj, ability], and Spawned consumes the last two,
      // leaving Spawn's own copy where it was.
      code.InsertRange(matches[0] + 1, new[] {
        new CodeInstruction(OpCodes.Dup),            // the spawned object, to keep on the stack
        new CodeInstruction(OpCodes.Ldarg_0),        // this.<>4__this -- the spawn ability
        new CodeInstruction(OpCodes.Ldfld, owner),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CreatureAreaDamage), nameof(Spawned))),
      });
      return code;
    }

    private static void Spawned(GameObject spawned, SpawnAbility ability)
    {
      var spawner = SpawnerOf(ability);
      FriendlyBuildingDamage.Remember(spawned, spawner);
      // A spawned area of a non-player spawner takes the spawner's factor.
      var aoe = spawned ? spawned.GetComponent<Aoe>() : null;
      if (aoe && spawner && !spawner.IsPlayer())
      {
        // Remember replaces any factor the area already had, so this one is the factor it keeps.
        Remember(aoe, factorOf(spawner));
      }
    }
  }
}
