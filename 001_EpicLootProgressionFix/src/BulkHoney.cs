/*
 * Turns a local player's area harvest of a beehive or bird nest into a numbered request to the
 * hive's owner. The owner replies on the pickup RPC with ZDO ids, and the player then picks those
 * items up. The Interact prefix opens a collection, and the rewritten Extract sends the request in
 * place of the plain RPC. The owner runs the original extraction while recording each spawned
 * ItemDrop, and the reply is matched against the Pending table. BulkPickup reads PlantEasily's
 * settings through reflection and widens its target check and radius scan to loose items and
 * pickables.
 */
using BepInEx;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class BulkHoney
{
    /// <summary>
    /// Bound once to Beehive's private RPC_Extract, so the owner side can run the unmodified
    /// extraction directly on behalf of a given sender.
    /// </summary>
    private static readonly Action<Beehive, long> Extract = AccessTools.MethodDelegate<Action<Beehive, long>>(
        AccessTools.Method(typeof(Beehive), "RPC_Extract"));

    /// <summary>
    /// The InvokeRPC(string, object[]) overload; the Extract transpiler expects exactly one call to
    /// it.
    /// </summary>
    private static readonly MethodInfo InvokeRpc = AccessTools.Method(
        typeof(ZNetView), nameof(ZNetView.InvokeRPC), [typeof(string), typeof(object[])]);

    /// <summary>
    /// Requests this client is waiting on, keyed by request number; an entry leaves when a matching
    /// reply arrives or Expire gives up on it.
    /// </summary>
    private static readonly Dictionary<int, Collection> Pending = [];
    /// <summary>
    /// Per-hive state passed to HarvestOutputPickup.ReceiveCollection, keyed by sender; the weak
    /// table lets an entry go once its hive is garbage collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Beehive, Dictionary<long, (int Request, ZDOID[] Honey)>>
        Receipts = [];
    private const string CollectRpc = "ProgressionFixCollectHoney";
    private const string PickupRpc = "ProgressionFixHoneyPickup";
    /// <summary>
    /// Incremented before use, so the first request is 1.
    /// </summary>
    private static int nextRequest;
    /// <summary>
    /// Set only between the Interact prefix and its finalizer; this is how SendCollection tells
    /// that an Extract call came from an area collection.
    /// </summary>
    private static Collection? currentCollection;
    /// <summary>
    /// Non-null only while RPC_Extract runs inside ReceiveCollection, so honey spawned by other
    /// extractions is not recorded.
    /// </summary>
    private static List<GameObject>? collectionOutputs;

    /// <summary>
    /// Only the beehive and bird nest prefabs take part; other Beehive pieces keep the normal
    /// behaviour.
    /// </summary>
    private static bool Supported(Beehive hive) => hive != null &&
        (Utils.GetPrefabName(hive.gameObject) == "piece_beehive" ||
         Utils.GetPrefabName(hive.gameObject) == "piece_birdnest");

    /// <summary>
    /// Opens a collection only for a non-repeat interaction by the local player on a supported hive
    /// while bulk harvest is available; alt lets TryGetHarvestRadius skip the modifier key check.
    /// The same object goes into __state so the finalizer clears only its own collection.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
    private static void RememberCollector(Beehive __instance, Humanoid character, bool repeat, bool alt,
        out Collection? __state)
    {
        __state = null;
        if (repeat || character != Player.m_localPlayer || !Supported(__instance) ||
            !BulkPickup.TryGetHarvestRadius(out _, alt))
            return;
        Collection collection = new()
        {
            Hive = __instance,
            Player = (Player)character,
        };
        __state = currentCollection = collection;
    }

    /// <summary>
    /// A finalizer runs even if Interact throws, so a failed interaction cannot leave
    /// currentCollection set for a later Extract.
    /// </summary>
    [HarmonyFinalizer, HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
    private static void ForgetCollector(Collection? __state)
    {
        if (__state != null && currentCollection == __state)
            currentCollection = null;
    }

    /// <summary>
    /// Replaces the single InvokeRPC call in Extract with SendCollection, which takes the same view
    /// and arguments; the expected count of 1 and the message fail loudly if Extract changes shape.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(Beehive), "Extract")]
    private static IEnumerable<CodeInstruction> CollectIntoInventory(
        IEnumerable<CodeInstruction> instructions) => Transpilers.CallInstead(instructions,
        instruction => instruction.Calls(InvokeRpc), AccessTools.Method(typeof(BulkHoney), nameof(SendCollection)),
        1, "Beehive's harvest RPC changed.");

    private static void SendCollection(ZNetView view, string method, object[] arguments)
    {
        // Ordinary interactions keep the original RPC unchanged.
        if (currentCollection == null)
        {
            view.InvokeRPC(method, arguments);
            return;
        }
        Collection collection = currentCollection;
        // An unowned ZDO is claimed first so the request has a concrete peer to target; Owner then
        // records which peer must reply.
        if (view.GetZDO().GetOwner() == 0L)
            view.ClaimOwnership();
        collection.Owner = view.GetZDO().GetOwner();
        collection.Request = ++nextRequest;
        // Registered before the RPC goes out, so any reply can find its entry.
        Pending.Add(collection.Request, collection);
        // The timeout coroutine runs on the player, so it ends along with that player's object.
        collection.Player.StartCoroutine(Expire(collection));
        view.InvokeRPC(collection.Owner, CollectRpc, collection.Request);
    }

    private static IEnumerator Expire(Collection collection)
    {
        // Waits at most five seconds of game time, checking every frame. For a request sent at
        // time 100, the entry is dropped by 105 unless a reply, death or loss of the player ends
        // the wait sooner.
        float deadline = Time.time + 5f;
        while (Pending.ContainsKey(collection.Request) && collection.Player != null &&
               !collection.Player.IsDead() && Time.time < deadline)
            yield return null;
        Pending.Remove(collection.Request);
    }

    /// <summary>
    /// Hooks the ItemDrop creation in RPC_Extract through HarvestOutputPickup.CaptureInstantiate,
    /// so the created drops reach RememberHoney.
    /// </summary>
    [HarmonyTranspiler, HarmonyPatch(typeof(Beehive), "RPC_Extract")]
    private static IEnumerable<CodeInstruction> CaptureHoney(IEnumerable<CodeInstruction> instructions) =>
        HarvestOutputPickup.CaptureInstantiate<ItemDrop>(instructions,
            AccessTools.Method(typeof(BulkHoney), nameof(RememberHoney)), "Beehive's honey creation changed.");

    private static void RememberHoney(ItemDrop output)
    {
        collectionOutputs?.Add(output.gameObject);
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Beehive), "Awake")]
    private static void RegisterReplies(Beehive __instance, ZNetView ___m_nview)
    {
        // Handlers are registered only on supported hives with a valid view, matching the
        // Supported check on the sending side.
        if (!Supported(__instance) || !___m_nview.IsValid())
            return;
        ___m_nview.Register<int>(CollectRpc, (sender, request) =>
            ReceiveCollection(__instance, ___m_nview, sender, request));
        ___m_nview.Register<int, ZPackage>(PickupRpc, (sender, request, package) =>
            ReceivePickup(__instance, sender, request, package));
    }

    /// <summary>
    /// Runs on the hive's owner. The callback runs the original extraction with collectionOutputs
    /// pointing at the supplied list, and the finally block resets it even if extraction throws, so
    /// later extractions are not captured.
    /// </summary>
    private static void ReceiveCollection(Beehive hive, ZNetView view, long sender, int request)
    {
        HarvestOutputPickup.ReceiveCollection(
            view,
            Receipts.GetOrCreateValue(hive),
            sender,
            request,
            PickupRpc,
            outputs =>
            {
                collectionOutputs = outputs;
                try
                {
                    Extract(hive, sender);
                }
                finally
                {
                    collectionOutputs = null;
                }
            });
    }

    private static void ReceivePickup(Beehive hive, long sender, int request, ZPackage package)
    {
        // A reply counts only if it names a pending request for this same hive and comes from the
        // peer recorded as owner when the request was sent; anything else is ignored.
        if (!Pending.TryGetValue(request, out Collection collection) || collection.Hive != hive ||
            collection.Owner != sender)
            return;
        List<ZDOID> ids = HarvestOutputPickup.ReadIds(package);
        // The entry is removed before the player check, so a reply for a player who is no longer
        // local is dropped instead of being left to expire.
        Pending.Remove(request);
        if (collection.Player == null || collection.Player != Player.m_localPlayer)
            return;
        collection.Player.StartCoroutine(HarvestOutputPickup.Pickup(collection.Player, ids));
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
    private static void ResetForNewPlayer(Player __instance)
    {
        // Setting the same player again changes nothing; switching to another player discards its
        // pending requests and any open collection.
        if (Player.m_localPlayer == __instance)
            return;
        Pending.Clear();
        currentCollection = null;
    }

    /// <summary>
    /// One area collection: the hive and player it started from, plus the owner peer and request
    /// number that SendCollection fills in.
    /// </summary>
    private sealed class Collection
    {
        internal Beehive Hive = null!;
        internal Player Player = null!;
        internal long Owner;
        internal int Request;
    }
}

