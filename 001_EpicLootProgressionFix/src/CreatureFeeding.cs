/*
 * Lets a creature that is eating obtain ownership of the item it targets and pick the nearest food
 * it can reach. While MonsterAI.UpdateConsumeItem runs, a prefix records that creature in the
 * shared consumer field and widens its search range to at least 30, and a finalizer restores both
 * afterwards. Within that window, the replaced closest-food search chooses a target. An ownership
 * request on the item is forwarded to the server through a routed RPC, whose handler Receive
 * checks the creature, the food kind and the distance before transferring ownership. Removal of
 * the target is refused until the creature stands close enough.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class CreatureFeeding
    {
        private const string Request = "EpicLootProgressionFix_AnimalFood";
        /// <summary>
        /// The creature whose consume update is running; null outside it. Only Consumption sets and
        /// restores it.
        /// </summary>
        private static MonsterAI consumer;

        private static float SearchRange(MonsterAI animal) => Mathf.Max(30f, animal.m_consumeSearchRange);

        /// <summary>
        /// Server side of the request. It transfers the food to the requesting peer only when that
        /// peer owns a living creature that passes CanOwn, the food's prefab is one of the
        /// creature's consume items by shared name, and the two are within range. A missing health
        /// value counts as alive.
        /// </summary>
        private static void Receive(long sender, ZDOID creatureId, ZDOID foodId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return;
            ZDO creature = ZDOMan.instance.GetZDO(creatureId);
            ZDO food = ZDOMan.instance.GetZDO(foodId);
            if (creature == null || food == null || creature.GetOwner() != sender
                || creature.GetFloat(ZDOVars.s_health, 1f) <= 0f
                || !CreatureOwnership.CanOwn(creature, sender)) return;
            GameObject animalPrefab = ZNetScene.instance.GetPrefab(creature.GetPrefab());
            GameObject foodPrefab = ZNetScene.instance.GetPrefab(food.GetPrefab());
            MonsterAI animal = animalPrefab == null ? null : animalPrefab.GetComponent<MonsterAI>();
            ItemDrop item = foodPrefab == null ? null : foodPrefab.GetComponent<ItemDrop>();
            if (animal == null || item == null || animal.m_consumeItems == null
                || !animal.m_consumeItems.Any(allowed => allowed != null
                    && allowed.m_itemData.m_shared.m_name == item.m_itemData.m_shared.m_name)) return;
            // The range has 1 m of slack over the larger of the search and consume ranges. For
            // example, a search range of 10 widens to 30, so food up to 31 m away passes.
            if (Vector3.Distance(creature.GetPosition(), food.GetPosition()) >
                Mathf.Max(SearchRange(animal), animal.m_consumeRange) + 1) return;
            long foodOwner = food.GetOwner();
            // Ownership moves only when the food is unowned or its current owner fails CanOwn; a
            // repeat request from the owner changes nothing.
            if (foodOwner == sender || (foodOwner != 0 && CreatureOwnership.CanOwn(food, foodOwner))) return;
            food.SetOwner(sender);
        }

        /// <summary>
        /// Accessors for private game fields and methods, resolved once when the class initializes.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemDrop, float> LastRequest =
            AccessTools.FieldRefAccess<ItemDrop, float>("m_lastOwnerRequest");
        private static readonly AccessTools.FieldRef<ItemDrop, float> RetryDelay =
            AccessTools.FieldRefAccess<ItemDrop, float>("m_ownerRetryTimeout");
        private static readonly AccessTools.FieldRef<MonsterAI, ItemDrop> Food =
            AccessTools.FieldRefAccess<MonsterAI, ItemDrop>("m_consumeTarget");
        private static readonly AccessTools.FieldRef<BaseAI, bool> SerpentMovement =
            AccessTools.FieldRefAccess<BaseAI, bool>("m_serpentMovement");
        private static readonly System.Func<MonsterAI, ItemDrop.ItemData, bool> CanConsume =
            AccessTools.MethodDelegate<System.Func<MonsterAI, ItemDrop.ItemData, bool>>(
                AccessTools.Method(typeof(MonsterAI), "CanConsume"));
        private static readonly System.Func<BaseAI, Vector3, bool> HavePath =
            AccessTools.MethodDelegate<System.Func<BaseAI, Vector3, bool>>(
                AccessTools.Method(typeof(BaseAI), "HavePath"));

        // Native collects every item in range and queries HavePath once per item, a nav-mesh
        // query that cannot return early. The native method is replaced entirely: delegating
        // here would perform that sweep a second time.
        [HarmonyPatch(typeof(MonsterAI), "FindClosestConsumableItem")]
        private static class Selection
        {
            private static readonly int ItemMask = LayerMask.GetMask("item");
            private static Collider[] nearby = new Collider[64];
            private static readonly List<ItemDrop> Candidates = new List<ItemDrop>();
            private static readonly List<float> Distances = new List<float>();

            /// <summary>
            /// Returning false skips the native search; __result is null when no candidate
            /// qualifies.
            /// </summary>
            private static bool Prefix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
            {
                Vector3 position = __instance.transform.position;
                int found;
                // A full buffer may mean results were cut off, so the buffer is doubled and the
                // query repeated; the larger buffer is kept for later calls.
                while ((found = Physics.OverlapSphereNonAlloc(position, maxRange, nearby, ItemMask)) == nearby.Length)
                    System.Array.Resize(ref nearby, nearby.Length * 2);
                Candidates.Clear();
                Distances.Clear();
                for (int i = 0; i < found; i++)
                {
                    Rigidbody body = nearby[i].attachedRigidbody;
                    ItemDrop item = body ? body.GetComponent<ItemDrop>() : null;
                    // One item can own several colliders, so duplicates are dropped.
                    if (!item || !item.GetComponent<ZNetView>().IsValid() || !CanConsume(__instance, item.m_itemData)
                        || Candidates.Contains(item)) continue;
                    Candidates.Add(item);
                }
                // Squared distances are enough to order the candidates, so no square roots are
                // taken.
                foreach (ItemDrop item in Candidates) Distances.Add((item.transform.position - position).sqrMagnitude);
                // Take the nearest candidate that has a path and stays within reach.
                __result = null;
                // Selecting the nearest remaining candidate each time runs the path query only
                // until one succeeds. For example, with items at 4, 9 and 16 squared metres where
                // only the 9 one has a path, HavePath runs twice.
                while (Candidates.Count > 0)
                {
                    int nearest = 0;
                    for (int i = 1; i < Candidates.Count; i++) if (Distances[i] < Distances[nearest]) nearest = i;
                    ItemDrop item = Candidates[nearest];
                    if (HavePath(__instance, item.transform.position)
                        && !TamedFireAvoidance.OutOfReach(__instance, item.transform.position))
                    {
                        __result = item;
                        break;
                    }
                    Candidates.RemoveAt(nearest);
                    Distances.RemoveAt(nearest);
                }
                // Clearing drops references to scene items between calls.
                Candidates.Clear();
                return false;
            }
        }

        [HarmonyPatch]
        private static class Registration
        {
            /// <summary>
            /// Registers the handler on every ZRoutedRpc built with the bool constructor, so
            /// clients and the server both know the name.
            /// </summary>
            private static MethodBase TargetMethod() => AccessTools.Constructor(typeof(ZRoutedRpc), new[] { typeof(bool) });
            private static void Postfix(ZRoutedRpc __instance) =>
                __instance.Register<ZDOID, ZDOID>(Request, Receive);
        }

        [HarmonyPatch(typeof(MonsterAI), "UpdateConsumeItem")]
        private static class Consumption
        {
            /// <summary>
            /// The previous consumer is saved rather than cleared, so a nested update restores the
            /// outer one.
            /// </summary>
            private static void Prefix(MonsterAI __instance, out (MonsterAI, float) __state)
            {
                __state = (consumer, __instance.m_consumeSearchRange);
                consumer = __instance;
                __instance.m_consumeSearchRange = SearchRange(__instance);
            }
            /// <summary>
            /// Runs even when the original method throws, so the widened range and the consumer
            /// never outlast the update.
            /// </summary>
            private static void Finalizer(MonsterAI __instance, (MonsterAI Consumer, float Range) __state)
            {
                __instance.m_consumeSearchRange = __state.Range;
                consumer = __state.Consumer;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "RequestOwn")]
        private static class FoodRequest
        {
            private static void Prefix(ItemDrop __instance)
            {
                // Acts only inside a consume update and honours the item's own retry interval.
                if (consumer == null || Time.time - LastRequest(__instance) < RetryDelay(__instance)) return;
                ZNetView creature = consumer.GetComponent<ZNetView>();
                ZNetView food = __instance.GetComponent<ZNetView>();
                // Only the creature's owner asks, and only for food it does not already own.
                if (creature == null || !creature.IsValid() || !creature.IsOwner()
                    || food == null || !food.IsValid() || food.IsOwner()) return;
                // A caller on the server handles the request directly under its own session ID
                // instead of sending an RPC to itself.
                if (ZNet.instance.IsServer()) { Receive(ZDOMan.GetSessionID(), creature.GetZDO().m_uid, food.GetZDO().m_uid); return; }
                ZNetPeer server = ZNet.instance.GetServerPeer();
                // The native RequestOwn still runs afterwards, since this prefix does not skip it.
                if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, Request, creature.GetZDO().m_uid, food.GetZDO().m_uid);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "RemoveOne")]
        private static class ReachedFood
        {
            private static bool Prefix(ItemDrop __instance, ref bool __result)
            {
                // Only the consumer's current target is guarded; other removals run natively.
                if (!consumer || Food(consumer) != __instance) return true;
                // Reach is at least 0.5, or 3 for serpent movement, and grows to the consume range
                // when that is larger; it is measured horizontally.
                float range = Mathf.Max(consumer.m_consumeRange, SerpentMovement(consumer) ? 3f : 0.5f);
                if (Utils.DistanceXZ(consumer.transform.position, __instance.transform.position) < range) return true;
                // When the creature is too far away, the item stays in place and the call reports
                // that nothing was removed.
                __result = false;
                return false;
            }
        }
    }
}
