/*
 * On clients, remembers each destroyed object id for sixty seconds and, after every incoming
 * object-data batch, passes any remembered id that the batch recreated back to HandleDestroyedZDO,
 * logging its prefab, health and position. The dictionary holds expiry times and the queue holds
 * destroy order; both are emptied whenever a new ZDOMan is built.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class DestroyedObjectUpdates
{
    private static readonly Action<ZDOMan, ZDOID> Remove = AccessTools.MethodDelegate<Action<ZDOMan, ZDOID>>(
        AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)));
    private static readonly Dictionary<ZDOID, float> destroyed = new Dictionary<ZDOID, float>();
    private static readonly Queue<ZDOID> order = new Queue<ZDOID>();
    private const float Window = 60f;

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)), HarmonyPrefix]
    private static void Remember(ZDOID uid)
    {
        // Skipping known ids also means the repeat destroy from EndCopies adds nothing to the
        // queue it is enumerating.
        if (!ZNet.instance || ZNet.instance.IsServer() || destroyed.ContainsKey(uid)) return;
        destroyed[uid] = Time.time + Window;
        order.Enqueue(uid);
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData)), HarmonyPostfix]
    private static void EndCopies(ZDOMan __instance)
    {
        // Expiries rise with queue order, so pruning stops at the first live entry: an id
        // destroyed at time 100 expires at 160, and a copy at 150 is removed.
        float now = Time.time;
        while (order.Count > 0 && destroyed[order.Peek()] < now) destroyed.Remove(order.Dequeue());
        foreach (ZDOID id in order)
        {
            ZDO zdo = __instance.GetZDO(id);
            if (zdo == null) continue;

            string name = ZNetScene.instance.GetPrefab(zdo.GetPrefab())?.name ?? zdo.GetPrefab().ToString();
            Debug.Log($"[EpicLoot Progression Fix] Ended a late copy of destroyed {name}: " +
                $"health {zdo.GetFloat(ZDOVars.s_health, -1f)}, position {zdo.GetPosition()}.");
            Remove(__instance, id);
        }
    }

    [HarmonyPatch(typeof(ZDOMan), MethodType.Constructor, new[] { typeof(int) }), HarmonyPostfix]
    private static void Forget() { destroyed.Clear(); order.Clear(); }
}
