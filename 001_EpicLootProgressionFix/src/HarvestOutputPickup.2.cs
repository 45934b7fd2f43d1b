/*
 * Moves produced items to the peer that collects them, using a request and reply pair. A
 * transpiler passes each instantiated output to a remember callback. On the owner,
 * ReceiveCollection gathers the outputs, saves their item data into their ZDOs, hands ownership to
 * the sender and replies over RPC with their ids. The requester decodes the ids with ReadIds and
 * runs Pickup as a coroutine, retrying for up to five seconds until every id has appeared locally
 * and been picked up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Shared helpers for handing produced items over to the player who collects them.
/// </summary>
internal static class HarvestOutputPickup
{
  // Passes each instantiated output to the remember method right after the native instantiation.
  internal static IEnumerable<CodeInstruction> CaptureInstantiate<T>(IEnumerable<CodeInstruction> instructions,
      MethodInfo remember, string changed)
  {
    int matches = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      yield return instruction;

      if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object) &&
          method.Name == "Instantiate" && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(T))
      {
        // Dup keeps the new object on the stack for the native code while the copy is consumed by
        // remember, so remember must take one argument and return nothing.
        yield return new CodeInstruction(OpCodes.Dup);
        yield return new CodeInstruction(OpCodes.Call, remember);
        matches++;
      }
    }

    // Exactly one matching Instantiate is required; zero or several throw with the caller's
    // message, which fails the patch.
    if (matches != 1) throw new InvalidOperationException(changed);
  }

  /// <summary>
  /// Hands the collected outputs to the requesting peer once per request and replies with their ids.
  /// Repeated requests get the stored answer again.
  /// </summary>
  internal static void ReceiveCollection(ZNetView view, Dictionary<long, (int request, ZDOID[] ids)> receipts,
      long sender, int request, string pickupRpc, Action<List<GameObject>> collect)
  {
    void Reply(ZDOID[] items)
    {
      ZPackage reply = new();
      reply.Write(items.Length);
      foreach (ZDOID item in items) reply.Write(item);
      view.InvokeRPC(sender, pickupRpc, request, reply);
    }

    if (!view.IsValid()) return;
    // Request numbers per sender only move forward. A repeat of the last request gets the stored
    // ids again, and an older one gets no reply; after request 4 is answered, 4 is replayed and 3
    // is dropped.
    if (receipts.TryGetValue(sender, out (int request, ZDOID[] ids) seen) && request <= seen.request)
    {
      if (request == seen.request) Reply(seen.ids);
      return;
    }

    if (!view.IsOwner())
    {
      // A non-owner cannot hand items over, so it stores an empty answer for this request and
      // replies with no ids.
      receipts[sender] = (request, Array.Empty<ZDOID>());
      Reply(Array.Empty<ZDOID>());
      return;
    }

    List<GameObject> outputs = new();
    collect(outputs);
    ZDOID[] received = PassToCollector(outputs, sender);
    receipts[sender] = (request, received);
    Reply(received);
  }

  internal static List<ZDOID> ReadIds(ZPackage package)
  {
    List<ZDOID> ids = new();
    int count = package.ReadInt();
    for (int index = 0; index < count; ++index) ids.Add(package.ReadZDOID());
    return ids;
  }

  /// <summary>Saves each output's item data and hands its ZDO to the collector.</summary>
  internal static ZDOID[] PassToCollector(List<GameObject> outputs, long collector)
  {
    List<ZDOID> uids = new();
    foreach (GameObject output in outputs)
    {
      ItemDrop item = output.GetComponent<ItemDrop>();
      ZDO zdo = output.GetComponent<ZNetView>().GetZDO();
      ItemDrop.SaveToZDO(item.m_itemData, zdo);
      zdo.SetOwner(collector);
      ZDOMan.instance.ForceSendZDO(zdo.m_uid);
      uids.Add(zdo.m_uid);
    }

    return uids.ToArray();
  }

  internal static IEnumerator Pickup(Player player, List<ZDOID> ids)
  {
    float deadline = Time.time + 5;
    while (ids.Count > 0 && player != null && !player.IsDead() && ZNetScene.instance != null && Time.time < deadline)
    {
      foreach (ZDOID id in ids.ToArray())
      {
        GameObject instance = ZNetScene.instance.FindInstance(id);
        if (instance == null) continue;
        ItemDrop wait = instance.GetComponent<ItemDrop>();
        // An item that is not yet pickable requests ownership and is retried on the next frame.
        if (!wait.CanPickup())
        {
          wait.RequestOwn();
          continue;
        }

        player.Pickup(instance, false, false);
        ids.Remove(id);
      }

      if (ids.Count > 0) yield return null;
    }
  }
}
