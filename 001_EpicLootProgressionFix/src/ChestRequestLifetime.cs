/*
 * Hooks two points in MultiUserChest's request life cycle through reflection. A postfix on the
 * preview's package removal reads the response's Success flag and the chest owner's ZNetView. A
 * postfix on ZNet.Shutdown empties the Packages dictionary. Initialize returns quietly without the
 * plugin and throws when any needed member is missing.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // After a successful response settles a preview package, queues the removal of the
    // previews of chests this client does not own, and drops MultiUserChest's pending
    // packages when the session shuts down.
    internal static class ChestRequestLifetime
    {
        /// <summary>
        /// This is the same dictionary object that ChestRequestRoom scans for busy inventories, so
        /// clearing it here also ends those waits.
        /// </summary>
        private static IDictionary pending;
        private static PropertyInfo success, ownerView;
        private static MethodInfo ownerOf;
        private static Func<Inventory, IEnumerator> removePreview;

        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo instance)) return;
            Assembly muc = instance.Instance.GetType().Assembly;
            pending = AccessTools.Field(muc.GetType("MultiUserChest.PackageHandler", true), "Packages")?.GetValue(null) as IDictionary;
            if (pending == null)
                throw new InvalidOperationException("MultiUserChest's pending requests changed.");
            Type response = muc.GetType("MultiUserChest.IResponse", true);
            Type owner = muc.GetType("MultiUserChest.InventoryOwner", true);
            Type preview = muc.GetType("MultiUserChest.InventoryPreview", true);
            success = AccessTools.Property(response, "Success");
            ownerView = AccessTools.Property(owner, "ZNetView");
            ownerOf = AccessTools.Method(owner, "GetOwner", new[] { typeof(Inventory) });
            if (success == null || ownerView == null || ownerOf == null)
                throw new InvalidOperationException("MultiUserChest's finished previews changed.");
            removePreview = AccessTools.MethodDelegate<Func<Inventory, IEnumerator>>(AccessTools.Method(preview, "RemoveQueuedPackagesDelayed"));
            harmony.Patch(AccessTools.Method(preview, "RemovePackage", new[] { typeof(Inventory), response }), postfix: new HarmonyMethod(typeof(ChestRequestLifetime), nameof(FinishPreview)));
            harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), postfix: new HarmonyMethod(typeof(ChestRequestLifetime), nameof(Leave)));
        }

        private static void FinishPreview(Inventory __0, object __1)
        {
            if (__0 == null || !(bool)success.GetValue(__1)) return;
            // An inventory with no owner object, or whose owner's view isn't owned by this client,
            // has its queued previews removed.
            object chestOwner = ownerOf.Invoke(null, new object[] { __0 });
            ZNetView net = chestOwner == null ? null : ownerView.GetValue(chestOwner) as ZNetView;
            // The removal runs as a coroutine on BepInEx's ThreadingHelper, because a static class
            // has no component of its own to start one.
            if (!net || !net.IsOwner()) ThreadingHelper.Instance.StartCoroutine(removePreview(__0));
        }

        private static void Leave()
        {
            // Otherwise packages left from the ended session would still count as pending after
            // reconnecting.
            pending.Clear();
        }
    }
}
