// Stand-in for Unity (UnityEngine): engine, physics, rendering, audio and input types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Collections;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Random
    {
        public struct State
        {
            internal uint s0, s1, s2, s3;
        }

        private static State current = Seeded(Environment.TickCount);

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static float value => (Next() & 0x7FFFFF) / 8388607f;
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI, radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static void InitState(int seed)
        {
            current = Seeded(seed);
        }

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive)) : minInclusive;

        private static State Seeded(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        // Xorshift128.
        private static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }
    }

    public class Debug
    {
        /// <summary>
        /// Always false in this stub, unlike Unity, which gives true in the Editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }

        public static void LogException(Exception exception)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public sealed class Screen
    {
        /// <summary>
        /// The screen size here is a settable fixed value that starts at 1920 by 1080, whereas
        /// Unity's Screen.width and height are read-only and report the current resolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class SystemInfo
    {
        // Started with -nographics, as a headless server is, Unity has no graphics device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } =
            System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-nographics") >= 0 ? GraphicsDeviceType.Null : GraphicsDeviceType.Direct3D11;
    }

    // No input device: the keys held or pressed this frame are sets that a test fills.
    public class Input
    {
        public static readonly HashSet<KeyCode> Held = new();
        public static readonly HashSet<KeyCode> Pressed = new();
        public static readonly HashSet<KeyCode> Released = new();
        public static string typed = "";

        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Pressed.Count > 0;
        public static string inputString => typed;
        public static Vector3 mousePosition { get; set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Released.Contains(key);
        /// <summary>
        /// A name is matched against the KeyCode enum name case-insensitively, with spaces removed,
        /// and an unknown name simply gives false. Unity uses its own key names such as "left
        /// shift" or "1", and throws an ArgumentException for an unknown name.
        /// </summary>
        public static bool GetKey(string name) => Held.Any(k => Named(k, name));
        public static bool GetKeyDown(string name) => Pressed.Any(k => Named(k, name));
        public static bool GetKeyUp(string name) => Released.Any(k => Named(k, name));

        private static bool Named(KeyCode key, string name) =>
            string.Equals(key.ToString(), name?.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

        internal static void EndFrame()
        {
            Pressed.Clear();
            Released.Clear();
            typed = "";
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Alpha1 = 49,
        B = 98,
        C = 99,
        G = 103,
        N = 110,
        P = 112,
        T = 116,
        V = 118,
        X = 120,
        Z = 122,
        Keypad1 = 257,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        JoystickButton0 = 330,
        JoystickButton9 = 339
    }

    public struct LayerMask
    {
        private static readonly List<string> Names = new() { "Default" };

        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new() { value = intVal };

        /// <summary>
        /// A name that is not yet known is added as a new layer, up to 32 layers, and gets that
        /// index. Unity returns -1 for a layer name that is not defined in the project.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            if (!Names.Contains(layerName) && Names.Count < 32) Names.Add(layerName);
            return Names.IndexOf(layerName);
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Count ? Names[layer] : "";

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    // No physics simulation: queries test the scene's colliders (Shapes.cs), ignore pairs are remembered, and each
    // frame step reports the touching pairs to ContactEvent; nothing moves.
    public class Physics
    {
        public delegate void ContactEventDelegate(PhysicsScene scene, NativeArray<ContactPairHeader>.ReadOnly headerArray);

        private static readonly HashSet<(int, int)> IgnoredLayers = new();
        private static readonly HashSet<(Collider, Collider)> IgnoredPairs = new();

        public static event ContactEventDelegate ContactEvent;

        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitBackfaces { get; set; }
        public static bool queriesHitTriggers { get; set; } = true;

        // Hands each body the pose its transform now has, as the physics scene reads it.
        public static void SyncTransforms()
        {
            foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                body.position = body.transform.position;
                body.rotation = body.transform.rotation;
            }
        }

        // One physics step: the touching solid colliders, where one of them provides contacts and one moves on its own
        // body, are reported in a header per pair of bodies.
        internal static void Simulate()
        {
            if (ContactEvent == null) return;
            List<(Collider collider, Shape shape)> solids = Shape.Scene(-1, QueryTriggerInteraction.Ignore).ToList();
            List<ContactPair> pairs = new();
            foreach ((Collider collider, Shape shape) in solids.Where(solid => solid.collider.providesContacts))
                foreach ((Collider other, Shape otherShape) in solids)
                {
                    Rigidbody body = collider.attachedRigidbody, otherBody = other.attachedRigidbody;
                    if (other != collider && (!other.providesContacts || other.GetInstanceID() > collider.GetInstanceID()) && body != otherBody
                        && (body is { isKinematic: false } || otherBody is { isKinematic: false }) && !GetIgnoreCollision(collider, other)
                        && !GetIgnoreLayerCollision(collider.gameObject.layer, other.gameObject.layer) && shape.Overlaps(otherShape))
                        pairs.Add(new ContactPair { Collider = collider, OtherCollider = other });
                }
            if (pairs.Count > 0)
                ContactEvent(default, new NativeArray<ContactPairHeader>.ReadOnly(pairs.GroupBy(pair => (pair.Collider.attachedRigidbody, pair.OtherCollider.attachedRigidbody))
                    .Select(bodies => new ContactPairHeader { pairs = bodies.ToArray() }).ToArray()));
        }

        /// <summary>
        /// Nothing in this stub adds to the ignored-layer set, so this gives false for every pair.
        /// Unity reads its layer collision matrix here.
        /// </summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) =>
            IgnoredLayers.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) IgnoredPairs.Add((collider1, collider2));
            else IgnoredPairs.Remove((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            IgnoredPairs.Contains((collider1, collider2)) || IgnoredPairs.Contains((collider2, collider1));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Shape.CastAll(origin, direction, maxDistance, 0f, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Shape.Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = Shape.CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = -5, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Shape.CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction, true);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = float.PositiveInfinity, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Shape.Fill(Shape.CastAll(origin, direction, maxDistance, radius, layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -5,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(position, position, radius, layerMask, queryTriggerInteraction);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask) =>
            OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction) =>
            Shape.Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Box(center, halfExtents, orientation == default ? Quaternion.identity : orientation), layerMask, queryTriggerInteraction);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlap(Shape.Segment(point0, point1, radius), layerMask, queryTriggerInteraction);

        private static Collider[] Overlap(Shape query, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Shape.Scene(layerMask, queryTriggerInteraction).Where(found => found.shape.Overlaps(query)).Select(found => found.collider).ToArray();

        // How far, and which way, A must move out of B; a box against a box is measured on their bounds.
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
            Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            (direction, distance) = (Vector3.zero, 0f);
            if (Shape.Of(colliderA, positionA, rotationA) is not Shape a || Shape.Of(colliderB, positionB, rotationB) is not Shape b)
                return false;
            if (a.box && b.box)
            {
                Bounds boundsA = a.Bounds(), boundsB = b.Bounds();
                if (!boundsA.Intersects(boundsB)) return false;
                Vector3 push = Vector3.Min(boundsB.max - boundsA.min, boundsA.max - boundsB.min);
                int axis = push.x <= push.y && push.x <= push.z ? 0 : push.y <= push.z ? 1 : 2;
                float sign = boundsA.center[axis] >= boundsB.center[axis] ? 1f : -1f;
                direction = axis == 0 ? Vector3.right * sign : axis == 1 ? Vector3.up * sign : Vector3.forward * sign;
                distance = push[axis];
                return distance > 0f;
            }
            bool flipped = a.box;
            if (flipped) (a, b) = (b, a);
            Vector3 core = b.Nearest(a.a, a.b), surface = b.Closest(core);
            float gap = (core - surface).magnitude;
            if (gap >= a.radius) return false;
            direction = gap > 1e-5f ? (core - surface) / gap : (core - b.center).normalized;
            distance = a.radius - gap;
            if (flipped) direction = -direction;
            return true;
        }
    }

    public struct PhysicsScene
    {
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public int colliderInstanceID => collider is null ? 0 : collider.GetInstanceID();
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider?.transform;
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public PhysicsMaterial material { get; set; }
        public bool isTrigger { get; set; }
        public bool providesContacts { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public int layerOverridePriority { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => Shape.Of(this) is Shape shape ? shape.Bounds() : new(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => Shape.Of(this) is Shape shape ? shape.Closest(position) : transform.position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Shape.Of(this) is Shape shape && shape.Cast(this, ray.origin, ray.direction, maxDistance, 0f, out hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class Rigidbody : Component
    {
        private Vector3? pose;

        // A body that nothing has moved yet sits where its transform was placed.
        public Vector3 position
        {
            get => pose ?? transform.position;
            set => pose = value;
        }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public float maxDepenetrationVelocity { get; set; } = 1E+32f;
        public float sleepThreshold { get; set; } = 0.005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        /// <summary>
        /// This stub always gives the transform's position, whereas Unity adds the body's
        /// centerOfMass offset in world space.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public float mass { get; set; } = 1f;
        public bool detectCollisions { get; set; } = true;

        /// <summary>
        /// Always empty in this stub, whereas Unity sweeps the body's colliders along the direction
        /// and reports what they hit.
        /// </summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction queryTriggerInteraction) =>
            Array.Empty<RaycastHit>();
        private bool sleeping;

        /// <summary>
        /// Nothing in this stub ever sets the sleeping flag, so this stays false. Unity puts a body
        /// to sleep once its energy falls below sleepThreshold.
        /// </summary>
        public bool IsSleeping() => sleeping;

        public void WakeUp()
        {
            sleeping = false;
        }

        /// <summary>
        /// Only the linear velocity is returned, with the point ignored. Unity also adds the part
        /// of the velocity that comes from angularVelocity about the centre of mass.
        /// </summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity;
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126
    }

    public class Joint : Component
    {
        public Vector3 axis { get; set; } = Vector3.right;
        public Rigidbody connectedBody { get; set; }
        public Vector3 connectedAnchor { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    public class ConfigurableJoint : Joint
    {
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
    }

    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Limited = 1,
        Free = 2
    }

    public class Collision
    {
        private ContactPoint[] points = Array.Empty<ContactPoint>();

        public Collider collider { get; set; }
        public int contactCount => points.Length;
        public ContactPoint[] contacts
        {
            get => points;
            set => points = value;
        }

        public ContactPoint GetContact(int index) => points[index];
    }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider otherCollider { get; set; }
    }

    public struct ContactPairHeader
    {
        internal ContactPair[] pairs;

        public int PairCount => pairs?.Length ?? 0;

        public ref readonly ContactPair GetContactPair(int index) => ref pairs[index];
    }

    public struct ContactPair
    {
        public int ColliderInstanceID => Collider is null ? 0 : Collider.GetInstanceID();
        public int OtherColliderInstanceID => OtherCollider is null ? 0 : OtherCollider.GetInstanceID();
        public Collider Collider { get; set; }
        public Collider OtherCollider { get; set; }
    }

    public class PhysicsMaterial : Object
    {
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> values = new();

        public float speed { get; set; } = 1f;
        public bool keepAnimatorStateOnDisable { get; set; }
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
        public int layerCount { get; set; } = 1;

        public static int StringToHash(string name) => name.Aggregate(17, (h, c) => unchecked(h * 31 + c));

        /// <summary>
        /// Always -1 in this stub, whereas Unity returns the index of the named layer in the
        /// controller.
        /// </summary>
        public int GetLayerIndex(string layerName) => -1;

        public void ResetTrigger(int id)
        {
            values.Remove(id);
        }

        public bool GetBool(string name) => values.TryGetValue(StringToHash(name), out object v) && v is true;

        public void SetBool(string name, bool value)
        {
            values[StringToHash(name)] = value;
        }

        public void SetInteger(int id, int value)
        {
            values[id] = value;
        }

        public int GetInteger(int id) => values.TryGetValue(id, out object v) && v is int i ? i : 0;

        /// <summary>
        /// In this stub, states, transitions and state info are fixed: false, false and default.
        /// Unity reads them from the running controller.
        /// </summary>
        public bool HasState(int layerIndex, int stateID) => false;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        /// <summary>
        /// Does nothing in this stub, whereas Unity starts a cross-fade to the given state.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer)
        {
        }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; set; }
        public int tagHash { get; set; }
        public bool loop { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public int priority { get; set; } = 128;
        // Every Play call, counted whatever clip is set: the stand-in has no sound assets.
        public int playCalls;

        /// <summary>
        /// isPlaying turns true only when a clip is set, and nothing here turns it false again. In
        /// Unity it goes false when the clip ends or is stopped.
        /// </summary>
        public void Play()
        {
            playCalls++;
            isPlaying = clip != null;
        }

        /// <summary>
        /// Does nothing in this stub; Unity creates a temporary AudioSource at the position and
        /// plays the clip on it.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
        }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        /// <summary>
        /// The stub gives the first active, enabled camera it finds, whatever its tag. Unity looks
        /// for an enabled camera tagged "MainCamera".
        /// </summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
        public int pixelHeight { get; set; } = 1080;

        // A plain pinhole looking down its forward axis, 60 degrees high.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position);
            float scale = pixelHeight / 2f / MathF.Tan(30f * Mathf.Deg2Rad) / Math.Max(local.z, 1E-05f);
            return new Vector3(Screen.width / 2f + local.x * scale, pixelHeight / 2f + local.y * scale, local.z);
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get; set; }
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public class MeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
        public float minParticleSize { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    // Holds what it is given; it draws nothing.
    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public bool isReadable { get; set; } = true;
        public int vertexCount => vertices.Length;

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Does nothing in this stub, so bounds keeps whatever was last set. Unity recomputes it
        /// from the vertices.
        /// </summary>
        public void RecalculateBounds()
        {
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            vertices = new Vector3[vertexCount];
        }

        /// <summary>
        /// This stub discards the data, so vertices stays the array of zeros that
        /// SetVertexBufferParams made. Unity writes the data into the mesh's vertex buffer.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0,
            MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexFormat = format;
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count,
            MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
        }
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors = new();
        private readonly Dictionary<int, float> floats = new();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Here this is true only for a property that has already been set on this material. Unity
        /// checks the properties that the shader declares.
        /// </summary>
        public bool HasProperty(string name) => colors.ContainsKey(Shader.PropertyToID(name)) || floats.ContainsKey(Shader.PropertyToID(name));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out Color c) ? c : Color.white;
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out float f) ? f : 0f;

        public void SetColor(string name, Color value)
        {
            SetColor(Shader.PropertyToID(name), value);
        }

        public void SetColor(int nameID, Color value)
        {
            colors[nameID] = value;
        }

        public void SetFloat(int nameID, float value)
        {
            floats[nameID] = value;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<int, Color> Globals = new();

        /// <summary>
        /// This stub always returns a new shader with that name, whereas Unity returns null when no
        /// such shader exists.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
        public static Color GetGlobalColor(int nameID) => Globals.TryGetValue(nameID, out Color c) ? c : Color.clear;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>
        /// Each access makes a new 4 by 4 texture whose pixels are the default all-zero colour.
        /// Unity returns one shared built-in texture that is white.
        /// </summary>
        public static Texture2D whiteTexture => new(4, 4);

        public void SetPixels(Color[] colors)
        {
            pixels = (Color[])colors.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            pixels = colors.Select(c => (Color)c).ToArray();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Stand-in decoding: keeps the size and reports success for any data.
        public bool LoadImage(byte[] data, bool markNonReadable) => data is { Length: > 0 };
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new() { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;

            public ParticleSystemCullingMode cullingMode
            {
                get => system.culling;
                set => system.culling = value;
            }
        }

        public struct MinMaxCurve
        {
            public float constant { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new() { constant = constant };
        }

        private ParticleSystemCullingMode culling;

        public bool isPlaying { get; private set; }
        public MainModule main => new() { system = this };

        public void Play(bool withChildren = true)
        {
            isPlaying = true;
        }

        public void Pause(bool withChildren = true)
        {
            isPlaying = false;
        }
    }

    public enum ParticleSystemCullingMode
    {
        Automatic = 0,
        PauseAndCatchup = 1,
        Pause = 2,
        AlwaysSimulate = 3
    }

    public class ParticleSystemForceField : Behaviour
    {
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public float endRange { get; set; } = 2f;
    }

    public class LODGroup : Component
    {
        private LOD[] lods = Array.Empty<LOD>();

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            this.lods = (LOD[])lods.Clone();
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
    }

    public class Canvas : Behaviour
    {
        public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>()?.rootCanvas ?? this;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    // No drawing: Box does nothing, styles hold their settings.
    public class GUI
    {
        public static GUISkin skin { get; } = new();

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle box { get; set; } = new();
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public GUIStyleState normal { get; set; } = new();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }

        // One line per 16 characters of width at 8 pixels a character, 20 pixels a line.
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)(width / 8f));
            int lines = (content.text ?? "").Split('\n').Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
            return lines * 20f;
        }
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
        MiddleCenter = 4
    }

    public static class RectTransformUtility
    {
        // The box around the corners of child's rects (child and below), in root's space.
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            Bounds? bounds = null;
            foreach (RectTransform rect in child.GetComponentsInChildren<RectTransform>())
            {
                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 point = root.InverseTransformPoint(corner);
                    if (bounds is { } b)
                    {
                        b.Encapsulate(point);
                        bounds = b;
                    }
                    else bounds = new Bounds(point, Vector3.zero);
                }
            }
            return bounds ?? new Bounds(Vector3.zero, Vector3.zero);
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    public class AssetBundle : Object
    {
        protected readonly Dictionary<string, Object> assets = new(StringComparer.OrdinalIgnoreCase);

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out Object asset) ? asset as T : null;
    }

    public sealed class RenderSettings : Object
    {
        public static Color ambientLight { get; set; } = Color.white;
        public static float fogDensity { get; set; } = 0.01f;
    }

    public class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        /// <summary>
        /// Only hex is accepted here, with or without a leading '#', and only in the 6 and 8 digit
        /// forms; a 6 digit value gets an alpha of 0xFF. Unity also accepts the 3 and 4 digit forms
        /// and colour names such as "red".
        /// </summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            string hex = htmlString?.TrimStart('#') ?? "";
            if (hex.Length != 6 && hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
                return false;
            if (hex.Length == 6) v = v << 8 | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum Space
    {
        World = 0,
        Self = 1
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        /// <summary>
        /// Always returns one new group named after subPath. Unity returns the mixer's existing
        /// groups that match, which may be none.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => new[] { new AudioMixerGroup { name = subPath } };
    }

    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4
    }

    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum VertexAttribute
    {
        Position = 0,
        Color = 3,
        TexCoord0 = 4
    }

    public enum VertexAttributeFormat
    {
        Float32 = 0,
        UNorm8 = 2
    }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position,
            VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        {
        }
    }

    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            bounds = default;
            vertexCount = 0;
        }

        public Bounds bounds { get; set; }
        public int vertexCount { get; set; }
    }

    [Flags]
    public enum MeshUpdateFlags
    {
        Default = 0,
        DontValidateIndices = 1,
        DontRecalculateBounds = 4
    }
}

namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        public struct ReadOnly
        {
            private readonly T[] items;

            public ReadOnly(T[] items)
            {
                this.items = items;
            }

            public int Length => items?.Length ?? 0;
            public T this[int index] => items[index];
        }
    }
}

