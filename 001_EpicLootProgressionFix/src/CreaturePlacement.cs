/*
 * Decides whether a creature can stand at a position without overlapping anything, and moves it
 * there. Clear and Separate shift the creature's obstructing colliders by the offset to a
 * candidate point and test penetration against the world or against another creature. Floor finds
 * a supporting surface and height, and Candidates supplies points around a centre to try. Move
 * then teleports the owner's creature and resets its motion state. Settle lets a creature that is
 * still overlapping wait without being pushed out by physics.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreaturePlacement
{
    /// <summary>
    /// Penetration up to 0.01 m counts as touching, not overlapping; the same margin widens the
    /// overlap box.
    /// </summary>
    private const float ContactTolerance = 0.01f;
    private const float ReleaseInterval = 0.5f;
    private const float PlacementSurfaceClearance = 0.02f;
    private const int PlacementCorrections = 4;

    private static readonly AccessTools.FieldRef<Character, float> MaximumAltitude =
        AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
    private static readonly AccessTools.FieldRef<Character, float> LastGroundTouch =
        AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
    private static readonly AccessTools.FieldRef<Character, Vector3> LastPosition =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lastPos");
    private static readonly AccessTools.FieldRef<Character, Vector3> LazyPosition =
        AccessTools.FieldRefAccess<Character, Vector3>("m_lazyPos");
    private static readonly System.Action<Character> ResetGround =
        AccessTools.MethodDelegate<System.Action<Character>>(
            AccessTools.Method(typeof(Character), "ResetGroundContact"));

    /// <summary>
    /// Returns false with the first collider penetrated beyond tolerance. With no valid shape or no
    /// Rigidbody there is nothing to test, and it returns true.
    /// </summary>
    internal static bool Clear(Character character, Vector3 position, out Collider obstacle)
    {
        obstacle = null;
        var body = character.GetComponent<Rigidbody>();
        var shape = CreatureClearance.Measure(character, false);
        if (!shape.Valid || !body)
            return true;
        var delta = position - character.transform.position;
        // Broad-phase filter over all layers, ignoring triggers; ComputePenetration below decides
        // actual overlap.
        var nearby = Physics.OverlapBox(
            shape.Bounds.center + delta,
            shape.Bounds.extents + Vector3.one * ContactTolerance, Quaternion.identity,
            ~0, QueryTriggerInteraction.Ignore);
        foreach (var mine in CreatureClearance.Colliders(character, false))
        {
            if (!CreatureClearance.Obstructs(mine, body))
                continue;
            foreach (var other in nearby)
            {
                // Skips the creature's own parts, colliders on its own body, bodies with
                // collisions off, and pairs CanContact rejects.
                if (!other || !other.enabled || other.transform.IsChildOf(character.transform))
                    continue;
                if (other.attachedRigidbody == body ||
                    other.attachedRigidbody && !other.attachedRigidbody.detectCollisions ||
                    !CreatureClearance.CanContact(mine, other))
                    continue;
                if (Physics.ComputePenetration(mine,
                        mine.transform.position + delta, mine.transform.rotation,
                        other, other.transform.position, other.transform.rotation,
                        out _, out float depth) && depth > ContactTolerance)
                {
                    obstacle = other;
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Zero depenetration velocity stops physics from pushing the creature out of an overlap;
    /// Release restores the stored value once the spot is clear.
    /// </summary>
    internal static void Settle(Character character)
    {
        var body = character.GetComponent<Rigidbody>();
        if (!body)
            return;
        float separation = body.maxDepenetrationVelocity;
        body.maxDepenetrationVelocity = 0f;
        character.StartCoroutine(Release(character, body, separation));
    }

    /// <summary>
    /// Polls every 0.5 s. The loop also ends if the character is destroyed, and the value is
    /// restored only while the body still exists.
    /// </summary>
    private static System.Collections.IEnumerator Release(
        Character character, Rigidbody body, float separation)
    {
        var wait = new WaitForSeconds(ReleaseInterval);
        while (character && !Clear(character, character.transform.position, out _))
            yield return wait;
        if (body)
            body.maxDepenetrationVelocity = separation;
    }

    /// <summary>
    /// Pairwise form of Clear for two creatures at hypothetical positions, with no broad-phase
    /// query.
    /// </summary>
    internal static bool Separate(
        Character first, Vector3 firstPosition, Character second, Vector3 secondPosition)
    {
        var firstBody = first.GetComponent<Rigidbody>();
        var secondBody = second.GetComponent<Rigidbody>();
        var firstDelta = firstPosition - first.transform.position;
        var secondDelta = secondPosition - second.transform.position;
        foreach (var mine in CreatureClearance.Colliders(first, false))
        {
            if (!CreatureClearance.Obstructs(mine, firstBody))
                continue;
            foreach (var other in CreatureClearance.Colliders(second, false))
            {
                if (!CreatureClearance.Obstructs(other, secondBody) ||
                    !CreatureClearance.CanContact(mine, other))
                    continue;
                if (Physics.ComputePenetration(
                        mine, mine.transform.position + firstDelta, mine.transform.rotation,
                        other, other.transform.position + secondDelta, other.transform.rotation,
                        out _, out float depth) && depth > ContactTolerance)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A surface can carry the creature only if it belongs to no Character, its body (if any)
    /// collides, and one obstructing collider can contact it.
    /// </summary>
    internal static bool CanSupport(Character character, Collider surface) =>
        surface && !surface.GetComponentInParent<Character>() &&
        (!surface.attachedRigidbody || surface.attachedRigidbody.detectCollisions) &&
        CreatureClearance.Colliders(character, false).Any(mine =>
            CreatureClearance.Obstructs(mine, character.GetComponent<Rigidbody>()) &&
            CreatureClearance.CanContact(mine, surface));

    private static readonly int GroundMask = LayerMask.GetMask(
        "terrain", "Default", "static_solid", "piece", "piece_nonsolid", "vehicle");

    /// <summary>
    /// Returns false when the shape is invalid, no surface qualifies, or the lift needed against
    /// the chosen surface is sideways or too large.
    /// </summary>
    internal static bool Floor(
        Character character, Vector3 point, float floorLevel, float offset,
        out Vector3 position, float rise = 0.25f)
    {
        position = point;
        var shape = CreatureClearance.Measure(character, false);
        if (!shape.Valid)
            return false;

        // The ray spans floorLevel + 1 down to floorLevel - 2; the hit nearest floorLevel wins.
        var hits = Physics.RaycastAll(
            new Vector3(point.x, floorLevel + 1f, point.z), Vector3.down, 3f, GroundMask,
            QueryTriggerInteraction.Ignore);
        bool found = false;
        float nearest = float.PositiveInfinity;
        float top = 0f;
        Collider supportCollider = null;
        foreach (var hit in hits)
        {
            if (!CanSupport(character, hit.collider))
                continue;
            // Rejects slopes steeper than normal.y 0.25 and surfaces more than rise above
            // floorLevel.
            if (hit.normal.y < 0.25f || hit.point.y > floorLevel + rise)
                continue;
            float distance = Mathf.Abs(hit.point.y - floorLevel);
            if (distance >= nearest)
                continue;
            nearest = distance;
            top = hit.point.y;
            supportCollider = hit.collider;
            found = true;
        }
        if (!found)
            return false;

        // Example: top 5.0, Bottom 0.3, offset 0 gives 5.0 - 0.3 + 0.02 = 4.72.
        position.y = top - shape.Bottom + Mathf.Max(PlacementSurfaceClearance, offset);

        var body = character.GetComponent<Rigidbody>();
        float support = position.y;
        for (int attempt = 0; attempt < PlacementCorrections; attempt++)
        {
            float correction = 0f;
            var delta = position - character.transform.position;
            foreach (var mine in CreatureClearance.Colliders(character, false))
            {
                if (!CreatureClearance.Obstructs(mine, body))
                    continue;
                if (!Physics.ComputePenetration(
                        mine, mine.transform.position + delta, mine.transform.rotation,
                        supportCollider, supportCollider.transform.position,
                        supportCollider.transform.rotation,
                        out var direction, out float depth) || depth <= ContactTolerance)
                    continue;
                // A mostly sideways push cannot be resolved by lifting.
                if (direction.y < 0.25f)
                    return false;
                // Vertical lift that clears depth along a slanted push: depth 0.1 with direction.y
                // 0.5 needs 0.2 + 0.01 = 0.21.
                correction = Mathf.Max(correction, depth / direction.y + ContactTolerance);
            }
            if (correction == 0f)
                return true;
            position.y += correction;
            // Total lift is capped at the larger of 0.5 m and twice shape.Radius.
            if (position.y - support > Mathf.Max(0.5f, shape.Radius * 2f))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Yields center, then three rings of 8 points at radius/3, 2radius/3 and radius, giving 25
    /// points in all. Even rings are turned 22.5 degrees to fall between neighbours. With radius
    /// &lt;= 0, only center is yielded.
    /// </summary>
    internal static IEnumerable<Vector3> Candidates(Vector3 center, float radius)
    {
        yield return center;
        if (radius <= 0f)
            yield break;
        for (int ring = 1; ring <= 3; ring++)
        {
            for (int direction = 0; direction < 8; direction++)
                yield return center +
                             Quaternion.Euler(0f, direction * 45f + (ring % 2 == 0 ? 22.5f : 0f), 0f) *
                             Vector3.forward * (radius * ring / 3f);
        }
    }

    /// <summary>
    /// Only the owner with a valid view moves the creature, and a Rigidbody is assumed. Altitude,
    /// velocity, last and lazy positions are reset to the new point along with transform, body and
    /// ZDO.
    /// </summary>
    internal static void Move(Character character, Vector3 position)
    {
        var view = GameFields.CharacterView.Invoke(character);
        if (!view || !view.IsValid() || !view.IsOwner())
            return;
        var body = character.GetComponent<Rigidbody>();
        character.transform.position = body.position = position;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        view.GetZDO().SetPosition(position);
        MaximumAltitude.Invoke(character) = position.y;
        GameFields.CurrentVelocity.Invoke(character) = Vector3.zero;
        LastPosition.Invoke(character) = LazyPosition.Invoke(character) = position;
        ResetGround.Invoke(character);
        LastGroundTouch.Invoke(character) = 1f;
    }
}
