/*
 * Takes over EpicLoot's deferred chest loot. When the local player opens a chest, takes everything
 * from it, or destroys it while it is still flagged "EpicLoot.ChestLootPending", this client rolls
 * the loot, serializes it as an Inventory, and sends it through a custom RPC to the chest's ZDO
 * owner. The owner's Receive handler is registered on every chest with loot tables when the chest
 * wakes up. It clears the flag and adds the items, so later rolls from other clients are
 * discarded. Requests that land on a non-owner are forwarded at most MaxHops times. Prefix and
 * finalizer hooks on WearNTear.Destroy record the destroying hit so OnDestroyed can tell whether
 * the local player caused it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    ///     Roll EpicLoot's pending chest loot for the local player when they open, empty
    ///     or destroy the chest, and hand the result to the chest's owner, which adds it
    ///     to the chest once.
    /// </summary>
    static class DeferredChestLoot
    {
        /// <summary>
        /// Register and Send both use this name, and it must match on every client for the RPC to
        /// route.
        /// </summary>
        const string Rpc = "valheim.epiclootprogressionfix.chest-loot";
        /// <summary>
        /// A request already forwarded this many times is dropped with a warning, which bounds
        /// forwarding if ownership keeps moving.
        /// </summary>
        const int MaxHops = 4;
        static ManualLogSource logger;
        /// <summary>
        /// Non-null only during a WearNTear.Destroy call; the prefix saves the previous value and
        /// the finalizer restores it, so nested destroys unwind in order.
        /// </summary>
        static HitData destroyingHit;

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            logger = log;

            // Remove EpicLoot's own chest-loot prefixes; this class rolls the loot instead.
            foreach (var original in new[] {
                (nameof(Container.GetInventory), typeof(EpicLoot.Container_GetInventory_Patch)),
                (nameof(Container.GetHoverText), typeof(EpicLoot.Container_GetHoverText_Patch)),
                (nameof(Container.Interact), typeof(EpicLoot.Container_Interact_Patch)),
                (nameof(Container.OnDestroyed), typeof(EpicLoot.Container_OnDestroyed_Patch)),
                ("RPC_TakeAllResponse", typeof(EpicLoot.Container_RPC_TakeAllRespons_Patch)) })
            {
                var method = AccessTools.Method(typeof(Container), original.Item1);
                var prefix = AccessTools.Method(original.Item2, "Prefix");
                if (method == null || prefix == null)
                    throw new MissingMethodException("EpicLoot's deferred chest roll changed.");
                // Removes only EpicLoot's prefix from each method, leaving any other patches on
                // those methods in place.
                harmony.Unpatch(method, prefix);
            }

            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.Awake)),
                postfix: Patch(nameof(Register)));
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.RPC_OpenResponse)),
                prefix: Patch(nameof(Opened)));
            harmony.Patch(AccessTools.Method(typeof(Container), "RPC_TakeAllResponse"),
                prefix: Patch(nameof(TakingAll)));
            harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.OnDestroyed)),
                prefix: Patch(nameof(Destroying)));

            // Remember the hit that destroys a piece, so a chest can tell who destroyed it.
            harmony.Patch(AccessTools.Method(typeof(WearNTear), "Destroy"),
                prefix: Patch(nameof(BeforeDestroy)), finalizer: Patch(nameof(AfterDestroy)));
        }

        static HarmonyMethod Patch(string name) => new HarmonyMethod(typeof(DeferredChestLoot), name);

        static void Register(Container __instance)
        {
            var view = GameFields.ContainerView(__instance);

            // Only chests EpicLoot has loot tables for register the handler; other chests never
            // receive the RPC.
            if (view != null && view.GetZDO() != null
                && EpicLoot.PendingChestLoot.TryGetLootTables(__instance, out _, out _))
                view.Register(Rpc, (long sender, ZPackage package) => Receive(__instance, package));
        }

        static void Opened(Container __instance, bool granted)
        {
            if (granted && Player.m_localPlayer != null)
                Collect(__instance, "opened");
        }

        static void TakingAll(Container __instance, bool granted)
        {
            if (!granted || Player.m_localPlayer == null || !Pending(__instance, out _))
                return;

            // Claiming ownership first makes this client the owner that Send targets for the
            // take-all request.
            GameFields.ContainerView(__instance).ClaimOwnership();
            Collect(__instance, "took everything from");
        }


        static void BeforeDestroy(HitData hitData, out HitData __state)
        {
            __state = destroyingHit;
            destroyingHit = hitData;
        }

        /// <summary>
        /// As a finalizer this runs even if Destroy throws, so a stale hit is not left for a later
        /// OnDestroyed.
        /// </summary>
        static void AfterDestroy(HitData __state) => destroyingHit = __state;

        static void Destroying(Container __instance)
        {
            var avatar = Player.m_localPlayer;

            // OnDestroyed is also the demolition and persistent cleanup path.
            if (avatar != null && destroyingHit != null && destroyingHit.GetAttacker() == avatar)
                Collect(__instance, "destroyed");
        }

        static bool Pending(Container chest, out ZDO data)
        {
            var view = GameFields.ContainerView(chest);

            // The view && test uses Unity's object truth test, which is false for destroyed
            // objects as well as null.
            data = view && view.IsValid() ? view.GetZDO() : null;

            return data != null && data.GetBool("EpicLoot.ChestLootPending");
        }

        static void Collect(Container chest, string action)
        {
            if (!Pending(chest, out var data)
                || !EpicLoot.PendingChestLoot.TryGetLootTables(chest, out var index, out var tables))
                return;

            var viewer = Player.m_localPlayer.GetPlayerName();

            // Returning here leaves the chest pending, so a later open can roll once the crafting
            // history has loaded.
            if (Eligibility.CraftingMode && !CraftingHistory.Ready)
            {
                logger.LogWarning($"{index} at {chest.transform.position:F0} stays unrolled: {viewer}'s crafting history has not loaded.");
                return;
            }

            List<ItemDrop.ItemData> loot;

            try
            {
                loot = EpicLoot.LootRoller.RollLootTable(tables, 1,
                    chest.GetComponent<Piece>().name, chest.transform.position);
            }
            catch (Exception error)
            {
                // A failed roll leaves the pending flag set, so the next open, take-all or destroy
                // tries again.
                logger.LogError($"{index} at {chest.transform.position:F0} stays unrolled; its roll for {viewer} failed: {error}");
                return;
            }

            // The payload is 8 wide with one row per item and at least one row, so empty loot
            // still saves; 3 items give an 8 by 3 inventory.
            var payload = new Inventory(index, null, 8, Math.Max(1, loot.Count));

            foreach (var item in loot)
                payload.AddItem(item);

            var package = new ZPackage();
            payload.Save(package);

            Send(GameFields.ContainerView(chest), data, 0, viewer + " " + action, package);
        }

        static void Send(ZNetView view, ZDO data, int hops, string reason, ZPackage loot)
        {
            var request = new ZPackage();
            request.Write(hops);
            request.Write(reason);
            request.Write(loot);

            // With no owner the request is dropped and the chest stays pending.
            if (data.HasOwner())
                view.InvokeRPC(data.GetOwner(), Rpc, request);
        }

        static void Receive(Container chest, ZPackage package)
        {
            var hops = package.ReadInt();
            var reason = package.ReadString();
            var bytes = package.ReadPackage();
            var view = GameFields.ContainerView(chest);

            if (!view.IsValid()
                || !EpicLoot.PendingChestLoot.TryGetLootTables(chest, out var index, out var tables))
                return;

            var data = view.GetZDO();
            var name = $"{index} at {chest.transform.position:F0}";

            // A non-owner passes the request to the owner it currently sees with hops one higher;
            // a request arriving with hops already at 4 only logs a warning.
            if (!view.IsOwner())
            {
                if (hops < MaxHops)
                {
                    Send(view, data, hops + 1, reason, bytes);
                    return;
                }

                logger.LogWarning($"{name} stays unrolled: the roll after {reason} it found no owner.");
                return;
            }

            // Only the first roll to reach the owner is added; the flag it clears makes any later
            // roll end here.
            if (!data.GetBool("EpicLoot.ChestLootPending"))
            {
                logger.LogInfo($"{name} already has its loot; the roll after {reason} it was discarded.");
                return;
            }

            // Reads past the leading int to a 16-bit value used as the row count, then rewinds
            // with SetPos(0) so Load parses the package from its start.
            bytes.ReadInt();
            var unpacked = new Inventory(index, null, 8, Math.Max(1, bytes.ReadUShort()));
            bytes.SetPos(0);
            unpacked.Load(bytes);
            var loot = unpacked.GetAllItems().ToList();

            // Load brings the chest's stored contents into memory before the flag is cleared and
            // items added, and Save writes both back together.
            Load(chest);
            var inventory = GameFields.ContainerInventory(chest);
            data.Set("EpicLoot.ChestLootPending", false);
            // Items the chest inventory refuses are collected as overflow and only logged, not
            // placed anywhere.
            var overflow = loot.Where(item => !inventory.AddItem(item)).ToList();
            Save(chest);

            logger.LogInfo($"Rolled {name} after {reason} it at {DateTime.Now:yyyy-MM-dd HH:mm:ss}: " +
                (loot.Count == 0 ? "no EpicLoot items" : string.Join(", ", loot.Select(Describe))) + ".");

            if (overflow.Count > 0)
                logger.LogWarning($"{name} had no room for " + string.Join(", ", overflow.Select(Describe)) + ".");
        }

        /// <summary>
        /// Both delegates are bound once when the class initializes; Load is looked up by string
        /// name.
        /// </summary>
        static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
        static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), nameof(Container.Save)));

        /// <summary>
        /// A stack of 3 gives "Name x3", and a magic item also gets its rarity appended.
        /// </summary>
        static string Describe(ItemDrop.ItemData item) => item.m_dropPrefab.name +
            (item.m_stack > 1 ? " x" + item.m_stack : "") +
            (item.IsMagic() ? " " + item.GetRarity() : "");
    }
}
