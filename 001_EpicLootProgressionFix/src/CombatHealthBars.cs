/*
 * Keeps enemy health bars up for monsters that are hunting the local player and can actually be
 * seen, and re-shows the bar of a passive creature the player is centring on. Before each EnemyHud
 * update, Prefix hands the hud dictionary to Visit, which is closed at runtime over the game's
 * private HudData type. Visit sets each bar's hover timer before the original update runs. Whether
 * a monster targets the player is read from a ZDO key that CombatTargets writes whenever a BaseAI
 * sets its target. Sight checks cast rays from the camera and cache, per collider id, whether each
 * collider counts as an obstruction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Patching UpdateHuds means Prefix runs before the game's per-frame bar logic and Postfix runs
    /// after it.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    static class CombatHealthBars
    {
        /// <summary>
        /// HudData is a private nested type, so its fields are reached through untyped field
        /// references. HoverTimer reads and writes the per-bar hover countdown.
        /// </summary>
        static readonly AccessTools.FieldRef<object, float> HoverTimer =
            AccessTools.FieldRefAccess<float>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_hoverTimer");

        /// <summary>
        /// Returns the bar's UI object, which Postfix moves and activates.
        /// </summary>
        static readonly AccessTools.FieldRef<object, GameObject> Display =
            AccessTools.FieldRefAccess<GameObject>(AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");

        /// <summary>
        /// Only colliders on these layers can hide a monster; the raycasts below also ignore
        /// triggers.
        /// </summary>
        static readonly int ObstructionMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
        /// <summary>
        /// Shared hit buffer. It doubles whenever a cast fills it and never shrinks.
        /// </summary>
        static RaycastHit[] obstructionHits = new RaycastHit[32];
        /// <summary>
        /// Calls the game's private TestShow through a bound delegate, so no reflection happens per
        /// call.
        /// </summary>
        static readonly System.Func<EnemyHud, Character, bool, bool> TestShow =
            AccessTools.MethodDelegate<System.Func<EnemyHud, Character, bool, bool>>(
                AccessTools.Method(typeof(EnemyHud), "TestShow"));
        /// <summary>
        /// Visit is generic so it can cast the dictionary to Dictionary&lt;Character, HudData&gt;.
        /// MakeGenericMethod closes it over the private type once, and the delegate hides that type
        /// again from Prefix.
        /// </summary>
        static readonly Action<EnemyHud, Player, Sadle, Vector3, IDictionary> VisitBars =
            AccessTools.MethodDelegate<Action<EnemyHud, Player, Sadle, Vector3, IDictionary>>(
                AccessTools.Method(typeof(CombatHealthBars), "Visit").MakeGenericMethod(
                    AccessTools.Inner(typeof(EnemyHud), "HudData")));

        /// <summary>
        /// Returns true when any blocking collider lies on the segment from origin to destination.
        /// Hit order doesn't matter, because a single blocking hit decides the result.
        /// </summary>
        static bool Obstructed(Vector3 origin, Vector3 destination)
        {
            var ray = destination - origin;
            int count = Physics.RaycastNonAlloc(origin, ray, obstructionHits, ray.magnitude,
                ObstructionMask, QueryTriggerInteraction.Ignore);
            // A full buffer may mean some hits were dropped, so the cast is repeated with a larger
            // buffer until fewer hits than its length come back. For example, 32 hits in a 32-slot
            // array triggers a recast into 64 slots.
            while (count == obstructionHits.Length)
            {
                Array.Resize(ref obstructionHits, obstructionHits.Length * 2);
                count = Physics.RaycastNonAlloc(origin, ray, obstructionHits, ray.magnitude,
                    ObstructionMask, QueryTriggerInteraction.Ignore);
            }
            for (int index = 0; index < count; index++)
            {
                // A cached verdict is reused by collider instance id; a collider not seen before
                // is classified once and stored.
                if (BlockingColliders.TryGetValue(obstructionHits[index].colliderInstanceID, out var blocks)
                    ? blocks : Blocks(obstructionHits[index].collider))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps collider instance ids to the blocking verdict that Blocks computed.
        /// </summary>
        static readonly Dictionary<int, bool> BlockingColliders = new Dictionary<int, bool>();

        /// <summary>
        /// Terrain always blocks. Building pieces, plants and pickables never block. A destructible
        /// flagged as a tree doesn't block, and anything else does, including colliders with no
        /// destructible. The checks run in that order, so the terrain check wins.
        /// </summary>
        static bool Blocks(Collider collider) { var id = collider.GetInstanceID();
            // Clearing the whole cache once it passes 20000 entries keeps its size bounded.
            if (BlockingColliders.Count > 20000) BlockingColliders.Clear();
            bool result;
            if (collider.GetComponentInParent<Heightmap>()) result = true;
            else if (collider.GetComponentInParent<Piece>() || collider.GetComponentInParent<Plant>() || collider.GetComponentInParent<Pickable>()) result = false;
            else { var destructible = collider.GetComponentInParent<IDestructible>(); result = destructible == null || (destructible.GetDestructibleType() & DestructibleType.Tree) == DestructibleType.None; }
            return BlockingColliders[id] = result; }

        /// <summary>
        /// Does nothing without a living player or a main camera. Sight lines are measured from the
        /// camera position rather than the player's body.
        /// </summary>
        static void Prefix(EnemyHud __instance, Player player, Sadle sadle, IDictionary ___m_huds)
        {
            var camera = Utils.GetMainCamera();
            if (!player || player.IsDead() || !camera)
                return;
            VisitBars(__instance, player, sadle, camera.transform.position, ___m_huds);
        }

        /// <summary>
        /// Walks every tracked bar. Revealed creatures and the player's own summons get a zero
        /// timer and skip every other check. Players, bosses, creatures with hidden huds, dead
        /// creatures and fresh spawns are left untouched. So are creatures with no AI, sleeping
        /// ones, and ones that are neither an alerted enemy of the player nor a known animal.
        /// </summary>
        static void Visit<THud>(EnemyHud __instance, Player player, Sadle sadle, Vector3 viewpoint,
            IDictionary bars) where THud : class
        {
            var localPlayerId = player.GetZDOID();
            var hover = player.GetHoverCreature();
            var mountedCreature = sadle ? sadle.GetCharacter() : null;
            foreach (KeyValuePair<Character, THud> reservation in (Dictionary<Character, THud>)bars)
            {
                var character = reservation.Key;
                var hud = reservation.Value;
                if (RecentHitHealthBars.Revealed(character) || RecentHitHealthBars.OwnSummon(character, false))
                {
                    HoverTimer(hud) = 0f;
                    continue;
                }
                if (!character || character.IsPlayer() || character.IsBoss() || character.m_hideHud || character.IsDead() || FreshCreatureSpawns.Waiting(character))
                    continue;
                var baseAi = character.GetBaseAI();
                if (!baseAi || baseAi.IsSleeping() ||
                    !(baseAi.IsAlerted() && BaseAI.IsEnemy(player, character) || CreatureHover.KnownAnimal(character)))
                    continue;
                // A hovered creature that is not the player's mount keeps the game's own timer
                // when TestShow accepts it. This code decides only for creatures that are not
                // hovered or that TestShow rejects.
                var ordinaryHover = character == hover && character != mountedCreature;
                // TestShow also enforces its category-specific distance and screen bounds.
                var regularPath = !ordinaryHover || !TestShow(__instance, character, true);
                if (!regularPath)
                    continue;
                var view = GameFields.CharacterView(character);
                var monster = view.GetZDO();
                // A monster counts as pursuing only when its stored target equals the local
                // player's ZDOID and it is within AttackerHealthBarRange. A local player with no
                // ZDOID is never counted as pursued.
                var pursuing = !localPlayerId.IsNone() && monster != null &&
                               monster.GetZDOID(CombatTargets.TargetKey) == localPlayerId &&
                               Vector3.Distance(player.transform.position, character.transform.position) <=
                               Plugin.AttackerHealthBarRange.Value;
                // Both the eye point and the centre point must be in clear view, so a monster half
                // behind cover keeps no bar. The centre ray is skipped once the eye ray is
                // blocked.
                bool exposed = pursuing && !Obstructed(viewpoint, character.GetEyePoint()) &&
                               !Obstructed(viewpoint, character.GetCenterPoint());
                // A visible pursuer gets a zero timer every frame, which keeps its bar shown. Every
                // other candidate is set to the full show duration, which clears any show time left
                // over from earlier frames.
                HoverTimer(hud) = exposed ? 0f : __instance.m_hoverShowDuration;
            }
        }

        // EnemyHud unconditionally hides its ordered bar after the normal visit. Reassert only passive creatures the
        // player intentionally centred; no computed focus means no new UI object and no fake bar segments.
        static void Postfix(Player player, IDictionary ___m_huds)
        {
            var creature = CreatureHover.BodyHover;
            if (!creature)
                return;
            var camera = Utils.GetMainCamera();
            // Bails out while the player uses a doodad controller, when the creature is no longer
            // the game's hover creature, when it is at or beyond the hud's max show distance, or
            // when it has no bar entry yet. The last check guarantees there is a bar object to
            // move.
            if (!player || player.IsDead() || player.GetDoodadController() != null || !camera || creature.IsDead() ||
                creature.IsBoss() || creature.m_hideHud || FreshCreatureSpawns.Waiting(creature) ||
                player.GetHoverCreature() != creature ||
                Vector3.Distance(player.transform.position, creature.transform.position) >=
                EnemyHud.instance.m_maxShowDistance || !___m_huds.Contains(creature))
                return;
            // The bar is pinned to the screen point 2 units in front of the camera and 0.15 above
            // its centre, not over the creature.
            var display = Display(___m_huds[creature]);
            display.transform.position = Utils.WorldToScreenPointScaled(camera,
                camera.transform.position + camera.transform.forward * 2f + camera.transform.up * 0.15f);
            display.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "SetTargetInfo")]
    static class CombatTargets
    {
        /// <summary>
        /// Hashed ZDO field names for the target id. CombatHealthBars reads the same key to test
        /// pursuit.
        /// </summary>
        internal static readonly KeyValuePair<int, int> TargetKey =
            ZDO.GetHashZDOID("valheim.epiclootprogressionfix.combat-target");

        /// <summary>
        /// Copies every target change into the AI's ZDO. Skipping unchanged values avoids a ZDO
        /// write on each call.
        /// </summary>
        static void Postfix(ZNetView ___m_nview, ZDOID targetID)
        {
            var data = ___m_nview.GetZDO();
            if (data.GetZDOID(TargetKey) != targetID)
                data.Set(TargetKey, targetID);
        }
    }
}
