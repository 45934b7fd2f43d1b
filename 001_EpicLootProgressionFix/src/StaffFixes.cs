/*
 * Makes staff effects scale with item quality by patching the game's setup points for areas,
 * spawns, projectiles, damage and projectile bursts. The tooltip rows recompute the same formulas
 * from prefab values. The Trollstav's quality travels through the owner's ZDO: it is written when
 * the spawn sets up its area and read back when the landing area is set up. A scene-load check
 * throws if any prefab these patches depend on is absent. StaffReload changes reload time and eitr
 * cost, rewriting each reload method's single drain read, and re-loads a weapon that was stowed
 * while loaded. StaggerDurationTag cancels Epic Loot's stagger tagging on targets that are already
 * staggering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
  [HarmonyPatch]
  internal static class StaffQuality {
    /// <summary>
    /// Holds, for each Attack, the bolt count ScaleBolts last wrote, so a repeated burst on the
    /// same Attack is not scaled again. Entries go away with their Attack.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, StrongBox<int>> SetBolts = new();
    /// <summary>
    /// Root effects whose child Aoe damage has already been multiplied. Each child Aoe runs Setup
    /// under the same root, and each would otherwise multiply all of them again.
    /// </summary>
    private static readonly ConditionalWeakTable<GameObject, object> ScaledBursts = new();
    /// <summary>
    /// Caches the frost check per drop prefab, so each name is compared once. The prefab is kept as
    /// a strong key.
    /// </summary>
    private static readonly Dictionary<GameObject, bool> FrostPrefabs = new();
    private const string TrollQualityKey = "valheim.epiclootprogressionfix.trollstav-quality";
    private const string DundrBolt = "staff_lightning_projectile";
    internal const string TrollLanding = "staff_redtroll_aoe";
    internal const string FrostStaff = "StaffIceShards";

    /// <summary>
    /// Quality below 1 counts as 1, so quality 1 gives 0 upgrades and quality 4 gives 3.
    /// </summary>
    private static int Upgrades(int quality) => Mathf.Max(1, quality) - 1;

    internal static bool IsDundr(Attack attack) => attack.m_attackProjectile && attack.m_attackProjectile.name == DundrBolt;

    // Every quality level past the first adds two lightning bolts.
    internal static int DundrBolts(int bolts, int quality) => bolts + 2 * Upgrades(quality);

    internal static string GetPrefabName(this GameObject gameObject) => Utils.GetPrefabName(gameObject);

    internal static bool IsRoots(SpawnAbility spawn) => spawn && spawn.gameObject.GetPrefabName() == "staff_greenroots_spawn";

    /// <summary>
    /// Quality 1 allows 4 followers; quality 3 allows 6.
    /// </summary>
    internal static int RootFollowers(int quality) => 4 + Upgrades(quality);

    /// <summary>
    /// Each upgrade adds one sixth: quality 1 gives 1.0, quality 4 gives 1.5.
    /// </summary>
    internal static float UpgradeDamage(int quality) => 1 + Upgrades(quality) / 6f;

    internal static bool IsFrost(ItemDrop.ItemData item) {
      var drop = item?.m_dropPrefab;
      if (!drop) return false;
      if (!FrostPrefabs.TryGetValue(drop, out var frost)) FrostPrefabs.Add(drop, frost = drop.name == FrostStaff);
      return frost;
    }

    /// <summary>
    /// Quality 1 leaves the spread unchanged; quality 3 divides it by 1.5, so 6° becomes 4°.
    /// </summary>
    internal static float FrostSpread(float spread, int quality) => spread / (1 + 0.25f * Upgrades(quality));

    /// <summary>
    /// Chooses by the root object's prefab name, because the patched Aoe may be a child of the
    /// effect.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Setup"), HarmonyPostfix]
    private static void ScaleArea(Aoe __instance, Character owner, ItemDrop.ItemData item) {
      var effect = __instance.transform.root.gameObject;
      switch (effect.GetPrefabName()) {
        case "staff_shield_aoe":
        case "staff_FrostOrbs_aoe":
          // Sets the radius to 5 m per quality level rather than adding to it, so quality 3 gives
          // 15 m on every Setup.
          if (item != null) __instance.m_radius = 5 * Mathf.Max(1, item.m_quality);
          break;
        case "staff_thunderblood_aoe": {
          var live = Chaining(effect);
          // Base values come from the registered prefab, not the live instance, so repeated Setup
          // calls never compound. Quality 3 adds 1 m and 2 chain targets.
          var hit = Chaining(ZNetScene.instance.GetPrefab("staff_thunderblood_aoe"));
          if (item != null && live && hit) {
            live.m_radius = hit.m_radius + 0.5f * Upgrades(item.m_quality);
            live.m_chainMaxTargets = hit.m_chainMaxTargets + Upgrades(item.m_quality);
          }
          break;
        }
        case "staff_OrbofAhri_aoe":
          if (item != null && !ScaledBursts.TryGetValue(effect, out _)) {
            ScaledBursts.Add(effect, effect);
            foreach (var area in effect.GetComponentsInChildren<Aoe>(true)) area.m_damage.Modify(UpgradeDamage(item.m_quality));
          }
          break;
        case TrollLanding:
          // The landing is set up without the weapon, so the quality is read from the owner's ZDO.
          var rock = owner ? GameFields.CharacterView.Invoke(owner)?.GetZDO() : null;
          // An unset key reads as quality 1, giving 10 m; quality 3 gives 20 m.
          if (rock != null) __instance.m_radius = 10 + 5 * Upgrades(rock.GetInt(TrollQualityKey, 1));
          break;
      }
    }

    /// <summary>
    /// Shows at most one decimal, with the current culture's separator.
    /// </summary>
    private static string Number(float value) => value.ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// Lists each positive damage type scaled and rounded, so 40 fire at factor 1.5 shows "60
    /// fire". All-zero damage yields an empty string.
    /// </summary>
    private static string Damage(HitData.DamageTypes damage, float factor) {
      var parts = new List<string>();
      void Add(float value, string name) { if (value > 0) parts.Add($"{Mathf.RoundToInt(value * factor)} {name}"); }
      Add(damage.m_damage, "damage"); Add(damage.m_blunt, "blunt"); Add(damage.m_slash, "slash");
      Add(damage.m_pierce, "pierce"); Add(damage.m_fire, "fire"); Add(damage.m_frost, "frost");
      Add(damage.m_lightning, "lightning"); Add(damage.m_poison, "poison"); Add(damage.m_spirit, "spirit");
      return string.Join(", ", parts);
    }

    /// <summary>
    /// Takes the first Aoe, inactive ones included, that has a chain object. Returns null for a
    /// missing effect or when no child chains.
    /// </summary>
    private static Aoe Chaining(GameObject effect) => !effect ? null :
      effect.GetComponentsInChildren<Aoe>(true).FirstOrDefault(area => area.m_chainObj);

    /// <summary>
    /// Mirrors the patched formulas for any given quality, which need not be the item's own, so a
    /// formula change must be made in both places. Yields nothing when the primary attack has no
    /// projectile.
    /// </summary>
    internal static IEnumerable<string> TooltipRows(ItemDrop.ItemData item, int quality) {
      var projectile = item.m_shared.m_attack?.m_attackProjectile;
      if (!projectile) yield break;
      var upgrades = Upgrades(quality);
      if (IsFrost(item)) {
        yield return "Aim spread: " + Number(FrostSpread(item.m_shared.m_attack.m_projectileAccuracy, quality)) + "°";
      }
      switch (projectile.name) {
        case "staff_shield_aoe":
        case "staff_FrostOrbs_aoe":
          yield return "Reaches allies within: " + (5 * Mathf.Max(1, quality)) + " m";
          break;
        case "staff_fireball_projectile":
          yield return "Blast radius: " + Number(EmbersBlast(projectile.GetComponent<Projectile>().m_aoe, quality)) + " m";
          break;
        case "staff_thunderblood_projectile":
          var burst = Chaining(projectile.GetComponent<Projectile>().m_spawnOnHit);
          if (burst) {
            yield return "Blast radius: " + Number(burst.m_radius + 0.5f * upgrades) + " m";
            yield return "Chains to: up to " + (burst.m_chainMaxTargets + upgrades) + " enemies";
          }
          break;
        case "staff_redtroll_spawn":
          yield return "Landing blast radius: " + (10 + 5 * upgrades) + " m";
          break;
        case "staff_OrbofAhri_projectile":
          var upgraded = UpgradeDamage(quality);
          var spike = projectile.GetComponent<Projectile>().m_spawnOnHit?.GetComponent<Projectile>();
          if (spike) yield return "Returning spike: " + Damage(spike.m_damage, upgraded);
          // The burst Aoe is the one without a collider; the collider Aoe is the extra hit on the
          // spike's target. Without a scene, no burst row is shown.
          var aoes = ZNetScene.instance ? ZNetScene.instance.GetPrefab("staff_OrbofAhri_aoe")?.GetComponentsInChildren<Aoe>(true) : null;
          var burstHit = aoes?.FirstOrDefault(area => !area.m_useCollider);
          var spikeHit = aoes?.FirstOrDefault(area => area.m_useCollider);
          if (burstHit) yield return "Final burst: " + Damage(burstHit.m_damage, upgraded) +
            (spikeHit ? ", plus " + Damage(spikeHit.m_damage, upgraded) + " to the target the spike hits" : "");
          break;
      }
    }

    /// <summary>
    /// Writes the key that ScaleArea reads for the landing. Running first lets the value exist
    /// before the landing area is set up.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "SetupAoe"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void RecordTrollQuality(SpawnAbility __instance, Character owner, ItemDrop.ItemData ___m_weapon) {
      if (___m_weapon == null || !owner) return;
      if (__instance.gameObject.GetPrefabName() != "staff_redtroll_spawn") return;
      // The quality is stored on the owner's own ZDO.
      var zdo = GameFields.CharacterView.Invoke(owner);
      // The key is written only through a valid, locally owned view.
      if (zdo && zdo.IsValid() && zdo.IsOwner())
        zdo.GetZDO().Set(TrollQualityKey, Mathf.Max(1, ___m_weapon.m_quality));
    }

    /// <summary>
    /// Turns off weapon-level limits, then rebuilds each level-up entry with the quality-based cap
    /// and the same skill thresholds. Quality 2 gives every tier 5 followers.
    /// </summary>
    [HarmonyPatch(typeof(SpawnAbility), "Setup"), HarmonyPrefix]
    private static void SetRootFollowers(SpawnAbility __instance, ItemDrop.ItemData item) {
      if (item == null || !IsRoots(__instance)) return;
      __instance.m_setMaxInstancesFromWeaponLevel = false;
      __instance.m_levelUpSettings = __instance.m_levelUpSettings.Select(setting => new SpawnAbility.LevelUpSettings {
        m_skill = setting.m_skill,
        m_skillLevel = setting.m_skillLevel,
        m_setLevel = setting.m_setLevel,
        m_maxSpawns = RootFollowers(item.m_quality)
      }).ToList();
    }

    [HarmonyPatch(typeof(Projectile), "Setup"), HarmonyPostfix]
    private static void ScaleProjectile(Projectile __instance, ItemDrop.ItemData item) {
      if (item == null) return;
      switch (__instance.gameObject.GetPrefabName()) {
        case "staff_fireball_projectile":
          // Scales only projectiles fired by a weapon whose primary or secondary attack uses this
          // prefab, so other sources spawning it are left alone.
          if (Fires(item, "staff_fireball_projectile"))
            __instance.m_aoe = EmbersBlast(__instance.m_aoe, item.m_quality);
          break;
        case "staff_OrbofAhri_projectile":
        // The returning orb is scaled whenever the item fires the outgoing orb, because the item
        // never names the return prefab.
        case "staff_OrbofAhri_projectile_return":
          if (Fires(item, "staff_OrbofAhri_projectile")) __instance.m_damage.Modify(UpgradeDamage(item.m_quality));
          break;
      }
    }

    private static bool Fires(ItemDrop.ItemData item, string projectile) =>
      item.m_shared.m_attack?.m_attackProjectile?.name == projectile ||
      item.m_shared.m_secondaryAttack?.m_attackProjectile?.name == projectile;

    /// <summary>
    /// Quality 3 widens the blast by 1 m.
    /// </summary>
    private static float EmbersBlast(float radius, int quality) => radius + 0.5f * Upgrades(quality);

    /// <summary>
    /// Runs last and throws at scene load, so a changed prefab stops the game visibly instead of
    /// leaving the patches doing nothing.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void RequireEffects(ZNetScene __instance) {
      void Require<T>(string name) where T : Component {
        GameObject effect = __instance.GetPrefab(name);
        if (!effect || !effect.GetComponentInChildren<T>(true))
          throw new InvalidOperationException($"Staff effect {name} with its {typeof(T).Name} is missing.");
      }

      foreach (var name in new[] { "staff_shield_aoe", "staff_FrostOrbs_aoe", "staff_OrbofAhri_aoe", TrollLanding })
        Require<Aoe>(name);
      if (!Chaining(__instance.GetPrefab("staff_thunderblood_aoe")))
        throw new InvalidOperationException("Lightning Strike's chaining burst is missing.");
      var effect = __instance.GetPrefab("staff_greenroots_projectile")?.GetComponent<Projectile>()?.m_spawnOnHit;
      var roots = effect ? effect.GetComponent<SpawnAbility>() : null;
      // At least one level-up entry must have a skill level of 0 or below, so some tier applies
      // from the start.
      if (!IsRoots(roots) || !roots.m_commandOnSpawn || roots.m_levelUpSettings == null ||
          !roots.m_levelUpSettings.Any(setting => setting.m_skillLevel <= 0))
        throw new InvalidOperationException("Staff of the Wild's roots or their follower limit are missing.");
      var summon = __instance.GetPrefab("StaffRedTroll")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;
      if (!summon || !summon.GetComponent<SpawnAbility>() || summon.GetPrefabName() != "staff_redtroll_spawn")
        throw new InvalidOperationException("The Trollstav's summoning is missing.");
      foreach (var name in new[] {
                 "staff_fireball_projectile", "staff_OrbofAhri_projectile", "staff_OrbofAhri_projectile_return", DundrBolt
               }) Require<Projectile>(name);
      if (!__instance.GetPrefab(FrostStaff)?.GetComponent<ItemDrop>()) throw new InvalidOperationException("Staff of Frost is missing.");
    }

    /// <summary>
    /// __0 is the quality passed to GetDamage; quality 4 multiplies the frost staff's damage by
    /// 1.5.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float)), HarmonyPostfix, HarmonyPriority(Priority.First)]
    private static void ScaleFrostDamage(ItemDrop.ItemData __instance, int __0, ref HitData.DamageTypes __result) {
      if (IsFrost(__instance)) __result.Modify(UpgradeDamage(__0));
    }

    [HarmonyPatch(typeof(Attack), "FireProjectileBurst"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void NarrowFrost(Attack __instance, ItemDrop.ItemData ___m_weapon) {
      // Sets the spread from the item's base accuracy on every burst, so it never compounds.
      if (IsFrost(___m_weapon)) __instance.m_projectileAccuracy = FrostSpread(___m_weapon.m_shared.m_attack.m_projectileAccuracy, ___m_weapon.m_quality);
    }

    // Scales each attack's bolt count once; a multiple of the item's own count keeps its multiple.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst"), HarmonyPrefix, HarmonyPriority(Priority.Last)]
    private static void ScaleBolts(Attack __instance, ItemDrop.ItemData ___m_weapon) {
      if (___m_weapon == null || !IsDundr(__instance)) return;
      var set = SetBolts.GetValue(__instance, _ => new StrongBox<int>(-1));
      // Skips when the count is still what was last written. If something else changed it, it is
      // scaled again.
      if (set.Value == __instance.m_projectiles) return;
      var specified = ___m_weapon.m_shared.m_attack.m_projectiles;
      var current = __instance.m_projectiles;
      // With an item count of 3 at quality 2: a current count of 6 is two multiples and becomes 5
      // × 2 = 10, while a current count of 4 becomes 4 + 2 = 6.
      __instance.m_projectiles = specified > 0 && current % specified == 0 ?
        DundrBolts(specified, ___m_weapon.m_quality) * (current / specified) : DundrBolts(current, ___m_weapon.m_quality);
      set.Value = __instance.m_projectiles;
    }
  }

  [HarmonyPatch]
  internal static class StaffReload {
    /// <summary>
    /// Reflective access to the player's private loaded weapon and its setter.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, ItemDrop.ItemData> LoadedWeapon =
      AccessTools.FieldRefAccess<Player, ItemDrop.ItemData>("m_weaponLoaded");
    private static readonly Action<Player, ItemDrop.ItemData> SetWeaponLoaded =
      AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(AccessTools.Method(typeof(Player), "SetWeaponLoaded"), null, true);
    /// <summary>
    /// Weapons unequipped while loaded; the values are unused.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, object> Stowed = new();

    /// <summary>
    /// A weapon qualifies only if its primary attack needs a reload and FireRate maps it to the
    /// magic fire-rate effect.
    /// </summary>
    internal static bool Reloads(ItemDrop.ItemData weapon) =>
      weapon?.m_shared?.m_attack != null && weapon.m_shared.m_attack.m_requiresReload &&
      FireRate.EffectFor(weapon) == MagicEffectType.ModifyMagicFireRate;

    /// <summary>
    /// Negative totals clamp to a factor of 1. The factor is also 1 with no player or for a
    /// non-reloading weapon; a total of 0.5 gives 1.5.
    /// </summary>
    internal static float FireRateFactor(Player player, ItemDrop.ItemData weapon) => !player || !Reloads(weapon) ? 1 :
      1 + Mathf.Max(0, player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyMagicFireRate, 0.01f));

    /// <summary>
    /// Clamped at 0, so the eitr multiplier is never negative.
    /// </summary>
    private static float EitrFactor(Player player, ItemDrop.ItemData weapon) => !player ? 1 :
      Mathf.Max(0, ModifyAttackCosts.GetModifyAttackValue(player, weapon, MagicEffectType.ModifyAttackEitrUse));

    // Eitr drained per second while reloading.
    internal static float DrainPerSecond(Player player, ItemDrop.ItemData weapon) =>
      weapon.m_shared.m_attack.m_reloadEitrDrain * EitrFactor(player, weapon) * FireRateFactor(player, weapon);

    // Remembers a loaded reloading weapon that is put away, so it is loaded again when drawn.
    [HarmonyPatch(typeof(Humanoid), "UnequipItem"), HarmonyPrefix]
    private static void Stow(Humanoid __instance, ItemDrop.ItemData item) {
      if (item != null && __instance is Player player && player == Player.m_localPlayer &&
          LoadedWeapon(player) == item && Reloads(item)) {
        // Removing first avoids Add throwing on a key that is already present.
        Stowed.Remove(item);
        Stowed.Add(item, null);
      }
    }

    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading"), HarmonyPrefix]
    private static void TakeOut(Player __instance, ItemDrop.ItemData weapon) {
      // Restores the load once when the weapon is taken out, then forgets it.
      if (weapon != null && LoadedWeapon(__instance) != weapon && Stowed.TryGetValue(weapon, out _)) {
        Stowed.Remove(weapon);
        SetWeaponLoaded(__instance, weapon);
      }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeaponLoadingTime"), HarmonyPostfix]
    private static void LoadingTime(ItemDrop.ItemData __instance, ref float __result) =>
      __result /= FireRateFactor(Player.m_localPlayer, __instance);

    /// <summary>
    /// The start check applies only the eitr factor; the queued drain also applies the fire rate.
    /// </summary>
    private static float StartEitr(Attack attack, Player player) =>
      Own(attack, player, out var weapon) ? attack.m_reloadEitrDrain * EitrFactor(player, weapon) : attack.m_reloadEitrDrain;

    private static float QueuedDrain(Attack attack, Player player) =>
      Own(attack, player, out var weapon) ? DrainPerSecond(player, weapon) : attack.m_reloadEitrDrain;

    /// <summary>
    /// Matches only the local player's current weapon whose primary attack is this exact Attack
    /// object. Otherwise the original drain is kept.
    /// </summary>
    private static bool Own(Attack attack, Player player, out ItemDrop.ItemData weapon) {
      weapon = player == Player.m_localPlayer && player ? player.GetCurrentWeapon() : null;
      return weapon?.m_shared?.m_attack == attack;
    }

    // Each method's single read of the reload eitr drain is replaced by one of the helpers above.
    [HarmonyPatch(typeof(Player), "UpdateWeaponLoading"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> StartCost(IEnumerable<CodeInstruction> instructions) =>
      Replace(instructions, nameof(StartEitr), "Dundr's reload start check changed.");

    [HarmonyPatch(typeof(Player), "QueueReloadAction"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Drain(IEnumerable<CodeInstruction> instructions) =>
      Replace(instructions, nameof(QueuedDrain), "Dundr's reload drain changed.");

    /// <summary>
    /// At each m_reloadEitrDrain read the Attack is already on the stack. Ldarg_0 pushes the
    /// Player, and the helper call takes both and leaves a float in place of the field. Labels move
    /// to the new first instruction so jumps still land there. Any match count other than one
    /// throws at patch time.
    /// </summary>
    private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions, string helper, string failure) {
      var field = AccessTools.Field(typeof(Attack), nameof(Attack.m_reloadEitrDrain));
      var output = new List<CodeInstruction>();
      int matches = 0;
      foreach (var instruction in instructions) {
        if (instruction.LoadsField(field)) {
          output.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0).MoveLabelsFrom(instruction));
          output.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,
            AccessTools.Method(typeof(StaffReload), helper)));
          matches++;
        } else output.Add(instruction);
      }
      if (matches != 1) throw new InvalidOperationException(failure);
      return output;
    }
  }

  /// <summary>
  /// Skips Epic Loot's stagger duration tagging for characters that are already staggering.
  /// </summary>
  [HarmonyPatch]
  internal static class StaggerDurationTag {
    /// <summary>
    /// Patches both the local tagging path and the RPC handler, so neither side tags a staggering
    /// target.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
      yield return AccessTools.Method(typeof(ModifyStaggerDuration), "TagTarget");
      yield return AccessTools.Method(typeof(ModifyStaggerDuration), "RPC_TagStaggerDuration");
    }

    /// <summary>
    /// Returning false skips the original. A null target passes through unchanged.
    /// </summary>
    private static bool Prefix(Character __0) =>
      __0 == null || !__0.IsStaggering();
  }
}
