using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    ///     When the local player's arrows or bolts hit a Destructible owned by another
    ///     client, let the first hit go through and hold later ones until the owner
    ///     reports whether that first hit destroyed it.
    /// </summary>
    static class DestructibleProjectiles
    {
        /// <summary>
        ///     A contact paused for one Destructible's return. Keeping its original
        ///     collider, point, and normal preserves sticking and ordinary effects.
        /// </summary>
        sealed class Contact
        {
            internal Projectile Arrow;
            internal Collider Collider;
            internal Vector3 Point, Normal;
            internal bool Water, Enabled;
        }

        /// <summary>
        ///     One Destructible awaiting a result and the contacts held behind it.
        /// </summary>
        sealed class Barrier
        {
            internal ZDOID Id;
            internal bool Waiting, Requested;
            internal readonly Queue<Contact> Contacts = new Queue<Contact>();
        }

        static readonly Dictionary<ZDOID, Barrier> Barriers = new Dictionary<ZDOID, Barrier>();
        static Barrier current;
        static readonly AccessTools.FieldRef<Projectile, bool> Hit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Impact
        {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(Projectile __instance, Collider collider,
                Vector3 hitPoint, bool water, Vector3 normal, out Barrier __state)
            {
                __state = current;
                current = null;

                var owner = GameFields.ProjectileOwner(__instance);
                var weapon = GameFields.ProjectileWeapon(__instance);

                // Ignore other clients' projectiles, terrain-only projectiles,
                // and non-bow/crossbow impacts.
                if (!owner || owner != Player.m_localPlayer || weapon == null || __instance.m_onlyStopOnTerrain
                    || (weapon.m_shared.m_skillType != Skills.SkillType.Bows
                        && weapon.m_shared.m_skillType != Skills.SkillType.Crossbows) || !collider)
                    return true;

                var destructible = Projectile.FindHitObject(collider).GetComponent<Destructible>();
                var view = destructible ? destructible.GetComponent<ZNetView>() : null;

                if (!view || !view.IsValid())
                    return true;

                var id = view.GetZDO().m_uid;

                if (!Barriers.TryGetValue(id, out var barrier))
                {
                    // A locally owned Destructible applies the hit at once.
                    if (view.IsOwner())
                        return true;

                    Barriers.Add(id, barrier = new Barrier { Id = id });
                }

                if (!barrier.Waiting)
                {
                    barrier.Waiting = true;
                    barrier.Requested = false;
                    current = barrier;
                    return true;
                }

                barrier.Contacts.Enqueue(new Contact {
                    Arrow = __instance, Collider = collider, Point = hitPoint, Normal = normal,
                    Water = water, Enabled = __instance.enabled });
                Hit(__instance) = true;
                __instance.enabled = false;
                __instance.transform.position = hitPoint;

                return false;
            }

            // No request was sent during the hit: undo the wait.
            static void Finalizer(Barrier __state)
            {
                var notified = current;
                current = __state;

                if (notified != null && !notified.Requested)
                {
                    notified.Waiting = false;
                    Barriers.Remove(notified.Id);
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        static class Sent
        {
            static void Postfix(Destructible __instance, HitData hit)
            {
                var barrier = current;
                var view = __instance.GetComponent<ZNetView>();

                // Only the handler's own Destructible may have sent this request.
                if (barrier != null && !barrier.Requested && view && view.IsValid()
                    && view.GetZDO().m_uid == barrier.Id)
                {
                    barrier.Requested = true;
                    RangedHitConfirmation.ObstacleResult(__instance, hit,
                        destroyed => Resolve(barrier, destroyed));
                }
            }
        }

        /// <summary>Resume each held contact in arrival order, including cascading stacks.</summary>
        static void Resolve(Barrier barrier, bool destroyed)
        {
            if (!Barriers.TryGetValue(barrier.Id, out var live) || live != barrier)
                return;

            barrier.Waiting = false;

            while (barrier.Contacts.Count > 0)
            {
                Resume(barrier.Contacts.Dequeue(), destroyed);

                if (!destroyed && barrier.Waiting)
                    return;
            }

            Barriers.Remove(barrier.Id);
        }

        static void Resume(Contact contact, bool destroyed)
        {
            if (!contact.Arrow)
                return;

            Hit(contact.Arrow) = false;
            contact.Arrow.enabled = contact.Enabled;

            if (!destroyed && contact.Collider)
                contact.Arrow.OnHit(contact.Collider, contact.Point, contact.Water, contact.Normal);
        }

        internal static void Destroyed(ZDOID id)
        {
            if (Barriers.TryGetValue(id, out var barrier))
                Resolve(barrier, true);
        }

        internal static void Clear()
        {
            var held = Barriers.Values.SelectMany(barrier => barrier.Contacts).ToArray();
            Barriers.Clear();
            current = null;

            foreach (var contact in held)
                if (contact.Arrow)
                {
                    Hit(contact.Arrow) = false;
                    contact.Arrow.enabled = contact.Enabled;
                }
        }
    }
}
