/*
 * Holds back newly spawned AI creatures until their setup and placement are done. BeforeAwake
 * decides whether a creature counts as fresh and enters it in a weak table; AfterAwake then
 * attaches a FreshCreaturePresentation. While a creature is pending, patches force SetVisible to
 * hide it and skip its fixed update, AI update and enemy HUD. Finish releases it once
 * StarLevelSystem setup (when installed) and CreatureSpawnPlacement allow it. Cancel drops it when
 * its view is gone.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// Keeps a freshly spawned creature hidden and inactive until its setup and placement finish.
internal static class FreshCreatureSpawns
{
	/// <summary>
	/// Five seconds in ticks. It is both how long an object id is remembered and how old a spawn
	/// time may be while still counting as fresh.
	/// </summary>
	internal const long ReplicaWindow = TimeSpan.TicksPerSecond * 5;
	internal const float MaximumWait = 10f;
	sealed class Setup
	{
		/// <summary>
		/// Complete marks release. Sized becomes true once StarLevelSystem setup succeeds, or
		/// starts true when that mod is absent.
		/// </summary>
		internal bool Complete;
		internal bool Sized;
		internal FreshCreaturePresentation Presentation;
	}

	static readonly ConditionalWeakTable<Character, Setup> pending = new();
	/// <summary>
	/// Counts the entries in pending, which cannot be enumerated, so Waiting can skip the lookup
	/// when nothing is pending.
	/// </summary>
	static int pendingCount;
	/// <summary>
	/// Ids seen within the window, with their expiry ticks. recentOrder holds the same ids in
	/// insertion order, so expired ones can be dropped from the front.
	/// </summary>
	static readonly Dictionary<ZDOID, long> recentInstances = new();
	static readonly Queue<ZDOID> recentOrder = new();
	static readonly Action<Character, bool> setVisible = AccessTools.MethodDelegate<Action<Character, bool>>(
		AccessTools.Method(typeof(Character), "SetVisible"));

	internal static void Initialize(IntegrationPatches harmony)
	{
		var type = typeof(FreshCreatureSpawns);
		if (StarLevelSystem.Installed)
		{
			var setup = AccessTools.Method(StarLevelSystem.Assembly.GetType(
					"StarLevelSystem.modules.CreatureSetup.CreatureSetupControl"), "RunCharacterSetup",
				[typeof(Character), StarLevelSystem.CharacterCacheEntry]);
			// Fails if the setup method is missing or no longer returns bool, since SetupFinished
			// relies on that result.
			if (setup?.ReturnType != typeof(bool))
				throw new InvalidOperationException("StarLevelSystem's creature setup changed.");
			harmony.Patch(setup,
				postfix: new HarmonyMethod(type, nameof(SetupFinished)));
		}
		// Forget spawn-placement decisions when a new world's object database is created.
		harmony.Patch(AccessTools.Constructor(typeof(ZDOMan), [typeof(int)]),
			postfix: new HarmonyMethod(type, nameof(ForgetInstances)));
		harmony.Patch(AccessTools.Method(typeof(Character), "Awake"),
			prefix: new HarmonyMethod(type, nameof(BeforeAwake)) { priority = Priority.First },
			postfix: new HarmonyMethod(type, nameof(AfterAwake)) { priority = Priority.Last });
		harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.SetVisible)),
			prefix: new HarmonyMethod(type, nameof(OnlyWhenReady)));
		harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.CustomFixedUpdate)),
			prefix: new HarmonyMethod(type, nameof(UpdateCharacter)));
		// Patches the UpdateAI declared on each of these AI types, since each declaration is a
		// separate method.
		foreach (var aiType in new[] { typeof(BaseAI), typeof(MonsterAI), typeof(AnimalAI) })
			harmony.Patch(AccessTools.DeclaredMethod(aiType, nameof(BaseAI.UpdateAI)),
				prefix: new HarmonyMethod(type, nameof(UpdateAi)));
		harmony.Patch(AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.TestShow)),
			prefix: new HarmonyMethod(type, nameof(ShowHud)));
	}

	static void BeforeAwake(Character __instance)
	{
		// Only non-player characters with AI are held back.
		if (__instance is Player || !__instance.GetComponent<BaseAI>())
			return;
		var view = __instance.GetComponent<ZNetView>();
		var zdo = view ? view.GetZDO() : null;
		if (zdo == null)
			return;
		var now = ZNet.instance.GetTime().Ticks;
		// Drops expired ids from the front of the queue, stopping at the first one that has not
		// expired.
		while (recentOrder.Count > 0 && recentInstances[recentOrder.Peek()] < now)
			recentInstances.Remove(recentOrder.Dequeue());
		var placeable = CreatureSpawnPlacement.PendingPlacement(zdo);
		// A repeat Awake for an id seen within the window is skipped, unless placement is still
		// pending for that object.
		if (recentInstances.ContainsKey(zdo.m_uid) && !placeable)
			return;
		if (!recentInstances.ContainsKey(zdo.m_uid))
		{
			// Only the first sighting sets the expiry, so repeats do not extend it.
			recentInstances[zdo.m_uid] = now + ReplicaWindow;
			recentOrder.Enqueue(zdo.m_uid);
		}
		var spawnTime = zdo.GetLong(ZDOVars.s_spawnTime);
		// Without pending placement, an object on the init-ZDO path counts as fresh only if its
		// spawn time falls within the last five seconds. For example, at 100 s a spawn at 97 s
		// passes, while one at 94 s, a future time or a missing time does not.
		if (!placeable && ZNetView.m_useInitZDO && (spawnTime <= 0 || now < spawnTime
			    || now - spawnTime > ReplicaWindow))
			return;
		// Sized starts true when StarLevelSystem is absent, since nothing else will mark it.
		pending.Add(__instance, new Setup { Sized = !StarLevelSystem.Installed });
		pendingCount++;
	}

	static void ForgetInstances()
	{
		recentInstances.Clear();
		recentOrder.Clear();
		CreatureSpawnPlacement.ClearWorld();
	}

	static void AfterAwake(Character __instance)
	{
		// Skips characters that are not pending or are already released.
		if (!pending.TryGetValue(__instance, out var setup) || setup.Complete)
			return;
		setup.Presentation = __instance.gameObject.AddComponent<FreshCreaturePresentation>();
		setup.Presentation.Begin(__instance);
	}

	static void SetupFinished(Character __0, bool __result)
	{
		// Only a successful setup marks the creature sized and tries to release it; a failed one
		// leaves it pending.
		if (__result && __0 != null)
		{
			if (pending.TryGetValue(__0, out var setup))
				setup.Sized = true;
			Finish(__0);
		}
	}

	internal static void Finish(Character character, bool timedOut = false)
	{
		if (!pending.TryGetValue(character, out var setup))
			return;
		// A destroyed character or an invalid view cancels the hold instead of releasing it.
		var view = character ? GameFields.CharacterView(character) : null;
		if (!character || !view || !view.IsValid())
		{
			Cancel(character);
			return;
		}
		// Placement can refuse and keep the creature pending; timedOut is passed through for it to
		// weigh.
		if (!CreatureSpawnPlacement.Ready(character, timedOut))
			return;
		// Looks the entry up again, because it can be gone after the placement check.
		if (!pending.TryGetValue(character, out setup))
			return;
		// Complete is set before release, so SetVisible calls made while the presentation releases
		// are not forced to false.
		setup.Complete = true;
		if (setup.Presentation)
			setup.Presentation.Release();
		Unpend(character);
		if (character)
			CreatureSpawnPlacement.AfterRelease(character);
	}

	internal static void Cancel(Character character)
	{
		if (!pending.TryGetValue(character, out var setup))
			return;
		Unpend(character);
		if (setup.Presentation)
			setup.Presentation.Cancel();
	}

	internal static bool Waiting(Character character) => pendingCount != 0 && character != null &&
		pending.TryGetValue(character, out var setup) && !setup.Complete;

	/// <summary>
	/// Rewrites the argument, so every SetVisible call on a pending creature hides it.
	/// </summary>
	static void OnlyWhenReady(Character __instance, ref bool visible)
	{
		if (Waiting(__instance))
			visible = false;
	}

	// Skips Character's fixed update while the spawn is pending.
	static bool UpdateCharacter(Character __instance) => !Waiting(__instance);

	// Skips AI updates while the spawn is pending.
	static bool UpdateAi(BaseAI __instance, Character ___m_character, ref bool __result)
	{
		if (!Waiting(___m_character))
			return true;
		// Reports that no AI update happened and skips the original method.
		__result = false;
		return false;
	}

	// Hides the enemy HUD while the spawn is pending.
	static bool ShowHud(Character __0, ref bool __result)
	{
		if (!Waiting(__0))
			return true;
		__result = false;
		return false;
	}

	/// <summary>
	/// Shows the creature only if its ZDO has an owner. It has to be called after the creature
	/// stops pending, or OnlyWhenReady forces it hidden.
	/// </summary>
	internal static void RestoreVisibility(Character character) =>
		setVisible(character, character.GetComponent<ZNetView>().GetZDO().HasOwner());
	internal static bool Sized(Character character) => character && pending.TryGetValue(character,
		out var setup) && setup.Sized;

	/// <summary>
	/// Drops both the placement record and the pending entry, but unlike Cancel leaves the
	/// presentation untouched.
	/// </summary>
	internal static void Forget(Character character)
	{
		CreatureSpawnPlacement.Forget(character);
		Unpend(character);
	}

	static void Unpend(Character character)
	{
		// Decrements only when an entry was actually removed, keeping pendingCount equal to the
		// number of entries in the table.
		if (pending.Remove(character))
			pendingCount--;
	}
}
