/*
 * Harmony patches that change how creatures touch the ground, how the player targets them, how
 * taming is shown and how creatures grip icy ground. The OnCollisionStay transpiler redirects
 * capsule reads to per-call cached values, reads contacts through the collision and reuses a
 * single collider read; Prefix must clear those caches before each call. CreatureHover's postfix
 * runs Trace from the camera to pick a creature the camera is inside or a known animal along the
 * view ray, and records it in BodyHover. TamingHoverText and DistantTamingHover build the
 * species-named progress text. CreatureIceGrip replaces the ice-shoe field reads in walking and
 * slipping with HasIceGrip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), nameof(Character.OnCollisionStay))]
internal static class CreatureGroundContact
{
    /// <summary>
    /// Per-call caches, cleared by Prefix; once set, the stored value is returned whatever collider
    /// is passed next.
    /// </summary>
    private static bool heightKnown;
    private static bool centerKnown;
    private static float height;
    private static Vector3 center;

    /// <summary>
    /// ContactHeight and CenterOffset take the CapsuleCollider that the replaced getter would have
    /// consumed and return the same type, so the surrounding stack stays valid.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        MethodInfo radius = AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.radius));
        MethodInfo center = AccessTools.PropertyGetter(typeof(CapsuleCollider), nameof(CapsuleCollider.center));
        List<CodeInstruction> code = Transpilers.CallInstead(
            Transpilers.CallInstead(instructions, instruction => instruction.Calls(radius),
                AccessTools.Method(typeof(CreatureGroundContact), nameof(ContactHeight)), 1,
                "The game's ground-contact height check changed."),
            instruction => instruction.Calls(center),
            AccessTools.Method(typeof(CreatureGroundContact), nameof(CenterOffset)), 1,
            "The game's ground-contact center check changed.");
        // Both rewrites match exact instruction shapes and throw rather than patch a loop they do
        // not recognise.
        ReadContactsInPlace(code, generator);
        ReuseHitCollider(code, generator);
        return code;
    }

    /// <summary>
    /// Rewrites the contact loop from indexing the array returned by contacts to reading the
    /// collision directly: the count comes from contactCount, each element from GetContact(index),
    /// and the length check reads the stored count. The guard requires that the array local (local
    /// 0) is loaded exactly twice, once for the element read and once for the length, so no other
    /// use of the array survives the rewrite.
    /// </summary>
    private static void ReadContactsInPlace(List<CodeInstruction> code, ILGenerator generator)
    {
        int loopStart = code.FindIndex(i => i.Calls(AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.contacts))));
        int contactLoad = code.FindIndex(i => i.opcode == OpCodes.Ldelem && Equals(i.operand, typeof(ContactPoint)));
        int loopEnd = code.FindIndex(i => i.opcode == OpCodes.Ldlen);
        if (loopStart < 1 || !code[loopStart - 1].IsLdarg(1) || loopStart + 1 >= code.Count || code[loopStart + 1].opcode != OpCodes.Stloc_0 || contactLoad < loopStart + 4 || code[contactLoad - 2].opcode != OpCodes.Ldloc_0 || !code[contactLoad - 1].IsLdloc() || loopEnd <= contactLoad || code[loopEnd - 1].opcode != OpCodes.Ldloc_0 || code.Count(i => i.opcode == OpCodes.Ldloc_0) != 2)
        {
            throw new InvalidOperationException("The character ground-contact loop changed.");
        }

        // Despite its name, this local holds contactCount, the loop bound, and not the loop index.
        LocalBuilder contactIndex = generator.DeclareLocal(typeof(int));
        code[loopStart].operand = AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.contactCount));
        code[loopStart + 1].opcode = OpCodes.Stloc;
        code[loopStart + 1].operand = contactIndex;
        code[contactLoad - 2].opcode = OpCodes.Ldarg_1;
        code[contactLoad].opcode = OpCodes.Callvirt;
        code[contactLoad].operand = AccessTools.Method(typeof(Collision), nameof(Collision.GetContact));
        code[loopEnd - 1].opcode = OpCodes.Ldloc;
        code[loopEnd - 1].operand = contactIndex;
        // Ldlen is dropped because the loaded local is already the int count; any conversion that
        // follows is a no-op on an int.
        code[loopEnd].opcode = OpCodes.Nop;
    }

    /// <summary>
    /// Expects exactly three ldarg.1; get_collider pairs. The first in instruction order is kept
    /// and stores a copy of its result, and the other two load that copy instead of calling again.
    /// </summary>
    private static void ReuseHitCollider(List<CodeInstruction> code, ILGenerator generator)
    {
        MethodInfo getter = AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.collider));
        List<CodeInstruction> calls = code.Where(i => i.Calls(getter)).ToList();
        if (calls.Count != 3 || calls.Any(call => code.IndexOf(call) < 1 || !code[code.IndexOf(call) - 1].IsLdarg(1)))
        {
            throw new InvalidOperationException("The character ground-contact collider reads changed.");
        }
        LocalBuilder cached = generator.DeclareLocal(typeof(Collider));
        foreach (CodeInstruction call in calls.Skip(1))
        {
            CodeInstruction load = code[code.IndexOf(call) - 1];
            load.opcode = OpCodes.Ldloc;
            load.operand = cached;
            call.opcode = OpCodes.Nop;
            call.operand = null;
        }
        // Dup keeps the original value on the stack for its first use while Stloc fills the cache
        // for the later reads.
        code.InsertRange(code.IndexOf(calls[0]) + 1, new[] { new CodeInstruction(OpCodes.Dup), new CodeInstruction(OpCodes.Stloc, cached) });
    }

    /// <summary>
    /// Runs before each OnCollisionStay, so values cached for one character or call are never
    /// reused in the next.
    /// </summary>
    private static void Prefix()
    {
        heightKnown = centerKnown = false;
    }

    /// <summary>
    /// Result is world-scaled. At a scale of 1 or less it is just radius times scale: radius 0.5 at
    /// scale 0.8 gives 0.4. Above 1 it is at least the local height of the bottom hemisphere's
    /// center (center.y minus half the height plus the radius): radius 0.5, height 2, center.y 1.2
    /// and scale 2 give max(0.5, 0.7) × 2 = 1.4.
    /// </summary>
    private static float ContactHeight(CapsuleCollider collider)
    {
        if (heightKnown) return height;
        float scale = Mathf.Abs(collider.transform.lossyScale.y);
        float result = collider.radius;
        if (scale > 1f)
        {
            result = Mathf.Max(result, collider.center.y - Mathf.Max(0f, collider.height * 0.5f - collider.radius));
        }
        heightKnown = true;
        return height = result * scale;
    }

    /// <summary>
    /// TransformVector applies rotation and scale but not position, so this is a world-space offset
    /// from the transform and not a point.
    /// </summary>
    private static Vector3 CenterOffset(CapsuleCollider collider)
    {
        if (centerKnown) return center;
        centerKnown = true;
        return center = collider.transform.TransformVector(collider.center);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
internal static class CreatureHover
{
    /// <summary>
    /// Creature chosen by the last FindHoverObject postfix, either through the camera being inside
    /// it or as a reachable known animal; cleared at the start of every call.
    /// </summary>
    internal static Character BodyHover;
    private static readonly AccessTools.FieldRef<Player, float> InteractionDistance = AccessTools.FieldRefAccess<Player, float>("m_maxInteractDistance");
    private static readonly int CreatureMask = LayerMask.GetMask("character", "character_net", "character_ghost");
    /// <summary>
    /// Shared non-alloc buffers; Trace doubles them whenever a query fills them completely.
    /// </summary>
    private static Collider[] overlapping = new Collider[16];
    private static RaycastHit[] rayHits = new RaycastHit[32];

    internal struct CreatureRay
    {
        internal Character Creature;
        internal Vector3 Contact;
        /// <summary>
        /// True only when the trace origin lies within one of the creature's colliders.
        /// </summary>
        internal bool Inside;
    }

    /// <summary>
    /// An unset tame-time value reads as the full taming time, so taming has started only once the
    /// stored value drops below it; an invalid view counts as not started.
    /// </summary>
    internal static bool StartedTaming(Tameable animal)
    {
        ZNetView view = animal.GetComponent<ZNetView>();
        return view && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, animal.m_tamingTime) < animal.m_tamingTime;
    }

    internal static bool KnownAnimal(Character character)
    {
        Tameable animal = character.GetComponent<Tameable>();
        return animal && (character.IsTamed() || StartedTaming(animal));
    }

    internal static bool Available(Character character)
    {
        return character && !character.IsPlayer() && !character.IsDead() && character.GetHealth() > 0f &&
            !FreshCreatureSpawns.Waiting(character) &&
            (!character.GetBaseAI() || !character.GetBaseAI().IsSleeping());
    }

    /// <summary>
    /// The tiny overlap sphere only gathers creature-layer colliders near the origin. A collider
    /// counts as containing the origin when ClosestPoint returns the origin itself, and the one
    /// nearest the eye wins. Only when none contains the origin, and castRay is set, is a ray cast
    /// against the full interact mask; hits on the player's own colliders are skipped. The returned
    /// Creature can be null when the ray hits a non-character.
    /// </summary>
    internal static CreatureRay Trace(Player player, Vector3 origin, Vector3 direction, float distanceLimit, bool tamedOnlyInside, bool castRay = true)
    {
        Vector3 eye = player.GetEyePoint();
        int mask = GameFields.InteractMask(player);
        int count = Physics.OverlapSphereNonAlloc(origin, 0.001f, overlapping, mask & CreatureMask, QueryTriggerInteraction.Ignore);
        // A full buffer may mean results were cut off, so the query is repeated with double the
        // room until it comes back short.
        while (count == overlapping.Length)
        {
            Array.Resize(ref overlapping, overlapping.Length * 2);
            count = Physics.OverlapSphereNonAlloc(origin, 0.001f, overlapping, mask & CreatureMask, QueryTriggerInteraction.Ignore);
        }
        CreatureRay result = default;
        float bestDistance = float.PositiveInfinity;
        for (int i = 0; i < count; i++)
        {
            Collider collider = overlapping[i];
            Character creature = collider.GetComponentInParent<Character>();
            // With tamedOnlyInside, only available creatures carrying a Tameable can be picked
            // from inside.
            if (!creature || creature == player || tamedOnlyInside && !(Available(creature) && creature.GetComponent<Tameable>())) continue;
            // Unity's ClosestPoint only supports these collider shapes, so any other shape is
            // skipped.
            if (!Measurable(collider)) continue;
            Vector3 closest = collider.ClosestPoint(origin) - origin;
            // Allows a gap of up to 0.0001 units, the square root of this squared limit.
            if (closest.sqrMagnitude > 0.00000001f) continue;
            Vector3 point = collider.ClosestPoint(eye);
            Vector3 eyeDistance = point - eye;
            float distance = eyeDistance.sqrMagnitude;
            if (distance >= bestDistance) continue;
            bestDistance = distance;
            result = new CreatureRay { Creature = creature, Contact = point, Inside = true };
        }
        if (result.Inside || !castRay) return result;

        if (!Physics.Raycast(new Ray(origin, direction), out RaycastHit hit, distanceLimit, mask))
            return default;

        if (hit.collider.GetComponentInParent<Player>() != player)
        {
            return Hit(hit, eye);
        }

        // The first hit belonged to the player, so every hit is gathered and the nearest one that
        // is not the player is chosen.
        count = Physics.RaycastNonAlloc(new Ray(origin, direction), rayHits, distanceLimit, mask);
        while (count == rayHits.Length)
        {
            Array.Resize(ref rayHits, rayHits.Length * 2);
            count = Physics.RaycastNonAlloc(new Ray(origin, direction), rayHits, distanceLimit, mask);
        }
        RaycastHit otherHit = default;
        while (true)
        {
            int nearest = -1;
            // bestDistance is still infinite here, because any inside match would already have
            // returned.
            float nearestDistance = bestDistance;
            for (int index = 0; index < count; index++)
            {
                if (rayHits[index].distance >= nearestDistance) continue;
                nearest = index;
                nearestDistance = rayHits[index].distance;
            }
            if (nearest < 0) break;

            Collider collider = rayHits[nearest].collider;
            if (collider.GetComponentInParent<Player>() != player)
            {
                otherHit = rayHits[nearest];
                break;
            }
            // Removes the player's hit by moving the last entry into its slot and shrinking count,
            // so the loop always ends.
            rayHits[nearest] = rayHits[--count];
        }
        return !otherHit.collider ? default : Hit(otherHit, eye);
    }

    private static CreatureRay Hit(RaycastHit hit, Vector3 eye)
    {
        // Measuring to the collider point nearest the eye matches how the inside case measures its
        // contact.
        return new CreatureRay { Creature = hit.collider.GetComponentInParent<Character>(), Contact = Measurable(hit.collider) ? hit.collider.ClosestPoint(eye) : hit.point };
    }

    internal static bool ClearBodyPath(Player player, Vector3 contact)
    {
        // Creature layers are excluded so the target's own body cannot block the line to its
        // contact point.
        return !Physics.Linecast(player.GetEyePoint(), contact, GameFields.InteractMask(player) & ~CreatureMask, QueryTriggerInteraction.Ignore);
    }

    private static void Postfix(Player __instance, ref GameObject hover, ref Character hoverCreature)
    {
        BodyHover = null;
        Camera camera = Utils.GetMainCamera();
        if (!camera || __instance.IsDead()) return;
        Vector3 cameraPosition = camera.transform.position;
        // The animal ray is cast only when nothing else is hovered and any current hover creature
        // is a tamed or taming animal.
        bool findAnimals = !hover && EnemyHud.instance && (!hoverCreature || KnownAnimal(hoverCreature));
        float showDistance = EnemyHud.instance ? EnemyHud.instance.m_maxShowDistance : 0f;
        // The ray starts at the camera, so the camera-to-player gap is added: a show distance of
        // 30 with the camera 4 units behind the player allows 34.
        CreatureRay ray = Trace(__instance, cameraPosition, camera.transform.forward,
            showDistance + Vector3.Distance(cameraPosition, __instance.transform.position), true, findAnimals);
        if (ray.Inside)
        {
            BodyHover = ray.Creature;
            hoverCreature = ray.Creature;
            // Inside a body, that creature always becomes the hover creature, but it is only
            // interactable within reach plus its hover offset and with nothing in between.
            hover = Vector3.Distance(__instance.GetEyePoint(), ray.Contact) < InteractionDistance(__instance) + ray.Creature.GetHoverOffset() && ClearBodyPath(__instance, ray.Contact)
                ? ray.Creature.gameObject : null;
            return;
        }

        // Available rejects a null creature before it is used, which covers rays that hit no
        // character.
        if (!findAnimals || !Available(ray.Creature) || !KnownAnimal(ray.Creature) ||
            Vector3.Distance(__instance.transform.position, ray.Creature.transform.position) >= showDistance) return;
        hoverCreature = ray.Creature;
        if (Vector3.Distance(__instance.GetEyePoint(), ray.Contact) < InteractionDistance(__instance) + ray.Creature.GetHoverOffset() && ClearBodyPath(__instance, ray.Contact))
        {
            hover = ray.Creature.gameObject;
            BodyHover = ray.Creature;
        }
    }

    private static bool Measurable(Collider collider)
    {
        return collider is BoxCollider or SphereCollider or CapsuleCollider ||
            collider is MeshCollider mesh && mesh.convex;
    }
}

[HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
internal static class TamingHoverText
{
    /// <summary>
    /// Bound once to the private GetTameness, which both the hover text and the distant progress
    /// text read.
    /// </summary>
    private static readonly Func<Tameable, int> Tameness = AccessTools.MethodDelegate<Func<Tameable, int>>(AccessTools.Method(typeof(Tameable), "GetTameness"));

    private static string SpeciesName(Tameable animal)
    {
        // Uses StarLevelSystem's creature name only when it is installed and returns a name;
        // otherwise it falls back to the animal's own name.
        return (StarLevelSystem.Installed && animal.TryGetComponent(out Character character) ? StarLevelSystem.CreatureNameOf(character) : null) is { } speciesName
            ? Localization.instance.Localize(speciesName) : animal.GetName();
    }

    internal static string Progress(Tameable animal)
    {
        // A tameness of 40 yields the species name followed by the localized " ( $hud_tameness
        // 40%, status )".
        return SpeciesName(animal) + Localization.instance.Localize(" ( $hud_tameness " + Tameness(animal) + "%, " + animal.GetStatusString() + " )");
    }

    private static void Postfix(Tameable __instance, ref string __result)
    {
        // At zero tameness after taming began, the stock text is replaced entirely by the progress
        // line.
        if (!__instance.IsTamed() && CreatureHover.StartedTaming(__instance) && Tameness(__instance) == 0)
        {
            __result = Progress(__instance);
        }
        else if (__result.StartsWith(__instance.GetName(), StringComparison.Ordinal))
        {
            // Otherwise only a leading stock name is swapped for the species name, keeping the
            // rest of the text.
            __result = SpeciesName(__instance) + __result.Substring(__instance.GetName().Length);
        }
    }
}

[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
internal static class DistantTamingHover
{
    /// <summary>
    /// Runs after the crosshair update, so it overwrites the hover name only when no object is
    /// hovered and an untamed animal, already being tamed, is set as the hover creature within show
    /// distance.
    /// </summary>
    private static void Postfix(Hud __instance, Player player)
    {
        if (player.IsDead() || player.GetDoodadController() != null || player.GetHoverObject() || TextViewer.instance.IsVisible()) return;
        Character character = player.GetHoverCreature();
        Tameable animal = character ? character.GetComponent<Tameable>() : null;
        if (animal && !animal.IsTamed() && CreatureHover.StartedTaming(animal) && EnemyHud.instance &&
            Vector3.Distance(player.transform.position, character.transform.position) < EnemyHud.instance.m_maxShowDistance)
        {
            __instance.m_hoverName.text = TamingHoverText.Progress(animal);
        }
    }
}

[HarmonyPatch]
internal static class CreatureIceGrip
{
    /// <summary>
    /// 0.866 is the cosine of 30°, so a ground normal with a smaller y is a slope steeper than 30°.
    /// </summary>
    private const float SteepGround = 0.866f;
    private static readonly AccessTools.FieldRef<Character, bool> IceShoes = AccessTools.FieldRefAccess<Character, bool>("m_iceShoes");
    private static readonly AccessTools.FieldRef<Character, bool> Slipping = AccessTools.FieldRefAccess<Character, bool>("m_slipping");
    private static readonly AccessTools.FieldRef<Character, Vector3> GroundNormal = AccessTools.FieldRefAccess<Character, Vector3>("m_lastGroundNormal");

    private static IEnumerable<MethodBase> TargetMethods()
    {
        return new[]
        {
            AccessTools.Method(typeof(Character), "UpdateWalking"),
            AccessTools.Method(typeof(Character), "ApplySlippery")
        };
    }

    /// <summary>
    /// Checked in order: ice shoes always grip and being airborne never does. Followers grip on any
    /// ground, and ridden creatures grip only on slopes steeper than 30°. Remaining non-player
    /// creatures grip when this client owns them, they are unridden, not flying or swimming, have
    /// AI and have a nonzero walk or run speed.
    /// </summary>
    internal static bool HasIceGrip(Character character)
    {
        if (IceShoes(character)) return true;
        if (!character.IsOnGround()) return false;
        if (SummonOwnership.IsFollower(character)) return true;
        if (character.HaveRider() && GroundNormal(character).y < SteepGround) return true;
        return !character.IsPlayer() && character.IsOwner() && !character.HaveRider() && !character.IsFlying() && !character.IsSwimming() &&
            character.GetBaseAI() && (character.m_speed > 0f || character.m_runSpeed > 0f);
    }

    /// <summary>
    /// Each m_iceShoes load reads a field from the Character on the stack; a static call taking
    /// that Character and returning bool consumes and leaves the same stack. The load counts, six
    /// in UpdateWalking and one in ApplySlippery, must match or patching stops.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo shoes = AccessTools.Field(typeof(Character), "m_iceShoes");
        CodeInstruction[] shoeChecks = code.Where(instruction => instruction.LoadsField(shoes)).ToArray();
        if (shoeChecks.Length != (__originalMethod.Name == "UpdateWalking" ? 6 : 1))
        {
            throw new InvalidOperationException("The native ice-traction checks changed.");
        }
        foreach (CodeInstruction check in shoeChecks)
        {
            check.opcode = OpCodes.Call;
            check.operand = AccessTools.Method(typeof(CreatureIceGrip), nameof(HasIceGrip));
        }
        if (__originalMethod.Name != "UpdateWalking") return code;
        FieldInfo slipping = AccessTools.Field(typeof(Character), "m_slipping");
        // Finds the single m_slipping read that follows a comparison with the constant 20, a
        // branch and a load of this; the range starts at 3 so index - 3 stays in bounds.
        int[] slipChecks = Enumerable.Range(3, code.Count - 3).Where(index =>
            code[index].LoadsField(slipping) && code[index - 1].IsLdarg(0) &&
            code[index - 2].Branches(out _) && code[index - 3].LoadsConstant(20.0)).ToArray();
        if (slipChecks.Length != 1) throw new InvalidOperationException("The native velocity-change limit on ice changed.");
        code[slipChecks[0]].opcode = OpCodes.Call;
        code[slipChecks[0]].operand = AccessTools.Method(typeof(CreatureIceGrip), nameof(Unlimited));
        return code;
    }

    /// <summary>
    /// Counts as slipping for that check only when the character has no ice grip.
    /// </summary>
    private static bool Unlimited(Character character)
    {
        return Slipping(character) && !HasIceGrip(character);
    }
}
