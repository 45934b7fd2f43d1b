/*
 * Keeps the flames of the five listed torch prefabs from shrinking away at range. Apply attaches
 * one component per torch and records each fx_Torch particle renderer's own minParticleSize.
 * Enabled components sit in a static set. One Camera.onPreCull handler, subscribed only while that
 * set is non-empty, raises the minimum for the main camera as a torch goes from 80 to 160 units
 * away. OnDisable writes the originals back.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

internal sealed class DistantTorchFlames : MonoBehaviour
{
    private sealed class Flame
    {
        internal ParticleSystemRenderer Renderer;
        /// <summary>
        /// Original is restored on disable and acts as the floor for every computed minimum;
        /// Written mirrors the last value set, so unchanged values are not rewritten.
        /// </summary>
        internal float Original;
        internal float Written;
    }

    private static readonly HashSet<DistantTorchFlames> Active = new();

    private readonly List<Flame> flames = new();

    private Transform location;
    private float lastBlend;
    private float lastScreenMinimum;
    private bool prepared;
    private Vector3 place;
    private bool moves;
    /// <summary>
    /// Frame slot 0–31 taken from the instance ID, so static torches refresh their cached position
    /// on different frames.
    /// </summary>
    private int turn;

    private void Awake() => location = transform;

    internal static void Apply(Fireplace fire)
    {
        string prefab = Utils.GetPrefabName(fire.gameObject);
        if (prefab != "piece_groundtorch"
            && prefab != "piece_groundtorch_blue"
            && prefab != "piece_groundtorch_green"
            && prefab != "piece_groundtorch_wood"
            && prefab != "piece_walltorch")
            return;

        DistantTorchFlames behaviour = null;
        foreach (ParticleSystemRenderer renderer in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (!renderer.name.StartsWith("fx_Torch"))
                continue;

            behaviour ??= fire.GetComponent<DistantTorchFlames>()
                ?? fire.gameObject.AddComponent<DistantTorchFlames>();
            if (!behaviour.flames.Exists(flame => flame.Renderer == renderer))
            {
                behaviour.flames.Add(new Flame
                {
                    Renderer = renderer,
                    Original = renderer.minParticleSize,
                    Written = renderer.minParticleSize
                });
                // A new renderer clears prepared, so the next pre-cull recomputes even if the
                // blend has not changed.
                behaviour.prepared = false;
            }
        }
    }

    private void OnEnable()
    {
        prepared = false;
        place = location.position;
        // Torches under a Rigidbody refresh place every frame; all others refresh only once per 32
        // frames.
        moves = GetComponentInParent<Rigidbody>() != null;
        turn = GetInstanceID() & 31;
        if (Active.Count == 0)
            Camera.onPreCull += PrepareFlames;
        Active.Add(this);
    }

    private void OnDisable()
    {
        Active.Remove(this);
        if (Active.Count == 0)
            Camera.onPreCull -= PrepareFlames;

        foreach (Flame flame in flames)
        {
            if (!flame.Renderer)
                continue;

            flame.Renderer.minParticleSize = flame.Original;
            flame.Written = flame.Original;
        }
    }

    private static void PrepareFlames(Camera camera)
    {
        if (camera != Utils.GetMainCamera())
            return;

        GraphicsSettingsManager manager = GraphicsSettingsManager.Instance;
        // Minimum size as a screen fraction: 3 pixels with anti-aliasing, otherwise 4, divided by
        // the pixel height. For example, 3 / 1080 ≈ 0.0028. Max(1, …) guards against a zero
        // height.
        float screenMinimum =
            (manager != null && manager.ActiveSettings.m_antiAliasing ? 3f : 4f)
            / Mathf.Max(1, camera.pixelHeight);
        Vector3 viewer = camera.transform.position;
        int turn = Time.frameCount & 31;
        foreach (DistantTorchFlames behaviour in Active)
        {
            if (behaviour.moves || behaviour.turn == turn)
                behaviour.place = behaviour.location.position;
            float squaredDistance = (viewer - behaviour.place).sqrMagnitude;
            // The squared bounds avoid a square root at both ends. In between, 120 units gives
            // InverseLerp 0.5, and SmoothStep turns that into 0.5.
            float blend = squaredDistance <= 80f * 80f
                ? 0f
                : squaredDistance >= 160f * 160f
                    ? 1f
                    : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(80f, 160f, Vector3.Distance(viewer, behaviour.place)));
            if (behaviour.prepared && behaviour.lastBlend == blend && behaviour.lastScreenMinimum == screenMinimum)
                continue;

            behaviour.prepared = true;
            behaviour.lastBlend = blend;
            behaviour.lastScreenMinimum = screenMinimum;
            foreach (Flame flame in behaviour.flames)
            {
                // The value never drops below the prefab's own size; at blend 0.5 and a screen
                // minimum of 0.0028 the floor is 0.0014.
                float minimum = Mathf.Max(flame.Original, screenMinimum * blend);
                if (minimum == flame.Written || !flame.Renderer)
                    continue;
                flame.Renderer.minParticleSize = minimum;
                flame.Written = minimum;
            }
        }
    }
}
