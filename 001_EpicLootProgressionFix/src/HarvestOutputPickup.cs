/*
 * Moves harvested items from the instance that owns the harvesting object to the player who asked
 * for them. A transpiler captures the objects spawned by one Instantiate call. The owner answers
 * numbered collection requests by giving each spawned item to the requester and sending back their
 * ids. The requester reads the ids and runs a coroutine that picks each item up once it can.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class HarvestOutputPickup
{
    /// <summary>
    /// Inserts a Dup and a call to remember after the single Instantiate call whose generic
    /// argument is T. remember consumes the copy, and the original result stays on the stack; any
    /// other count of matches throws the given message.
    /// </summary>
    internal static IEnumerable<CodeInstruction> CaptureInstantiate<T>(
        IEnumerable<CodeInstruction> instructions,
        MethodInfo remember,
        string changed)
    {
        int changes = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (instruction.operand is not MethodInfo { DeclaringType: var owner } method ||
                owner != typeof(UnityEngine.Object) || method.Name != nameof(UnityEngine.Object.Instantiate) ||
                !method.IsGenericMethod || method.GetGenericArguments()[0] != typeof(T)) continue;
            yield return new CodeInstruction(OpCodes.Dup);
            yield return new CodeInstruction(OpCodes.Call, remember);
            changes++;
        }
        if (changes != 1) throw new InvalidOperationException(changed);
    }

    /// <summary>Collects only on the owner, repeats the stored reply for a repeated request and ignores older ones.</summary>
    internal static void ReceiveCollection(
        ZNetView view,
        Dictionary<long, (int Request, ZDOID[] Items)> receipts,
        long sender,
        int request,
        string pickupRpc,
        Action<List<GameObject>> collect)
    {
        // Package layout is a count followed by that many ids, which is the format ReadIds reads.
        void Reply(ZDOID[] items)
        {
            ZPackage package = new();
            package.Write(items.Length);
            foreach (ZDOID item in items) package.Write(item);
            view.InvokeRPC(sender, pickupRpc, request, package);
        }
        if (!view.IsValid()) return;
        if (receipts.TryGetValue(sender, out (int Request, ZDOID[] Items) receipt))
        {
            // Requests are numbered per sender. A repeat of the last number resends the stored
            // ids, and a lower number is dropped.
            if (request <= receipt.Request)
            {
                if (request == receipt.Request) Reply(receipt.Items);
                return;
            }
        }
        // A non-owner stores an empty receipt and replies with no items, so the requester is still
        // answered.
        if (!view.IsOwner())
        {
            receipts[sender] = (request, []);
            Reply([]);
            return;
        }
        List<GameObject> outputs = [];
        collect(outputs);
        ZDOID[] ids = PassToCollector(outputs, sender);
        receipts[sender] = (request, ids);
        Reply(ids);
    }

    internal static List<ZDOID> ReadIds(ZPackage package)
    {
        List<ZDOID> ids = [];
        for (int count = package.ReadInt(), i = 0; i < count; i++) ids.Add(package.ReadZDOID());
        return ids;
    }

    /// <summary>
    /// Writes each item's data into its network object, then makes the collector the owner and
    /// forces the object out so the collector receives it.
    /// </summary>
    internal static ZDOID[] PassToCollector(List<GameObject> outputs, long collector)
    {
        List<ZDOID> ids = [];
        foreach (GameObject output in outputs)
        {
            ItemDrop item = output.GetComponent<ItemDrop>();
            ZDO zdo = output.GetComponent<ZNetView>().GetZDO();
            ItemDrop.SaveToZDO(item.m_itemData, zdo);
            zdo.SetOwner(collector);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
            ids.Add(zdo.m_uid);
        }
        return ids.ToArray();
    }

    internal static IEnumerator Pickup(Player player, List<ZDOID> ids, bool bulkHarvest = false)
    {
        // Gives up after five seconds so a missing owner response cannot keep the coroutine running.
        float deadline = Time.time + 5f;
        while (ids.Count > 0 && player != null && !player.IsDead() &&
            ZNetScene.instance != null && Time.time < deadline)
        {
            // Iterates a copy because picked-up ids are removed from the list inside the loop.
            foreach (ZDOID id in ids.ToArray())
            {
                GameObject instance = ZNetScene.instance.FindInstance(id);
                if (instance == null) continue;
                ItemDrop item = instance.GetComponent<ItemDrop>();
                // Items the player can't pick up yet request ownership and are retried on a later
                // frame.
                if (!item.CanPickup(false))
                {
                    item.RequestOwn();
                    continue;
                }
                // Bulk harvests go through HarvestDiscovery.Pickup so the player counts as the
                // collector during the discovery checks.
                if (bulkHarvest) HarvestDiscovery.Pickup(player, instance);
                else player.Pickup(instance, false, false);
                ids.Remove(id);
            }
            if (ids.Count > 0) yield return null;
        }
    }
}