namespace UnityEngine.AI
{
    // No navigation mesh: data and links are handles that are valid until removed.
    public static class NavMesh
    {
        private static readonly HashSet<int> Links = new();
        private static int next;

        public static NavMeshLinkInstance AddLink(NavMeshLinkData link)
        {
            Links.Add(++next);
            return new NavMeshLinkInstance { id = next };
        }

        public static bool IsLinkValid(NavMeshLinkInstance handle) => Links.Contains(handle.id);

        public static void RemoveLink(NavMeshLinkInstance handle)
        {
            Links.Remove(handle.id);
        }

        public static void RemoveNavMeshData(NavMeshDataInstance handle)
        {
            Data.Remove(handle.id);
        }

        private static readonly HashSet<int> Data = new();

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData)
        {
            Data.Add(++next);
            return new NavMeshDataInstance { id = next };
        }

        internal static bool IsDataValid(int id) => Data.Contains(id);
    }

    // Cuts its box, across the box's full height, out of the navigation mesh while carving.
    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public bool Contains(Vector3 point)
        {
            Vector3 local = transform.InverseTransformPoint(point) - center;
            return Mathf.Abs(local.x) <= size.x / 2f && Mathf.Abs(local.z) <= size.z / 2f;
        }
    }

    public sealed class NavMeshData : Object
    {
    }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => NavMesh.IsDataValid(id);
    }

    public struct NavMeshLinkInstance
    {
        internal int id;
    }

    public struct NavMeshLinkData
    {
        public Vector3 startPosition { get; set; }
        public Vector3 endPosition { get; set; }
        public float costModifier { get; set; }
        public bool bidirectional { get; set; }
        public float width { get; set; }
        public int area { get; set; }
        public int agentTypeID { get; set; }
    }

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
        public float agentRadius { get; set; }
        public float agentHeight { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public bool IsValid() => name != null;
    }
}

namespace UnityEngine.Serialization
{
    public class FormerlySerializedAsAttribute : Attribute
    {
    }
}

namespace UnityEngine.Sprites
{
    public sealed class DataUtility
    {
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate
    {
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
    }
}
