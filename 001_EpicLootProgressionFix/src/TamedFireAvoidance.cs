/*
 * Keeps tamed, owner-controlled creatures out of the game's burning areas by reducing each area to
 * a circle or flat box with a height band. It also marks the 32-unit world cells those areas
 * reach, so most creatures far from fire are dismissed with one set lookup. Near and Find return a
 * per-creature State and point Close at that creature's nearby hazards; every clearance query in
 * the same call then reads that list. Harmony patches move MoveTo destinations outward, reject
 * fire spots as random move points, steer or stop MoveTowards steps, hold back DoAttack, and make
 * UpdateAI walk a creature that touches fire back out. Thread-static fields carry data from a
 * prefix to its postfix or finalizer, and from MoveTo to any MoveTowards made while it runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// Keeps a tamed companion out of the game's burning areas: points it is
    /// sent to are moved out of the fire, steps toward the fire are steered
    /// aside, and a companion that already stands inside walks out.
    [HarmonyPatch]
    internal static class TamedFireAvoidance
    {
        /// <summary>
        /// Clearance at which a creature counts as out of the fire: escaping ends here, and Limit
        /// never lets its floor rise above it.
        /// </summary>
        private const float SteppedOut = 0.5f;
        private const float RouteClearance = SteppedOut;

        /// How far a point the companion is sent to must stay from a burning area.
        private const float DestinationClearance = 0.75f;
        /// <summary>
        /// Shortest distance ahead that a step is probed for fire.
        /// </summary>
        private const float LookAhead = 2.5f;
        /// <summary>
        /// Smallest advance along a probed line or outward search, so a probe always makes progress
        /// even when the gap to the floor is tiny.
        /// </summary>
        private const float SampleStep = 0.25f;
        /// <summary>
        /// Added, with 2 more units, to a hazard's extent to give the horizontal reach used for
        /// cells and nearby lists; Measure also uses it as the seconds between collider rescans.
        /// </summary>
        private const float NearDistance = 10f;
        /// <summary>
        /// A creature not seen near fire for longer than this has its escape state and floor reset
        /// in Find.
        /// </summary>
        private const float ReactSeconds = 0.5f;
        /// <summary>
        /// Seconds between tame rechecks and exit-direction rechecks, and the time a jump is
        /// projected ahead along the current velocity.
        /// </summary>
        private const float LeapSeconds = 1f;
        /// <summary>
        /// The destination margin grows by speed times this: at speed 4 the margin is 0.75 + 4 ×
        /// 0.15 = 1.35.
        /// </summary>
        private const float SlideSeconds = 0.15f;
        private const float LungePush = 1f;
        /// <summary>
        /// Detours turn in steps of this many degrees, up to DetourSteps steps a side, so the
        /// widest turn is 6 × 20 = 120 degrees.
        /// </summary>
        private const float DetourDegrees = 20f;
        private const int DetourSteps = 6;

        /// The game's own list of burning areas.
        private static readonly List<KeyValuePair<Bounds, EffectArea>> BurningAreas;
        /// <summary>
        /// Private game fields read and written through Harmony field references: an area's
        /// collider, the AI's path nodes and its jump timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<EffectArea, Collider> AreaCollider;
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path;
        private static readonly AccessTools.FieldRef<BaseAI, float> JumpTimer;

        /// <summary>
        /// A burning area in flattened form: a circle of Radius, or, when Box is set, a rectangle
        /// with unit horizontal axes Right and Forward and half sizes along them. Bottom and Top
        /// give its world height band.
        /// </summary>
        private struct Hazard
        {
            internal Vector3 Center;
            internal Vector3 Right;
            internal Vector3 Forward;
            internal float Radius;
            internal float HalfRight;
            internal float HalfForward;
            internal float Bottom;
            internal float Top;
            /// <summary>
            /// Horizontal distance from Center to the farthest edge point: the radius, or the
            /// half-diagonal of a box.
            /// </summary>
            internal float Extent;
            internal bool Box;

            /// The game's own burning area, for the true collision test.
            internal Collider Area;
        }

        /// <summary>
        /// Every active burning area, rebuilt by ReadHazards at most once per NearbyRefresh.
        /// </summary>
        private static readonly List<Hazard> Hazards = new List<Hazard>();

        /// The hazards within reach, for the call in progress only.
        private static List<Hazard> Close = new List<Hazard>();
        /// <summary>
        /// Time of the last rebuild; it also acts as a version stamp that State.NearbyRead is
        /// compared against.
        /// </summary>
        private static float hazardsRead = float.NegativeInfinity;

        /// <summary>
        /// Seconds between hazard rebuilds, and the shortest time between refreshes of a creature's
        /// nearby list when the creature has not moved far.
        /// </summary>
        private const float NearbyRefresh = 0.25f;
        /// <summary>
        /// A creature that moves farther than this from where its nearby list was built gets the
        /// list rebuilt at once.
        /// </summary>
        private const float NearbyMoved = 2f;
        private const float CellSize = 32f;

        /// The world cells that hazards reach, rebuilt with the hazard list.
        /// Out of reach is what almost every query is, and it can be answered
        /// without touching a hazard at all.
        private static readonly HashSet<long> FireCells = new HashSet<long>();

        /// <summary>
        /// Packs x into the high 32 bits and z, as unsigned, into the low 32, so a negative z does
        /// not sign-extend over x; Cell(1, -1) gives high word 1 and low word all ones.
        /// </summary>
        private static long Cell(int x, int z) { return ((long)x << 32) | (uint)z; }

        /// Everything this needs of one tracked companion.
        private sealed class State
        {
            /// <summary>
            /// Solid colliders of the creature that can collide with the burning layer, rescanned
            /// by Measure every NearDistance seconds.
            /// </summary>
            internal readonly List<Collider> Parts = new List<Collider>();
            internal readonly List<Hazard> Nearby = new List<Hazard>();
            /// <summary>
            /// Radius is the widest horizontal reach of the parts from the transform position;
            /// Bottom and Top are their lowest and highest vertical offsets from it.
            /// </summary>
            internal float Radius;
            internal float Bottom;
            internal float Top;
            /// <summary>
            /// Last time Find accepted this creature; a gap longer than ReactSeconds resets escape
            /// state.
            /// </summary>
            internal float Seen = float.NegativeInfinity;
            /// <summary>
            /// Ratcheting clearance floor kept by Limit; negative infinity until first set.
            /// </summary>
            internal float Floor = float.NegativeInfinity;
            internal float CheckAt;
            /// <summary>
            /// SideUntil keeps a chosen detour side; ExitCheckAt and ExitClearance pace exit
            /// rechecks; PartsAt is when colliders are next rescanned.
            /// </summary>
            internal float SideUntil, ExitCheckAt, ExitClearance, PartsAt;
            /// <summary>
            /// Preferred detour turn, -1 or +1; zero until first chosen.
            /// </summary>
            internal int Side;
            internal bool Tame;
            internal bool Escaping;
            /// <summary>
            /// Exit direction being walked; Vector3.zero means none has been chosen yet.
            /// </summary>
            internal Vector3 Exit;
            /// <summary>
            /// Scale at which Radius, Bottom and Top were measured; a change starts the union over.
            /// </summary>
            internal Vector3 Scale;
            internal Vector3 NearbyFrom;
            internal float NearbyAt = float.NegativeInfinity;
            internal float NearbyRead = float.NegativeInfinity;
        }

        /// <summary>
        /// Entries disappear with their BaseAI, and GetOrCreateValue makes a fresh State on first
        /// use.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();

        /// Set around each call into the game, per thread.
        [ThreadStatic] private static BaseAI moving;
        /// <summary>
        /// The destination MoveTo ended up with, after any outward shift.
        /// </summary>
        [ThreadStatic] private static Vector3 movingTo;
        /// <summary>
        /// True only while StepOut calls MoveTowards, so Steer lets its own exit step through
        /// unchecked.
        /// </summary>
        [ThreadStatic] private static bool steppingOut;
        /// <summary>
        /// Hands the state from the Steer prefix to the GuardStep postfix of the same MoveTowards
        /// call.
        /// </summary>
        [ThreadStatic] private static State stepping;
        /// <summary>
        /// One-entry cache of Find, keyed by AI and Time.time, shared by the several patches that
        /// run in one frame.
        /// </summary>
        [ThreadStatic] private static BaseAI lastAi;
        [ThreadStatic] private static float lastAt;
        [ThreadStatic] private static State lastState;

        /// <summary>
        /// Parts on layers that ignore collisions with this layer can never touch a burning area,
        /// so Measure leaves them out.
        /// </summary>
        private static readonly int BurningLayer;
        /// <summary>
        /// Scratch list for GetComponentsInChildren, emptied after each use.
        /// </summary>
        private static readonly List<Collider> Parts = new List<Collider>();

        /// <summary>
        /// Reads the game's static list once; a missing field throws here, so the type fails to
        /// initialize.
        /// </summary>
        static TamedFireAvoidance()
        {
            var burning = AccessTools.Field(typeof(EffectArea), "s_BurningAreas")?.GetValue(null);
            if (burning == null)
                throw new InvalidOperationException("The game's list of burning areas changed.");
            BurningAreas = (List<KeyValuePair<Bounds, EffectArea>>)burning;
            AreaCollider = AccessTools.FieldRefAccess<EffectArea, Collider>("m_collider");
            Path = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");
            JumpTimer = AccessTools.FieldRefAccess<BaseAI, float>("m_jumpTimer");
            BurningLayer = LayerMask.NameToLayer("character_trigger");
        }

        private static void ReadHazards()
        {
            // Rebuilds at most once per 0.25 seconds, however many creatures query.
            if (Time.time - hazardsRead < NearbyRefresh) return;
            hazardsRead = Time.time;
            Hazards.Clear();
            FireCells.Clear();
            foreach (var burning in BurningAreas)
            {
                var area = burning.Value;
                // Destroyed, inactive or disabled areas and colliders are skipped.
                if (!area || !area.isActiveAndEnabled) continue;
                var collider = AreaCollider(area);
                if (!collider || !collider.enabled) continue;
                var hazard = Shape(collider);
                // Keeps the real collider for the exact penetration test in Touches.
                hazard.Area = collider;
                Hazards.Add(hazard);
                // Every cell overlapping the square of side 2 × reach is marked. A hazard at x =
                // 30 with extent 1 has reach 13, so x runs from 17 to 43, which gives cells 0 and
                // 1.
                float reach = hazard.Extent + NearDistance + 2f;
                for (int x = Mathf.FloorToInt((hazard.Center.x - reach) / CellSize);
                     x <= Mathf.FloorToInt((hazard.Center.x + reach) / CellSize); x++)
                    for (int z = Mathf.FloorToInt((hazard.Center.z - reach) / CellSize);
                         z <= Mathf.FloorToInt((hazard.Center.z + reach) / CellSize); z++)
                        FireCells.Add(Cell(x, z));
            }
        }

        /// One round area is one query with its real size. An oriented
        /// rectangle is used only when the object is level.
        private static Hazard Shape(Collider collider)
        {
            var tr = collider.transform;
            var scale = tr.lossyScale;
            // Level means the local up axis lies within roughly 11 degrees of world up; only then
            // are the capsule and box shapes trusted.
            bool flat = Vector3.Dot(tr.up, Vector3.up) > 0.98f;
            var hazard = new Hazard();
            if (collider is SphereCollider sphere)
            {
                hazard.Center = tr.TransformPoint(sphere.center);
                // The radius is scaled by the largest axis, so a stretched sphere is covered by a
                // circle, never undercut.
                hazard.Radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                hazard.Bottom = hazard.Center.y - hazard.Radius;
                hazard.Top = hazard.Center.y + hazard.Radius;
            }
            else if (collider is CapsuleCollider capsule && capsule.direction == 1 && flat)
            {
                hazard.Center = tr.TransformPoint(capsule.center);
                hazard.Radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
                float height = Mathf.Max(capsule.height * Mathf.Abs(scale.y) / 2f, hazard.Radius);
                hazard.Bottom = hazard.Center.y - height;
                hazard.Top = hazard.Center.y + height;
            }
            else if (collider is BoxCollider box && flat)
            {
                hazard.Box = true;
                hazard.Center = tr.TransformPoint(box.center);
                hazard.Right = Flat(tr.right);
                hazard.Forward = Flat(tr.forward);
                hazard.HalfRight = box.size.x * Mathf.Abs(scale.x) / 2f;
                hazard.HalfForward = box.size.z * Mathf.Abs(scale.z) / 2f;
                float half = box.size.y * Mathf.Abs(scale.y) / 2f;
                hazard.Bottom = hazard.Center.y - half;
                hazard.Top = hazard.Center.y + half;
            }
            else
            {
                // Any other collider, or a tilted one, becomes its world axis-aligned bounds,
                // which always enclose it.
                var bounds = collider.bounds;
                hazard.Box = true;
                hazard.Center = bounds.center;
                hazard.Right = Vector3.right;
                hazard.Forward = Vector3.forward;
                hazard.HalfRight = bounds.extents.x;
                hazard.HalfForward = bounds.extents.z;
                hazard.Bottom = bounds.min.y;
                hazard.Top = bounds.max.y;
            }
            hazard.Extent = hazard.Box
                ? new Vector2(hazard.HalfRight, hazard.HalfForward).magnitude
                : hazard.Radius;
            return hazard;
        }

        /// <summary>
        /// Returns a horizontal unit vector, or zero for a nearly vertical direction; callers treat
        /// zero as having no direction.
        /// </summary>
        private static Vector3 Flat(Vector3 direction)
        {
            direction.y = 0f;
            return direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.zero;
        }

        /// <summary>
        /// Signed horizontal distance from a point to the hazard's edge, negative inside, or
        /// infinity when the height bands do not overlap. For a box with half sizes 1 and 2, local
        /// point (0.5, 0) gives 0 + max(-0.5, -2) = -0.5, and point (3, 3) gives the length of (2,
        /// 1), about 2.24.
        /// </summary>
        private static float Distance(in Hazard hazard, Vector3 point, float bottom, float top)
        {
            if (top < hazard.Bottom || bottom > hazard.Top) return float.PositiveInfinity;
            var flat = point - hazard.Center;
            flat.y = 0f;
            if (!hazard.Box) return flat.magnitude - hazard.Radius;

            float beyondRight = Mathf.Abs(Vector3.Dot(flat, hazard.Right)) - hazard.HalfRight;
            float beyondForward = Mathf.Abs(Vector3.Dot(flat, hazard.Forward)) - hazard.HalfForward;
            return new Vector2(Mathf.Max(beyondRight, 0f), Mathf.Max(beyondForward, 0f)).magnitude
                + Mathf.Min(Mathf.Max(beyondRight, beyondForward), 0f);
        }

        private static float Clearance(State state, Vector3 point)
        {
            int nearest;
            return Clearance(state, point, out nearest);
        }

        /// <summary>
        /// Smallest gap between the creature's footprint circle and any hazard in Close, with
        /// nearest as its index, or infinity and -1 when none is in range. The height band reaches
        /// half a radius below the parts, and climb widens both ends.
        /// </summary>
        private static float Clearance(State state, Vector3 point,
            out int nearest, float climb = 0f)
        {
            nearest = -1;
            float result = float.PositiveInfinity;
            float bottom = point.y + state.Bottom - state.Radius * 0.5f - climb;
            float top = point.y + state.Top + climb;
            for (int i = 0; i < Close.Count; i++)
            {
                float gap = Distance(Close[i], point, bottom, top) - state.Radius;
                if (gap < result)
                {
                    result = gap;
                    nearest = i;
                }
            }
            return result;
        }

        /// The state of a companion that works within a hazard, or null.
        private static State Near(BaseAI ai, Character character)
        {
            // Several of these run on every movement step.
            if (ai != lastAi || Time.time != lastAt)
            {
                lastAi = ai;
                lastAt = Time.time;
                lastState = Find(ai, character);
            }
            // From here on, Clearance, Blocked and Touches see only this creature's nearby
            // hazards.
            if (lastState != null) Close = lastState.Nearby;
            return lastState;
        }

        private static State Find(BaseAI ai, Character character)
        {
            // Untamed creatures, or creatures with no burning area at all, are dismissed before
            // any State exists.
            if (!character || !character.IsTamed()) return null;
            ReadHazards();
            if (Hazards.Count == 0) return null;
            var point = character.transform.position;
            // A creature within reach of a hazard always stands in a marked cell, so an unmarked
            // cell rules out every hazard.
            if (!FireCells.Contains(Cell(Mathf.FloorToInt(point.x / CellSize), Mathf.FloorToInt(point.z / CellSize))))
                return null;

            var state = States.GetOrCreateValue(ai);
            // Refreshes when the creature moved more than 2 units, or when the hazards were
            // rebuilt since its last read and 0.25 seconds have passed; && binds tighter than ||.
            if ((point - state.NearbyFrom).sqrMagnitude > NearbyMoved * NearbyMoved
                || state.NearbyRead != hazardsRead && Time.time >= state.NearbyAt)
            {
                state.NearbyRead = hazardsRead;
                state.NearbyAt = Time.time + NearbyRefresh;
                state.NearbyFrom = point;
                state.Nearby.Clear();
                foreach (var candidate in Hazards)
                {
                    float reach = candidate.Extent + NearDistance + 2f;
                    float dx = point.x - candidate.Center.x, dz = point.z - candidate.Center.z;
                    if (dx * dx + dz * dz < reach * reach) state.Nearby.Add(candidate);
                }
            }
            // The nearby list is refreshed before these checks, so it stays current even while the
            // creature is ridden, flying, swimming, sleeping or not owned here.
            if (state.Nearby.Count == 0 || !character.IsOwner() || character.IsDead()
                || character.HaveRider() || character.IsFlying() || character.IsSwimming()
                || ai.IsSleeping())
                return null;

            // After a break longer than ReactSeconds, escape and floor start over rather than
            // carry old values.
            if (Time.time - state.Seen > ReactSeconds)
            {
                state.Escaping = false;
                state.Exit = Vector3.zero;
                state.Floor = float.NegativeInfinity;
            }
            state.Seen = Time.time;

            if (Time.time >= state.CheckAt)
            {
                state.CheckAt = Time.time + LeapSeconds;
                // Rechecked once per LeapSeconds: it must pass Companions.IsTame, must not be
                // holding position under TameRiding, and must have been measured.
                state.Tame = Companions.IsTame(character) && !TameRiding.HoldingPosition(character);
                // Unsized at first sight: wait for a later check rather than
                // decide about it now.
                if (state.Tame && !Measure(state, character)) state.Tame = false;
            }
            if (!state.Tame) return null;

            return state;
        }

        /// The hazard that the companion's own colliders actually touch.
        private static bool Touches(State state, out int touched)
        {
            // Returns in touched the index in Close of the first hazard whose real collider
            // penetrates one of the creature's parts. The bounds test is a cheap reject before the
            // exact penetration test.
            touched = 0;
            for (; touched < Close.Count; touched++)
            {
                var collider = Close[touched].Area;
                if (!collider) continue;
                var area = collider.bounds;
                foreach (var part in state.Parts)
                {
                    if (!part || !part.enabled) continue;
                    var bounds = part.bounds;
                    if (bounds.Intersects(area)
                        && Physics.ComputePenetration(part, part.transform.position, part.transform.rotation,
                            collider, collider.transform.position, collider.transform.rotation, out _, out _))
                        return true;
                }
            }
            // -1 when nothing touches.
            touched = -1;
            return false;
        }

        /// <summary>
        /// Measures the parts around the transform position: horizontal reach plus radius, and
        /// lowest and highest points. It returns false when no part gave a size.
        /// </summary>
        private static bool Measure(State state, Character character)
        {
            var origin = character.transform.position;
            float reach = 0f;
            float bottom = float.PositiveInfinity;
            float top = float.NegativeInfinity;

            void Include(Vector3 point, float radius)
            {
                var relative = point - origin;
                reach = Mathf.Max(reach, new Vector2(relative.x, relative.z).magnitude + radius);
                bottom = Mathf.Min(bottom, relative.y - radius);
                top = Mathf.Max(top, relative.y + radius);
            }

            // The collider list is rescanned only every NearDistance seconds; between scans the
            // cached parts are re-measured.
            if (Time.time >= state.PartsAt)
            {
                state.PartsAt = Time.time + NearDistance;
                character.GetComponentsInChildren(Parts);
                state.Parts.Clear();
                foreach (var part in Parts)
                    if (part.enabled && !part.isTrigger && part.gameObject.activeInHierarchy
                        && !Physics.GetIgnoreLayerCollision(part.gameObject.layer, BurningLayer))
                        state.Parts.Add(part);
                Parts.Clear();
            }
            foreach (var part in state.Parts)
            {
                if (!part || !part.enabled) continue;
                var tr = part.transform;
                var scale = tr.lossyScale;
                scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                // A capsule becomes the two end centres of its inner segment, each with its scaled
                // radius. Height 2 and radius 0.5 on the Y axis gives ends 0.5 above and below
                // centre, covering 1 above and below.
                if (part is CapsuleCollider capsule)
                {
                    int axis = capsule.direction;
                    float radius = capsule.radius * Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
                    var along = tr.TransformDirection(axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward).normalized
                        * Mathf.Max(0f, capsule.height * scale[axis] / 2f - radius);
                    var center = tr.TransformPoint(capsule.center);
                    Include(center - along, radius);
                    Include(center + along, radius);
                }
                else if (part is SphereCollider sphere)
                    Include(tr.TransformPoint(sphere.center),
                        sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)));
                else if (part is BoxCollider box)
                    for (int i = 0; i < 8; i++)
                        Include(tr.TransformPoint(box.center + Vector3.Scale(box.size / 2f,
                            new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))), 0f);
                else
                {
                    // Other colliders use the eight corners of their world bounds.
                    var bounds = part.bounds;
                    for (int i = 0; i < 8; i++)
                        Include(bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                            (i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)), 0f);
                }
            }

            // Nothing to measure yet: let the check fail and try again on a
            // later check.
            if (reach <= 0f) return false;

            // A scale change drops the old union, because sizes are kept only as growing maxima at
            // one scale.
            var size = character.transform.lossyScale;
            if (size != state.Scale)
            {
                state.Scale = size;
                state.Radius = 0f;
                state.Bottom = float.PositiveInfinity;
                state.Top = float.NegativeInfinity;
            }
            // Union with what is already known at this scale.
            state.Radius = Mathf.Max(state.Radius, reach);
            state.Bottom = Mathf.Min(state.Bottom, bottom);
            state.Top = Mathf.Max(state.Top, top);
            return true;
        }

        /// <summary>
        /// Probes a flat line from position for up to distance and reports whether clearance falls
        /// below the floor from Limit, with the hazard hit in nearest. A hazard already closer in
        /// the widened height band lowers the floor, so what the creature already has does not
        /// block it alone.
        /// </summary>
        private static bool Blocked(State state, Vector3 position, Vector3 direction,
            float distance, out int nearest)
        {
            float here = Clearance(state, position, out nearest);
            float floor = Limit(state, here);
            float rise = Mathf.Min(distance, 1.5f) * 0.7f;
            float over = Clearance(state, position, out _, rise);
            if (over < here - 0.01f) floor = Mathf.Min(floor, over - 0.01f);
            for (float along = 0f; along < distance;)
            {
                // Clearance shrinks no faster than the probe moves, so it can jump by the
                // remaining margin without passing a point below the floor: over 3 and floor 0.5
                // gives a 2.5 step.
                float step = Mathf.Max(over - floor, SampleStep);
                along = Mathf.Min(distance, along + step);
                over = Clearance(state, position + direction * along, out int hit, rise);
                if (over < floor)
                {
                    nearest = hit;
                    return true;
                }
            }
            return false;
        }

        /// The clearance to keep right now: it follows the companion down
        /// without ever sitting under it.
        private static float Limit(State state, float clearance)
        {
            // At 0.5 or more, or after a drop of over 0.1, the floor resets to min(0.5,
            // clearance). Otherwise it only rises. Floor 0.5 with clearance 0.3 gives floor 0.3
            // and limit 0.28; clearance 0.42 after floor 0.45 keeps 0.45.
            if (clearance >= SteppedOut || clearance < state.Floor - 0.1f)
                state.Floor = Mathf.Min(SteppedOut, clearance);
            else if (clearance > state.Floor)
                state.Floor = clearance;
            // Inside the fire the floor is negative, so any move that goes no deeper still passes.
            return state.Floor >= 0f ? Mathf.Max(0f, state.Floor - 0.02f) : state.Floor - 0.02f;
        }

        /// No point the character is told to walk to may lie in the fire.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static void KeepDestinationOut(BaseAI __instance, Character ___m_character, ref Vector3 point)
        {
            // Cleared first, so a call that is not handled leaves no marker for Steer.
            moving = null;
            var state = Near(__instance, ___m_character);
            if (state == null) return;
            moving = __instance;

            // Sliding carries on for a few frames after the command ends.
            var velocity = ___m_character.GetVelocity();
            velocity.y = 0f;
            // The margin covers the slide that carries on after the command ends.
            float margin = DestinationClearance + velocity.magnitude * SlideSeconds;

            float here = Clearance(state, point);
            // Searches outward from the point toward the creature, or behind it when the two
            // coincide. Each step is at least the shortfall: margin 0.75 and clearance -1 gives a
            // first step of 1.75. The point stays unchanged when nothing within about 12 units
            // clears.
            if (here < margin)
            {
                var outward = Flat(__instance.transform.position - point);
                if (outward == Vector3.zero) outward = Flat(-__instance.transform.forward);
                for (float out_ = 0f; out_ <= 12f;)
                {
                    out_ += Mathf.Max(SampleStep, margin - here);
                    here = Clearance(state, point + outward * out_);
                    if (here >= margin) { point += outward * out_; break; }
                }
            }
            // Recorded even when unchanged, as the destination Steer compares the heading against.
            movingTo = point;
        }

        /// Whether a point lies too close to a burning area for this companion.
        internal static bool OutOfReach(MonsterAI ai, Vector3 food)
        {
            // Returns false for any creature that is not tracked near fire.
            var state = Near(ai, GameFields.AiCharacter(ai));
            return state != null && Clearance(state, food) < DestinationClearance;
        }

        /// Always ends the MoveTo call's own border, so a MoveTo that throws
        /// cannot leave `moving` naming it for the next one.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
        [HarmonyFinalizer]
        private static Exception EndMove(Exception __exception)
        {
            moving = null;
            return __exception;
        }

        /// A random move point in the fire is not a valid one.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsValidRandomMovePoint))]
        [HarmonyPostfix]
        private static void RefuseFireSpot(BaseAI __instance, Character ___m_character,
            Vector3 point, ref bool __result)
        {
            // An already refused point costs no hazard query.
            if (!__result) return;
            var state = Near(__instance, ___m_character);
            if (state != null && Clearance(state, point) < DestinationClearance) __result = false;
        }

        /// Turns a step that leads into the fire aside, or stops it.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
        [HarmonyPrefix]
        private static bool Steer(BaseAI __instance, Character ___m_character, ref Vector3 dir, bool run)
        {
            // Cleared before any early return, so GuardStep acts only on state set by this very
            // call.
            stepping = null;
            if (steppingOut) return true;
            var state = Near(__instance, ___m_character);
            if (state == null) return true;
            stepping = state;
            var heading = Flat(dir);
            // A flat-zero direction passes, but stepping stays set, so GuardStep still checks the
            // move the game makes.
            if (heading == Vector3.zero) return true;

            var position = __instance.transform.position;
            var velocity = ___m_character.GetVelocity();
            velocity.y = 0f;
            float speed = velocity.magnitude;

            // A jump that would land in the fire is put off.
            if (__instance.m_jumpInterval > 0f && JumpTimer(__instance) >= __instance.m_jumpInterval
                && Blocked(state, position, speed > 0.5f ? velocity / speed : heading,
                    Mathf.Max(LookAhead, speed * LeapSeconds), out _))
                JumpTimer(__instance) = __instance.m_jumpInterval * 0.99f;

            // The probe covers at least 2.5 units, half a second of speed, and
            // SummonFollowDistance.Slide plus one unit.
            float lookAhead = Mathf.Max(LookAhead, speed * 0.5f, SummonFollowDistance.Slide(___m_character, speed) + 1f);
            if (moving == __instance)
            {
                // Only inside this AI's MoveTo: path nodes straight ahead within 5 degrees that
                // lie in the fire are dropped while others remain, and dir turns to the next node.
                var path = Path(__instance);
                while (path.Count > 1 && Clearance(state, path[0]) < 0.5f
                    && Vector3.Angle(heading, Flat(path[0] - position)) < 5f)
                {
                    path.RemoveAt(0);
                    heading = Flat(path[0] - position);
                    if (heading == Vector3.zero) return true;
                    dir = heading;
                }
                var target = path.Count > 0 && Vector3.Angle(heading, Flat(path[0] - position)) < 5f
                    ? path[0]
                    : movingTo;
                // When the target lies straight ahead, the probe stops at it, so a destination
                // just short of the fire is reachable: a target 1.2 away cuts 2.5 to 1.2.
                if (Vector3.Angle(heading, Flat(target - position)) < 5f)
                    lookAhead = Mathf.Min(lookAhead, Utils.DistanceXZ(target, position));
            }

            if (!Blocked(state, position, heading, lookAhead, out int nearest)) return true;

            // The side is kept for 2 seconds after the last blocked step. A new side turns away
            // from the side the nearest hazard's centre lies on.
            if (Time.time >= state.SideUntil || state.Side == 0)
            {
                var toward = nearest >= 0 ? Close[nearest].Center : position + heading;
                state.Side = Vector3.Cross(heading, toward - position).y > 0f ? -1 : 1;
            }
            state.SideUntil = Time.time + 2f;

            float detourReach = Mathf.Max(lookAhead, 1f);
            var eyes = ___m_character.GetCenterPoint();
            // Tries 20, 40 and up to 120 degrees, the preferred side first. A detour needs a clear
            // probe and no raycast hit within 1.5 units from the creature's centre point.
            for (int step = 1; step <= DetourSteps; step++)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    int side = pass == 0 ? state.Side : -state.Side;
                    var detour = Quaternion.Euler(0f, side * step * DetourDegrees, 0f) * heading;
                    if (!Blocked(state, position, detour, detourReach, out _)
                        && !(__instance.Raycast(eyes, detour, 1.5f, 0.1f) < 1.5f))
                    {
                        state.Side = side;
                        dir = detour;
                        return true;
                    }
                }
            }

            // No detour found: GuardStep is skipped, movement stops, and the original MoveTowards
            // does not run.
            stepping = null;
            __instance.StopMoving();
            return false;
        }

        /// Drops a move the game set that still leads into the fire.
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
        [HarmonyPostfix]
        private static void GuardStep(BaseAI __instance, Character ___m_character)
        {
            var state = stepping;
            stepping = null;
            if (state == null || !___m_character) return;
            // Reads the direction the game just set, so moves the prefix could not foresee are
            // caught too.
            var asked = Flat(GameFields.MoveDirection(___m_character));
            if (asked == Vector3.zero) return;

            var position = __instance.transform.position;
            var velocity = ___m_character.GetVelocity();
            velocity.y = 0f;
            float speed = velocity.magnitude;
            float slide = SummonFollowDistance.Slide(___m_character, speed);
            float clearance = Clearance(state, position);
            // Far from fire, with clearance over 1.5 plus slide, the move is left alone.
            if (clearance > 1.5f + slide) return;

            // Zeroes the move when half a unit ahead falls below the floor from Limit, or when the
            // slide along the current velocity is blocked.
            if (Clearance(state, position + asked * 0.5f) < Limit(state, clearance)
                || speed > 0.5f && Blocked(state, position, velocity / speed, slide + 0.5f, out _))
                ___m_character.SetMoveDir(Vector3.zero);
        }

        /// An attack whose approach leads through the fire is not started.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DoAttack))]
        [HarmonyPrefix]
        private static bool HoldAttack(MonsterAI __instance, Character ___m_character, Character target, ref bool __result)
        {
            if (!target) return true;
            var state = Near(__instance, ___m_character);
            if (state == null) return true;
            var position = __instance.transform.position;
            var toward = Flat(target.transform.position - position);
            if (toward == Vector3.zero) return true;

            float distance = Utils.DistanceXZ(target.transform.position, position);
            // Probes only up to where the bodies would meet, plus one unit, capped at the full
            // distance. At distance 5, target radius 1 and own radius 0.8 this gives 4.2; at
            // distance 1 it gives 1.
            float reach = Mathf.Min(distance, Mathf.Max(0f, distance - target.GetRadius() - state.Radius) + 1f);
            if (!Blocked(state, position, toward, reach, out _)) return true;

            // The attack is reported as not done and the original DoAttack is skipped.
            __instance.StopMoving();
            __result = false;
            return false;
        }

        /// Walks a companion that stands in the fire back out of it.
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        [HarmonyPostfix]
        [HarmonyPriority(0)]
        private static void StepOut(MonsterAI __instance, Character ___m_character, bool __result)
        {
            // Acts only when UpdateAI returned true; priority 0 places this after higher-priority
            // postfixes.
            if (!__result) return;
            var state = Near(__instance, ___m_character);
            if (state == null) return;
            var here = __instance.transform.position;
            var facing = Flat(__instance.transform.forward);
            var outside = Clearance(state, here, out int nearest);

            // Escaping starts only when clearance is under 0.75 and a real collider touches. It
            // ends once clearance reaches 0.5, so the two thresholds keep it from flickering.
            if (!state.Escaping && outside < DestinationClearance && Touches(state, out int touched))
            {
                state.Escaping = true;
                nearest = touched;
            }
            else if (state.Escaping && outside >= SteppedOut)
                state.Escaping = false;
            if (!state.Escaping)
            {
                state.Exit = Vector3.zero;
                return;
            }
            // While attacking, or with no hazard index, no exit step is made, but Escaping stays
            // set.
            if (nearest < 0 || ___m_character.InAttack()) return;
            bool fresh = state.Exit == Vector3.zero;
            // The direction is chosen on the first escaping step, then rechecked each second only
            // when clearance has grown by no more than 0.05 since the last check.
            if (fresh || Time.time >= state.ExitCheckAt && outside < state.ExitClearance + 0.05f)
                state.Exit = ExitDirection(__instance, state, here, facing, outside, Close[nearest]);
            if (fresh || Time.time >= state.ExitCheckAt) { state.ExitCheckAt = Time.time + LeapSeconds; state.ExitClearance = outside; }

            steppingOut = true;
            // The finally resets steppingOut even when MoveTowards throws, so later steps are not
            // let through unchecked.
            try { __instance.MoveTowards(state.Exit, false); }
            finally { steppingOut = false; }

            // Whatever move leaves less room than the companion already has
            // is dropped.
            var asked = Flat(GameFields.MoveDirection(___m_character));
            // Checked half a unit along the move against the clearance the creature has now.
            if (asked != Vector3.zero && Clearance(state, here + asked * 0.5f) < outside - 0.01f)
                ___m_character.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Picks a horizontal exit direction: away from the hazard centre, or facing when within
        /// 0.2 of it. Inside a box it leaves through the nearest side. Candidates at 30-degree
        /// steps up to 90 degrees either way are tried, keeping the one closest to facing with no
        /// raycast hit within 1.5 and at least 0.1 more clearance one unit out.
        /// </summary>
        private static Vector3 ExitDirection(BaseAI ai, State state, Vector3 position, Vector3 facing, float clearance, Hazard hazard)
        {
            var from = position - hazard.Center;
            from.y = 0f;
            var escape = from.magnitude > 0.2f ? from.normalized : facing;
            if (hazard.Box)
            {
                // Inside a box: leave through its nearest side.
                float beyondRight = Vector3.Dot(from, hazard.Right);
                float beyondForward = Vector3.Dot(from, hazard.Forward);
                float alongRight = hazard.HalfRight - Mathf.Abs(beyondRight);
                float alongForward = hazard.HalfForward - Mathf.Abs(beyondForward);
                // Half sizes 2 and 1 with local offset (1.5, 0.2) give margins 0.5 and 0.8, so the
                // exit is along +Right.
                if (alongRight > 0f && alongForward > 0f)
                    escape = alongRight < alongForward
                        ? hazard.Right * (beyondRight < 0f ? -1f : 1f)
                        : hazard.Forward * (beyondForward < 0f ? -1f : 1f);
            }
            if (escape == Vector3.zero) escape = Vector3.forward;

            var eyes = GameFields.AiCharacter(ai).GetCenterPoint();
            var best = Vector3.zero;
            float turn = float.PositiveInfinity;
            for (int step = -3; step <= 3; step++)
            {
                var candidate = Quaternion.Euler(0f, step * (360f / 12f), 0f) * escape;
                // With no facing every angle is 0, so the first candidate that passes wins.
                float angle = facing == Vector3.zero ? 0f : Vector3.Angle(candidate, facing);
                if (angle >= turn) continue;
                if (ai.Raycast(eyes, candidate, 1.5f, 0.1f) < 1.5f) continue;
                float afterStep = Clearance(state, position + candidate);
                if (afterStep < clearance + 0.1f) continue;
                best = candidate;
                turn = angle;
            }
            // When no candidate passes, the base direction is used anyway.
            return best != Vector3.zero ? best : escape;
        }
    }
}
