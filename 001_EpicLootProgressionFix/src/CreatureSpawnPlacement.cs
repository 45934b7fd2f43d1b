/*
 * Holds every AI creature created on its owning peer from Character.Awake onward, marks the hold
 * in its ZDO, and later moves it to a clear, supported point, removes it, or gives it the best
 * nearby spot. A Harmony prefix on each spawn route pushes a Scope with a center, radius, height
 * offset and point check. Capture attaches each new body to the current scope as an Entry, and the
 * finalizer pops the scope and closes it. Ready then marks entries ready, and Resolve searches
 * candidates through TryPoint and SupportedPosition. Bodies without a tracked entry fall back to
 * ZDO flags. While the hold lasts, damage and the native summon-limit census ignore the body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;
using static EpicLootProgressionFix.GameFields;

namespace EpicLootProgressionFix
{
    /// <summary>Holds newly spawned creatures until a clear, supported position in their permitted area is found.</summary>
    internal static class CreatureSpawnPlacement
    {
        // Ownership and delayed-family data cross the frame boundary.
        private const string PendingKey = "valheim.epiclootprogressionfix.spawn-placement-pending";
        /// <summary>
        /// ZDO flag saying an untracked pending body may be destroyed instead of placed when its
        /// wait times out; written from Scope.Discard at Capture.
        /// </summary>
        private const string DiscardKey = "valheim.epiclootprogressionfix.spawn-placement-discard";
        /// <summary>
        /// Stable hash of an ability area prefab held back by DeferAbilityArea; ReleaseArea spawns
        /// it at the placed position and then resets the value to zero.
        /// </summary>
        private const string AreaKey = "valheim.epiclootprogressionfix.spawn-placement-area";
        /// <summary>
        /// ZDO flag that lets Ready rebuild a player-summon scope for a pending body whose Entry
        /// has been lost.
        /// </summary>
        private const string SummonKey = "valheim.epiclootprogressionfix.spawn-placement-summon";

        /// <summary>
        /// Radius in metres of the wider candidate ring tried for timed-out bodies; Resolve caps it
        /// by the entry's own radius.
        /// </summary>
        private const float WideSearch = 8f;

        /// <summary>
        /// Scope of the spawn call now running on this thread. Enter sets it, AfterFactory restores
        /// the previous one, so nested spawn calls unwind like a stack and Capture always attaches
        /// to the innermost.
        /// </summary>
        [ThreadStatic] private static Scope current;
        private static ManualLogSource logger;
        /// <summary>
        /// Reflection handles into the Epic Loot bounty controller and its candidate type, filled
        /// in InitializeAdditionalRoutes and read only by BeforeBounty.
        /// </summary>
        private static MethodInfo bountyCandidate;
        private static FieldInfo bountyPosition, bountyUsable, bountyTier;
        private static FieldInfo bountyReady, bountySelectedTier;
        /// <summary>
        /// Bound once from the WorldBiomeIndex type found by name; BeforeBounty uses it to decide
        /// whether a bounty lives on open water.
        /// </summary>
        private static Func<Heightmap.Biome, bool> openWater;
        /// <summary>
        /// Both stay null unless StarLevelSystem is installed; NemesisPlacement tests the key for
        /// null before anything else.
        /// </summary>
        private static NemesisGroundCheck nemesisGround;
        private static string nemesisSpawnKey;

        /// <summary>
        /// Shape of SpawnSystem.IsSpawnPointGood, which takes the point by ref and may rewrite it,
        /// so callers read the point back after the call.
        /// </summary>
        private delegate bool NaturalCheck(SpawnSystem system, SpawnSystem.SpawnData definition, ref Vector3 point);
        private delegate bool NemesisGroundCheck(Vector3 point, Heightmap.Biome biome, out Vector3 ground);
        /// <summary>
        /// Bound once at type load; BeforeNatural uses it to recover the checked height of the
        /// chosen point and to test every candidate with the native rules.
        /// </summary>
        private static readonly NaturalCheck CheckNatural =
            AccessTools.MethodDelegate<NaturalCheck>(AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood"));
        /// <summary>
        /// Calls the native UnsummonMaxInstances directly; AfterRelease uses it to apply a tame's
        /// instance limit once the body has been placed.
        /// </summary>
        private static readonly Action<Tameable, int> EnforceSummonLimit =
            AccessTools.MethodDelegate<Action<Tameable, int>>(
                AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"));
        /// <summary>
        /// Direct access to BaseAI.m_spawnPoint, written by PlaceNewCreature and AfterRelease so a
        /// moved creature treats its new position as home.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");
        /// <summary>
        /// Bound to the Vector3 overload; PlaceNewCreature uses it to move a patrol point that
        /// still sits at the old origin.
        /// </summary>
        private static readonly Action<BaseAI, Vector3> SetPatrolPoint =
            AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint",
                new[] { typeof(Vector3) }));

        // Exact Character instances can outlive the view returned by ZNetScene.
        // Retrying by position after a swap could remove a different body.
        private static readonly Dictionary<Character, Entry> Pending = new Dictionary<Character, Entry>();

        // The last base point each spawn system found, with its definition,
        // target player and frame.
        private static readonly
            ConditionalWeakTable<SpawnSystem, NaturalArea> NaturalAreas = new ConditionalWeakTable<SpawnSystem, NaturalArea>();

        /// <summary>
        /// Base point that FindBaseSpawnPoint last found for one SpawnSystem. BeforeNatural trusts
        /// it only in the same frame and for the same definition, so a stale record is ignored.
        /// </summary>
        private sealed class NaturalArea
        {
            internal SpawnSystem.SpawnData Definition;
            internal Vector3 Center;
            internal Vector3 Player;
            /// <summary>
            /// Time.frameCount when the record was written; one frame later the record no longer
            /// matches.
            /// </summary>
            internal int Frame;
        }

        /// <summary>
        /// Throttle state for bodies that are pending in their ZDO but have no Entry. The table
        /// holds keys weakly, and Forget removes an entry explicitly.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Fallback> Fallbacks =
            new ConditionalWeakTable<Character, Fallback>();
        /// <summary>
        /// Shared buffer for Piece.GetAllPiecesInRadius; NearPlayerBuild clears it after each use
        /// so no stale pieces carry over.
        /// </summary>
        private static readonly List<Piece> NearbyPieces = new List<Piece>();
        /// <summary>
        /// Tests a candidate and may rewrite it by ref, for example snapping it to a floor; callers
        /// must continue with the rewritten value.
        /// </summary>
        private delegate bool PointCheck(ref Vector3 point);

        /// <summary>
        /// Placement policy of one spawn call together with the entries it produced. Resolve
        /// ignores a scope until Closed, so siblings from the same call are resolved together. With
        /// Discard, a failure removes every unfinished entry; otherwise the scope is retried.
        /// </summary>
        private sealed class Scope
        {
            internal Vector3 Center;
            internal float Radius, Offset;
            /// <summary>
            /// Check is the strict test used with clearance. Area, when set, is the looser test
            /// BestSpot uses; when null, BestSpot falls back to Check.
            /// </summary>
            internal PointCheck Check, Area;
            internal SpawnAbility Ability;
            internal Character Parent;
            internal string Description;
            /// <summary>
            /// Resolving blocks re-entry during iteration, Failed ends a discarded scope for good,
            /// Reported limits the warning to one, OutdoorEncounter drops the height and
            /// line-of-sight limits, and AppearAtOnce allows the wide search without a timeout.
            /// </summary>
            internal bool Closed, Resolving, Failed, Discard, Reported, Summon, OutdoorEncounter, AppearAtOnce;
            /// <summary>
            /// Time before which Resolve returns at once; Reject sets it two seconds ahead.
            /// </summary>
            internal float NextAttempt;
            internal readonly List<Entry> Entries = new List<Entry>();
        }

        /// <summary>The scope a patched spawn entered and the one it replaced.</summary>
        private sealed class Call
        {
            /// <summary>
            /// AfterFactory restores Previous as the current scope and closes Active.
            /// </summary>
            internal Scope Previous, Active;
        }

        /// <summary>
        /// One held body with its own copy of the scope's center, radius, offset and check, taken
        /// at Capture after any ability reconfiguration. Ready is set by Ready, or at once when
        /// StarLevelSystem is absent. Done is set by placement or removal, and Accepted only by
        /// placement.
        /// </summary>
        private sealed class Entry
        {
            internal Character Character;
            internal Scope Scope;
            /// <summary>
            /// Origin is the body's own start point lifted out of the ground; Center and Radius
            /// bound the permitted area.
            /// </summary>
            internal Vector3 Origin, Center;
            internal float Radius, Offset;
            internal PointCheck Check;
            /// <summary>
            /// TimedOut accumulates with |=, so once the caller reports a timeout the entry keeps
            /// it for every later attempt.
            /// </summary>
            internal bool Ready, Done, Accepted, TimedOut;
            /// <summary>
            /// Area prefab recorded by DeferAbilityArea; its hash is also written to the ZDO, which
            /// ReleaseArea reads.
            /// </summary>
            internal GameObject Aoe;
        }

        /// <summary>Bounded wait for a world that is not simulating the area.</summary>
        private sealed class Fallback
        {
            /// <summary>
            /// Earliest Time.time for the next fallback attempt; Ready moves it two seconds ahead
            /// on each try.
            /// </summary>
            internal float NextCheck;
            /// <summary>
            /// Set after the waiting warning is logged so it appears once per body.
            /// </summary>
            internal bool Reported;
        }

        /// <summary>
        /// Direct access to the ability's m_owner, used to tell player summons from monster
        /// abilities and to path from the caster.
        /// </summary>
        private static readonly AccessTools.FieldRef<SpawnAbility, Character> AbilityOwner =
            AccessTools.FieldRefAccess<SpawnAbility, Character>("m_owner");
        /// <summary>
        /// Last target point per ability from FindTarget. PlaceAbility resets it to the caster's
        /// position so an old target never carries into a new cast.
        /// </summary>
        private static readonly ConditionalWeakTable<SpawnAbility, AbilityPlacement> Abilities =
            new ConditionalWeakTable<SpawnAbility, AbilityPlacement>();

        private sealed class AbilityPlacement
        {
            /// <summary>
            /// Read by ConfigureAbility when the ability spawns at its target.
            /// </summary>
            internal Vector3 Target;
        }

        /// <summary>
        /// Registers every patch and must run before any spawn. Factory gives each spawn route a
        /// prefix at Priority.Last, so other mods' prefixes have already run, and AfterFactory as a
        /// finalizer, so the scope is popped even when the route throws.
        /// </summary>
        internal static void Initialize(IntegrationPatches patches, ManualLogSource log)
        {
            logger = log;
            var type = typeof(CreatureSpawnPlacement);
            void Factory(Type owner, string name, string before)
            {
                patches.Patch(AccessTools.Method(owner, name),
                    new HarmonyMethod(type, before) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(type, nameof(AfterFactory)));
            }

            // Character.Awake receives each creature before its ZNetView is
            // used. Creature-agnostic access covers every spawn route.
            patches.Patch(AccessTools.Method(typeof(Character), "Awake"),
                new HarmonyMethod(type, nameof(Capture)) { priority = Priority.Last });

            // The postfix records the base point each natural spawner picked, for BeforeNatural in
            // the same frame.
            patches.Patch(AccessTools.Method(typeof(SpawnSystem), "FindBaseSpawnPoint"),
                postfix: new HarmonyMethod(type, nameof(NaturalCenter)));
            Factory(typeof(SpawnSystem), "Spawn", nameof(BeforeNatural));
            Factory(typeof(CreatureSpawner), "Spawn", nameof(BeforeFixed));
            Factory(typeof(SpawnArea), "SpawnOne", nameof(BeforeArea));
            Factory(typeof(Procreation), "Procreate", nameof(BeforeBirth));
            // Replaces the matching Transform.position read in GrowUpdate with Feet, so the adult
            // is spawned from the young creature's feet height.
            patches.Patch(AccessTools.Method(typeof(Growup), "GrowUpdate"),
                transpiler: new HarmonyMethod(type, nameof(GrowthPosition)));
            InitializeAdditionalRoutes(patches);
            // While the newest summon is pending, the prefix skips the native limit; the
            // transpiler makes the limit's census count only placed characters.
            patches.Patch(AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"),
                prefix: new HarmonyMethod(type, nameof(KeepPreviousSummons)));
            patches.Patch(AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"),
                transpiler: new HarmonyMethod(type, nameof(CountPlacedSummons)));

            // Pending bodies are not ready creatures. Do not record damage
            // coordinates or run death effects until placement has resolved.
            patches.Patch(AccessTools.Method(typeof(Character), nameof(Character.Damage)),
                new HarmonyMethod(type, nameof(AfterPlacementOnly)));
            // The damage RPC is blocked as well, so damage sent from other peers is also dropped
            // while the body is held.
            patches.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
                new HarmonyMethod(type, nameof(AfterPlacementOnly)));
        }

        /// <summary>
        /// Pushes a scope and returns the Call that Harmony passes to AfterFactory through __state.
        /// </summary>
        private static Call Enter(Scope scope)
        {
            var result = new Call { Previous = current, Active = scope };
            current = scope;
            return result;
        }

        /// <summary>
        /// A null state comes from BeforeNemesis when it declined to open a scope. On an exception
        /// the scope is rejected, which removes bodies only for discard scopes. Returning
        /// __exception leaves the original exception in place.
        /// </summary>
        private static Exception AfterFactory(Exception __exception, Call __state)
        {
            if (__state == null) return __exception;
            current = __state.Previous;
            var scope = __state.Active;
            scope.Closed = true;
            if (__exception != null) Reject(scope);
            // Without Star's two-stage application a priority barrier would
            // never release its body. Resolve that ordinary spawn immediately.
            else if (!StarLevelSystem.Installed)
            {
                // Entries are marked ready here because no later Ready call would release them on
                // this path.
                foreach (var entry in scope.Entries) entry.Ready = true;
                Resolve(scope);
            }
            return __exception;
        }

        /// <summary>
        /// Holds only AI creatures owned by this peer. Players are skipped, nothing is held while
        /// ZNetView.m_useInitZDO is set, and bodies created during a loot drop are skipped unless a
        /// spawn scope is active.
        /// </summary>
        private static void Capture(Character __instance)
        {
            // Player controllers share the character-instance path and are not
            // generator or ability bodies that should wait for placement.
            if (__instance is Player || ZNetView.m_useInitZDO || !__instance.GetComponent<BaseAI>() ||
                current == null && droppingLoot > 0) return;
            var view = __instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return;

            // Without an active spawn scope, the creature gets a local
            // same-area scope around its own position.
            var above = AboveGround(__instance.transform.position);
            // A scope made here is closed at once with an unbounded radius, so only the same-area
            // test limits where the body may go.
            var scope = current ?? new Scope
            {
                Center = above, Radius = float.PositiveInfinity, Closed = true, Description = "creature spawn",
                Check = SameArea(above)
            };
            // An ability scope is reconfigured from this body's origin before the entry copies its
            // center and checks.
            if (scope.Ability) ConfigureAbility(scope, above);
            var entry = new Entry
            {
                Character = __instance, Scope = scope, Origin = above,
                Center = scope.Center, Radius = scope.Radius, Offset = scope.Offset, Check = scope.Check
            };
            // The ZDO flags make the hold visible to other peers and survive a lost reference,
            // which Ready's fallback path relies on.
            scope.Entries.Add(entry);
            Pending.Add(__instance, entry);
            view.GetZDO().Set(PendingKey, true);
            view.GetZDO().Set(DiscardKey, scope.Discard);
            view.GetZDO().Set(SummonKey, scope.Summon);
        }

        /// <summary>
        /// Only successful searches with a target player are recorded; a failed search keeps the
        /// previous record, which its frame number will then rule out.
        /// </summary>
        private static void NaturalCenter(SpawnSystem __instance, SpawnSystem.SpawnData spawn,
            Vector3 spawnCenter, Player targetPlayer, bool __result)
        {
            if (!__result || !targetPlayer) return;
            var area = NaturalAreas.GetOrCreateValue(__instance);
            area.Definition = spawn;
            area.Center = spawnCenter;
            area.Player = targetPlayer.transform.position;
            area.Frame = Time.frameCount;
        }

        /// <summary>
        /// CheckNatural runs on a copy so the native rules can rewrite its height. The difference
        /// is kept as an offset that TryPoint adds back to each candidate floor: a point at 31.5
        /// checked to 30 gives an offset of 1.5.
        /// </summary>
        private static void BeforeNatural(SpawnSystem __instance, SpawnSystem.SpawnData critter,
            Vector3 spawnPoint, out Call __state)
        {
            var original = spawnPoint;
            CheckNatural(__instance, critter, ref original);
            var offset = spawnPoint.y - original.y;

            // The native loop samples overlapping rings around its first valid
            // point. Accepted team members cannot all inherit that ring. Keep
            // the same scoring but bound the search by the definition's team
            // radius and measured afterward from the selected player.
            var center = original;
            // Default ring radius for a solo spawn; a group definition with a recorded base point
            // replaces both center and radius below.
            var radius = 4f;
            // The base point is trusted only if it was recorded in this frame for this same
            // definition.
            var known = NaturalAreas.TryGetValue(__instance, out var area) &&
                        area.Frame == Time.frameCount && area.Definition == critter;
            var selectedPlayer = known ? area.Player : Vector3.zero;
            if (known && critter.m_groupRadius > 0f)
            {
                // A raid has one selected point and radius. The attempt
                // that produced this body must remain available for its
                // siblings; do not re-measure their unchanged anchor.
                center = area.Center;
                radius = critter.m_groupRadius;
            }

            var point = original;
            // Candidates must stay in the zone of the chosen point.
            var zone = ZoneSystem.GetZone(point);
            // Candidates must share the zone and pass the native point test. A solo spawn with a
            // recorded player must also lie within the definition's distance band, defaulting to
            // 40–80 m when either bound is unset; for example, with both unset a point 90 m away
            // fails. Group spawns skip the distance test.
            bool Check(ref Vector3 candidate) =>
                ZoneSystem.GetZone(candidate) == zone && CheckNatural(__instance, critter, ref candidate) &&
                (!known || critter.m_groupRadius > 0 ||
                 Utils.DistanceXZ(candidate, selectedPlayer) is var distance &&
                 (critter.m_spawnRadiusMin > 0 ? critter.m_spawnRadiusMin : 40) <= distance &&
                 distance <= (critter.m_spawnRadiusMax > 0 ? critter.m_spawnRadiusMax : 80));
            PointCheck candidateCheck = Check;
            // Discard is set, so an ordinary natural spawn that fits nowhere is cancelled rather
            // than left waiting.
            __state = Enter(new Scope
            {
                Center = center, Radius = radius, Offset = offset, Check = candidateCheck,
                Discard = true, Description = "natural or raid spawn"
            });
        }

        /// <summary>
        /// Combines the same-area test with a floor snap. The assignment inside the pattern always
        /// succeeds, so it only moves the point after FindFloor has found a floor.
        /// </summary>
        private static PointCheck LocalGround(Component source, Vector3 origin)
        {
            var sameArea = SameArea(origin, source);
            return (ref Vector3 point) => sameArea(ref point) && ZoneSystem.instance.FindFloor(point, out var floor) &&
                            (point.y = floor) is var __;
        }

        /// <summary>
        /// A fixed encounter has no radius limit and no Discard, so a failed placement leaves the
        /// creature waiting instead of cancelling it.
        /// </summary>
        private static void BeforeFixed(CreatureSpawner __instance, out Call __state)
        {
            var original = __instance.transform.position;

            // Snap the spawner's point to the floor below it.
            float floor;
            // If FindFloor fails, the spawner's own height is kept as the center.
            if (ZoneSystem.instance.FindFloor(original, out floor)) original.y = floor;
            __state = Enter(new Scope
            {
                Center = original, Radius = float.PositiveInfinity, Description = "fixed encounter",
                Check = LocalGround(__instance, original)
            });
        }

        /// <summary>
        /// Bounded by the area's spawn radius, with each floor lifted by 0.1 m; on-ground-only
        /// areas also reject points ZoneSystem reports as blocked.
        /// </summary>
        private static void BeforeArea(SpawnArea __instance, out Call __state)
        {
            var center = __instance.transform.position;
            var ground = LocalGround(__instance, center);
            bool groundOnly = __instance.m_onGroundOnly;
            PointCheck check = (ref Vector3 point) => ground(ref point) &&
                                        (!groundOnly || !ZoneSystem.instance.IsBlocked(point));
            __state = Enter(new Scope
            {
                Center = center, Radius = __instance.m_spawnRadius, Offset = 0.1f, Check = check,
                Discard = true, Description = "area spawn"
            });
        }

        /// <summary>
        /// Parent makes Resolve widen the local search to both bodies' radii and makes TryPoint
        /// enforce the range in three dimensions; a check range of zero or less leaves the radius
        /// unbounded.
        /// </summary>
        private static void BeforeBirth(Procreation __instance, out Call __state)
        {
            // Offspring stay within the parent's check range on local ground.
            var origin = __instance.transform.position;
            var radius = __instance.m_totalCheckRange > 0 ? __instance.m_totalCheckRange : float.PositiveInfinity;
            __state = Enter(new Scope
            {
                Center = origin, Radius = radius, Parent = __instance.GetComponent<Character>(),
                Check = LocalGround(__instance, origin), Description = "offspring"
            });
        }

        /// <summary>
        /// The 1 passed to CallInstead goes with the match; the message is reported if the growth
        /// method no longer matches.
        /// </summary>
        private static IEnumerable<CodeInstruction> GrowthPosition(IEnumerable<CodeInstruction> instructions) =>
            instructions.CallInstead(
                instruction => instruction.Calls(AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position))),
                AccessTools.Method(typeof(CreatureSpawnPlacement), nameof(Feet)), 1,
                "The native growth position changed.");

        /// <summary>
        /// Adds the measured bottom to the height; without a Character or a valid measurement the
        /// position is returned unchanged.
        /// </summary>
        private static Vector3 Feet(Transform young)
        {
            var position = young.position;
            var size = young.GetComponent<Character>() ? CreatureClearance.Measure(young.GetComponent<Character>(), true) : default;
            if (size.Valid) position.y += size.Bottom;
            return position;
        }

        /// <summary>
        /// Only points more than a metre below the ground are lifted: at ground height 42, a point
        /// at 40 rises to 42, but one at 41.5 is kept.
        /// </summary>
        private static Vector3 AboveGround(Vector3 point)
        {
            // Lift a point buried more than a metre below the ground.
            var ground = ZoneSystem.instance.GetGroundHeight(point);
            if (point.y < ground - 1f) point.y = ground;
            return point;
        }

        /// <summary>Lift a point outside solid or piece colliders to its obstructing top.</summary>
        private static Vector3 OutOfFloor(Vector3 point)
        {
            // Probes colliders touching the point, skipping non-convex mesh colliders and
            // player-placed pieces. It casts down onto each from a metre above its bounds and
            // keeps the highest top.
            var y = point.y;
            foreach (var hit in Physics.OverlapSphere(point, 0.01f,
                     LayerMask.GetMask("Default", "static_solid", "piece"), QueryTriggerInteraction.Ignore))
                if (hit is not MeshCollider { convex: false } && hit.GetComponentInParent<Piece>()?.IsPlacedByPlayer() != true &&
                    hit.Raycast(new Ray(new Vector3(point.x, hit.bounds.max.y + 1, point.z), Vector3.down),
                        out var top, hit.bounds.size.y + 1))
                    y = Mathf.Max(y, top.point.y);
            // The lift applies only when the top is more than 0.25 m and at most 2 m above the
            // point and FindFloor finds a floor there. The assignment inside the condition does
            // the change: from 10, a top at 11.2 is used, but one at 12.5 is ignored.
            return y > point.y + 0.25f && y <= point.y + 2 &&
                   ZoneSystem.instance.FindFloor(new Vector3(point.x, y, point.z), out var floor) && (point.y = floor) is var __
                ? point
                : point;
        }

        // A natural candidate is direct ground clearance. Clearance covers each
        // body's measured volume, this checks a likely player stronghold while
        // avoiding arbitrary asset lists and unrelated remote builds.
        private static bool NearPlayerBuild(Vector3 point)
        {
            // The point is first dropped onto the first surface within 100 m below, so the base
            // and piece tests measure from where the creature would stand.
            if (Physics.Raycast(point + Vector3.up * 0.1f, Vector3.down, out var ground, 100,
                    LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid", "vehicle"),
                    QueryTriggerInteraction.Ignore))
                point = ground.point;
            if (EffectArea.IsPointInsideArea(point, EffectArea.Type.PlayerBase)) return true;
            Piece.GetAllPiecesInRadius(point, 10f, NearbyPieces);
            var found = NearbyPieces.Any(piece => piece.IsPlacedByPlayer());
            NearbyPieces.Clear();
            return found;
        }

        // Ordinary spawns may be safely discarded. A selected boss, tame, or
        // bounty target consumes a reservation and must not simply disappear.
        private static bool MustAppear(Character character) =>
            character.IsBoss() || character.IsTamed() ||
            CharacterView(character).GetZDO().GetString(BountyCreature.IdKey).Length > 0;

        /// <summary>
        /// Returns true once the body may act, meaning it is no longer held or has just been
        /// placed. Tracked bodies go through their scope. Bodies known only by the ZDO flag take
        /// the fallback below, where timedOut widens the search and allows removal or a best-spot
        /// placement.
        /// </summary>
        internal static bool Ready(Character character, bool timedOut)
        {
            if (!Pending.TryGetValue(character, out var entry))
            {
                // Spawn ownership transfer keeps the exact Character instance.
                // The ZDO marker is only a bounded fallback for lost references.
                var view = character ? CharacterView(character) : null;
                // No valid view or no pending flag means there is nothing to wait for.
                if (!view || !view.IsValid() || !view.GetZDO().GetBool(PendingKey)) return true;
                // Only the owner may move the body; other peers keep waiting until the owner
                // clears the flag.
                if (!view.IsOwner()) return false;
                var nemesis = NemesisPlacement(view.GetZDO());
                // Summons and Nemesis bodies get a fresh closed scope whose entry is already ready
                // and timed out, so Resolve may use its best-spot branch on the first pass; Area
                // repeats Check so BestSpot uses the same test.
                if (view.GetZDO().GetBool(SummonKey) | nemesis)
                {
                    var position = character.transform.position;
                    Scope scope;
                    if (!nemesis)
                    {
                        scope = new Scope
                        {
                            Center = position, Radius = float.PositiveInfinity, Closed = true,
                            Summon = true, Description = "player summon", Check = SameArea(position)
                        };
                    }
                    else scope = NemesisScope(position);
                    scope.Closed = true;
                    scope.Area = scope.Check;
                    var summoned = new Entry
                    {
                        Character = character, Scope = scope, Origin = position, Center = position,
                        Radius = scope.Radius, Check = scope.Check, Ready = true, TimedOut = true
                    };
                    scope.Entries.Add(summoned);
                    Pending[character] = summoned;
                    Resolve(scope);
                    return summoned.Done && summoned.Accepted;
                }

                // Without a tracked entry, retry the saved body's placement at
                // most every two seconds.
                var fallback = Fallbacks.GetOrCreateValue(character);
                if (Time.time < fallback.NextCheck) return false;
                fallback.NextCheck = Time.time + 2f;
                // Transforms moved this frame must reach the physics scene before the clearance
                // and raycast probes below.
                Physics.SyncTransforms();
                var anchor = OutOfFloor(AboveGround(character.transform.position));
                var tracked = new Entry
                {
                    Character = character, Scope = new Scope(), Origin = anchor, Center = anchor,
                    Radius = float.PositiveInfinity, Check = SameArea(anchor)
                };
                // Until the area is loaded, the search radius is zero and neither placement by
                // search nor removal of a must-appear body is attempted.
                var loaded = WorldLoading.PlacementReady(anchor);
                var removable = !character.IsTamed();
                var discard = view.GetZDO().GetBool(DiscardKey);
                // The local ring spans at least 0.75 m or twice the measured radius; a radius of
                // 0.5 gives 1 m.
                var search = loaded ? Mathf.Max(0.75f, CreatureClearance.Measure(character, false).Radius * 2) : 0;
                // The wider ring is added only for a timed-out, loaded body that may not be
                // discarded.
                var candidates = timedOut && loaded && !discard
                    ? CreaturePlacement.Candidates(anchor, WideSearch)
                    : Enumerable.Empty<Vector3>();
                foreach (var candidate in CreaturePlacement.Candidates(anchor, search).Concat(candidates))
                {
                    if (TryPoint(tracked, candidate, out var clearPoint))
                    {
                        // A removable creature is not placed beside a player build.
                        if (!removable || loaded && !NearPlayerBuild(clearPoint))
                        {
                            PlaceNewCreature(character, anchor, clearPoint);
                            view.GetZDO().Set(PendingKey, false);
                            ReleaseArea(character, clearPoint);
                            return true;
                        }
                    }
                }
                // A timed-out body that may be discarded is removed rather
                // than placed elsewhere.
                if (timedOut && (discard || loaded && !MustAppear(character)))
                {
                    // Cancelled before destruction so the spawn bookkeeping does not count the
                    // body as finished.
                    FreshCreatureSpawns.Cancel(character);
                    ZNetScene.instance.Destroy(character.gameObject);
                    return false;
                }
                // A creature that must appear takes the best nearby spot once
                // its area has loaded.
                if (timedOut && loaded)
                {
                    var spot = BestSpot(tracked, search);
                    PlaceNewCreature(character, anchor, spot);
                    Physics.SyncTransforms();
                    // Settle the body onto the floor below the chosen spot.
                    CreaturePlacement.Settle(character);
                    view.GetZDO().Set(PendingKey, false);
                    ReleaseArea(character, spot);
                    logger?.LogInfo("No clear space for a saved creature; " + character.name +
                                    " appears at the best place nearby.");
                    return true;
                }
                // The warning is logged once per body, while the two-second retries continue.
                if (timedOut && !fallback.Reported)
                {
                    fallback.Reported = true;
                    logger?.LogWarning("An unfinished creature placement is waiting for its area to load: " +
                                       character.name);
                }
                return false;
            }
            // A tracked entry becomes eligible, and its whole scope is resolved so siblings
            // waiting on this body are handled in the same pass.
            entry.Ready = true;
            entry.TimedOut |= timedOut;
            Resolve(entry.Scope);
            return entry.Done && entry.Accepted;
        }

        /// <summary>
        /// Returns at once unless the scope is closed, not already resolving, not failed, and past
        /// its retry time. It iterates a snapshot because Complete and Remove change the entries
        /// and the Pending table.
        /// </summary>
        private static void Resolve(Scope scope)
        {
            if (!scope.Closed || scope.Resolving || scope.Failed || Time.time < scope.NextAttempt) return;
            scope.Resolving = true;
            try
            {
                foreach (var entry in scope.Entries.Where(entry => entry.Ready && !entry.Done).ToArray())
                {
                    var character = entry.Character;
                    var view = character ? CharacterView(character) : null;
                    // A destroyed or invalid body is finished without being accepted, so its Ready
                    // call returns false.
                    if (!view || !view.IsValid())
                    {
                        entry.Done = true;
                        Pending.Remove(character);
                        continue;
                    }
                    if (!view.IsOwner())
                    {
                        // A remote body completes once its owner has placed it.
                        if (!view.GetZDO().GetBool(PendingKey)) Complete(entry, character.transform.position);
                        continue;
                    }
                    // Another path has already cleared the flag, so the current position is taken
                    // as placed.
                    if (!view.GetZDO().GetBool(PendingKey))
                    {
                        Complete(entry, character.transform.position);
                        continue;
                    }
                    // Waits until the world around the origin can be probed; timed-out summons
                    // skip the wait and may fall through to the best spot.
                    if (!WorldLoading.PlacementReady(entry.Origin) && !(scope.Summon && entry.TimedOut)) continue;

                    Physics.SyncTransforms();
                    CreatureClearance.Measure(character, true);
                    // The origin is tried first, and only there may open air count as support.
                    var placed = TryPoint(entry, entry.Origin, out var position);
                    // Local ring radius, at least 0.75 m or twice the body's measured radius.
                    var search = Mathf.Max(0.75f, CreatureClearance.Measure(character, false).Radius * 2);
                    if (!placed)
                    {
                        // Offspring may search as far as the parent's and the
                        // child's radii together.
                        if (scope.Parent) search = Mathf.Max(search,
                            (CreatureClearance.Measure(scope.Parent, false).Radius +
                             CreatureClearance.Measure(character, false).Radius));
                        // The local ring is capped by the permitted radius, so a bounded scope
                        // never searches outside its area here.
                        foreach (var candidate in CreaturePlacement.Candidates(entry.Origin, Mathf.Min(entry.Radius, search)))
                            if (TryPoint(entry, candidate, out position))
                            {
                                placed = true;
                                break;
                            }
                        // Otherwise search the whole permitted area around the
                        // scope's center.
                        if (!placed && !float.IsInfinity(entry.Radius) && (entry.Radius > search + 0.01f ||
                                Utils.DistanceXZ(entry.Origin, entry.Center) > 0.01f))
                            foreach (var candidate in CreaturePlacement.Candidates(entry.Center, entry.Radius))
                                if (TryPoint(entry, candidate, out position))
                                {
                                    placed = true;
                                    break;
                                }
                    }
                    // Set for non-summon, non-discard entries that have timed out or must appear
                    // at once; only these take the lifted, wider search.
                    var widened = !placed && !scope.Summon && !scope.Discard && (entry.TimedOut || scope.AppearAtOnce);
                    if (widened)
                    {
                        // Lift the origin out of any obstruction, then search
                        // a wider ring around it.
                        entry.Origin = OutOfFloor(entry.Origin);
                        foreach (var candidate in CreaturePlacement.Candidates(entry.Origin, search)
                                     .Concat(CreaturePlacement.Candidates(entry.Origin, Mathf.Min(entry.Radius, WideSearch))))
                            if (TryPoint(entry, candidate, out position))
                            {
                                placed = true;
                                break;
                            }

                        // Without a point, an outdoor encounter or an ordinary
                        // creature is removed; one that must appear takes the
                        // best spot below.
                        if (!placed && (scope.OutdoorEncounter || !MustAppear(character)))
                        {
                            logger?.LogInfo("No clear space for a " + scope.Description + "; " + character.name + " was removed.");
                            Remove(entry);
                            continue;
                        }
                    }
                    // Summons always take a best spot when nothing clear was found; entries in the
                    // wide search reach here only if they must appear.
                    var best = !placed && (scope.Summon || widened);
                    if (best)
                    {
                        position = BestSpot(entry, search);
                        placed = true;
                        logger?.LogInfo("No clear space for a " + scope.Description + "; " + character.name +
                                        " appears at the best place nearby.");
                    }
                    // The origin is lifted for the next try and the scope is rejected. The return
                    // leaves the remaining entries for the retry two seconds later.
                    if (!placed)
                    {
                        // Lift the origin out of any obstruction for the next
                        // attempt.
                        entry.Origin = OutOfFloor(entry.Origin);
                        Reject(scope);
                        return;
                    }

                    PlaceNewCreature(character, entry.Origin, position);
                    Physics.SyncTransforms();
                    // A best-effort spot can be a little high; settle it onto
                    // its floor.
                    if (best) CreaturePlacement.Settle(character);
                    Complete(entry, position);
                }
            }
            finally
            {
                scope.Resolving = false;
            }
        }

        /// <summary>
        /// Runs TryPoint without clearance, so neither the radius nor CreaturePlacement.Clear
        /// applies and the scope's Area replaces Check when set. With no candidate, the origin
        /// itself is used.
        /// </summary>
        private static Vector3 BestSpot(Entry entry, float search)
        {
            foreach (var candidate in CreaturePlacement.Candidates(entry.Origin, search))
                if (TryPoint(entry, candidate, out var point, false)) return point;
            return entry.Origin;
        }

        /// <summary>
        /// Tests run in a fixed order: permitted radius and area, height window, support, parent
        /// range, a clear line from the origin, and then body clearance. A check may rewrite the
        /// candidate, and later tests use the rewritten point.
        /// </summary>
        private static bool TryPoint(Entry entry, Vector3 candidate, out Vector3 position,
            bool clearance = true)
        {
            position = candidate;
            var original = candidate == entry.Origin;
            // The looser Area is used only for best-spot searches.
            var area = clearance || entry.Scope.Area == null ? entry.Check : entry.Scope.Area;
            // && binds tighter than ||, so the radius limit applies only with clearance, while the
            // area check always runs.
            if (clearance && Utils.DistanceXZ(candidate, entry.Center) > entry.Radius + 0.01f ||
                !area(ref candidate))
                return false;

            // Reject a floor far above or below the original point.
            if (!entry.Scope.OutdoorEncounter && Mathf.Abs(candidate.y + entry.Offset - entry.Origin.y) > 2) return false;
            // Example of the height window before this: floor 10, offset 0.1 and origin 12.5
            // differ by 2.4 and are rejected.
            if (!SupportedPosition(entry.Character, candidate, entry.Offset, out position, original))
                return false;

            // Offspring stay within the parent's range, and the way from the
            // original point must be open.
            if (entry.Scope.Parent && Vector3.Distance(position, entry.Center) > entry.Radius + 0.01f) return false;
            // The linecast runs a metre above both points, so ground bumps between them do not
            // block it; outdoor encounters skip it.
            var from = entry.Origin + Vector3.up;
            var to = position + Vector3.up;
            return (entry.Scope.OutdoorEncounter ||
                    !Physics.Linecast(from, to, out _,
                        LayerMask.GetMask("Default", "static_solid", "piece", "piece_nonsolid"),
                        QueryTriggerInteraction.Ignore)) &&
                   (!clearance || CreaturePlacement.Clear(entry.Character, position, out _));
        }

        /// <summary>
        /// Produces the standing position for a candidate: flyers and swimmers keep it unless a
        /// floor lies above, ground walkers need a floor, and the original point may also be
        /// accepted in open air.
        /// </summary>
        private static bool SupportedPosition(Character character, Vector3 candidate, float offset,
            out Vector3 position, bool allowOriginalAir = false)
        {
            // Flying creatures keep the candidate unless a floor lies above it.
            position = candidate + Vector3.up * offset;
            if (character.IsFlying())
            {
                if (CreaturePlacement.Floor(character, position, position.y, 0, out var flying, 0.25f) &&
                    flying.y > position.y) position = flying;
                return true;
            }

            // A swimming creature in water keeps its position unless a floor
            // lies above it.
            if (character.m_canSwim &&
                Floating.GetLiquidLevel(position, 1f, LiquidType.Water) >= position.y)
            {
                if (CreaturePlacement.Floor(character, candidate, candidate.y, offset, out var sitting, 0.25f) &&
                    sitting.y > position.y) position = sitting;
                return true;
            }
            // A walker succeeds only when CreaturePlacement.Floor finds a supporting floor for
            // this candidate.
            if (CreaturePlacement.Floor(character, candidate, candidate.y, offset, out position, 0.25f))
                return true;

            // At the original point, accept open air when the first supporting
            // surface below lies more than two metres down.
            if (!allowOriginalAir) return false;
            // Accepts air only when the nearest upward-facing surface that can support the
            // creature lies more than 2 m below. No such surface gives the default false.
            position = candidate + Vector3.up * offset;
            return Physics.RaycastAll(position + Vector3.up * 0.1f, Vector3.down, 100f,
                       LayerMask.GetMask("terrain", "Default", "static_solid", "piece", "piece_nonsolid", "vehicle"),
                       QueryTriggerInteraction.Ignore)
                   .OrderBy(hit => hit.distance)
                   .Where(hit => CreaturePlacement.CanSupport(character, hit.collider) &&
                                 hit.normal.y >= 0.25f)
                   .Select(hit => hit.distance > 2)
                   .FirstOrDefault();
        }

        /// <summary>
        /// Marks the entry placed. Only the owner clears the ZDO flag and releases the deferred
        /// area; the rest runs on every peer.
        /// </summary>
        private static void Complete(Entry entry, Vector3 position)
        {
            entry.Done = entry.Accepted = true;
            Pending.Remove(entry.Character);
            var view = CharacterView(entry.Character);
            if (view.IsOwner()) view.GetZDO().Set(PendingKey, false);
            if (view.IsOwner()) ReleaseArea(entry.Character, position);
            FreshCreatureSpawns.Finish(entry.Character, false);
        }

        /// <summary>
        /// Moves the body and makes the new position its spawn point in the AI and the ZDO. A
        /// patrol point is moved only if it still lies within 0.1 m of the old origin (squared
        /// distance below 0.01).
        /// </summary>
        private static void PlaceNewCreature(Character character, Vector3 original, Vector3 position)
        {
            CreaturePlacement.Move(character, position);

            var ai = character.GetBaseAI();
            var data = CharacterView(character).GetZDO();
            if (!ai) return;
            SpawnPoint(ai) = position;
            data.Set(ZDOVars.s_spawnPoint, position);
            if (!data.GetBool(ZDOVars.s_patrol)) return;
            if ((data.GetVec3(ZDOVars.s_patrolPoint, original) - original).sqrMagnitude < .01f)
                SetPatrolPoint(ai, position);
        }

        /// <summary>
        /// A stored hash of zero means no deferred area. Resetting it to zero afterward makes the
        /// area appear only once.
        /// </summary>
        private static void ReleaseArea(Character character, Vector3 position)
        {
            var data = CharacterView(character).GetZDO();
            var stable = data.GetInt(AreaKey);
            var prefab = stable == 0 ? null : ZNetScene.instance.GetPrefab(stable);
            if (prefab)
            {
                var area = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity)
                    .GetComponent<Aoe>();
                if (area) area.Setup(character, Vector3.zero, -1f, null, null, null);
            }
            data.Set(AreaKey, 0);
        }

        /// <summary>
        /// Delays the next attempt by two seconds. Summons return here and keep retrying without a
        /// warning. Other scopes warn once, and discard scopes are failed and lose every unfinished
        /// body this peer owns.
        /// </summary>
        private static void Reject(Scope scope)
        {
            if (scope.Failed) return;
            scope.NextAttempt = Time.time + 2f;

            // A summon is retried rather than cancelled.
            if (scope.Summon) return;

            if (!scope.Reported)
            {
                scope.Reported = true;
                logger?.LogWarning("No clear position in the permitted area for " + scope.Description +
                                   (scope.Discard ? "; this spawn was cancelled." :
                                       "; the selected creature waits for one to clear."));
            }
            if (!scope.Discard) return;
            scope.Failed = true;
            foreach (var entry in scope.Entries
                         .Where(entry => !entry.Done)
                         .ToArray())
            {
                var character = entry.Character;
                var view = character ? CharacterView(character) : null;
                if (view && view.IsValid() && view.IsOwner()) Remove(entry);
            }
        }

        /// <summary>
        /// Marks the entry done without acceptance, cancels the spawn bookkeeping and destroys the
        /// network object.
        /// </summary>
        private static void Remove(Entry entry)
        {
            entry.Done = true;
            Pending.Remove(entry.Character);
            FreshCreatureSpawns.Cancel(entry.Character);
            ZNetScene.instance.Destroy(entry.Character.gameObject);
        }

        /// <summary>
        /// Drops both tracking records for a character; the ZDO flag is left as it is.
        /// </summary>
        internal static void Forget(Character character)
        {
            Fallbacks.Remove(character);
            Pending.Remove(character);
        }

        /// <summary>
        /// Fallback records are not cleared here; the weak table drops them along with their
        /// characters.
        /// </summary>
        internal static void ClearWorld()
        {
            Pending.Clear();
            current = null;
        }

        /// <summary>
        /// Returning false skips the native limit while the new summon is held, so older summons
        /// are not removed for a body that may yet be cancelled.
        /// </summary>
        private static bool KeepPreviousSummons(Tameable __instance)
        {
            var character = __instance.GetComponent<Character>();
            return !character || !Marked(character);
        }

        /// <summary>
        /// A character with no view or ZDO counts as not held.
        /// </summary>
        internal static bool Marked(Character character) =>
            PendingPlacement(CharacterView(character)?.GetZDO());
        internal static bool PendingPlacement(ZDO data) => data?.GetBool(PendingKey) ?? false;
        /// <summary>
        /// As a prefix, returning false skips the damage call for held bodies.
        /// </summary>
        private static bool AfterPlacementOnly(Character __instance) => !Marked(__instance);

        /// <summary>
        /// Replacement for the summon-limit census that leaves out held bodies.
        /// </summary>
        private static List<Character> PlacedCharacters() =>
            Character.GetAllCharacters().Where(character => !Marked(character)).ToList();

        private static IEnumerable<CodeInstruction> CountPlacedSummons(
            IEnumerable<CodeInstruction> instructions) => instructions.CallInstead(
            instruction => instruction.Calls(AccessTools.Method(typeof(Character),
                nameof(Character.GetAllCharacters))),
            AccessTools.Method(typeof(CreatureSpawnPlacement), nameof(PlacedCharacters)), 1,
            "The native summon-limit census changed.");

        /// <summary>
        /// Applies the AI's home from the ZDO's stored spawn point, falling back to the current
        /// position, and then enforces the tame's instance limit now that the body counts.
        /// </summary>
        internal static void AfterRelease(Character character)
        {
            var view = CharacterView(character);
            var tame = character.GetComponent<Tameable>();
            if (!view || !view.IsValid()) return;

            // Restore the AI's spawn point from the stored placed position.
            var ai = character.GetBaseAI();
            if (ai)
            {
                SpawnPoint(ai) = view.GetZDO()
                    .GetVec3(ZDOVars.s_spawnPoint, character.transform.position);
            }

            TrollstavSummons.Landed(character);

            if (!tame || !view.IsOwner()) return;
            var limit = view.GetZDO().GetInt(ZDOVars.s_maxInstances);
            if (limit > 0) EnforceSummonLimit(tame, limit);
        }

        /// <summary>
        /// Patches the loot-drop, StarLevelSystem, ability, shard-bat and bounty routes.
        /// </summary>
        private static void InitializeAdditionalRoutes(IntegrationPatches patches)
        {
            var type = typeof(CreatureSpawnPlacement);

            // Creatures created while loot drops are not held for placement
            // unless a spawn route owns them.
            patches.Patch(AccessTools.Method(typeof(CharacterDrop), "DropItems"),
                new HarmonyMethod(type, nameof(BeforeLoot)),
                finalizer: new HarmonyMethod(type, nameof(AfterLoot)));
            // Missing StarLevelSystem methods throw here, so a changed loot route stops
            // initialization instead of being silently skipped.
            if (StarLevelSystem.Installed)
            {
                var drops = StarLevelSystem.Assembly.GetType(
                    "StarLevelSystem.modules.Loot.LootPerformanceChanges", true);
                var immediate = AccessTools.Method(drops, "DropItemsImmediate");
                var asynchronous = AccessTools.Method(drops, "DropItemsAsync");
                if (immediate == null || asynchronous?.ReturnType != typeof(IEnumerator))
                    throw new InvalidOperationException("StarLevelSystem's loot drops changed.");
                patches.Patch(immediate,
                    new HarmonyMethod(type, nameof(BeforeLoot)),
                    finalizer: new HarmonyMethod(type, nameof(AfterLoot)));
                // The asynchronous drop gets a postfix that wraps its enumerator, because the
                // actual spawning happens on later MoveNext calls.
                patches.Patch(asynchronous, postfix: new HarmonyMethod(type, nameof(SpreadLoot)));

                var nemesis = StarLevelSystem.Assembly.GetType(
                    "StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl", true);
                // The Nemesis ground test and ZDO flag name are read by reflection for
                // NemesisScope and NemesisPlacement.
                nemesisGround = AccessTools.MethodDelegate<NemesisGroundCheck>(
                    AccessTools.Method(nemesis, "IsSpawnLocationValid"));
                nemesisSpawnKey = (string)AccessTools.Field(
                    StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects", true),
                    "SLS_NEMESIS_SPAWN").GetValue(null);
                patches.Patch(AccessTools.Method(nemesis, "SpawnNemesisSpawn"),
                    new HarmonyMethod(type, nameof(BeforeNemesis)) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(type, nameof(AfterFactory)));
            }

            // The recursive core runs inside vanilla's ability Spawn enumerator.
            // Keep its probing, marker, voice, and summon budgets, then accept
            // the first point that satisfies both that policy and the
            // encounter's clearance and realistic support contract.
            patches.Patch(AccessTools.Method(typeof(SpawnAbility), "Spawn"),
                postfix: new HarmonyMethod(type, nameof(AbilityRoutine)));
            // FindTarget records the chosen point, and SetupAoe is deferred while the owner is
            // held.
            patches.Patch(AccessTools.Method(typeof(SpawnAbility), "FindTarget"),
                postfix: new HarmonyMethod(type, nameof(AbilityTarget)));
            patches.Patch(AccessTools.Method(typeof(SpawnAbility), "SetupAoe"),
                new HarmonyMethod(type, nameof(DeferAbilityArea)));
            // Replaces the solid-height probe inside the ability's Spawn enumerator with
            // SummonHeight.
            patches.Patch(AccessTools.EnumeratorMoveNext(
                    AccessTools.Method(typeof(SpawnAbility), "Spawn")),
                transpiler: new HarmonyMethod(type, nameof(SummonGround)));

            // Bats summoned by the adrenaline shard effect appear on a ring
            // around the player.
            var loot = typeof(EpicLoot.EpicLoot).Assembly;
            patches.Patch(AccessTools.Method(loot.GetType(
                        "EpicLoot.MagicItemEffects.Shards.SummonBatWhenActivatingAdrenaline", true), "SummonBats"),
                new HarmonyMethod(type, nameof(BeforeBats)),
                finalizer: new HarmonyMethod(type, nameof(AfterFactory)));

            // Fails during initialization if the bounty controller type is missing; the methods
            // and fields are looked up once.
            var bounty = loot.GetType("EpicLoot.Adventure.AdventureSpawnController", true);
            bountyCandidate = AccessTools.Method(bounty, "EvaluateCandidate");
            var candidateType = bountyCandidate.ReturnType;
            bountyPosition = AccessTools.Field(candidateType, "Position");
            bountyUsable = AccessTools.Field(candidateType, "Usable");
            bountyTier = AccessTools.Field(candidateType, "Tier");
            bountyReady = AccessTools.Field(bounty, "zoneReadyCache");
            bountySelectedTier = AccessTools.Field(bounty, "placedTier");
            openWater = AccessTools.MethodDelegate<Func<Heightmap.Biome, bool>>(
                AccessTools.Method(Array.Find(loot.GetTypes(), value => value.Name == "WorldBiomeIndex"), "IsOpenWater"));
            patches.Patch(AccessTools.Method(bounty, "SpawnBountyTargets"),
                new HarmonyMethod(type, nameof(BeforeBounty)),
                finalizer: new HarmonyMethod(type, nameof(AfterFactory)));
        }

        /// <summary>Set while loot is dropping; creatures created then are not held for placement.</summary>
        [ThreadStatic] private static int droppingLoot;
        /// <summary>
        /// Balanced by AfterLoot, which runs as a finalizer so the counter is lowered even when the
        /// drop throws.
        /// </summary>
        private static void BeforeLoot() => droppingLoot++;
        private static Exception AfterLoot(Exception __exception)
        {
            droppingLoot--;
            return __exception;
        }

        /// <summary>Mark each step of an asynchronous loot drop as dropping loot.</summary>
        private static void SpreadLoot(ref IEnumerator __result) => __result = DropLoot(__result);
        /// <summary>
        /// Raises the counter only for the duration of each MoveNext, not across yields, so
        /// creatures spawned by other code between steps are still held.
        /// </summary>
        private static IEnumerator DropLoot(IEnumerator spawning)
        {
            try
            {
                while (true)
                {
                    bool more;
                    droppingLoot++;
                    try
                    {
                        // The finally lowers the counter even if this step throws.
                        more = spawning.MoveNext();
                    }
                    finally
                    {
                        droppingLoot--;
                    }
                    if (!more) break;
                    yield return spawning.Current;
                }
            }
            finally
            {
                (spawning as IDisposable)?.Dispose();
            }
        }

        /// <summary>Whether a point lies within eight metres of the ground height.</summary>
        private static bool NearEncounterGround(Vector3 point) =>
            Mathf.Abs(point.y - ZoneSystem.instance.GetGroundHeight(point)) <= 8;

        /// <summary>
        /// A Nemesis body is re-scoped only when flagged and no more than eight metres from the
        /// ground height.
        /// </summary>
        private static bool NemesisPlacement(ZDO data) =>
            nemesisSpawnKey != null && data.GetBool(nemesisSpawnKey) &&
            NearEncounterGround(data.GetPosition());

        /// <summary>
        /// Sets OutdoorEncounter, so TryPoint drops its height window and line-of-sight test, and
        /// Resolve removes such a body instead of giving it the best spot.
        /// </summary>
        private static Scope NemesisScope(Vector3 origin)
        {
            // Points must be in a loaded zone, pass the Nemesis ground check in
            // the origin's biome, stay within eight metres of its height and
            // keep away from player builds.
            var biome = WorldGenerator.instance.GetBiome(origin.x, origin.z);
            // The ground found by the Nemesis check replaces the point; the assignment pattern
            // always succeeds.
            PointCheck check = (ref Vector3 point) =>
                ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point)) &&
                nemesisGround(point, biome, out var ground) &&
                Mathf.Abs(ground.y - origin.y) <= 8 && !NearPlayerBuild(ground) && (point = ground) is var __;
            // Searched up to 30 m around the origin.
            return new Scope
            {
                Center = origin, Radius = 30, Check = check, OutdoorEncounter = true,
                Description = "Nemesis encounter"
            };
        }

        /// <summary>Place a Nemesis spawn near the ground within its own scope.</summary>
        private static void BeforeNemesis(Vector3 __1, out Call __state) =>
            __state = NearEncounterGround(__1) ? Enter(NemesisScope(__1)) : null;

        /// <summary>
        /// Every returned check compares location and biome with the origin. When the source is in
        /// a room, the check also tests the point in the room's local space against a box of the
        /// room's size centered on the room's origin.
        /// </summary>
        private static PointCheck SameArea(Vector3 origin, Component source = null)
        {
            // Same location, the same room when the source is in one, and the
            // same biome.
            var room = source ? source.GetComponentInParent<Room>() : null;
            var inverse = room ? room.transform.worldToLocalMatrix : Matrix4x4.identity;
            var bounds = room ? new Bounds(Vector3.zero, room.m_size) : default;
            var biome = WorldGenerator.instance.GetBiome(origin.x, origin.z);
            return (ref Vector3 point) => Location.GetLocation(point) == Location.GetLocation(origin) &&
                            (!room || bounds.Contains(inverse.MultiplyPoint3x4(point))) &&
                            WorldGenerator.instance.GetBiome(point.x, point.z) == biome;
        }

        /// <summary>Remember the target point an ability selected.</summary>
        private static void AbilityTarget(SpawnAbility __instance, Vector3 point, bool __result)
        {
            if (__result) Abilities.GetOrCreateValue(__instance).Target = point;
        }

        /// <summary>
        /// Wraps the ability's coroutine so every step runs inside a spawn scope.
        /// </summary>
        private static void AbilityRoutine(SpawnAbility __instance, ref IEnumerator __result) =>
            __result = PlaceAbility(__instance, __result);

        /// <summary>
        /// Each MoveNext gets a fresh scope that AfterFactory closes and resolves right after the
        /// step. On an exception the error reaches Reject and is then rethrown.
        /// </summary>
        private static IEnumerator PlaceAbility(SpawnAbility ability, IEnumerator routine)
        {
            // Starts from the caster's position until FindTarget records a target.
            Abilities.GetOrCreateValue(ability).Target = ability.transform.position;
            // Casts whose owner is a Player are summons, which are retried and may take a best
            // spot.
            var summon = AbilityOwner(ability) is Player;
            try
            {
                while (true)
                {
                    // Each step of the ability runs inside its own spawn scope.
                    var call = Enter(new Scope
                    {
                        Ability = ability, Center = ability.transform.position, Radius = ability.m_spawnRadius,
                        Offset = ability.m_targetType == SpawnAbility.TargetType.RandomPathfindablePosition
                            ? 0f
                            : ability.m_spawnGroundOffset,
                        Summon = summon, Description = summon ? "player summon" : "summoning ability"
                    });
                    bool more;
                    Exception error = null;
                    try
                    {
                        more = routine.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        error = exception;
                        throw;
                    }
                    finally
                    {
                        AfterFactory(error, call);
                    }
                    if (!more) break;
                    yield return routine.Current;
                }
            }
            finally
            {
                (routine as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Centers the scope on the caster, or on the recorded target for abilities that spawn at a
        /// target. Both checks remove the ground offset before testing the area.
        /// </summary>
        private static void ConfigureAbility(Scope scope, Vector3 origin)
        {
            // Abilities that spawn at their target are centred there; others
            // at the caster.
            var ability = scope.Ability;
            var owner = AbilityOwner(ability);
            var path = ability.m_targetType == SpawnAbility.TargetType.RandomPathfindablePosition;
            var center = path || !ability.m_spawnAtTarget ? ability.transform.position
                : Abilities.GetOrCreateValue(ability).Target;
            scope.Center = center;
            var originalArea = SameArea(center);
            // Radius and offset are copied so the checks keep these values.
            float radius = scope.Radius, offset = scope.Offset;
            var profile = ability.m_targetWhenPathfindingType;
            // A body created exactly at the caster skips the distance and path requirements.
            var atCaster = path && Utils.DistanceXZ(origin, center) < 0.01f;
            scope.Area = (ref Vector3 point) =>
            {
                point.y -= offset;
                return originalArea(ref point);
            };
            scope.Check = (ref Vector3 point) =>
            {
                // A pathfinding target must lie at least half the spawn radius
                // away and be reachable from the owner.
                point.y -= offset;
                if (!originalArea(ref point)) return false;
                return !path || atCaster || Utils.DistanceXZ(point, center) >= radius / 2 &&
                       owner && Pathfinding.instance.GetPath(owner.transform.position, point,
                           new List<Vector3>(), profile, true, false, true);
            };
        }

        /// <summary>
        /// For a held owner, stores the area prefab's hash and skips the native setup; ReleaseArea
        /// spawns it after placement. Otherwise the native setup runs.
        /// </summary>
        private static bool DeferAbilityArea(SpawnAbility __instance, Character owner)
        {
            if (!owner || !Pending.TryGetValue(owner, out var entry)) return true;
            entry.Aoe = __instance.m_aoePrefab;
            if (entry.Aoe) CharacterView(owner).GetZDO().Set(AreaKey, entry.Aoe.name.GetStableHashCode());
            return false;
        }

        /// <summary>
        /// The 1 passed to CallInstead goes with the match; the message is reported if the probe no
        /// longer matches.
        /// </summary>
        private static IEnumerable<CodeInstruction> SummonGround(IEnumerable<CodeInstruction> instructions) =>
            instructions.CallInstead(
                instruction => instruction.Calls(AccessTools.Method(typeof(ZoneSystem), nameof(ZoneSystem.GetSolidHeight),
                    new[] { typeof(Vector3), typeof(float).MakeByRefType(), typeof(int) })),
                AccessTools.Method(typeof(CreatureSpawnPlacement), nameof(SummonHeight)), 1,
                "The summoning ability's ground probe changed.");

        /// <summary>For a player summon, the first solid surface below the point or below a ceiling just above it.</summary>
        private static bool SummonHeight(ZoneSystem zone, Vector3 point, out float height, int margin)
        {
            // Outside a summon scope the native result is returned unchanged.
            var natural = zone.GetSolidHeight(point, out height, margin);
            if (current is not { Summon: true }) return natural;

            var mask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
            var start = point + Vector3.up * .5f;

            // Start below a ceiling just above the point, if one is found.
            var existing = Physics.RaycastAll(point + Vector3.down * .1f, Vector3.up, 1.2f, mask,
                    QueryTriggerInteraction.Ignore).Where(hit => hit.normal.y < -.5f &&
                    !hit.collider.attachedRigidbody)
                .OrderBy(hit => hit.distance).Take(1).ToList();
            // Without a ceiling, a native height at most 1 m above the point is kept: from 5, a
            // result of 5.8 stands, while 7 triggers a fresh scan down from 5.5.
            if (existing.Count > 0) start = existing[0].point + Vector3.down * .05f;
            else if (natural && height <= point.y + 1f) return true;

            // If the scan hits nothing, the point's own height is used; summons always report
            // success.
            height = point.y;
            foreach (var hit in Physics.RaycastAll(start, Vector3.down, 10, mask,
                         QueryTriggerInteraction.Ignore).OrderBy(hit => hit.distance))
            {
                // Colliders with a rigidbody are skipped so loose objects are not taken as ground.
                if (hit.collider.attachedRigidbody) continue;
                height = hit.point.y;
                break;
            }
            return true;
        }

        /// <summary>Bats appear on a ring of the configured radius around the player.</summary>
        private static void BeforeBats(Player player, out Call __state)
        {
            // Centered a metre above the player; the configured radius is made positive,
            // defaulting to 2.
            var center = player.transform.position + Vector3.up;
            var radius = Mathf.Abs(EffectConfig.Get(
                MagicEffectType.SummonBatWhenActivatingAdrenaline, "SpawnRadius", 2f));
            var area = SameArea(center);
            // Check accepts only points within 0.01 m of the ring and the center height, while
            // Area lets BestSpot fall back to any point in the same area.
            PointCheck check = (ref Vector3 point) => area(ref point) && Mathf.Abs(point.y - center.y) < .01f &&
                                        Mathf.Abs(Utils.DistanceXZ(point, center) - radius) < .01f;
            __state = Enter(new Scope
            {
                Center = center, Radius = radius, Check = check, Area = area, Summon = true,
                Description = "shardstone bats"
            });
        }

        /// <summary>
        /// The center is read from the controller's ZDO, defaulting to its transform.
        /// </summary>
        private static void BeforeBounty(MonoBehaviour __instance, BountyInfo bounty, out Call __state)
        {
            // The controller stores its spawn point in its ZDO.
            var center = __instance.GetComponent<ZNetView>().GetZDO().GetVec3("spawnPoint", __instance.transform.position);
            var water = openWater(bounty.Biome);
            var surface = ZoneSystem.instance.m_waterLevel;

            // Candidates are scored with the treasure map's area radius as
            // their buffer.
            var buffer = Mathf.Max(0, AdventureDataManager.Config.TreasureMap.MinimapAreaRadius);
            // Set to -1 so the first evaluation always clears the cache.
            var evaluatedFrame = -1;

            // The zone-ready cache is cleared once per frame before candidates
            // are evaluated.
            object Evaluate(Vector3 point)
            {
                // The cache is cleared on the first evaluation in each frame, so zone readiness is
                // re-read.
                if (evaluatedFrame != Time.frameCount)
                {
                    ((IDictionary)bountyReady.GetValue(__instance)).Clear();
                    evaluatedFrame = Time.frameCount;
                }
                return bountyCandidate.Invoke(__instance,
                    new object[] { point, bounty.Biome, water, surface, buffer });
            }

            // A candidate may not score a higher tier than the controller's selected one.
            var originalTier = Convert.ToInt32(bountySelectedTier.GetValue(__instance));
            var sameArea = SameArea(center);
            PointCheck check = (ref Vector3 point) =>
            {
                if (!sameArea(ref point)) return false;
                var candidate = Evaluate(point);
                if (!(bool)bountyUsable.GetValue(candidate) ||
                    Convert.ToInt32(bountyTier.GetValue(candidate)) > originalTier)
                    return false;
                // On land, the candidate's evaluated position replaces the point.
                if (!water) point = (Vector3)bountyPosition.GetValue(candidate);
                return true;
            };

            // Targets appear within a fifth of the treasure map's area radius,
            // at most four metres from the spawn point.
            __state = Enter(new Scope
            {
                Center = center, Radius = Mathf.Clamp(MinimapController.AreaRadius * 0.19999999f, 0, 4), Check = check,
                Description = "bounty encounter", AppearAtOnce = true
            });
        }
    }
}
