/*
 * Sets how far damage numbers are shown and, when the networking add-on is present, tags each
 * damage number with the player who caused it. Prefixes on the damage entry points store that
 * player's ID in a static field for the duration of the call. The sending code appends that ID to
 * the damage text packet, and the receiver reads it ahead of time so its own hits use the longer
 * own-hit distance. The relay range is widened so numbers still reach players at the configured
 * distances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(DamageText), nameof(DamageText.Awake))]
internal static class DamageTextRange
{
  private static long damagePlayer;

  private static void Postfix(DamageText __instance)
  {
    __instance.m_maxTextDistance = Plugin.DamageTextDistance.Value;
    // Unsubscribing first keeps a single handler when Awake runs again.
    Plugin.DamageTextDistance.SettingChanged -= Apply;
    Plugin.DamageTextDistance.SettingChanged += Apply;
  }

  private static void Apply(object sender, EventArgs arguments)
  {
    if (DamageText.instance != null)
      DamageText.instance.m_maxTextDistance = Plugin.DamageTextDistance.Value;
  }

  internal static void Initialize(IntegrationPatches harmony)
  {
    // Without the networking add-on, only the local distance setting applies.
    if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("MidnightsFX.NetworkPerformanceSystem")) return;
    Type lifetime = AccessTools.TypeByName("NetworkPerformanceSystem.Runtime.DamageNumbers");
    MethodInfo relay = lifetime == null ? null : AccessTools.Method(lifetime, "RelayDistanceSq");
    if (relay == null)
    {
      // Each missing hook is recorded as a disabled feature instead of failing.
      DisabledFeatures.Set("Damage number relay distance",
        "Network Performance System has no DamageNumbers.RelayDistanceSq");
      return;
    }
    harmony.Patch(relay, postfix: new HarmonyMethod(typeof(DamageTextRange), nameof(WidenRelay)));

    MethodInfo show = AccessTools.Method(
      lifetime, "OnShowText", new[] { typeof(DamageText), typeof(DamageText.TextType), typeof(Vector3), typeof(string), typeof(bool) });
    if (show == null)
    {
      DisabledFeatures.Set("Own damage text distance",
        "Network Performance System has no DamageNumbers.OnShowText");
      return;
    }
    harmony.Patch(show, transpiler: new(typeof(DamageTextRange), nameof(AppendSource)));
  }

  private static void WidenRelay(ref float __result)
  {
    // The relay distance is squared; with distances of 30 and 50 it becomes (50 + 20)² = 4900, and
    // a larger existing value is kept.
    float widest = Mathf.Max(Plugin.DamageTextDistance.Value, Plugin.OwnDamageTextDistance.Value) + 20f;
    __result = Mathf.Max(__result, widest * widest);
  }

  /// <summary>
  /// Relies on the enum order: every type up to Immune, plus Bonus, counts as damage.
  /// </summary>
  private static bool IsDamage(DamageText.TextType type) => type <= DamageText.TextType.Immune || type == DamageText.TextType.Bonus;
  /// <summary>
  /// Writes the original player flag, then a long that holds the damaging player's ID for damage
  /// types and 0 otherwise.
  /// </summary>
  private static void WriteSource(ZPackage package, bool player, DamageText.TextType type)
  {
    package.Write(player);
    package.Write(IsDamage(type) ? damagePlayer : 0L);
  }

  private static IEnumerable<CodeInstruction> AppendSource(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = instructions.ToList();
    MethodInfo write = AccessTools.Method(typeof(ZPackage), nameof(ZPackage.Write), [typeof(bool)]);
    int index = code.FindIndex(instruction => instruction.Calls(write));
    // Exactly one Write(bool) call is required, because the player ID must follow that flag.
    if (index < 0 || code.FindLastIndex(instruction => instruction.Calls(write)) != index)
      throw new InvalidOperationException("The damage text packet changed; expected one player flag.");
    code[index].opcode = OpCodes.Call;
    code[index].operand = AccessTools.Method(typeof(DamageTextRange), nameof(WriteSource));
    // Argument 1 is the text type in both patched methods; moving the labels makes branches to the
    // write also run the inserted load.
    code.Insert(index, new CodeInstruction(OpCodes.Ldarg_1).MoveLabelsFrom(code[index]));
    return code;
  }

  [HarmonyPatch]
  private static class DamageSource
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      foreach (string method in new[] { nameof(Character.Damage), "RPC_Damage", "ApplyDamage" })
        yield return AccessTools.Method(typeof(Character), method);
      foreach (Type type in new[]
      {
        typeof(Destructible), typeof(WearNTear), typeof(TreeBase), typeof(TreeLog)
      })
        yield return AccessTools.Method(type, "RPC_Damage");
      yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
      yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.DamageArea));
    }

    [HarmonyPriority(Priority.First)]
    private static void Prefix(object __instance, HitData hit, out long __state)
    {
      // The previous ID is saved so that nested damage calls restore the outer call's value in the
      // finalizer.
      __state = damagePlayer;
      damagePlayer = hit is not null && !hit.m_attacker.IsNone()
        ? ZDOMan.instance?.GetZDO(hit.m_attacker)?.GetLong(ZDOVars.s_playerID) ?? 0L
        : 0L;
      if (damagePlayer == 0L && __instance is Character victim)
      {
        // Poison and burn ticks with no attacker ID take the player from CorpseRotKillCredit.
        if (hit is { m_hitType: HitData.HitType.Poisoned or HitData.HitType.Burning })
          damagePlayer = CorpseRotKillCredit.PeriodicDamagePlayer(victim);
      }
    }

    private static void Finalizer(long __state) => damagePlayer = __state;
  }

  [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText),
    new[] { typeof(DamageText.TextType), typeof(UnityEngine.Vector3), typeof(string), typeof(bool) })]
  private static class SendSource
  {
    // Vanilla sending gets the same extra field, so receivers see one packet layout.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => AppendSource(instructions);
  }

  [HarmonyPatch(typeof(DamageText), nameof(DamageText.RPC_DamageText))]
  private static class ReceiveSource
  {
    private static void Prefix(DamageText __instance, ZPackage pkg, out float __state)
    {
      __state = __instance.m_maxTextDistance;
      if (!Utils.GetMainCamera() || Hud.IsUserHidden()) return;
      int position = pkg.GetPos();
      long source;
      DamageText.TextType type;
      try
      {
        type = (DamageText.TextType)pkg.ReadInt();
        pkg.ReadVector3();
        pkg.ReadString();
        pkg.ReadBool();
        // The ID is read only when exactly eight bytes remain, so packets without it fall back to
        // 0 and the normal distance.
        source = pkg.Size() - pkg.GetPos() == sizeof(long) ? pkg.ReadLong() : 0L;
      }
      finally { pkg.SetPos(position); }
      Player player = Player.m_localPlayer;
      __instance.m_maxTextDistance = IsDamage(type) && source != 0L && player && source == player.GetPlayerID()
        ? Plugin.OwnDamageTextDistance.Value
        : Plugin.DamageTextDistance.Value;
    }

    /// <summary>
    /// Restores the distance after each packet so the own-hit distance never sticks.
    /// </summary>
    private static void Finalizer(DamageText __instance, float __state) => __instance.m_maxTextDistance = __state;
  }
}
