/*
 * Removes the bot's startup help announcement from its Start method with a transpiler applied only
 * when the bot is installed. It throws instead of editing any instruction sequence that does not
 * match exactly.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace EpicLootProgressionFix;

internal static class DiscordStartupHelp
{
  internal static void Initialize(IntegrationPatches harmony)
  {
    if (!DiscordBot.Installed) return;
    harmony.Patch(AccessTools.Method(DiscordBot.Discord, "Start"),
      transpiler: new HarmonyMethod(typeof(DiscordStartupHelp), nameof(RemoveAnnouncement)));
  }

  // Remove DiscordBot's startup help announcement and its message call.
  private static IEnumerable<CodeInstruction> RemoveAnnouncement(
    IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var starts = Enumerable.Range(0, code.Count).Where(index => code[index].opcode == OpCodes.Ldstr &&
      Equals(code[index].operand, " type `!help` to find list of available commands")).ToArray();
    if (starts.Length != 1) throw new InvalidOperationException("DiscordBot's startup help announcement changed.");
    // The removed span runs from the ldarg.0 six before the help string through the message call
    // four after it. For example, a string at index 20 removes indices 14 to 24.
    int start = starts[0] - 6, call = starts[0] + 4;
    // Exception blocks, or labels inside the span, would let the removal change control flow, so
    // they throw. Labels on the first instruction are moved instead.
    if (start < 0 || call + 1 >= code.Count || code[start].opcode != OpCodes.Ldarg_0 ||
        !code[call].Calls(DiscordBot.SendMessage) ||
        code.Skip(start).Take(11).Any(instruction => instruction.blocks.Count > 0) ||
        code.Skip(start + 1).Take(10).Any(instruction => instruction.labels.Count > 0))
      throw new InvalidOperationException("DiscordBot's startup help call changed.");
    // A branch may target ldarg.0; move its labels to the instruction after the removed call.
    code[call + 1].labels.AddRange(code[start].labels);
    code.RemoveRange(start, 11);
    return code;
  }
}
