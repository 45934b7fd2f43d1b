/*
 * A prefix on Chat.SendText turns Normal messages into Shout before they are sent. A transpiler
 * swaps the parameterless string.ToUpper call in Terminal.AddString and Chat.AddInworldText for
 * AsTyped, asking for one replacement and giving an error message for any mismatch. Initialize
 * throws if either display method cannot be found.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

// Normal chat is sent to the whole server, and shouted text keeps the case it was typed in.
internal static class ServerWideChat
{
	internal static void Initialize(Harmony harmony)
	{
		harmony.Patch(
			AccessTools.Method(typeof(Chat), "SendText"),
			prefix: new HarmonyMethod(typeof(ServerWideChat), nameof(SendToEveryone)));
		MethodInfo? terminalText = AccessTools.Method(typeof(Terminal), "AddString",
			new[] { typeof(PlatformUserID), typeof(string), typeof(Talker.Type), typeof(bool) });
		MethodInfo? worldText = AccessTools.Method(typeof(Chat), "AddInworldText",
			new[] { typeof(GameObject), typeof(long), typeof(Vector3), typeof(Talker.Type), typeof(UserInfo), typeof(string) });
		if (terminalText == null || worldText == null)
		{
			throw new InvalidOperationException("Valheim's chat display changed.");
		}

		foreach (MethodInfo method in new[] { terminalText, worldText })
		{
			harmony.Patch(method, transpiler: new HarmonyMethod(typeof(ServerWideChat), nameof(KeepShoutCase)));
		}
	}

	private static void SendToEveryone(ref Talker.Type type)
	{
		if (type == Talker.Type.Normal)
		{
			type = Talker.Type.Shout;
		}
	}

	/// <summary>
	/// Takes the string off the stack and returns it unchanged, so it fits where ToUpper's call
	/// was.
	/// </summary>
	private static string AsTyped(string text) => text;

	private static IEnumerable<CodeInstruction> KeepShoutCase(IEnumerable<CodeInstruction> instructions) =>
		Transpilers.CallInstead(
			instructions,
			x => x.Calls(AccessTools.Method(typeof(string), nameof(string.ToUpper), Type.EmptyTypes)),
			AccessTools.Method(typeof(ServerWideChat), nameof(AsTyped)),
			1,
			"Valheim's shout display changed; expected one capitalization.");
}