/// <summary>
/// Bridges to PlantEasily's bulk harvest through reflection; config stays null when PlantEasily is
/// not found, and the accessors then return defaults or false.
/// </summary>
internal static class BulkPickup
{
    private static object? config;
    private static PropertyInfo? harvestRadius;
    private static PropertyInfo? harvestStyle;
    private static PropertyInfo? modActive;
    private static PropertyInfo? enableBulkHarvest;
    private static PropertyInfo? harvestModifier;
    private static int collisionMask;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("advize.PlantEasily", out BepInEx.PluginInfo plantEasily))
            return;
        Assembly assembly = plantEasily.Instance.GetType().Assembly;
        config = AccessTools.Field(assembly.GetType("Advize_PlantEasily.ModContext", true), "config")?.GetValue(null);
        Type configType = assembly.GetType("Advize_PlantEasily.ModConfig", true);
        harvestRadius = AccessTools.Property(configType, "HarvestRadius");
        harvestStyle = AccessTools.Property(configType, "HarvestStyle");
        modActive = AccessTools.Property(configType, "ModActive");
        enableBulkHarvest = AccessTools.Property(configType, "EnableBulkHarvest");
        harvestModifier = AccessTools.Property(configType, "KeyboardHarvestModifierKey");
        FieldInfo? mask = AccessTools.Field(assembly.GetType("Advize_PlantEasily.CollisionScanner", true),
            "CollisionMask");
        MethodInfo? prefix = AccessTools.Method(assembly.GetType("Advize_PlantEasily.InteractPatches", true),
            "Prefix", [typeof(Player), typeof(GameObject), typeof(bool), typeof(bool)]);
        MethodInfo? scanner = AccessTools.Method(assembly.GetType("Advize_PlantEasily.ModUtils", true),
            "FindResourcesInRadius");
        // Any missing member or changed type stops initialisation with an exception, so it cannot
        // fail later inside a reflective call.
        if (config == null || harvestRadius?.PropertyType != typeof(float) || harvestStyle is null ||
            modActive?.PropertyType != typeof(bool) || enableBulkHarvest?.PropertyType != typeof(bool) ||
            harvestModifier?.PropertyType != typeof(KeyCode) || mask?.FieldType != typeof(int) ||
            prefix == null || scanner?.ReturnType != typeof(HashSet<Interactable>))
            throw new InvalidOperationException("PlantEasily's bulk-harvest settings or interaction methods changed.");
        // PlantEasily's own radius entry is overwritten only when this plugin's HarvestRadius is
        // positive, so 0 leaves PlantEasily's value alone; the handler keeps the two in step after
        // later changes.
        ConfigEntryBase plantRadius = plantEasily.Instance.Config[new ConfigDefinition("Harvesting", "HarvestRadius")];
        void SyncRadius(object? sender = null, EventArgs? arguments = null)
        {
            if (Plugin.HarvestRadius.Value > 0)
                plantRadius.BoxedValue = Plugin.HarvestRadius.Value;
        }
        SyncRadius();
        Plugin.HarvestRadius.SettingChanged += SyncRadius;
        collisionMask = (int)mask.GetValue(null);
        // Postfixing the radius getter makes every read of PlantEasily's radius, including the
        // ones below, include the pickup range bonus.
        harmony.Patch(harvestRadius.GetMethod, postfix: new HarmonyMethod(
            typeof(BulkPickup), nameof(PickupRangeBonus)));
        harmony.Patch(prefix, transpiler: new HarmonyMethod(typeof(BulkPickup), nameof(IncludeLootTargets)));
        harmony.Patch(scanner, postfix: new HarmonyMethod(typeof(BulkPickup), nameof(AddNearbyLoot)));
    }

    // PlantEasily's bulk-harvest modifier key; none while PlantEasily is absent.
    internal static KeyCode Modifier => config == null ? default : (KeyCode)harvestModifier!.GetValue(config);

    // A hover line for an area action: the modifier held with the use key.
    internal static string Hint(string action) =>
        Localization.instance.Localize("\n[<color=yellow><b>" + Modifier + " + $KEY_Use</b></color>] " + action);

    internal static bool TryGetHarvestRadius(out float radius, bool alternate = false)
    {
        radius = 0f;
        if (config == null || !(bool)modActive!.GetValue(config) ||
            !(bool)enableBulkHarvest!.GetValue(config))
            return false;
        KeyCode modifier = (KeyCode)harvestModifier!.GetValue(config);
        // A shift modifier accepts either shift key, so a LeftShift setting also works with
        // RightShift held.
        bool enabled = modifier is KeyCode.LeftShift or KeyCode.RightShift
            ? ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)
            : ZInput.GetKey(modifier);
        // alternate skips the key requirement; without it, and with the key not held, radius stays
        // 0 and false is returned.
        if (!enabled && !alternate)
            return false;
        radius = (float)harvestRadius.GetValue(config);
        return true;
    }

    private static void PickupRangeBonus(ref float __result)
    {
        Player? player = Player.m_localPlayer;
        // If the effect value comes back as 0.25, a radius of 4 becomes 4 × 1.25 = 5; with no
        // local player or no effect, the radius is unchanged.
        float bonus = player == null ? 0f :
            player.GetTotalActiveMagicEffectValue(EpicLoot.MagicEffectType.ModifyPickupRange, 0.01f);
        if (bonus > 0f)
            __result *= 1f + bonus;
    }

    /// <summary>
    /// Swaps PlantEasily's single Beehive type test for IsAdditionalTarget, so its target filter
    /// also admits loose items and pickables.
    /// </summary>
    private static IEnumerable<CodeInstruction> IncludeLootTargets(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, instruction => instruction.opcode == OpCodes.Isinst &&
            Equals(instruction.operand, typeof(Beehive)),
            AccessTools.Method(typeof(BulkPickup), nameof(IsAdditionalTarget)),
            1, "PlantEasily's bulk-harvest target check changed.");

    /// <summary>
    /// Item drops that are pieces are excluded, so placed objects are not treated as loot.
    /// </summary>
    private static bool IsAdditionalTarget(Interactable? target) => target is Beehive or PickableItem ||
        target is ItemDrop item && !item.IsPiece();

    private static void AddNearbyLoot(GameObject __0, HashSet<Interactable> __result)
    {
        // The radius centre and the same-object check both use the root of the interacted object.
        Transform root = __0.transform.root;
        float radius = (float)harvestRadius!.GetValue(config);
        // A HarvestStyle of 0 limits matches to roots with the same name as the origin.
        bool singleType = Convert.ToInt32(harvestStyle!.GetValue(config)) == 0;
        Collider[] colliders = Physics.OverlapSphere(root.position, radius, collisionMask);
        foreach (Collider collider in colliders)
        {
            // A pickable wins over an item drop when a collider belongs to both.
            Component? interactable = collider.GetComponentInParent<PickableItem>();
            if (interactable == null)
            {
                ItemDrop item = collider.GetComponentInParent<ItemDrop>();
                if (item == null || item.IsPiece())
                    continue;
                interactable = item;
            }
            Transform candidateRoot = interactable.transform.root;
            // The origin itself is skipped; the HashSet also merges an object hit through several
            // colliders.
            if (candidateRoot == root || (singleType && candidateRoot.name != root.name))
                continue;
            __result.Add((Interactable)interactable);
        }
    }
}
