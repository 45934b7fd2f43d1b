/*
 * Fades the point lights of unpicked plants and built fireplaces on clients, and takes them away
 * from LightLod's own on/off handling. Each such light gets one of these components, which records
 * the light's original state and joins static tables. A postfix on LightLod.UpdateLights then
 * measures camera travel, reselects the nearest plant lights every 0.2 s and runs Apply on each
 * light in Changing. Lights whose blend cannot change until the camera has moved some distance
 * wait in Settled, keyed on accumulated travel rather than time. A transpiler ranks illumination
 * priority without these lights, and flicker postfixes scale flickered intensity by the blend.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal sealed class SurfaceLighting : MonoBehaviour
{
    /// <summary>
    /// At most this many plant lights are selected at once, and only eligible ones count toward it.
    /// </summary>
    internal const int HarvestableLimit = 40;
    /// <summary>
    /// Selection radius, compared squared (40² = 1600) against squared camera distance.
    /// </summary>
    internal const float HarvestableDistance = 40f;
    /// <summary>
    /// Fires are at full intensity within this distance and off beyond FarFireDistance, with a
    /// smoothstep fade in between.
    /// </summary>
    internal const float FullFireDistance = 140f;
    internal const float FarFireDistance = 260f;

    /// <summary>
    /// Every bound light; selection iterates it, and the flicker postfixes use it to find a light's
    /// owner.
    /// </summary>
    private static readonly Dictionary<Light, SurfaceLighting> Lights = new();
    /// <summary>
    /// LightLods whose light one of these components drives, so that their illumination rank can be
    /// skipped.
    /// </summary>
    private static readonly Dictionary<LightLod, SurfaceLighting> LodOwners = new();
    /// <summary>
    /// Illumination rank of each non-exempt LightLod, rebuilt from LightLod's sorted list when its
    /// update timer reads zero.
    /// </summary>
    private static readonly Dictionary<LightLod, int> IlluminationPriorities = new();
    private static readonly List<SurfaceLighting> Harvestables = new();
    /// <summary>
    /// Lights that Apply runs on each frame; a light is in it exactly while its changing flag is
    /// set.
    /// </summary>
    private static readonly List<SurfaceLighting> Changing = new();
    private static readonly HashSet<SurfaceLighting> Settled = new();
    /// <summary>
    /// Scratch list, so that Wake, which edits Settled, runs only after the Settled enumeration
    /// ends.
    /// </summary>
    private static readonly List<SurfaceLighting> Waking = new();
    /// <summary>
    /// Smallest settledUntil in Settled, so the wake scan runs only when some light is due.
    /// </summary>
    private static double settledSoonest = double.PositiveInfinity;
    /// <summary>
    /// Setting this to 0 forces a selection on the next frame.
    /// </summary>
    private static float nextSelection;
    private static Vector3 reference;
    /// <summary>
    /// Total distance the camera has moved; it only grows, so it serves as the clock for settled
    /// lights.
    /// </summary>
    private static double travelled;
    private static readonly AccessTools.FieldRef<LightLod, float> BaseRange = AccessTools.FieldRefAccess<LightLod, float>("m_baseRange");
    private static readonly AccessTools.FieldRef<LightLod, int> NativePriority = AccessTools.FieldRefAccess<LightLod, int>("m_lightPrio");
    private static readonly AccessTools.FieldRef<List<LightLod>> SortedLights = AccessTools.StaticFieldRefAccess<List<LightLod>>(AccessTools.Field(typeof(LightLod), "m_sortedLights"));
    private static readonly AccessTools.FieldRef<float> PriorityTimer = AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(typeof(LightLod), "m_updateTimer"));
    /// <summary>
    /// False on a headless server, where Attach and every patch here do nothing.
    /// </summary>
    private static bool Client => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

    private Light source;
    private LightLod lod;
    private LightFlicker flicker;
    private Pickable pickable;
    private ZNetView view;
    private bool placedFire;
    private bool originalEnabled;
    private bool originalLightLod;
    private bool selected;
    private bool bound;
    private float range;
    private float rawIntensity;
    /// <summary>
    /// Intensity last written here; a different value on the light means something else wrote it.
    /// </summary>
    private float writtenIntensity;
    private float blend;
    private float distance;
    private bool active;
    private bool writtenEnabled;
    private bool moves;
    private bool changing;
    private Vector3 position;
    /// <summary>
    /// Value of travelled before which this fire's blend cannot change.
    /// </summary>
    private double settledUntil;
    /// <summary>
    /// Forces the next Apply to run and to write intensity and enabled state even when they are
    /// unchanged.
    /// </summary>
    private bool stale = true;

    /// <summary>
    /// Adds at most one component per light, and none on a headless server.
    /// </summary>
    internal static void Attach(Light light)
    {
        if (!Client) return;
        if (!light.GetComponent<SurfaceLighting>()) light.gameObject.AddComponent<SurfaceLighting>();
    }

    /// <summary>
    /// Bind also runs from Start and OnEnable because it waits until the object's scene is valid;
    /// the bound flag turns later calls into no-ops.
    /// </summary>
    private void Awake() => Bind();

    private void Start() => Bind();

    /// <summary>
    /// Re-enabling marks the light stale, queues it, turns LightLod's toggling off again and forces
    /// a fresh selection, so the light fades back in from blend 0.
    /// </summary>
    private void OnEnable()
    {
        active = true;
        stale = true;
        Bind();
        Wake();
        if (bound && lod) lod.m_lightLod = false;
        if (bound && source) source.range = range;
        nextSelection = 0f;
    }

    /// <summary>
    /// Moves the light from Settled into Changing; the changing flag stops it from being queued
    /// twice.
    /// </summary>
    private void Wake()
    {
        if (!bound || changing) return;
        Settled.Remove(this);
        changing = true;
        Changing.Add(this);
    }

    /// <summary>
    /// True when Apply has nothing left to do: either no active light, or after a fresh write the
    /// camera has not yet travelled past settledUntil or a plant is unselected and fully faded.
    /// Fires never rest on a zero blend alone, because their blend follows distance.
    /// </summary>
    private bool Resting { get => !active || !source || (!stale && (travelled < settledUntil || (!placedFire && !selected && blend == 0f))); }

    /// <summary>
    /// Binds only point lights under a Pickable, or under a Fireplace that also has a Piece, and
    /// only when the ZNetView is valid; a Pickable wins over a Fireplace. Any other light stays
    /// unbound, and every other method ignores it.
    /// </summary>
    private void Bind()
    {
        if (bound || !gameObject.scene.IsValid()) return;
        source = GetComponent<Light>();
        if (!source || source.type != LightType.Point) return;
        pickable = GetComponentInParent<Pickable>();
        Fireplace fire = GetComponentInParent<Fireplace>();
        placedFire = !pickable && fire && fire.GetComponent<Piece>();
        if (!pickable && !placedFire) return;
        view = (pickable ? pickable.gameObject : fire.gameObject).GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        flicker = GetComponent<LightFlicker>();
        lod = GetComponent<LightLod>();
        // A light that LightLod has switched off still counts as originally on while LightLod
        // manages it.
        originalEnabled = source.enabled || (lod && lod.m_lightLod);
        originalLightLod = lod && lod.m_lightLod;
        // LightLod may have shrunk source.range, so its positive base range is preferred.
        range = lod && BaseRange(lod) > 0f ? BaseRange(lod) : source.range;
        rawIntensity = writtenIntensity = source.intensity;
        moves = placedFire && GetComponentInParent<Rigidbody>();
        position = transform.position;
        bound = true;
        Lights.Add(source, this);
        Wake();
        if (lod)
        {
            LodOwners[lod] = this;
            // LightLod stops toggling this light, and Apply now decides its enabled state and
            // intensity.
            lod.m_lightLod = false;
        }
        source.range = range;
        nextSelection = 0f;
    }

    /// <summary>
    /// A light may show only while its component is active, it was on originally, its network view
    /// is valid and, for a plant, the Pickable is enabled and not yet picked.
    /// </summary>
    private bool Eligible => bound && active && originalEnabled && view && view.IsValid() &&
        (!pickable || (pickable.enabled && !pickable.GetPicked()));

    /// <summary>
    /// Puts back the original intensity, range, enabled state and LightLod flag, so a disabled or
    /// destroyed component leaves the light as it found it.
    /// </summary>
    private void Restore()
    {
        if (!bound || !source) return;
        source.intensity = rawIntensity;
        writtenIntensity = rawIntensity;
        source.range = range;
        source.enabled = originalEnabled;
        if (lod) lod.m_lightLod = originalLightLod;
    }

    private void OnDisable()
    {
        active = false;
        Restore();
        selected = false;
        // Zeroing blend makes a later re-enable fade in rather than pop on.
        blend = 0f;
        nextSelection = 0f;
    }

    /// <summary>
    /// Drops the component from every table, so that none of them holds a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        Restore();
        if (source != null) Lights.Remove(source);
        if (changing)
        {
            Changing.Remove(this);
            changing = false;
        }
        Settled.Remove(this);
        if (lod != null)
        {
            LodOwners.Remove(lod);
            IlluminationPriorities.Remove(lod);
        }
    }

    /// <summary>
    /// Lights owned by an enabled component take no illumination rank, so they never use up
    /// LightLod's light limit.
    /// </summary>
    private static bool Exempt(LightLod light) => LodOwners.TryGetValue(light, out SurfaceLighting owner) && owner && owner.enabled;

    /// <summary>
    /// Lights with no rank, including exempt ones, fall back to their native priority.
    /// </summary>
    private static int IlluminationPriority(LightLod light) => IlluminationPriorities.TryGetValue(light, out int priority) ? priority : NativePriority(light);

    private void Apply(float deltaTime)
    {
        // A settled fire keeps its blend until the camera could have crossed a band edge.
        if (travelled < settledUntil && !stale) return;
        if (!placedFire && !selected && blend == 0f && !stale) return;
        if (!active || !source) return;
        if (stale && lod != null && lod.isActiveAndEnabled)
        {
            // Restart LightLod's update loop so it picks up this light's current state.
            lod.m_lightLod = false;
            lod.StopCoroutine("UpdateLoop");
            lod.StartCoroutine("UpdateLoop");
            source.range = range;
        }
        if (lod != null) lod.m_lightLod = false;
        bool eligible = Eligible;
        float previousBlend = blend;
        if (placedFire)
        {
            float distance = Vector3.Distance(reference, moves ? transform.position : position);
            // At 200 units, progress is (200 − 140) / 120 = 0.5 and the smoothstep gives blend
            // 0.5; at 230, progress is 0.75, the smoothstep gives 0.84375 and blend is 0.15625.
            float progress = Mathf.Clamp01((distance - FullFireDistance) / (FarFireDistance - FullFireDistance));
            blend = eligible ? 1f - progress * progress * (3f - 2f * progress) : 0f;
            // Outside is the gap to the nearer band edge and is zero inside the band. At 100 units
            // the camera must travel at least 40 before blend can change, so settledUntil becomes
            // travelled + 40. Inside the band it equals travelled, so the fire keeps updating, and
            // a moving fire never settles.
            float outside = distance < FullFireDistance ? FullFireDistance - distance : distance > FarFireDistance ? distance - FarFireDistance : 0f;
            settledUntil = moves ? 0d : travelled + outside;
        }
        else
        {
            // An ineligible plant drops to 0 at once; otherwise blend moves by at most dt per
            // call, toward 1 when selected or toward 0 when not.
            blend = eligible ? Mathf.MoveTowards(blend, selected ? 1f : 0f, deltaTime) : 0f;
        }
        // LightFlicker owns intensity; do not take our own blended write for a new raw value.
        if (!flicker && source.intensity != writtenIntensity) rawIntensity = source.intensity;
        float nextIntensity = rawIntensity * blend;
        if (stale || nextIntensity != writtenIntensity || blend != previousBlend)
        {
            writtenIntensity = nextIntensity;
            source.intensity = nextIntensity;
        }
        // At blend 0 the light is switched off rather than left on at zero intensity.
        bool enabled = eligible && blend > 0f;
        if (stale || enabled != writtenEnabled)
        {
            writtenEnabled = enabled;
            source.enabled = enabled;
        }
        stale = false;
    }

    [HarmonyPatch(typeof(LightLod), "UpdateLights")]
    private static class UpdateLighting
    {
        private static bool Prepare() => Client;

        /// <summary>
        /// Runs after each LightLod.UpdateLights, in this order: accumulate camera travel, reselect
        /// plants, refresh illumination ranks, wake due settled lights, then apply every changing
        /// light.
        /// </summary>
        private static void Postfix(float dt)
        {
        Camera main = Utils.GetMainCamera();
        if (!main) return;
        Vector3 camera = main.transform.position;
        travelled += Vector3.Distance(reference, camera);
        reference = camera;
        if (Time.unscaledTime >= nextSelection)
        {
            nextSelection = Time.unscaledTime + 0.2f;
            Harvestables.Clear();
            foreach (SurfaceLighting candidate in Lights.Values)
            {
                // Every plant is deselected first; fires are never selected, because their blend
                // depends on distance alone.
                if (candidate.placedFire) continue;
                candidate.selected = false;
                if (candidate.active && candidate.originalEnabled)
                {
                    candidate.distance = (candidate.transform.position - reference).sqrMagnitude;
                    if (candidate.distance < HarvestableDistance * HarvestableDistance) Harvestables.Add(candidate);
                }
            }
            // Equal distances are ordered by instance ID, so equally distant lights keep a stable
            // order from one selection to the next.
            Harvestables.Sort((left, right) =>
            {
                int order = left.distance.CompareTo(right.distance);
                return order == 0 ? left.GetInstanceID().CompareTo(right.GetInstanceID()) : order;
            });
            // A plant that loses its place stays in Changing until it has faded to 0, so it needs
            // no Wake here.
            for (int index = 0, selected = 0; index < Harvestables.Count && selected < HarvestableLimit; index++)
            {
                SurfaceLighting candidate = Harvestables[index];
                if (candidate.Eligible)
                {
                    candidate.selected = true;
                    candidate.Wake();
                    selected++;
                }
            }
        }
        // Example: a sorted list of [owned light, B, C] gives B rank 0 and C rank 1, and the owned
        // light takes no rank. A negative limit leaves the old ranks in place.
        if (PriorityTimer() == 0f && LightLod.m_lightLimit >= 0)
        {
            IlluminationPriorities.Clear();
            int reference = 0;
            foreach (LightLod candidate in SortedLights())
                if (!Exempt(candidate)) IlluminationPriorities[candidate] = reference++;
        }

        if (travelled >= settledSoonest)
        {
            settledSoonest = double.PositiveInfinity;
            foreach (SurfaceLighting item in Settled)
            {
                if (travelled >= item.settledUntil) Waking.Add(item);
                else settledSoonest = System.Math.Min(settledSoonest, item.settledUntil);
            }
            foreach (SurfaceLighting item in Waking) item.Wake();
            Waking.Clear();
        }

        // A resting light is swap-removed: the last item takes its slot and index stays put, so
        // that item is applied too; list order is not kept.
        for (int index = 0; index < Changing.Count;)
        {
            SurfaceLighting item = Changing[index];
            item.Apply(dt);
            if (!item.Resting)
            {
                index++;
                continue;
            }

            Changing[index] = Changing[Changing.Count - 1];
            Changing.RemoveAt(Changing.Count - 1);
            item.changing = false;
            // Only lights with a future threshold are parked; a faded plant or an inactive light
            // waits outside both lists until OnEnable or selection wakes it.
            if (item.active && item.source && travelled < item.settledUntil)
            {
                Settled.Add(item);
                settledSoonest = System.Math.Min(settledSoonest, item.settledUntil);
            }
        }}
    }

    [HarmonyPatch]
    private static class SeparateIlluminationPriority
    {
        private static bool Prepare() => Client;

        private static MethodBase TargetMethod() => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(LightLod), "UpdateLoop"));

        /// <summary>
        /// UpdateLoop's MoveNext must read m_lightPrio exactly twice. The first read becomes a
        /// static IlluminationPriority(LightLod) call, which pops the same LightLod and pushes an
        /// int, so the stack is unchanged. The second read keeps the native priority, and any other
        /// count throws so the patch fails instead of misapplying.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> planned = instructions.ToList();
            CodeInstruction[] priorities = planned.Where(instruction => instruction.LoadsField(AccessTools.Field(typeof(LightLod), "m_lightPrio"))).ToArray();
            if (priorities.Length != 2) throw new System.InvalidOperationException("The game's illumination and shadow priority checks changed.");
            priorities[0].opcode = OpCodes.Call;
            priorities[0].operand = AccessTools.Method(typeof(SurfaceLighting), nameof(IlluminationPriority));
            return planned;
        }
    }

    [HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
    private static class FlickerIntensity
    {
        private static bool Prepare() => Client;

        /// <summary>
        /// LightFlicker writes its own intensity on each update, so that value is captured as raw
        /// and scaled by blend; at blend 1 the flickered value already equals the written one.
        /// </summary>
        private static void Postfix(Light ___m_light)
        {
        if (___m_light && ___m_light.enabled && Lights.TryGetValue(___m_light, out SurfaceLighting item) && item.active)
        {
            item.rawIntensity = ___m_light.intensity;
            item.writtenIntensity = item.rawIntensity * item.blend;
            if (item.blend != 1f) ___m_light.intensity = item.writtenIntensity;
        }}
    }

    [HarmonyPatch(typeof(LightFlicker), "ApplySettings")]
    private static class FlickerSettings
    {
        private static bool Prepare() => Client;

        /// <summary>
        /// Same capture after the flicker settings are applied, but the scaled value is always
        /// written, and only an active, enabled component is needed.
        /// </summary>
        private static void Postfix(Light ___m_light)
        {
        if (___m_light && Lights.TryGetValue(___m_light, out SurfaceLighting item) && item.isActiveAndEnabled)
        {
            item.rawIntensity = ___m_light.intensity;
            item.writtenIntensity = item.rawIntensity * item.blend;
            ___m_light.intensity = item.writtenIntensity;
        }}
    }
}
