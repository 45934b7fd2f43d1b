/*
 * Holds a newly spawned creature frozen, non-colliding and unrendered from Begin until LateUpdate
 * sees either a ten-second deadline or FreshCreatureSpawns.Sized report it ready, then hands it to
 * FreshCreatureSpawns.Finish. The Rigidbody settings and each renderer's own forceRenderingOff
 * flag are saved and then written back once by Restore, whichever of Release, Cancel or OnDestroy
 * comes first.
 */
using UnityEngine;

namespace EpicLootProgressionFix;

// Freshly loaded creatures can momentarily stay at their spawn elevation
// while Unity applies transform, riglet, collider and Rigidbody state.
// Keep their long-standing asset and multiplayer owner alive but temporarily
// locked, invisible and non-colliding until that state has been rebuilt.
internal sealed class FreshCreaturePresentation : MonoBehaviour
{
    private Character character;
    private Rigidbody body;
    private RigidbodyConstraints constraints;
    private bool collisions;
    private bool released;
    private float releaseAt;

    internal void Begin(Character creature)
    {
        character = creature;
        // Deadline example: Begin at Time.time 42 gives releaseAt 52, so LateUpdate takes the
        // timeout path on the first frame at or after 52.
        releaseAt = Time.time + 10f;
        body = GetComponent<Rigidbody>();
        if (body)
        {
            constraints = body.constraints;
            collisions = body.detectCollisions;
            body.constraints = RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePosition;
            body.detectCollisions = false;
        }
        HideRenderers();
    }

    private void LateUpdate()
    {
        if (released)
            return;
        if (Time.time >= releaseAt)
            FreshCreatureSpawns.Finish(character, true);
        else if (FreshCreatureSpawns.Sized(character))
            FreshCreatureSpawns.Finish(character, false);
        // Rehiding every frame catches renderers added under the visual after Begin, while the
        // dictionary keeps the flag recorded at each renderer's first sighting.
        if (!released)
            HideRenderers();
    }

    /// <summary>
    /// One buffer shared by every instance; the list overload of GetComponentsInChildren refills it
    /// on each call instead of allocating a new array.
    /// </summary>
    private static readonly System.Collections.Generic.List<Renderer> Found = new();
    private readonly System.Collections.Generic.Dictionary<Renderer, bool> renderers = new();

    private void HideRenderers()
    {
        character.GetVisual().GetComponentsInChildren(true, Found);
        foreach (Renderer renderer in Found)
        {
            // Remember externally disabled renderers so release cannot
            // resurrect hidden details or ordinary spit decals.
            if (!renderers.ContainsKey(renderer))
                renderers.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
    }

    internal void Release()
    {
        Restore();
        FreshCreatureSpawns.RestoreVisibility(character);
        Destroy(this);
    }

    internal void Cancel()
    {
        Restore();
        Destroy(this);
    }

    private void Restore()
    {
        if (released)
            return;
        released = true;
        if (body)
        {
            body.constraints = constraints;
            body.detectCollisions = collisions;
        }
        foreach (var entry in renderers)
            if (entry.Key)
                entry.Key.forceRenderingOff = entry.Value;
    }

    private void OnDestroy()
    {
        Restore();
        // Also runs after Release and Cancel, where Restore is already a no-op;
        // FreshCreatureSpawns.Forget is reached only from here.
        if (character != null)
            FreshCreatureSpawns.Forget(character);
    }
}
