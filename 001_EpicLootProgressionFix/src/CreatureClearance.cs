/*
 * Measures how much room a creature's body takes up against terrain and buildings, and caches the
 * result per creature. MeasureShape builds a numeric key from the root scale, the rigidbody masks
 * and every collider's state, transform chain and geometry. When the key matches the previous one,
 * it returns the cached Size. Otherwise Measure walks the colliders and keeps those attached to
 * the creature's rigidbody that can touch an environment layer. It folds each one's spheres,
 * corners or vertices into radius, half-width and vertical extent relative to the creature's
 * position. Collider lists are refreshed at most every quarter second, and readable mesh vertices
 * are cached per mesh.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix
{
    internal static class CreatureClearance
    {
        /// <summary>
        /// Per-creature cache entries; the table holds its keys weakly, so an entry goes away with
        /// its Character without any explicit removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, Body> Bodies = new ConditionalWeakTable<Character, Body>();
        /// <summary>
        /// Vertex arrays of readable collision meshes, read once per Mesh and reused by every
        /// creature that shares it.
        /// </summary>
        private static readonly ConditionalWeakTable<Mesh, Vertices> Meshes = new ConditionalWeakTable<Mesh, Vertices>();

        /// <summary>
        /// Layers a collider must be able to touch to count as a body part. NameToLayer gives -1
        /// for a name the project lacks, and Obstructs skips such entries.
        /// </summary>
        private static readonly int[] EnvironmentLayers =
        {
            LayerMask.NameToLayer("terrain"),
            LayerMask.NameToLayer("Default"),
            LayerMask.NameToLayer("static_solid"),
            LayerMask.NameToLayer("piece"),
            LayerMask.NameToLayer("piece_nonsolid"),
            LayerMask.NameToLayer("vehicle"),
        };
        /// <summary>
        /// Extent of a creature relative to its transform position: Radius is the farthest
        /// horizontal reach, HalfWidth the reach along the sideways axis, and Bottom and Top the
        /// vertical span. Bounds is in world space, and Valid is set once any point has been
        /// included.
        /// </summary>
        internal struct Size
        {
            internal float Radius, HalfWidth, Bottom, Top;
            internal Bounds Bounds;
            internal bool Valid;
            internal float Height => Top - Bottom;
        }

        /// <summary>
        /// Cached state for one creature. ShapeKey describes the colliders that produced Shape;
        /// NextKey is a scratch list that swaps with ShapeKey, so keys are rebuilt without
        /// allocating.
        /// </summary>
        private sealed class Body
        {
            internal float RefreshAt;
            internal Size Shape;
            internal bool Shaped;
            internal readonly List<Collider> Colliders = new List<Collider>();
            internal List<double> ShapeKey = new List<double>();
            internal List<double> NextKey = new List<double>();
            internal Vector3 ShapeOrigin;
            internal Quaternion ShapePose;
        }

        private sealed class Vertices
        {
            internal Vector3[] Points;
        }

        /// <summary>
        /// Largest allowed magnitude of the rotation's x and z quaternion parts, so only rotation
        /// about the vertical axis keeps a cached shape.
        /// </summary>
        private const float MaxLean = 1.0e-5f;
        /// <summary>
        /// Clearing KeepingShapes makes every MeasureShape call measure afresh. The counters tally
        /// cache hits, fresh measurements, and measurements made without a usable key.
        /// </summary>
        internal static bool KeepingShapes = true;
        internal static long ShapesKept, ShapesMeasured, ShapesUnkept;

        /// <summary>
        /// Returns the cached list of the creature's colliders, including those on inactive
        /// objects. The list is refilled when refresh is asked for or a quarter second of game time
        /// has passed. The list itself is the cache, so callers see it change on the next refill
        /// and must not modify it.
        /// </summary>
        internal static List<Collider> Colliders(Character character, bool refresh = false)
        {
            Body body = Bodies.GetOrCreateValue(character);
            if (refresh || Time.time >= body.RefreshAt)
            {
                body.RefreshAt = Time.time + 0.25f;
                character.GetComponentsInChildren<Collider>(true, body.Colliders);
            }
            return body.Colliders;
        }

        // Returns whether a pair can contact, and whether either side decides it outright.
        // Include or exclude masks decide a side, falling back to the engine default when
        // neither declares a constraint.
        internal static (bool Contacts, bool Decides) LayerContact(Collider collider, Rigidbody body, int otherLayer, bool defaultContact)
        {
            // The masks of the collider and its rigidbody are merged, so a layer listed on either
            // one applies to the pair.
            int include = collider.includeLayers.value | (body ? body.includeLayers.value : 0);
            int exclude = collider.excludeLayers.value | (body ? body.excludeLayers.value : 0);
            int selected = 1 << otherLayer;
            // Example: with defaultContact false, include holding bit 8 and exclude empty,
            // otherLayer 8 gives (true, true) and otherLayer 9 gives (false, true). With both
            // masks empty, the engine default decides and Decides is false.
            return ((defaultContact || (include & selected) != 0) && (exclude & selected) == 0,
                (include | exclude) != 0);
        }

        /// <summary>
        /// Resolves whether two colliders touch. An explicit per-pair ignore wins, and when both
        /// sides agree that answer stands. When they disagree, a side that declares masks beats one
        /// that does not; after that the higher layerOverridePriority wins, and equal priorities
        /// mean no contact.
        /// </summary>
        internal static bool CanContact(Collider first, Collider second)
        {
            if (Physics.GetIgnoreCollision(first, second)) return false;
            bool defaultContact = !Physics.GetIgnoreLayerCollision(first.gameObject.layer, second.gameObject.layer);
            var firstSide = LayerContact(first, first.attachedRigidbody, second.gameObject.layer, defaultContact);
            var secondSide = LayerContact(second, second.attachedRigidbody, first.gameObject.layer, defaultContact);
            if (firstSide.Contacts == secondSide.Contacts) return firstSide.Contacts;
            if (firstSide.Decides != secondSide.Decides) return firstSide.Decides ? firstSide.Contacts : secondSide.Contacts;
            if (first.layerOverridePriority == second.layerOverridePriority) return false;
            return first.layerOverridePriority > second.layerOverridePriority ? firstSide.Contacts : secondSide.Contacts;
        }

        /// <summary>
        /// True when the collider is a solid, enabled part of body and can touch at least one
        /// environment layer.
        /// </summary>
        internal static bool Obstructs(Collider collider, Rigidbody body)
        {
            if (!body || !collider || !collider.enabled || collider.isTrigger) return false;
            Rigidbody attached = collider.attachedRigidbody;
            // attachedRigidbody reads as null for a collider that is outside a valid scene or
            // inactive in the hierarchy. In that case ownership is found by searching up the
            // parent chain, inactive objects included.
            if (!attached && (!collider.gameObject.scene.IsValid() || !collider.gameObject.activeInHierarchy))
                attached = collider.GetComponentInParent<Rigidbody>(true);
            if (attached != body) return false;
            // A part below an inactive child confines nothing.
            for (Transform o = body.transform, attachmentChain = collider.transform;
                 attachmentChain && attachmentChain != o; attachmentChain = attachmentChain.parent)
                if (!attachmentChain.gameObject.activeSelf) return false;
            // The engine's layer-collision matrix gives the default, and the collider's and body's
            // own masks may override it per layer.
            foreach (int layer in EnvironmentLayers)
                if (layer >= 0 && LayerContact(collider, body, layer,
                    !Physics.GetIgnoreLayerCollision(collider.gameObject.layer, layer)).Contacts)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the creature's Size, reusing the last measurement when the freshly built key
        /// equals the one it was measured under. When no key can be built, the cache is marked
        /// unshaped, so the next keyable call measures again instead of comparing with an old key.
        /// </summary>
        internal static Size MeasureShape(Character character)
        {
            Body cache = Bodies.GetOrCreateValue(character);
            List<Collider> colliders = Colliders(character);
            List<double> next = cache.NextKey;
            next.Clear();
            if (!Describe(character, colliders, next))
            {
                cache.Shaped = false;
                ShapesUnkept++;
                return Measure(character);
            }
            // A hit under the same rotation returns the stored copy, its Bounds moved with the
            // creature, without swapping lists; next stays as scratch and is cleared on the next call.
            if (cache.Shaped && SameKey(next, cache.ShapeKey) && character.transform.rotation.Equals(cache.ShapePose))
            {
                ShapesKept++;
                Size kept = cache.Shape;
                kept.Bounds.center += character.transform.position - cache.ShapeOrigin;
                return kept;
            }
            // Swaps the buffers: the new key becomes current and the old one becomes the scratch
            // list.
            cache.NextKey = cache.ShapeKey;
            cache.ShapeKey = next;
            cache.Shape = Measure(character);
            cache.ShapeOrigin = character.transform.position;
            cache.ShapePose = character.transform.rotation;
            cache.Shaped = true;
            ShapesMeasured++;
            return cache.Shape;
        }

        // Records every scene-observable property that can alter the shape this class
        // computes, so that equal keys prove an equal result.
        private static bool Describe(Character character, List<Collider> colliders, List<double> key)
        {
            // Returning false means no key, and MeasureShape then measures directly.
            if (!KeepingShapes) return false;
            Transform root = character.transform;
            // A parented root's world scale and rotation depend on transforms the key does not
            // record.
            if (root.parent) return false;
            Quaternion pose = root.rotation;
            // Small x and z parts mean the rotation is a yaw only. Turning about the vertical axis
            // leaves Radius, Bottom, Top and HalfWidth relative to the creature unchanged, so the
            // yaw itself is not part of the key.
            if (Mathf.Abs(pose.x) > MaxLean || Mathf.Abs(pose.z) > MaxLean) return false;
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (!body) return false;
            // Root scale, the body's own masks and the collider count come first, so keys for
            // different collider lists diverge early.
            Add(key, root.localScale);
            key.Add(body.includeLayers.value);
            key.Add(body.excludeLayers.value);
            key.Add(colliders.Count);
            foreach (Collider collider in colliders)
            {
                // Obstructs skips such colliders, so only a marker is recorded.
                if (!collider || !collider.enabled || collider.isTrigger)
                {
                    // These can never obstruct this body.
                    key.Add(-1);
                    continue;
                }
                Rigidbody attached = collider.attachedRigidbody;
                // Recorded because Obstructs keeps only colliders whose rigidbody is the
                // creature's own; 0 stands for none.
                key.Add(attached ? attached.GetInstanceID() : 0);
                // Activity, layer, masks and priority feed the attachment and layer checks in
                // Obstructs.
                key.Add(collider.gameObject.activeInHierarchy ? 1 : 0);
                key.Add(collider.gameObject.layer);
                key.Add(collider.includeLayers.value);
                key.Add(collider.excludeLayers.value);
                key.Add(collider.layerOverridePriority);
                // A part obstructs only while the entire path from it to the root is active.
                bool attachedPath = true;
                for (Transform t = collider.transform; t && t != root; t = t.parent)
                    if (!t.gameObject.activeSelf) { attachedPath = false; break; }
                // -2 marks a part cut off by an inactive ancestor, matching the check in
                // Obstructs, and its geometry is not recorded.
                if (!attachedPath) { key.Add(-2); continue; }
                // Every local transform between the collider and the root is recorded, so a moved,
                // turned or rescaled joint changes the key.
                for (Transform t = collider.transform; t && t != root; t = t.parent)
                {
                    Add(key, t.localPosition);
                    Quaternion rotation = t.localRotation;
                    key.Add(rotation.x); key.Add(rotation.y); key.Add(rotation.z); key.Add(rotation.w);
                    Add(key, t.localScale);
                }
                // Each shape kind gets its own tag, 1 to 4, before its parameters, so different
                // kinds with equal numbers do not produce the same key.
                if (collider is CapsuleCollider capsule)
                {
                    key.Add(1); key.Add(capsule.radius); key.Add(capsule.height);
                    key.Add(capsule.direction); Add(key, capsule.center);
                }
                else if (collider is SphereCollider sphere)
                {
                    key.Add(2); key.Add(sphere.radius); Add(key, sphere.center);
                }
                else if (collider is BoxCollider box)
                {
                    key.Add(3); Add(key, box.center); Add(key, box.size);
                }
                else if (collider is MeshCollider mesh && mesh.sharedMesh)
                {
                    // A mesh is identified by instance only; its vertices are read from the Meshes
                    // cache during measurement.
                    key.Add(4); key.Add(mesh.sharedMesh.GetInstanceID());
                }
                else
                {
                    // Unknown geometry is measured every time.
                    return false;
                }
            }
            return true;
        }

        private static void Add(List<double> key, Vector3 value)
        {
            key.Add(value.x); key.Add(value.y); key.Add(value.z);
        }

        // Exact equality of every recorded value.
        private static bool SameKey(List<double> a, List<double> b)
        {
            // Values are compared with Equals, under which NaN equals NaN, so a NaN in a key does
            // not by itself force remeasurement.
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (!a[i].Equals(b[i])) return false;
            return true;
        }

        /// <summary>
        /// Walks the obstructing colliders and folds each one into a Size relative to the
        /// creature's position. Bottom starts at positive infinity and Top at negative infinity, so
        /// the first included point sets both; if nothing obstructs, Valid stays false and these
        /// infinities remain.
        /// </summary>
        internal static Size Measure(Character character, bool refresh = false)
        {
            Size result = new Size { Bottom = float.PositiveInfinity, Top = float.NegativeInfinity };
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (!body) return result;
            Vector3 origin = character.transform.position;
            Vector3 forward = character.transform.forward;
            forward.y = 0f;
            // lateral is the horizontal unit vector perpendicular to the facing, so facing +z
            // gives +x. When the forward vector is nearly vertical, the world x axis is used
            // instead.
            Vector3 lateral = forward.sqrMagnitude > 0.000001f ? Vector3.Cross(Vector3.up, forward.normalized) : Vector3.right;
            foreach (Collider collider in Colliders(character, refresh))
            {
                if (!Obstructs(collider, body)) continue;
                if (collider is CapsuleCollider capsule)
                {
                    // Absolute scale, so a mirrored axis still gives positive lengths.
                    Vector3 scale = Abs(capsule.transform.lossyScale);
                    Vector3 axis = capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward;
                    float along = capsule.direction == 0 ? scale.x : capsule.direction == 1 ? scale.y : scale.z;
                    // The radius grows with the larger of the two scales across the axis, and the
                    // straight segment is the scaled height minus both caps, clamped at zero.
                    // Example: radius 0.5, height 2, direction 1 and unit scale give end centres
                    // 0.5 above and below the centre, each a 0.5 sphere, so the capsule spans 1
                    // each way.
                    float across = capsule.direction == 0 ? Mathf.Max(scale.y, scale.z) : capsule.direction == 1 ? Mathf.Max(scale.x, scale.z) : Mathf.Max(scale.x, scale.y);
                    float radius = capsule.radius * across;
                    Vector3 half = capsule.transform.TransformDirection(axis).normalized * Mathf.Max(0f, capsule.height * along * 0.5f - radius);
                    Vector3 center = capsule.transform.TransformPoint(capsule.center);
                    // The capsule is folded in as the two spheres at its segment ends.
                    Include(ref result, origin, center - half, radius, lateral);
                    Include(ref result, origin, center + half, radius, lateral);
                }
                else if (collider is SphereCollider sphere)
                {
                    Vector3 scale = Abs(sphere.transform.lossyScale);
                    // A sphere under uneven scale is treated as a sphere with its largest scaled
                    // radius.
                    Include(ref result, origin, sphere.transform.TransformPoint(sphere.center), sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)), lateral);
                }
                else if (collider is BoxCollider box)
                {
                    IncludeBox(ref result, origin, box.transform.localToWorldMatrix, new Bounds(box.center, box.size), lateral);
                }
                else if (collider is MeshCollider meshCollider && meshCollider.sharedMesh)
                {
                    // A collision mesh without CPU access still has a local bound.
                    Matrix4x4 matrix = meshCollider.transform.localToWorldMatrix;
                    if (!meshCollider.sharedMesh.isReadable)
                    {
                        // Without vertex access, the eight corners of the mesh's local bounds are
                        // used.
                        IncludeBox(ref result, origin, matrix, meshCollider.sharedMesh.bounds, lateral);
                        continue;
                    }
                    // Readable vertices are copied once per mesh, and every one is included as a
                    // point.
                    Vector3[] points = Meshes.GetValue(meshCollider.sharedMesh, source => new Vertices { Points = source.vertices }).Points;
                    foreach (Vector3 point in points)
                        Include(ref result, origin, matrix.MultiplyPoint3x4(point), 0f, lateral);
                }
                else
                {
                    // Unknown colliders are accounted by their world AABB.
                    IncludeBox(ref result, origin, Matrix4x4.identity, collider.bounds, lateral);
                }
            }
            return result;
        }

        private static Vector3 Abs(Vector3 value) => new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));

        /// <summary>
        /// Includes the eight corners of a local box after transforming them by matrix. Bits 0, 1
        /// and 2 of i pick the sign per axis, so i = 5 gives (+x, -y, +z).
        /// </summary>
        private static void IncludeBox(ref Size size, Vector3 origin, Matrix4x4 matrix, Bounds bounds, Vector3 lateral)
        {
            for (int i = 0; i < 8; i++)
                Include(ref size, origin, matrix.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))), 0f, lateral);
        }

        /// <summary>
        /// Grows size by a sphere of the given radius at point; a radius of 0 adds a single point.
        /// Radius uses horizontal distance from origin, so height does not enlarge it.
        /// </summary>
        private static void Include(ref Size size, Vector3 origin, Vector3 point, float radius, Vector3 lateral)
        {
            float distance = new Vector2(point.x - origin.x, point.z - origin.z).magnitude + radius;
            size.Radius = Mathf.Max(size.Radius, distance);
            size.HalfWidth = Mathf.Max(size.HalfWidth, Mathf.Abs(Vector3.Dot(point - origin, lateral)) + radius);
            size.Bottom = Mathf.Min(size.Bottom, point.y - origin.y - radius);
            size.Top = Mathf.Max(size.Top, point.y - origin.y + radius);
            Bounds bounds = new Bounds(point, Vector3.one * radius * 2f);
            // The first point sets Bounds outright, because encapsulating into a default Bounds
            // would also take in the world origin.
            if (size.Valid) size.Bounds.Encapsulate(bounds); else { size.Valid = true; size.Bounds = bounds; }
        }
    }
}
