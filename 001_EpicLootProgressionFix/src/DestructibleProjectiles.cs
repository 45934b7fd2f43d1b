/*
 * Lets only one of the local player's bow or crossbow hits on another peer's destructible object
 * wait for a remote result at a time. The first hit runs, and its Damage call asks for a
 * confirmation, while later arrows are queued and frozen where they struck. The result replays
 * queued hits one at a time or, if the object was destroyed, only releases them. The current field
 * links a running OnHit to the Damage call it makes.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DestructibleProjectiles
{
    private sealed class Contact
    {
        internal Projectile Arrow;
        internal Collider Collider;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal bool Water;
        internal bool Enabled;
    }

    /// <summary>
    /// Waiting is true while one hit is outstanding and Requested once that hit has asked for a
    /// result; Contacts keeps later hits in arrival order.
    /// </summary>
    private sealed class Barrier
    {
        internal readonly Queue<Contact> Contacts = new Queue<Contact>();
        internal ZDOID Id;
        internal bool Waiting;
        internal bool Requested;
    }

    private static readonly Dictionary<ZDOID, Barrier> Barriers = new Dictionary<ZDOID, Barrier>();
    private static readonly AccessTools.FieldRef<Projectile, bool> Hit = AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");
    /// <summary>
    /// Set for the OnHit call that started a wait; Impact saves and restores it so that nested hits
    /// leave it intact.
    /// </summary>
    private static Barrier current;

    private static void Resume(Contact contact, bool destroyed)
    {
        if (!contact.Arrow) return;

        Hit(contact.Arrow) = false;
        contact.Arrow.enabled = contact.Enabled;
        if (!destroyed && contact.Collider) contact.Arrow.OnHit(contact.Collider, contact.Point, contact.Water, contact.Normal);
    }

    private static void Resolve(Barrier barrier, bool destroyed)
    {
        if (!Barriers.TryGetValue(barrier.Id, out Barrier active) || active != barrier) return;

        barrier.Waiting = false;
        while (barrier.Contacts.Count > 0)
        {
            Resume(barrier.Contacts.Dequeue(), destroyed);
            // Example: arrows A, B and C hit one object while A waits. If A leaves it standing, B
            // is replayed through Impact, waits in turn and stops the loop with C still queued; if
            // A destroyed it, B and C are only released and the barrier is dropped.
            if (!destroyed && barrier.Waiting) return;
        }
        Barriers.Remove(barrier.Id);
    }

    internal static void Destroyed(ZDOID id)
    {
        if (Barriers.TryGetValue(id, out Barrier barrier)) Resolve(barrier, true);
    }

    internal static void Clear()
    {
        Contact[] contacts = Barriers.Values.SelectMany(barrier => barrier.Contacts).ToArray();
        Barriers.Clear();
        current = null;
        foreach (Contact contact in contacts)
        {
            if (!contact.Arrow) continue;

            Hit(contact.Arrow) = false;
            contact.Arrow.enabled = contact.Enabled;
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
    private static class Impact
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water,
            Vector3 normal, out Barrier __state)
        {
            __state = current;
            current = null;

            Character owner = GameFields.ProjectileOwner(__instance);
            ItemDrop.ItemData weapon = GameFields.ProjectileWeapon(__instance);
            // Other owners, other weapons, terrain-only projectiles and missing colliders run the
            // original unchanged.
            if (!owner || owner != Player.m_localPlayer || weapon == null || __instance.m_onlyStopOnTerrain
                || weapon.m_shared.m_skillType != Skills.SkillType.Bows && weapon.m_shared.m_skillType != Skills.SkillType.Crossbows
                || !collider) return true;

            Destructible destructible = Projectile.FindHitObject(collider).GetComponent<Destructible>();
            ZNetView view = destructible ? destructible.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return true;

            ZDOID id = view.GetZDO().m_uid;
            if (!Barriers.TryGetValue(id, out Barrier barrier))
            {
                // A new barrier is made only for objects that another peer owns.
                if (view.IsOwner()) return true;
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
                Water = water, Enabled = __instance.enabled
            });
            // The held arrow is flagged as hit, disabled and pinned at the hit point; the original
            // OnHit is skipped, and only Resolve can replay it.
            Hit(__instance) = true;
            __instance.enabled = false;
            __instance.transform.position = hitPoint;
            return false;
        }

        /// <summary>
        /// Runs even when OnHit throws; a hit that never reached Damage for its object sent no
        /// request, so its barrier is dropped.
        /// </summary>
        private static void Finalizer(Barrier __state)
        {
            Barrier barrier = current;
            current = __state;
            if (barrier != null && !barrier.Requested)
            {
                barrier.Waiting = false;
                Barriers.Remove(barrier.Id);
            }
        }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    private static class Sent
    {
        private static void Postfix(Destructible __instance, HitData hit)
        {
            Barrier barrier = current;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the first Damage call on the awaited object asks for a result.
            if (barrier == null || barrier.Requested || !view || !view.IsValid() || view.GetZDO().m_uid != barrier.Id) return;

            barrier.Requested = true;
            RangedHitConfirmation.ObstacleResult(__instance, hit, destroyed => Resolve(barrier, destroyed));
        }
    }
}
