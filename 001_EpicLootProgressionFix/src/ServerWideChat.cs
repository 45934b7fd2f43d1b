/*
 * Turns every normal chat message into a shout so that it reaches all players, then stops the
 * display from upper-casing shouts. A prefix changes the message type before Chat.SendText uses
 * it. A single transpiler, applied to both display methods, swaps their one ToUpper call for an
 * identity function.
 */
using HarmonyLib;
using Splatform;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class ServerWideChat
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        // Send every normal chat message to every player, overriding both proximity and "Local only".
        harmony.Patch(AccessTools.Method(typeof(Chat), nameof(Chat.SendText)),
            prefix: new HarmonyMethod(typeof(ServerWideChat), nameof(SendToEveryone)));

        // The exact parameter lists select one overload each; if a signature changes, the lookup
        // gives null and the check below stops initialization instead of leaving a display
        // unpatched.
        MethodInfo showNearby = AccessTools.Method(typeof(Terminal), nameof(Terminal.AddString), new[]
        {
            typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool)
        })!;
        MethodInfo showFar = AccessTools.Method(typeof(Chat), nameof(Chat.AddInworldText), new[]
        {
            typeof(GameObject), typeof(long), typeof(Vector3), typeof(Talker.Type), typeof(UserInfo), typeof(string)
        })!;
        if (showNearby is null || showFar is null)
        {
            throw new InvalidOperationException("Valheim's chat display changed.");
        }

        // Shouting upper-cases the visible text in two rendering paths. Change only that display step.
        foreach (MethodInfo target in new[] { showNearby, showFar })
        {
            harmony.Patch(target, transpiler: new HarmonyMethod(typeof(ServerWideChat), nameof(KeepShoutCase)));
        }
    }

    // Map "send locally" to Valheim's existing full-distance shout type before Chat builds its packet.
    private static void SendToEveryone(ref Talker.Type type)
    {
        if (type == Talker.Type.Normal)
        {
            type = Talker.Type.Shout;
        }
    }

    /// <summary>
    /// Stands in for string.ToUpper(): it takes the string and returns it unchanged with the same
    /// stack shape, so the IL around the replaced call needs no other edits.
    /// </summary>
    private static string AsTyped(string text) => text;

    // Feed shouts to their display lines as typed instead of upper-cased.
    private static IEnumerable<CodeInstruction> KeepShoutCase(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, x => x.Calls(AccessTools.Method(typeof(string), nameof(string.ToUpper), Type.EmptyTypes)),
            AccessTools.Method(typeof(ServerWideChat), nameof(AsTyped)), occurrences: 1,
            fallback: "Valheim's shout display changed; expected one capitalization.");
}
