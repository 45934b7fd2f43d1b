/*
 * While StarLevelSystem is installed, keeps newly spawned AI creatures hidden, frozen and inactive
 * until its RunCharacterSetup returns true for them or MaximumWait seconds pass. BeforeAwake
 * decides which characters are fresh and records a Setup, and AfterAwake attaches a
 * FreshCreaturePresentation that freezes the body and hides renderers. While Waiting is true,
 * prefixes force SetVisible to false and skip fixed updates, AI updates and the enemy HUD. Finish
 * marks the setup complete and releases the presentation, which restores physics and rendering and
 * destroys itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class FreshCreatureSpawns
{
    /// <summary>
    /// Weak keys, so an entry does not keep a destroyed character alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Setup> pending = new();
    /// <summary>
    /// Each recently seen ZDO id with its expiry in ticks; recentOrder holds the same ids in
    /// insertion order so expired ones can be pruned from the front.
    /// </summary>
    private static readonly Dictionary<ZDOID, long> recentInstances = new();
    private static readonly Queue<ZDOID> recentOrder = new();
    /// <summary>
    /// Five seconds in DateTime ticks of 100 ns; used both as the dedupe expiry and as the maximum
    /// age of a spawn stamp.
    /// </summary>
    private const long ReplicaWindow = 50_000_000L;
    internal const float MaximumWait = 10f;
    private static readonly Action<Character, bool> setVisible =
        AccessTools.MethodDelegate<Action<Character, bool>>(
            AccessTools.Method(typeof(Character), nameof(Character.SetVisible)));
    private sealed class Setup
    {
        internal bool Complete;
        internal FreshCreaturePresentation? Presentation;
    }

    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed)
            return;
        var setupControl = AccessTools.Method(StarLevelSystem.Assembly.GetType(
            "StarLevelSystem.modules.CreatureSetup.CreatureSetupControl"), "RunCharacterSetup",
            new[] { typeof(Character), StarLevelSystem.CharacterCacheEntry });
        // Throws before any patch is installed if the setup method is missing or no longer returns
        // bool.
        if (setupControl?.ReturnType != typeof(bool))
            throw new InvalidOperationException("StarLevelSystem's creature setup changed.");

        var type = typeof(FreshCreatureSpawns);
        harmony.Patch(AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) }),
            postfix: new HarmonyMethod(type, nameof(ForgetInstances)));
        // The prefix runs first and the postfix last among Awake patches.
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Awake)),
            prefix: new HarmonyMethod(type, nameof(BeforeAwake)) { priority = Priority.First },
            postfix: new HarmonyMethod(type, nameof(AfterAwake)) { priority = Priority.Last });
        harmony.Patch(setupControl, postfix: new HarmonyMethod(type, nameof(SetupFinished)));
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.SetVisible)),
            prefix: new HarmonyMethod(type, nameof(OnlyWhenReady)));
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.CustomFixedUpdate)),
            prefix: new HarmonyMethod(type, nameof(UpdateCharacter)));
        // Patched on each AI type's own declared UpdateAI.
        foreach (var aiType in new[] { typeof(BaseAI), typeof(MonsterAI), typeof(AnimalAI) })
            harmony.Patch(AccessTools.DeclaredMethod(aiType, nameof(BaseAI.UpdateAI)),
                prefix: new HarmonyMethod(type, nameof(UpdateAi)));
        harmony.Patch(AccessTools.Method(typeof(EnemyHud), nameof(EnemyHud.TestShow)),
            prefix: new HarmonyMethod(type, nameof(ShowHud)));
    }

    private static void BeforeAwake(Character __instance)
    {
        if (__instance is Player || !__instance.GetComponent<BaseAI>())
            return;
        var view = __instance.GetComponent<ZNetView>();
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo == null)
            return;

        var now = ZNet.instance.GetTime().Ticks;
        // Expiries are queued in increasing order as long as the time does not go back, so pruning
        // can stop at the first unexpired entry.
        while (recentOrder.Count > 0 && recentInstances[recentOrder.Peek()] < now)
            recentInstances.Remove(recentOrder.Dequeue());
        // A ZDO id already seen within the window is left alone, so a second Awake for the same
        // entity is not hidden again.
        if (recentInstances.ContainsKey(zdo.m_uid))
            return;
        recentInstances[zdo.m_uid] = now + ReplicaWindow;
        recentOrder.Enqueue(zdo.m_uid);

        // An authoritative server stamps the instant it created the entity.
        var stamped = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
        // When m_useInitZDO is set, only a stamp 0 to 5 seconds old qualifies. Example: a stamp 3
        // s old (30,000,000 ticks) is hidden, while one 6 s old, missing or in the future is not.
        // When it is not set, every first-seen AI character is hidden.
        if (ZNetView.m_useInitZDO && (stamped <= 0 || now < stamped || now - stamped > ReplicaWindow))
            return;
        pending.Add(__instance, new Setup());
    }
    private static void ForgetInstances()
    {
        // A new ZDOMan may use a new tick origin.  Earlier entries also exit
        // the bounded queue naturally, but this keeps both ends in one world.
        recentInstances.Clear();
        recentOrder.Clear();
    }

    private static void AfterAwake(Character __instance)
    {
        if (!pending.TryGetValue(__instance, out var setup) || setup.Complete)
            return;
        // The component holds the hidden state until Finish or its own timeout.
        setup.Presentation = __instance.gameObject.AddComponent<FreshCreaturePresentation>();
        setup.Presentation.Begin(__instance);
    }

    private static void SetupFinished(Character? __0, bool __result)
    {
        // A false result leaves the creature waiting until the presentation's timeout.
        if (__result && __0 != null)
            Finish(__0);
    }

    internal static void Finish(Character character)
    {
        if (!pending.TryGetValue(character, out var setup))
            return;
        // Complete is set before Release so Waiting is already false when RestoreVisibility calls
        // the patched SetVisible.
        setup.Complete = true;
        if (setup.Presentation) setup.Presentation!.Release();
        pending.Remove(character);
    }

    internal static bool Waiting(Character character) =>
        character != null && pending.TryGetValue(character, out var setup) && !setup.Complete;

    private static void OnlyWhenReady(Character __instance, ref bool visible)
    {
        if (Waiting(__instance)) visible = false;
    }
    private static bool UpdateCharacter(Character __instance) => !Waiting(__instance);
    private static bool UpdateAi(BaseAI __instance, ref bool __result)
    {
        if (!Waiting(__instance.GetComponent<Character>()))
            return true;
        // Returning false skips the original and reports false to its caller.
        __result = false;
        return false;
    }
    private static bool ShowHud(Character? __0, ref bool __result)
    {
        if (!Waiting(__0!))
            return true;
        __result = false;
        return false;
    }

    internal static void RestoreVisibility(Character character)
    {
        // Vanilla visibility can then decline to render for another reason.
        setVisible(character, character.GetComponent<ZNetView>().GetZDO().HasOwner());
    }

    internal static void Forget(Character character) => pending.Remove(character);
}

internal sealed class FreshCreaturePresentation : MonoBehaviour
{
    private Character character = null!;
    private Rigidbody? body;
    private RigidbodyConstraints constraints;
    private bool collisions;
    private readonly Dictionary<Renderer, bool> renderers = new();
    private bool released;
    private float releaseAt;

    internal void Begin(Character creature)
    {
        character = creature;
        // Uses Time.time, so the timeout follows scaled game time.
        releaseAt = Time.time + FreshCreatureSpawns.MaximumWait;
        body = GetComponent<Rigidbody>();
        if (body)
        {
            constraints = body.constraints;
            collisions = body.detectCollisions;
            // The original constraints and collision flag are saved above and put back once in
            // Restore.
            body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
            body.detectCollisions = false;
        }
        HideRenderers();
    }

    private void LateUpdate()
    {
        if (released) return;
        // On timeout, Finish takes the same release path as a completed setup.
        if (Time.time >= releaseAt) FreshCreatureSpawns.Finish(character);
        else HideRenderers(); // Vanilla visibility updates can reveal a root.
    }

    private void HideRenderers()
    {
        foreach (var renderer in character.GetVisual().GetComponentsInChildren<Renderer>(true))
        {
            // The original flag is recorded only the first time a renderer is seen, so repeated
            // hiding keeps the value to restore; renderers added later, including inactive ones,
            // are hidden too.
            if (!renderers.ContainsKey(renderer)) renderers.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
    }

    internal void Release()
    {
        Restore();
        FreshCreatureSpawns.RestoreVisibility(character);
        // Destroy is deferred, so OnDestroy runs later; Restore then returns at once and Forget
        // finds no entry.
        Destroy(this);
    }

    private void Restore()
    {
        // Runs at most once, whether reached through Release or OnDestroy.
        if (released) return;
        released = true;
        if (body)
        {
            body.constraints = constraints;
            body.detectCollisions = collisions;
        }
        foreach (var original in renderers)
            if (original.Key) original.Key.forceRenderingOff = original.Value;
    }

    private void OnDestroy()
    {
        Restore();
        // If the component is destroyed without Release, the pending entry is dropped so the
        // creature no longer counts as waiting.
        if (character) FreshCreatureSpawns.Forget(character);
    }
}
