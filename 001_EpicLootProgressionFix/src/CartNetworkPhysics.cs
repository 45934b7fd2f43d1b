/*
 * Makes cart wheels on clients that don't own the cart follow the synced chassis instead of
 * simulating them. On each replica sync, every wheel is made kinematic, pinned to its prefab mount
 * and turned about its axle by the distance it travelled, and that rate is kept as spin. When this
 * client becomes owner, or the sync component is disabled, the wheels return to physics with
 * matching velocities. Carts are registered on enable only if their wheels fit this model;
 * otherwise the feature is recorded as disabled. Parked carts drive rolling sound from spin.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLootProgressionFix;

static class CartNetworkPhysics
{
    /// <summary>
    /// Position and Rotation are the prefab's local mount pose, Axle is the joint's single free
    /// rotation axis in the wheel's local frame, Angle is degrees about it, Spin is radians per
    /// second, and Last is the world position at the previous update.
    /// </summary>
    private sealed class Wheel
    {
        internal Rigidbody Body;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Axle;
        internal float Radius;
        internal float Angle;
        internal float Spin;
        internal Vector3 Last;
    }

    /// <summary>
    /// Parked is true while the wheels are kinematic; Synced and Frame hold the fixed time and
    /// frame of the last turn.
    /// </summary>
    private sealed class Cart
    {
        internal ZSyncTransform Sync;
        internal ZNetView View;
        internal Rigidbody Chassis;
        internal Wheel[] Wheels;
        internal bool Parked;
        internal float Synced;
        internal int Frame;
    }

    /// <summary>
    /// ByVagon serves the audio patch, and ParkedCarts is scanned on owner syncs to find carts this
    /// client has taken over.
    /// </summary>
    private static readonly Dictionary<ZSyncTransform, Cart> Carts = [];
    private static readonly Dictionary<Vagon, Cart> ByVagon = [];
    private static readonly List<Cart> ParkedCarts = [];

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OnEnable))]
    private static class Register
    {
        private static void Postfix(ZSyncTransform __instance)
        {
            var vagon = __instance.GetComponent<Vagon>();

            if (!vagon)
            {
                return;
            }

            var chassis = __instance.GetComponent<Rigidbody>();
            // The prefab's wheels supply the rest pose, since the live wheels may already be moved
            // or turned.
            var prefab = ZNetScene.instance ? ZNetScene.instance
              .GetPrefab(Utils.GetPrefabName(vagon.gameObject))?.GetComponent<Vagon>() : null;

            if (!prefab || !chassis || prefab.m_wheels.Length != vagon.m_wheels.Length)
            {
                Refuse(vagon, "its prefab or wheels");
                return;
            }

            var wheels = new Wheel[vagon.m_wheels.Length];

            for (int i = 0; i < wheels.Length; i++)
            {
                var body = vagon.m_wheels[i];
                var joint = body ? body.GetComponent<ConfigurableJoint>() : null;
                var bounds = body ? body.GetComponent<MeshCollider>()?.sharedMesh : null;

                // Each wheel must be a child of the chassis, jointed to it, and have a mesh from
                // which its radius is measured.
                if (!joint || joint.connectedBody != chassis ||
                  body.transform.parent != chassis.transform || !bounds)
                {
                    Refuse(vagon, "its wheel joints");
                    return;
                }

                // Builds the joint's axes as an orthonormal set in the joint's X, Y, Z order,
                // matching the three angular motions below.
                var primary = joint.axis.normalized;
                var tertiary = Vector3.Cross(joint.axis, joint.secondaryAxis).normalized;
                var secondary = Vector3.Cross(tertiary, primary);

                var free = new[] {(joint.angularXMotion, primary),
                  (joint.angularYMotion, secondary),
                  (joint.angularZMotion, tertiary)}.Where(motion =>
                  motion.Item1 == ConfigurableJointMotion.Free)
                  .Select(motion => motion.Item2).ToArray();

                // Only a wheel with exactly one free rotation and locked linear motion can be
                // described by a single angle.
                if (free.Length != 1 ||
                  joint.xMotion != ConfigurableJointMotion.Locked ||
                  joint.yMotion != ConfigurableJointMotion.Locked ||
                  joint.zMotion != ConfigurableJointMotion.Locked)
                {
                    Refuse(vagon, "its axles");
                    return;
                }

                var mount = prefab.m_wheels[i].transform;
                var extents = bounds.bounds.extents;

                // Radius is the longest mesh half-extent measured across the axle, times the x
                // scale: extents (0.1, 0.5, 0.5) with an axle along x project to 0, 0.5 and 0.5,
                // so the radius is 0.5.
                wheels[i] = new Wheel
                {
                    Body = body,
                    Position = mount.localPosition,
                    Rotation = mount.localRotation,
                    Axle = free[0],
                    Radius = new[] {Vector3.right * extents.x, Vector3.up * extents.y,
                      Vector3.forward * extents.z}
                      .Select(extent => Vector3.ProjectOnPlane(extent, free[0]).magnitude).Max()
                      * body.transform.lossyScale.x
                };
            }

            var cart = new Cart
            {
                Sync = __instance, View = __instance.GetComponent<ZNetView>(),
                Chassis = chassis, Wheels = wheels
            };

            Carts[__instance] = cart;
            ByVagon[vagon] = cart;
        }

        private static void Refuse(Vagon vagon, string changed) =>
          DisabledFeatures.Set("Cart network physics",
            Utils.GetPrefabName(vagon.gameObject) + " changed " + changed);
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OnDisable))]
    private static class Unregister
    {
        private static void Postfix(ZSyncTransform __instance)
        {
            if (!Carts.TryGetValue(__instance, out var cart))
            {
                return;
            }

            Carts.Remove(__instance);
            ByVagon.Remove(__instance.GetComponent<Vagon>());

            // A parked cart's wheels are handed back to physics before the cart is forgotten.
            if (cart.Parked)
            {
                Release(cart);
            }
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.ClientSync))]
    private static class Replica
    {
        private static void Postfix(ZSyncTransform __instance)
        {
            if (!Carts.TryGetValue(__instance, out var cart) ||
              !cart.View.IsValid() || cart.View.IsOwner())
            {
                return;
            }

            if (!cart.Parked)
            {
                Park(cart);
            }

            Turn(cart);
        }
    }

    private static void Park(Cart cart)
    {
        foreach (var wheel in cart.Wheels)
        {
            // Takes the turn about the axle from the rotation relative to the mount: a 90° turn
            // has vector part axle·sin 45° and w cos 45°, so 2·atan2 gives 90°; any tilt off the
            // axle is dropped when Place rewrites the pose.
            var twist = Quaternion.Inverse(wheel.Rotation) *
              wheel.Body.transform.localRotation;
            var axis = new Vector3(twist.x, twist.y, twist.z);

            wheel.Angle = 2 * Mathf.Atan2(Vector3.Dot(axis, wheel.Axle), twist.w) *
              Mathf.Rad2Deg;
            wheel.Spin = 0;
            wheel.Body.isKinematic = true;
            Place(wheel);
            wheel.Last = wheel.Body.transform.position;
        }

        cart.Parked = true;
        ParkedCarts.Add(cart);
        // Stamping this frame makes the Turn call right after parking return early, so the first
        // turn measures from the parked pose.
        cart.Synced = Time.fixedTime;
        cart.Frame = Time.frameCount;
    }

    private static void Turn(Cart cart)
    {
        float dt = Time.fixedTime - cart.Synced;

        // Turns at most once per rendered frame and only after fixed time has advanced, so dt is
        // never zero below.
        if (cart.Frame == Time.frameCount || dt <= 0)
        {
            return;
        }

        cart.Synced = Time.fixedTime;
        cart.Frame = Time.frameCount;
        var up = cart.Chassis.transform.up;

        foreach (var wheel in cart.Wheels)
        {
            var move = wheel.Body.transform.position - wheel.Last;
            // Rolled distance over radius gives the turn in radians, signed by the travel
            // direction across the axle: 0.1 on a 0.5 radius wheel is 0.2 rad, about 11.5°. A step
            // of 5 or more (squared length 25) adds no turn.
            float twist = move.sqrMagnitude < 25 ? Vector3.Dot(Vector3.Cross(up, move),
              wheel.Body.transform.TransformDirection(wheel.Axle)) / wheel.Radius : 0;

            wheel.Angle = Mathf.Repeat(wheel.Angle + twist * Mathf.Rad2Deg, 360);
            wheel.Spin = twist / dt;
            Place(wheel);
            wheel.Last = wheel.Body.transform.position;
        }
    }

    /// <summary>
    /// Rebuilds the pose from the mount each time, so the stored angle alone decides the turn and
    /// errors do not build up.
    /// </summary>
    private static void Place(Wheel wheel)
    {
        wheel.Body.transform.localPosition = wheel.Position;
        wheel.Body.transform.localRotation =
          wheel.Rotation * Quaternion.AngleAxis(wheel.Angle, wheel.Axle);
    }

    /// <summary>
    /// Wheels are posed, and transforms synced, before they turn dynamic; each then gets the
    /// chassis velocity at its centre of mass plus its spin about the axle. Destroyed bodies are
    /// skipped.
    /// </summary>
    private static void Release(Cart cart)
    {
        cart.Parked = false;
        ParkedCarts.Remove(cart);

        foreach (var wheel in cart.Wheels)
        {
            if (wheel.Body)
            {
                Place(wheel);
            }
        }

        Physics.SyncTransforms();

        foreach (var wheel in cart.Wheels)
        {
            if (wheel.Body)
            {
                wheel.Body.isKinematic = false;
                wheel.Body.linearVelocity =
                  cart.Chassis.GetPointVelocity(wheel.Body.worldCenterOfMass);
                wheel.Body.angularVelocity = cart.Chassis.angularVelocity +
                  wheel.Body.transform.TransformDirection(wheel.Axle) * wheel.Spin;
                wheel.Body.WakeUp();
            }
        }
    }

    [HarmonyPatch(typeof(ZSyncTransform), nameof(ZSyncTransform.OwnerSync))]
    private static class Owner
    {
        private static void Postfix(ZSyncTransform __instance)
        {
            // Returning after the first match matters because Release removes that cart from the
            // list being indexed.
            for (int i = 0; i < ParkedCarts.Count; i++)
            {
                var cart = ParkedCarts[i];

                if (cart.Sync == __instance)
                {
                    if (cart.View.IsValid() && cart.View.IsOwner())
                    {
                        Release(cart);
                    }

                    return;
                }
            }
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.UpdateAudio))]
    private static class RollingSound
    {
        /// <summary>
        /// For parked carts, mean absolute wheel spin stands in for speed; pitch and volume scale
        /// with it up to the cart's limits and move toward their targets at m_audioChangeSpeed per
        /// second. Returning false skips the original, which other carts still run.
        /// </summary>
        private static bool Prefix(Vagon __instance, float dt)
        {
            if (!ByVagon.TryGetValue(__instance, out var cart) || !cart.Parked)
            {
                return true;
            }

            float speed = 0;

            foreach (var wheel in cart.Wheels)
            {
                speed += Mathf.Abs(wheel.Spin);
            }

            speed /= cart.Wheels.Length;

            float pitch = Mathf.Lerp(__instance.m_minPitch, __instance.m_maxPitch,
              Mathf.Clamp01(speed / __instance.m_maxPitchVel));
            float volume = __instance.m_maxVol * Mathf.Clamp01(speed / __instance.m_maxVolVel);

            foreach (var loop in __instance.m_wheelLoops)
            {
                loop.SetVolumeModifier(Mathf.MoveTowards(loop.GetVolumeModifier(),
                  volume, __instance.m_audioChangeSpeed * dt));
                loop.SetPitchModifier(Mathf.MoveTowards(loop.GetPitchModifier(),
                  pitch, __instance.m_audioChangeSpeed * dt));
            }

            return false;
        }
    }
}
