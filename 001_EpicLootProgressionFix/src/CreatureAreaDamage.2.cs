/*
 * Scales damage from creature area effects and projectiles by the factor StarLevelSystem reports
 * for their creature, and only when that mod is installed. Each Aoe hit passes its damage through
 * Scale. Scale reads the factor live from a creature the area belongs to, or else from a value
 * remembered when the area was set up, created during a death or area attack, or spawned by a
 * spawn ability. The shared creating field carries the current creator's factor from a prefix to
 * the EffectList.Create postfix, and each finalizer restores the previous value. Remembered
 * factors are also written to the area's ZDO, so other peers can read them back.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
  internal static class CreatureAreaDamage
  {
    /// <summary>
    /// ZDO key under which a standalone area's factor reaches other peers.
    /// </summary>
    private static readonly int FactorKey = "epicloot_progression_creature_damage_factor".GetStableHashCode();
    private static readonly AccessTools.FieldRef<SpawnAbility, Character> SpawnerOf =
      AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
    /// <summary>
    /// Per-area factors that do not keep an Aoe alive. Entries come from Remember, or are filled
    /// once from the ZDO through Synced.
    /// </summary>
    private static readonly ConditionalWeakTable<Aoe, StrongBox<float>> Factors = new();
    private static Func<Character, float> factorOf;
    /// <summary>
    /// Factor of whatever is currently creating effects. A value of 1 means none, and
    /// RememberCreated then does nothing.
    /// </summary>
    private static float creating = 1f;

    internal static void Initialize(Harmony harmony)
    {
      if (!StarLevelSystem.Installed) return;

      MethodInfo hit = AccessTools.Method(typeof(Aoe), "OnHit");
      MethodInfo area = AccessTools.Method(typeof(Attack), "DoAreaAttack");
      MethodInfo spawned = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), "Spawn"));
      // Throws rather than leaving part of the creature damage unscaled when a target method is
      // missing.
      if (hit == null || area == null || spawned == null) throw new InvalidOperationException("The game's area effects changed.");
      factorOf = AccessTools.MethodDelegate<Func<Character, float>>(StarLevelSystem.DetermineDamageFactor);

      Type type = typeof(CreatureAreaDamage);
      harmony.Patch(
        original: AccessTools.Method(typeof(Aoe), nameof(Aoe.Setup)),
        postfix: new HarmonyMethod(type, nameof(RememberArea)));
      harmony.Patch(original: hit, transpiler: new HarmonyMethod(type, nameof(ScaleHits)));
      harmony.Patch(
        original: AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
        postfix: new HarmonyMethod(type, nameof(ScaleProjectile)));
      harmony.Patch(
        original: AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
        prefix: new HarmonyMethod(type, nameof(BeginDeath)) { priority = Priority.First },
        finalizer: new HarmonyMethod(type, nameof(EndCreating)));
      harmony.Patch(
        original: area,
        prefix: new HarmonyMethod(type, nameof(BeginAreaAttack)) { priority = Priority.First },
        finalizer: new HarmonyMethod(type, nameof(EndCreating)));
      harmony.Patch(
        original: AccessTools.Method(typeof(EffectList), nameof(EffectList.Create)),
        postfix: new HarmonyMethod(type, nameof(RememberCreated)));
      harmony.Patch(original: spawned, transpiler: new HarmonyMethod(type, nameof(RememberSpawned)));
    }

    private static float FactorFor(Character owner, HitData hitData, bool usesHit)
    {
      // Returns 1 when there is no owner, when the owner is a player, or when HitData is given and
      // the effect uses it. Otherwise it returns the creature's factor.
      return owner == null || owner.IsPlayer() || hitData != null && usesHit ? 1f : factorOf(owner);
    }

    private static Character PartOf(Aoe area)
    {
      ZNetView view = GameFields.AoeView(area);
      return view ? view.GetComponent<Character>() : null;
    }

    private static void Remember(Aoe area, float factor)
    {
      // ConditionalWeakTable.Add throws on an existing key, so an area that is set up again first
      // drops its old entry.
      Factors.Remove(area);
      Factors.Add(area, new StrongBox<float>(factor));
      ZNetView view = GameFields.AoeView(area);
      // Only the ZDO owner writes. A factor of 1 is never written because Synced already defaults
      // to 1.
      if (factor != 1f && view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(FactorKey, factor);
    }

    private static void RememberArea(Aoe __instance, Character owner, HitData hitData)
    {
      // Areas that belong to a creature are scaled by it at hit time; only standalone
      // areas need their creator's factor remembered.
      if (!PartOf(__instance)) Remember(__instance, FactorFor(owner, hitData, __instance.m_useAttackSettings));
    }

    private static IEnumerable<CodeInstruction> ScaleHits(IEnumerable<CodeInstruction> instructions)
    {
      MethodInfo damage = AccessTools.Method(typeof(Aoe), nameof(Aoe.GetDamage), Type.EmptyTypes);
      List<CodeInstruction> code = instructions.ToList();
      List<int> calls = Enumerable.Range(0, code.Count)
        .Where(i => code[i].Calls(damage)).ToList();
      // Exactly one parameterless GetDamage call is expected; none or several would leave the
      // insertion point ambiguous.
      if (damage == null || calls.Count != 1)
        throw new InvalidOperationException("The game's area hits changed.");

      // GetDamage leaves its DamageTypes on the stack. The Aoe is then pushed, and Scale returns
      // the scaled value in its place, so a factor of 1.5 turns 20 fire into 30.
      code.InsertRange(calls[0] + 1, new[]
      {
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Call,
          AccessTools.Method(typeof(CreatureAreaDamage), nameof(Scale)))
      });
      return code;
    }

    private static HitData.DamageTypes Scale(HitData.DamageTypes damage, Aoe area)
    {
      Character owner = PartOf(area);
      // A creature the area belongs to is read live. Otherwise the table is used, and a missing
      // entry is filled once from the ZDO and then kept.
      float factor = owner
        ? owner.IsPlayer() ? 1f : factorOf(owner)
        : Factors.GetValue(area, Synced).Value;
      if (factor != 1f) damage.Modify(factor);
      return damage;
    }

    private static StrongBox<float> Synced(Aoe area)
    {
      ZNetView view = GameFields.AoeView(area);
      return new StrongBox<float>(view && view.IsValid()
        ? view.GetZDO().GetFloat(FactorKey, 1f)
        : 1f);
    }

    private static void ScaleProjectile(Projectile __instance, Character owner, HitData hitData)
    {
      float factor = FactorFor(owner, hitData, true);
      if (factor != 1f) __instance.m_damage.Modify(factor);
    }

    private static void BeginDeath(Character __instance, out float? __state)
    {
      // The outer value is saved so that nested deaths or attacks get it back in EndCreating.
      __state = creating;
      // Only the dying creature's owner sets a factor. On other peers creating stays 1 and nothing
      // is remembered there.
      creating = __instance.IsPlayer() || !__instance.IsOwner() ? 1f : factorOf(__instance);
    }

    private static void BeginAreaAttack(Attack __instance, out float? __state)
    {
      __state = creating;
      Humanoid attacker = GameFields.AttackCharacter(__instance);
      creating = !attacker || attacker.IsPlayer() ? 1f : factorOf(attacker);
    }

    private static void EndCreating(float? __state)
    {
      // As a finalizer this runs even when the patched method throws. No value means the prefix
      // did not run.
      if (__state.HasValue) creating = __state.Value;
    }

    private static void RememberCreated(GameObject[] __result)
    {
      // Only Aoe components on the created objects take the factor; other created objects are left
      // alone.
      if (creating == 1f || __result == null) return;
      foreach (GameObject made in __result)
      {
        Aoe area = made ? made.GetComponent<Aoe>() : null;
        if (area) Remember(area, creating);
      }
    }

    // The ability spawns its child from a coroutine; Instantiate is where the child appears.
    private static IEnumerable<CodeInstruction> RememberSpawned(
      IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
      // The coroutine's enumerator keeps its SpawnAbility in the <>4__this field.
      FieldInfo provider = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
      List<CodeInstruction> code = instructions.ToList();
      List<int> spawns = Enumerable.Range(0, code.Count).Where(i =>
        code[i].operand is MethodInfo method
        && method.Name == nameof(UnityEngine.Object.Instantiate)
        && method.ReturnType == typeof(GameObject)).ToList();
      if (provider == null || spawns.Count != 1)
        throw new InvalidOperationException("The game's spawn ability changed.");

      // Dup keeps the instantiated object on the stack for the coroutine. Spawned consumes the
      // copy together with the ability.
      code.InsertRange(spawns[0] + 1, new[]
      {
        new CodeInstruction(OpCodes.Dup),
        new CodeInstruction(OpCodes.Ldarg_0),
        new CodeInstruction(OpCodes.Ldfld, provider),
        new CodeInstruction(OpCodes.Call,
          AccessTools.Method(typeof(CreatureAreaDamage), nameof(Spawned)))
      });
      return code;
    }

    private static void Spawned(GameObject spawned, SpawnAbility ability)
    {
      Character owner = SpawnerOf(ability);
      TamedBuildingDamage.Remember(spawned, owner);
      Aoe area = spawned ? spawned.GetComponent<Aoe>() : null;
      // Spawns of a player or of no owner are not remembered, so Scale falls back to the ZDO
      // value, which defaults to 1.
      if (area && owner && !owner.IsPlayer()) Remember(area, factorOf(owner));
    }
  }
}
