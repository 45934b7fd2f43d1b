using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // When a fire is already full, AzuCraftyBoxes' fire filling prefix is skipped.
  // Holding its fill-all key then reports the fire as full instead.
  [HarmonyPatch]
  static class StationCapacity
  {
    static ConfigEntry<KeyboardShortcut> fillAllKey;
    static Func<bool> pullingPrevented;
    static Func<string, string, bool> canPull;

    internal static void Initialize(Harmony harmony)
    {
      if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var info)) return;

      var craftyBoxes = info.Instance.GetType().Assembly;
      var fireplace = craftyBoxes.GetType("AzuCraftyBoxes.Patches.FireplaceInteractPatch", true);
      var prevented = craftyBoxes.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true);
      var api = craftyBoxes.GetType("AzuCraftyBoxes.API", true);
      var prefix = AccessTools.Method(fireplace, "Prefix");
      var pulling = AccessTools.Method(prevented, "ShouldPrevent", Type.EmptyTypes);
      var pullable = AccessTools.Method(api, "CanItemBePulled", new[] {typeof(string), typeof(string)});
      fillAllKey = (ConfigEntry<KeyboardShortcut>)AccessTools.Field(info.Instance.GetType(), "fillAllModKey")?.GetValue(null);
      if (prefix == null || pulling == null || pullable == null || fillAllKey == null)
        throw new InvalidOperationException("AzuCraftyBoxes' fire filling controls changed.");

      pullingPrevented = AccessTools.MethodDelegate<Func<bool>>(pulling);
      canPull = AccessTools.MethodDelegate<Func<string, string, bool>>(pullable);
      harmony.Patch(prefix,
        prefix: new HarmonyMethod(typeof(StationCapacity), nameof(SkipFullFireSupply)));
    }

    static bool FireFull(Fireplace fire)
    {
      var view = fire.GetComponent<ZNetView>();
      return view != null && view.IsValid() &&
        Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel)) >= fire.m_maxFuel;
    }

    static bool SkipFullFireSupply(Fireplace __0, Humanoid __1, bool __2, ref bool __3, ref bool __result)
    {
      if (!FireFull(__0)) return true;
      if (!KeepLitFires.IsKeptLit(__0) && __0.m_canRefill && !__0.m_infiniteFuel && !__2 && Input.GetKey(fillAllKey.Value.MainKey) &&
        !pullingPrevented() &&
        canPull(Utils.GetPrefabName(__0.gameObject), __0.m_fuelItem.name))
      {
        __1.Message(MessageHud.MessageType.Center, Localization.instance.Localize(
          "$msg_cantaddmore", __0.m_fuelItem.m_itemData.m_shared.m_name));
        __3 = false;
        __result = false;
        return false;
      }
      __result = true;
      return false;
    }

    // A full fire counts as supplied in Valheim's fuel inventory check.
    static bool HaveFuelOrFull(Inventory inventory, string name, bool matchWorldLevel, Fireplace fire) =>
      FireFull(fire) || inventory.HaveItem(name, matchWorldLevel);

    [HarmonyPatch]
    static class FireSupplyOrder
    {
      static IEnumerable<MethodBase> TargetMethods()
      {
        yield return AccessTools.Method(typeof(Fireplace), nameof(Fireplace.Interact));
        yield return AccessTools.Method(typeof(Fireplace), nameof(Fireplace.CanUseItems));
      }

      static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
      {
        var haveItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveItem),
          new[] {typeof(string), typeof(bool)});
        var changes = 0;
        foreach (var instruction in instructions)
        {
          if (instruction.Calls(haveItem))
          {
            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
            instruction.opcode = OpCodes.Call;
            instruction.operand = AccessTools.Method(typeof(StationCapacity),
              nameof(HaveFuelOrFull));
            changes++;
          }
          yield return instruction;
        }
        if (changes != 1) throw new InvalidOperationException(
          "Valheim's fire supply check changed; expected one inventory check.");
      }
    }

    static readonly Func<CookingStation, int> FreeSlot = AccessTools.MethodDelegate<Func<CookingStation, int>>(
      AccessTools.Method(typeof(CookingStation), "GetFreeSlot"));
    static readonly Func<CookingStation, bool> HasDoneItem = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
      AccessTools.Method(typeof(CookingStation), "HaveDoneItem"));
    static readonly Func<CookingStation, bool> FireLit = AccessTools.MethodDelegate<Func<CookingStation, bool>>(
      AccessTools.Method(typeof(CookingStation), "IsFireLit"));
    static readonly Func<Smelter, int> QueueSize = AccessTools.MethodDelegate<Func<Smelter, int>>(
      AccessTools.Method(typeof(Smelter), "GetQueueSize"));

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
    static bool FullCooking(CookingStation __instance, Humanoid user, ref bool __result)
    {
      if (HasDoneItem(__instance) || FreeSlot(__instance) >= 0) return true;
      user.Message(MessageHud.MessageType.Center,
        __instance.m_requireFire && !FireLit(__instance) ? "$msg_needfire" : "$msg_nocookroom");
      user.UseIemBlockkMessage();
      __result = false;
      return false;
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre)), HarmonyPrefix, HarmonyPriority(Priority.First + 1)]
    static bool FullOre(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
      if (item != null || QueueSize(__instance) < __instance.m_maxOre) return true;
      user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
      __result = false;
      return false;
    }
  }

  // Station owners update only once a step interval has passed since the stored time.
  [HarmonyPatch]
  static class StationSteps
  {
    const float StationSeconds = 5f;
    const float BeehiveSeconds = 30f;

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> SlowSmelter(IEnumerable<CodeInstruction> instructions) =>
      Transpilers.ReplaceOwnerCheck(instructions, typeof(Smelter),
        AccessTools.Method(typeof(StationSteps), nameof(StationStepDue)), false);
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> SlowCooking(IEnumerable<CodeInstruction> instructions) =>
      Transpilers.ReplaceOwnerCheck(instructions, typeof(CookingStation),
        AccessTools.Method(typeof(StationSteps), nameof(StationStepDue)), false);
    [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> SlowBeehive(IEnumerable<CodeInstruction> instructions) =>
      Transpilers.ReplaceOwnerCheck(instructions, typeof(Beehive),
        AccessTools.Method(typeof(StationSteps), nameof(BeehiveStepDue)), false);
    static bool StationStepDue(ZNetView view) =>
      view.IsOwner() && StepDue(view.GetZDO().GetLong(ZDOVars.s_startTime), StationSeconds);
    static bool BeehiveStepDue(ZNetView view) =>
      view.IsOwner() && StepDue(view.GetZDO().GetLong(ZDOVars.s_lastTime), BeehiveSeconds);

    static bool StepDue(long lastStep, float seconds) => lastStep == 0L ||
      ZNet.instance.GetTime().Ticks - lastStep >= TimeSpan.FromSeconds(seconds - 0.5f).Ticks;
  }

  // Summoned bats follow their summoner, hunt what the summoner recently hit
  // within range, and cannot be harmed by players or tamed creatures.
  static class SummonedBats
  {
    const string SummonerKey = "elpf_bat_summoner";
    const string TargetKey = "elpf_bat_target";
    const string ContactTimeKey = "elpf_bat_contact";
    const double ContactLifetime = 2.5;
    static float PursuitRange => Plugin.BatPursuitRange.Value;
    static readonly int BatPrefab = "EL_TamedBat".GetStableHashCode();

    internal static void Initialize(Harmony harmony)
    {
      void TargetedPatch(Type type, string name, string prefix = null, string postfix = null, string transpiler = null)
      {
        var method = AccessTools.Method(type, name)
          ?? throw new InvalidOperationException("Summoned bat hook moved: " + type.Name + "." + name);
        harmony.Patch(method, prefix == null ? null : new HarmonyMethod(typeof(SummonedBats), prefix) {priority = Priority.First},
          postfix == null ? null : new HarmonyMethod(typeof(SummonedBats), postfix),
          transpiler == null ? null : new HarmonyMethod(typeof(SummonedBats), transpiler));
      }

      TargetedPatch(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget), null, nameof(RememberSummoner));
      TargetedPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget), nameof(PrepareTarget), null);
      TargetedPatch(typeof(MonsterAI), "SetTarget", nameof(RetaliateAgainstSummoner), null);
      TargetedPatch(typeof(BaseAI), nameof(BaseAI.FindEnemy), nameof(KeepTarget), null,
        nameof(FilterHunting));
      TargetedPatch(typeof(Character), nameof(Character.OnEnable), null, nameof(SkipBatTarget));
      TargetedPatch(typeof(Character), nameof(Character.OnEnable), null, nameof(IgnoreCharacterCollisions));
      TargetedPatch(typeof(Character), nameof(Character.Damage), nameof(BeforeDamage), null);
      TargetedPatch(typeof(Character), nameof(Character.RPC_Damage), nameof(ReceiveDamage), null);
      TargetedPatch(typeof(Projectile), nameof(Projectile.IsValidTarget), null, nameof(ProjectileTarget));
      TargetedPatch(typeof(Aoe), nameof(Aoe.ShouldHit), null, nameof(AreaTarget));
      // EpicLoot's shared damage hooks must not apply effects to protected bats.
      var sharedDamage = typeof(EpicLoot.src.Magic.MagicItemEffects.Helpers.HitSource).Assembly
        .GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch")
        ?? throw new InvalidOperationException("EpicLoot's contact effects moved.");
      foreach (var method in new[] {"EarlyPreDamagePatch", "LastPreDamagePatch", "PostDamagePatch"})
        TargetedPatch(sharedDamage, method, nameof(AllowEffects), null);
      // Melee and area hits treat bats as friendly even with PvP enabled.
      foreach (var method in new[]
      {
        AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack)),
        typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
        .Single(method => method.Name.StartsWith("<DoAreaAttack>g__checkHits|"))
      })
        harmony.Patch(method, transpiler: new HarmonyMethod(
          typeof(SummonedBats), nameof(ProtectMelee)));
    }

    static bool IsBat(Character character)
    {
      var view = character ? character.GetComponent<ZNetView>() : null;
      return view && view.IsValid() && view.GetZDO().GetPrefab() == BatPrefab;
    }
    static bool Protected(Character target, Character attacker) =>
      IsBat(target) && attacker && (attacker.IsPlayer() || attacker.IsTamed());
    static Player Summoner(Character bat) =>
      Player.GetPlayer(bat.GetComponent<ZNetView>().GetZDO().GetLong(SummonerKey));
    internal static long SummonerId(Character bat) =>
      IsBat(bat) ? bat.GetComponent<ZNetView>().GetZDO().GetLong(SummonerKey) : 0L;

    static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    static readonly AccessTools.FieldRef<MonsterAI, float> UnseenTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    static readonly AccessTools.FieldRef<MonsterAI, float> InactiveTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
    static readonly AccessTools.FieldRef<MonsterAI, float> TargetUpdateTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
    static readonly Action<MonsterAI, Character> SetTarget = AccessTools.MethodDelegate<Action<MonsterAI, Character>>(
      AccessTools.Method(typeof(MonsterAI), "SetTarget"));
    static readonly Action<MonsterAI, bool> Alert = AccessTools.MethodDelegate<Action<MonsterAI, bool>>(
      AccessTools.Method(typeof(MonsterAI), "SetAlerted"));

    static void SkipBatTarget(Character __instance)
    {
      if (IsBat(__instance)) __instance.m_aiSkipTarget = true;
    }

    static void RetaliateAgainstSummoner(MonsterAI __instance, ref Character __0)
    {
      if (!IsBat(__0)) return;
      var summoner = Summoner(__0);
      var bat = __instance.GetComponent<Character>();
      __0 = !summoner || summoner.IsDead() || summoner.InGhostMode() || summoner.InDebugFlyMode() ||
        summoner.m_aiSkipTarget || !BaseAI.IsEnemy(bat, summoner) ||
        (bat.transform.position - summoner.transform.position).sqrMagnitude > PursuitRange * PursuitRange ? null : summoner;
    }

    static void IgnoreCharacterCollisions(Character __instance)
    {
      var bat = IsBat(__instance);
      var solid = __instance.GetComponentsInChildren<Collider>()
        .Where(collider => !collider.isTrigger && collider.GetComponentInParent<Character>() == __instance)
        .ToArray();
      foreach (var other in Character.GetAllCharacters())
      {
        if (other == __instance || !other.gameObject.activeInHierarchy || !bat && !IsBat(other)) continue;
        foreach (var collider in other.GetComponentsInChildren<Collider>())
        {
          if (collider.isTrigger || collider.GetComponentInParent<Character>() != other) continue;
          foreach (var own in solid) Physics.IgnoreCollision(own, collider);
        }
      }
    }

    static void RememberSummoner(MonsterAI __instance, GameObject __0)
    {
      var bat = __instance.GetComponent<Character>();
      var summoner = __0 ? __0.GetComponent<Player>() : null;
      if (IsBat(bat) && bat.IsOwner() && summoner)
        bat.GetComponent<ZNetView>().GetZDO().Set(SummonerKey, summoner.GetPlayerID());
    }

    static bool ValidTarget(Character bat, Player summoner, Character target) => target &&
      !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && !target.m_aiSkipTarget &&
      BaseAI.IsEnemy(bat, target) && (!summoner ||
        (target.transform.position - summoner.transform.position).sqrMagnitude <= PursuitRange * PursuitRange);

    static bool CanHunt(Character creature, Character target)
    {
      if (!BaseAI.IsEnemy(creature, target)) return false;
      if (!IsBat(creature)) return true;
      var ai = target.GetBaseAI();
      if (target.GetFaction() != Character.Faction.Players && ai is not AnimalAI &&
        !target.GetComponent<Tameable>()) return true;
      var monster = ai as MonsterAI;
      var engaged = monster ? Target(monster) : null;
      return monster && monster.IsAlerted() && engaged && !engaged.IsDead() &&
        (engaged.IsPlayer() || engaged.IsTamed());
    }

    static IEnumerable<CodeInstruction> FilterHunting(IEnumerable<CodeInstruction> instructions)
    {
      var list = instructions.ToList();
      var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] {typeof(Character), typeof(Character)});
      if (list.Count(item => item.Calls(enemy)) != 1) throw new InvalidOperationException("The autonomous enemy search moved.");
      list.Single(item => item.Calls(enemy)).operand = AccessTools.Method(typeof(SummonedBats), nameof(CanHunt));
      return list;
    }

    static void PrepareTarget(MonsterAI __instance)
    {
      var bat = __instance.GetComponent<Character>();
      if (!IsBat(bat))
      {
        // A creature that targets a bat turns on its summoner instead.
        var tracked = Target(__instance);
        if (IsBat(tracked))
        {
          Target(__instance) = null;
          RetaliateAgainstSummoner(__instance, ref tracked);
          SetTarget(__instance, tracked);
          TargetUpdateTime(__instance) = 0f;
        }
        return;
      }
      if (!bat.IsOwner()) return;

      var summoner = Summoner(bat);
      if (__instance.GetFollowTarget() != (summoner ? summoner.gameObject : null))
        __instance.SetFollowTarget(summoner ? summoner.gameObject : null);
      __instance.m_alertRange = PursuitRange;
      if (ValidTarget(bat, summoner, Target(__instance))) return;

      Target(__instance) = null;
      if (!summoner) return;
      var prompt = summoner.GetComponent<ZNetView>().GetZDO();
      var elapsed = (ZNet.instance.GetTime().Ticks - prompt.GetLong(ContactTimeKey)) / (double)TimeSpan.TicksPerSecond;
      if (elapsed < 0d || elapsed > ContactLifetime) return;
      var gameObject = ZNetScene.instance.FindInstance(prompt.GetZDOID(TargetKey));
      var contacted = gameObject ? gameObject.GetComponent<Character>() : null;
      if (!ValidTarget(bat, summoner, contacted)) return;
      SetTarget(__instance, contacted);
      UnseenTime(__instance) = 0f;
      InactiveTime(__instance) = 0f;
      Alert(__instance, true);
    }

    static bool KeepTarget(BaseAI __instance, ref Character __result)
    {
      // Keep a bat's current target until the vanilla forget time runs out.
      var monster = __instance as MonsterAI;
      if (!monster || !IsBat(monster.GetComponent<Character>()) ||
        !Target(monster) || UnseenTime(monster) >= 30f) return true;
      __result = Target(monster);
      return false;
    }

    static bool BeforeDamage(Character __instance, HitData hit)
    {
      var attacker = hit?.GetAttacker();
      if (Protected(__instance, attacker)) return false;
      var player = attacker as Player;
      if (player && player == Player.m_localPlayer &&
        !EpicLoot.src.Magic.MagicItemEffects.Helpers.HitSource.IsBonusHit && hit.GetTotalDamage() > 0f &&
        !__instance.IsDead() && !__instance.IsPlayer() && !__instance.IsTamed())
      {
        var prompt = player.GetComponent<ZNetView>().GetZDO();
        prompt.Set(TargetKey, __instance.GetZDOID());
        prompt.Set(ContactTimeKey, ZNet.instance.GetTime().Ticks);
      }
      return true;
    }
    static bool ReceiveDamage(Character __instance, HitData hit) =>
      !Protected(__instance, hit?.GetAttacker());
    static bool AllowEffects(Character __0, HitData hit) =>
      !Protected(__0, hit?.GetAttacker());
    static void ProjectileTarget(IDestructible __0, Character ___m_owner, ref bool __result)
    {
      if (__result && Protected(__0 as Character, ___m_owner))
        __result = false;
    }
    static void AreaTarget(Collider __0, Character ___m_owner, ref bool __result)
    {
      if (!__result) return;
      var hit = Projectile.FindHitObject(__0);
      if (hit && Protected(hit.GetComponent<Character>(), ___m_owner))
        __result = false;
    }

    static IEnumerable<CodeInstruction> ProtectMelee(IEnumerable<CodeInstruction> instructions)
    {
      var list = instructions.ToList();
      var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] {typeof(Character), typeof(Character)});
      var pvp = AccessTools.Method(typeof(Character), nameof(Character.IsPVPEnabled));
      var enemyAt = list.FindIndex(item => item.Calls(enemy));
      var pvpAt = list.FindIndex(item => item.Calls(pvp));
      if (enemyAt < 1 || pvpAt <= enemyAt || !list[enemyAt - 1].IsLdloc() || list.Count(item => item.Calls(pvp)) != 1)
        throw new InvalidOperationException("The melee friendly-fire check moved.");
      list.InsertRange(pvpAt + 1, new[] {new CodeInstruction(list[enemyAt - 1].opcode, list[enemyAt - 1].operand),
        new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SummonedBats), nameof(FriendlyFire)))});
      return list;
    }

    static bool FriendlyFire(bool enabled, Character target) => enabled && !IsBat(target);
  }

  // Players swim faster with higher swim skill.
  [HarmonyPatch(typeof(Character), nameof(Character.UpdateSwimming))]
  static class SwimSpeed
  {
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
      instructions.CallInstead(x => x.LoadsField(AccessTools.Field(typeof(Character), nameof(Character.m_swimSpeed))),
        AccessTools.Method(typeof(SwimSpeed), nameof(WithSkill)), 1,
        "Valheim's swimming speed read changed.");
    static float WithSkill(Character character) =>
      character.m_swimSpeed * (character.IsPlayer() ? 1f + 0.25f * character.GetSkillFactor(Skills.SkillType.Swim) : 1f);
  }
}
