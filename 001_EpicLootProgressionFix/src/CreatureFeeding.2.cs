/*
 * Lets the peer that owns a creature take ownership of food the creature wants to eat, by asking
 * the server. While MonsterAI.UpdateConsumeItem runs, its AI is held in consumer, and a tamed Lox
 * gets a wider search range. An ItemDrop.RequestOwn made inside that call sends the creature and
 * food ids to the server. The server checks them in Receive and hands ownership of the food to the
 * sender.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix
{
  internal static class CreatureFeeding
  {
    private const string Request = "EpicLootProgressionFix_AnimalFood";
    /// <summary>
    /// These private ItemDrop timing fields are read so that the request keeps the item's own retry
    /// pacing.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemDrop, float> LastRequest =
      AccessTools.FieldRefAccess<ItemDrop, float>("m_lastOwnerRequest");
    private static readonly AccessTools.FieldRef<ItemDrop, float> RetryDelay =
      AccessTools.FieldRefAccess<ItemDrop, float>("m_ownerRetryTimeout");
    private static MonsterAI consumer;

    [HarmonyPatch]
    private static class Registration
    {
      private static System.Reflection.MethodBase TargetMethod()
      {
        return AccessTools.Constructor(typeof(ZRoutedRpc), new[] { typeof(bool) });
      }

      private static void Postfix(ZRoutedRpc __instance)
      {
        // Every new ZRoutedRpc registers the handler, so it exists on whichever side the instance
        // is created.
        __instance.Register<ZDOID, ZDOID>(Request, Receive);
      }
    }

    private static float SearchRange(MonsterAI animal, bool tamed)
    {
      // A tamed Lox searches 30 units; every other animal keeps its configured range.
      return tamed && Utils.GetPrefabName(animal.gameObject) == "Lox"
        ? 30f
        : animal.m_consumeSearchRange;
    }

    private static void Receive(long sender, ZDOID creatureId, ZDOID foodId)
    {
      // Only the server decides ownership.
      if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return;
      ZDO creature = ZDOMan.instance.GetZDO(creatureId);
      ZDO food = ZDOMan.instance.GetZDO(foodId);
      // Rejects unknown ids, a sender that does not own the creature, a creature whose health is
      // not above 0 (health defaults to 1 when unset), and a failing CanOwn check.
      if (creature == null || food == null || creature.GetOwner() != sender
        || !(creature.GetFloat(ZDOVars.s_health, 1f) > 0f)
        || !CreatureOwnership.CanOwn(creature, sender)) return;

      GameObject animalPrefab = ZNetScene.instance.GetPrefab(creature.GetPrefab());
      GameObject foodPrefab = ZNetScene.instance.GetPrefab(food.GetPrefab());
      MonsterAI animal = animalPrefab == null ? null : animalPrefab.GetComponent<MonsterAI>();
      ItemDrop item = foodPrefab == null ? null : foodPrefab.GetComponent<ItemDrop>();
      // Food is accepted only if the creature's prefab lists an item with the same shared name.
      if (animal == null || item == null || animal.m_consumeItems == null
        || !animal.m_consumeItems.Any(allowed => allowed != null
          && allowed.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name))
        return;
      // The range uses prefab values plus 1 unit of slack, so a tamed Lox with a smaller consume
      // range accepts food up to 31 units away. The negated comparison also rejects a NaN
      // distance.
      if (!(Vector3.Distance(creature.GetPosition(), food.GetPosition())
          <= Mathf.Max(SearchRange(animal, creature.GetBool(ZDOVars.s_tamed, false)),
            animal.m_consumeRange) + 1f))
        return;

      long owner = food.GetOwner();
      // A current owner that still passes CanOwn keeps the food. A missing or failing owner is
      // replaced by the sender.
      if (owner == sender || owner != 0 && CreatureOwnership.CanOwn(food, owner)) return;
      food.SetOwner(sender);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
    private static class Consumption
    {
      private static void Prefix(MonsterAI __instance, out (MonsterAI Owner, float Range) __state)
      {
        // Saves the outer consumer and this instance's range so that the finalizer restores both,
        // even after an exception.
        __state = (consumer, __instance.m_consumeSearchRange);
        consumer = __instance;
        Character character = __instance.GetComponent<Character>();
        __instance.m_consumeSearchRange = SearchRange(__instance, character && character.IsTamed());
      }

      private static void Finalizer(MonsterAI __instance, (MonsterAI Owner, float Range) __state)
      {
        __instance.m_consumeSearchRange = __state.Range;
        consumer = __state.Owner;
      }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.RequestOwn))]
    private static class FoodRequest
    {
      private static void Prefix(ItemDrop __instance)
      {
        // Outside UpdateConsumeItem, consumer is null and the request goes ahead untouched. Inside
        // the item's retry window nothing extra is sent.
        if (consumer == null || Time.time - LastRequest(__instance) < RetryDelay(__instance)) return;
        ZNetView animal = consumer.GetComponent<ZNetView>();
        ZNetView food = __instance.GetComponent<ZNetView>();
        if (animal == null || !animal.IsValid() || !animal.IsOwner() || food == null
          || !food.IsValid() || food.IsOwner()) return;

        // The server handles its own request directly, with its own session id as the sender,
        // instead of routing an RPC.
        if (ZNet.instance.IsServer())
        {
          Receive(ZDOMan.GetSessionID(), animal.GetZDO().m_uid, food.GetZDO().m_uid);
          return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server != null)
          ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, Request, animal.GetZDO().m_uid, food.GetZDO().m_uid);
      }
    }
  }
}
