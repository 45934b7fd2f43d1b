/*
 * Rewrites the loot mod's normal item spawn so that its single missing-item error goes through
 * Report, which turns errors caused by withheld equipment into an informative message. It relies
 * on EquipmentRoll.Withheld being set by the roll before the failed spawn, and it consumes that
 * value so a later, unrelated error is not attributed to it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.GatedItemType;
using HarmonyLib;

namespace EpicLootProgressionFix {
  internal static class WithheldEquipmentLog {
    private static ManualLogSource logger;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
      logger = log;
      MethodInfo spawn = AccessTools.Method(typeof(LootRoller), nameof(LootRoller.SpawnNormalItem));
      harmony.Patch(spawn, transpiler: new HarmonyMethod(typeof(WithheldEquipmentLog), nameof(Transpiler)));
    }

    /// <summary>
    /// Refuses to patch unless there is exactly one LogError call, it carries no branch labels, and
    /// the expected message text is loaded before it; otherwise the inserted argument and swapped
    /// call target could land on the wrong call.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
      var code = instructions.ToList();
      MethodInfo logError = AccessTools.Method(typeof(EpicLoot.EpicLoot), nameof(EpicLoot.EpicLoot.LogError));
      int call = code.FindIndex(x => x.Calls(logError));
      if (call < 0 || code.FindLastIndex(x => x.Calls(logError)) != call ||
          code[call].labels.Count > 0 ||
          !code.Take(call).Any(x => x.opcode == OpCodes.Ldstr &&
              x.operand as string == "Tried to spawn loot (")) {
        throw new System.InvalidOperationException("EpicLoot's item spawn changed; expected one missing-item error.");
      }
      // Pushes argument 1 after the error string already on the stack, so the swapped call
      // receives both values.
      code.Insert(call, new CodeInstruction(OpCodes.Ldarg_1));
      code[call + 1].operand = AccessTools.Method(typeof(WithheldEquipmentLog), nameof(Report));
      return code;
    }

    private static void Report(string error, string source) {
      string item = EquipmentRoll.Withheld;
      EquipmentRoll.Withheld = null;
      GatedItemDetails details;
      // The type comes from a gated item's details, or from the entry itself when it is a type; a
      // denied item or anything else falls back to the usual error.
      string type = item == null || LootDenyList.IsDenied(item) ? null
          : GatedItemTypeHelper.AllItemsWithDetails.TryGetValue(item, out details) ? details.Type
          : GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(item) ? item : null;
      if (type == null) {
        EpicLoot.EpicLoot.LogError(error);
        return;
      }
      // The message names the treasure buyer when a treasure progression is active and the local
      // player otherwise, and strips (Clone) from the source name.
      logger.LogInfo("Withheld " + item + " from " + source?.Replace("(Clone)", "") + "'s loot: " +
          (TreasureProgression.Current != null
            ? $"treasure buyer {TreasureProgression.Current.BuyerId}'s"
            : Player.m_localPlayer.GetPlayerName() + "'s") +
          " crafting history has no " + type + " or their fallback up to that tier.");
    }
  }
}
