/*
 * Tracks dropped items that touch slippery-ice colliders and damps their sliding and spin. Awake
 * postfixes on the scene, on locations and on rooms switch contact reporting on for ice colliders,
 * and the first ZNetScene.Awake subscribes Contacts to Physics.ContactEvent. For each reported
 * pair where exactly one side is ice, Contacts resolves the other side's rigidbody to an
 * ItemIceContact through the Items cache, then either brakes it through Contact or removes that
 * ice from its supports through Leave. ItemIceContact raises the body's solver iterations while it
 * has ice support and restores them once none is left. Its FixedUpdate runs only while Support has
 * enabled it.
 */
using System.Collections.Generic;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// Colliders using the slippery ice material are made to report contacts,
    /// and dropped items resting on them are tracked so their sliding can be
    /// damped.
    [HarmonyPatch]
    internal static partial class ItemIceDrag
    {
        // Bounds the collider and item caches; they are cleared when full.
        private const int CacheLimit = 65536;
        /// <summary>
        /// Collider instance id to whether its shared material was ice when first seen. A collider
        /// whose material changes later keeps its cached answer until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<int, bool> IceColliders = new Dictionary<int, bool>();
        /// <summary>
        /// Body instance id to its ItemIceContact, or to null for bodies that are not usable items.
        /// The entry is removed through Forget when the component is destroyed.
        /// </summary>
        private static readonly Dictionary<int, ItemIceContact> Items = new Dictionary<int, ItemIceContact>();
        /// <summary>
        /// Prefab names whose hierarchy held no ice collider, so later instances skip the child
        /// scan. Room names carry a "room " prefix so a room and a location with the same prefab
        /// name keep separate results.
        /// </summary>
        private static readonly HashSet<string> LocationsWithoutIce = new HashSet<string>();
        /// <summary>
        /// If ZNetScene.Awake runs again, this keeps Contacts from being added a second time to the
        /// static event.
        /// </summary>
        private static bool listening;
        internal static bool ContactsFromIce = true;
        internal static bool KnownCollidersFirst = true;

        /// <summary>
        /// Both the asset name and the name Unity gives a runtime material copy are accepted. A
        /// null or destroyed material converts to false and is not ice.
        /// </summary>
        internal static bool IsIceMaterial(PhysicsMaterial material) =>
            material && (material.name == "SlipperyIce" || material.name == "SlipperyIce (Instance)");

        // Enables contact reporting on every ice collider below the root and
        // tells whether any was found.
        private static bool MarkIce(GameObject root)
        {
            var any = false;
            // Inactive children are included, so colliders that start disabled are marked as well.
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (!IsIceMaterial(collider.sharedMaterial))
                {
                    continue;
                }

                // Contact events are emitted only when enabled.
                collider.providesContacts = true;
                any = true;
            }

            return any;
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake)), HarmonyPostfix]
        private static void MarkPrefabs(ZNetScene __instance)
        {
            // Both the networked and the non-networked prefab lists are scanned, and null entries
            // are skipped.
            foreach (var prefab in __instance.m_prefabs)
            {
                if (prefab)
                {
                    MarkIce(prefab);
                }
            }

            foreach (var prefab in __instance.m_nonNetViewPrefabs)
            {
                if (prefab)
                {
                    MarkIce(prefab);
                }
            }

            // Subscribe to contact events only once per process.
            if (listening)
            {
                return;
            }

            Physics.ContactEvent += Contacts;
            listening = true;
        }

        [HarmonyPatch(typeof(Location), nameof(Location.Awake)), HarmonyPostfix]
        private static void MarkLocation(Location __instance)
        {
            // The result is cached by prefab name, so all instances share it: once one instance
            // shows no ice, later instances of that prefab are never scanned.
            var name = Utils.GetPrefabName(__instance.gameObject);
            if (LocationsWithoutIce.Contains(name))
            {
                return;
            }

            if (!MarkIce(__instance.gameObject))
            {
                LocationsWithoutIce.Add(name);
            }
        }

        [HarmonyPatch(typeof(Room), nameof(Room.Awake)), HarmonyPostfix]
        private static void MarkRoom(Room __instance)
        {
            var name = $"room {Utils.GetPrefabName(__instance.gameObject)}";
            if (LocationsWithoutIce.Contains(name))
            {
                return;
            }

            if (!MarkIce(__instance.gameObject))
            {
                LocationsWithoutIce.Add(name);
            }
        }

        /// <summary>
        /// On a cache hit the stored answer is returned; on a miss Classify computes and stores it.
        /// The pair overload reads the collider from the pair only on a miss.
        /// </summary>
        private static bool IsIce(int id, Collider collider) =>
            IceColliders.TryGetValue(id, out var ice) ? ice : Classify(id, collider);
        private static bool IsIce(int id, in ContactPair pair, bool first) =>
            IceColliders.TryGetValue(id, out var ice) ? ice :
                Classify(id, first ? pair.Collider : pair.OtherCollider);

        private static bool Classify(int id, Collider collider)
        {
            // The whole cache is emptied when full: at 65536 entries the next unseen collider
            // clears it before being added, and earlier colliders are classified again on their
            // next contact.
            if (IceColliders.Count >= CacheLimit)
            {
                IceColliders.Clear();
            }

            // A null or destroyed collider is stored as not ice.
            var ice = collider && IsIceMaterial(collider.sharedMaterial);
            IceColliders[id] = ice;
            return ice;
        }

        private static ItemIceContact ItemOf(int id, Component body)
        {
            if (Items.TryGetValue(id, out var known))
            {
                return known;
            }

            if (Items.Count >= CacheLimit)
            {
                Items.Clear();
            }

            ItemIceContact result = null;
            // Null is cached too, so non-item bodies are identified only once.
            if (body is Rigidbody rigidbody && rigidbody.TryGetComponent(out ItemDrop item) && !item.IsPiece())
            {
                // Only non-piece items with a ZNetView qualify; others keep the null result.
                var view = item.GetComponent<ZNetView>();
                if (view)
                {
                    // An existing component is reused, for instance after the cache was cleared,
                    // so an item never gets a second one.
                    result = item.TryGetComponent(out ItemIceContact contact)
                        ? contact : ItemIceContact.Add(item, rigidbody, view);
                }
            }

            // A body cached as null stays excluded until the cache is cleared.
            Items[id] = result;
            return result;
        }

        // For each pair of an ice collider and an item's body, the item brakes on the ice, or
        // leaves it when the ice is no floor to it.
        private static void Contacts(PhysicsScene scene, NativeArray<ContactPairHeader>.ReadOnly headerArray)
        {
            for (var header = 0; header < headerArray.Length; header++)
            {
                var pairs = headerArray[header];
                for (var index = 0; index < pairs.PairCount; index++)
                {
                    ref readonly var pair = ref pairs.GetContactPair(index);
                    var firstIce = IsIce(pair.ColliderInstanceID, pair, true);
                    // Pairs where both sides or neither side is ice are skipped.
                    if (firstIce == IsIce(pair.OtherColliderInstanceID, pair, false))
                    {
                        continue;
                    }

                    var ice = firstIce ? pair.Collider : pair.OtherCollider;
                    // A collider with no attached rigidbody, such as static ground, yields a null
                    // body and is ignored below.
                    var body = (firstIce ? pair.OtherCollider : pair.Collider)?.attachedRigidbody;
                    var item = body ? ItemOf(body.GetInstanceID(), body) : null;
                    // Usable rejects kinematic bodies, pieces and items this peer doesn't own, so
                    // only the owner changes the item's velocity.
                    if (item == null || !item.Usable())
                    {
                        continue;
                    }

                    // The normal points from the nearest point of the ice to the body.
                    var normal = (body.position - ice.ClosestPoint(body.position)).normalized;
                    // Contact refuses ice that is too steep to stand on or no longer active ice.
                    // For example, an item pressed against an ice wall gets a normal near (1, 0,
                    // 0), its y of 0 fails the 0.5 limit, and the wall is removed from its
                    // supports.
                    if (!item.Contact(ice, normal))
                    {
                        item.Leave(ice);
                    }
                }
            }
        }

        /// <summary>
        /// Called from ItemIceContact.OnDestroy so a reused instance id doesn't map to a dead
        /// component.
        /// </summary>
        internal static void Forget(int body)
        {
            Items.Remove(body);
        }
    }

    /// While an item rests on ice, damps its sliding along the contact plane
    /// and its spin about the contact normal.
    internal sealed class ItemIceContact : MonoBehaviour
    {
        /// <summary>
        /// Fixed time of the last contact that was processed, so several ice pairs in one physics
        /// step brake the item at most once.
        /// </summary>
        private double lastStep = double.MinValue;
        /// <summary>
        /// Fixed time of the last velocity change; MinValue means no brake yet, which makes the
        /// next brake run at once with a single frame of decay.
        /// </summary>
        private double lastBrake = double.MinValue;

        internal ItemDrop Item;
        internal Rigidbody Body;
        internal ZNetView View;
        /// <summary>
        /// Saved at Add so OnDestroy removes the cache entry under the same key ItemOf used,
        /// without reading Body.
        /// </summary>
        private int bodyId;
        /// <summary>
        /// Ice colliders currently supporting the item, created on first Support.
        /// </summary>
        private HashSet<Collider> supports;
        /// <summary>
        /// The body's own solver values, saved when raised and written back only while
        /// refinedContacts is set.
        /// </summary>
        private int solverIterations;
        private int velocityIterations;
        private bool refinedContacts;

        internal static ItemIceContact Add(ItemDrop item, Rigidbody body, ZNetView view)
        {
            var result = item.gameObject.AddComponent<ItemIceContact>();
            result.Item = item;
            result.Body = body;
            result.View = view;
            result.bodyId = body.GetInstanceID();
            // FixedUpdate doesn't run until Support enables the component.
            result.enabled = false;
            return result;
        }

        private void OnDestroy()
        {
            ItemIceDrag.Forget(bodyId);
        }

        internal void Leave(Collider collider)
        {
            if (supports == null)
            {
                // A null set means the item never had ice support, so nothing needs restoring.
                return;
            }

            supports.Remove(collider);
            // If this was the last support, CheckSupports restores the solver values and disables
            // the component.
            CheckSupports();
        }

        private void RestoreContacts()
        {
            // Writes back only values that were raised, and only while the body still exists.
            if (refinedContacts && Body)
            {
                Body.solverIterations = solverIterations;
                Body.solverVelocityIterations = velocityIterations;
            }

            refinedContacts = false;
            supports?.Clear();
            // The next contact on ice may brake at once.
            lastBrake = double.MinValue;
            if (enabled)
            {
                // Disabling stops FixedUpdate until Support enables the component again.
                enabled = false;
            }
        }

        private void OnDisable()
        {
            // Also runs when the object is deactivated or destroyed, so raised iterations are
            // given back then too.
            RestoreContacts();
        }

        private void FixedUpdate()
        {
            // Support ends when the body is gone, kinematic or asleep, or when this peer is no
            // longer the owner; a later contact while awake raises the iterations again.
            if (!Body || Body.isKinematic || Body.IsSleeping() || !View || !View.IsValid() || !View.IsOwner())
            {
                RestoreContacts();
                return;
            }

            // Drops supports that stopped being active ice even though no Leave reported them.
            CheckSupports();
        }

        /// <summary>
        /// Stricter than IsIceMaterial: the collider must also be enabled and active in the
        /// hierarchy.
        /// </summary>
        private static bool HasIceMaterial(Collider collider) => collider && collider.enabled && collider.gameObject.activeInHierarchy &&
                                                                 ItemIceDrag.IsIceMaterial(collider.sharedMaterial);

        private void CheckSupports()
        {
            supports?.RemoveWhere(collider => !HasIceMaterial(collider));
            if (supports == null || supports.Count == 0)
            {
                RestoreContacts();
            }
        }

        private void Support(Collider collider)
        {
            (supports ??= new HashSet<Collider>()).Add(collider);
            // Iterations are raised once per supported stretch, and not for a sleeping body.
            if (refinedContacts || Body.IsSleeping())
            {
                return;
            }

            // Raise the solver iterations while the item rests on ice.
            solverIterations = Body.solverIterations;
            velocityIterations = Body.solverVelocityIterations;
            // Values are only raised, never lowered: a body with 4 and 1 gets 6 and 2, while one
            // with 10 keeps 10.
            Body.solverIterations = Mathf.Max(solverIterations, 6);
            Body.solverVelocityIterations = Mathf.Max(velocityIterations, 2);
            refinedContacts = true;
            enabled = true;
        }

        internal bool Usable() =>
            Body && !Body.isKinematic && View && View.IsValid() && View.IsOwner() && !Item.IsPiece();

        internal bool Contact(Collider other, Vector3 normal)
        {
            // A normal with y below 0.5 means a surface tilted more than 60 degrees from level,
            // since cos 60° is 0.5.
            if (normal.y < 0.5f || !HasIceMaterial(other))
            {
                return false;
            }

            Support(other);

            // A sleeping body isn't braked, and a second ice pair in the same fixed step is only
            // recorded as support.
            if (Body.IsSleeping() || lastStep == Time.fixedTimeAsDouble)
            {
                return true;
            }

            lastStep = Time.fixedTimeAsDouble;
            var velocity = Body.linearVelocity;
            // Only the in-plane part of the velocity and the spin about the normal are damped.
            // With velocity (2, -1, 0) on flat ice, along is (2, 0, 0) and the downward part is
            // kept.
            var along = Vector3.ProjectOnPlane(velocity, normal);
            var spin = Vector3.Project(Body.angularVelocity, normal);
            if (along.sqrMagnitude == 0f && spin.sqrMagnitude == 0f)
            {
                return true;
            }

            var now = Time.fixedTimeAsDouble;
            // Nearly settled items are braked at most every half second.
            var settling = along.sqrMagnitude <= Body.sleepThreshold * 8f &&
                           spin.sqrMagnitude <= Body.sleepThreshold * 8f;
            if (settling && now - lastBrake < 0.5)
            {
                return true;
            }

            // A settling item catches up on the frames since its last brake.
            var catchUp = settling && now - lastBrake <= 0.6 ? (float)(now - lastBrake) / Time.fixedDeltaTime : 1f;
            // Per frame the factor is 1 − 0.5·dt, which is 0.99 at dt 0.02; over 50 frames it
            // falls to about 0.605. The clamp keeps it from going negative at very large steps.
            var decay = Mathf.Pow(Mathf.Max(0f, 1f - 0.5f * Time.fixedDeltaTime), catchUp);
            Body.linearVelocity = velocity - along * (1f - decay);
            Body.angularVelocity -= spin * (1f - decay);
            lastBrake = Time.fixedTimeAsDouble;
            return true;
        }
    }
}
