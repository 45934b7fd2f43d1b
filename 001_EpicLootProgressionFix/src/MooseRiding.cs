/*
 * Gathers runtime patches for several systems: the caption of another plugin's quick settings
 * button, the movement modifier counted in player stamina costs, which attacks may fire extra
 * projectiles, the moose saddle recipe, saved antler variants and a convex collision hull for
 * moose, and direct steering for a ridden mount. Patches against other plugins look up their
 * types, methods and settings by name. Most of these lookups end in an exception when something
 * has moved, rather than patching other code. Each class keeps its state in static fields shared
 * by its patch methods, which act only after its Initialize or Harmony attributes have been
 * applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

/// <summary>
/// Replaces the text of the level plugin's corner settings buttons with the translation of Token. A
/// button can be created before or after translations are registered, so both events lead to
/// Refresh.
/// </summary>
internal static class ModSettingsCaption
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        // Does nothing unless the plugin with this ID is loaded; the broker type is then read from
        // that plugin's own assembly.
        if (!PluginIds.TryGet("MidnightsFX.StarLevelSystem", out BepInEx.PluginInfo plugin)) return;
        Type brokerType = plugin.Instance.GetType().Assembly.GetType("StarLevelSystem.common.QuickConfigBroker", true);
        mainButton = AccessTools.Field(brokerType, "mainMenuButton");
        pauseButton = AccessTools.Field(brokerType, "pauseButton");
        var created = AccessTools.Method(brokerType, "EnsureCornerButton");
        var translated = AccessTools.Method(typeof(LocalizationManager), nameof(LocalizationManager.AddTranslations));
        // All four lookups are checked together before any patch is applied, so either both
        // patches go in or neither does.
        if (mainButton == null || pauseButton == null || created == null || translated == null)
        {
            throw new InvalidOperationException("StarLevelSystem's settings button or Jotunn translation registration moved.");
        }
        harmony.Patch(created, postfix: new HarmonyMethod(typeof(ModSettingsCaption), nameof(Created)));
        harmony.Patch(translated, postfix: new HarmonyMethod(typeof(ModSettingsCaption), nameof(TranslationsReady)));
        // Buttons made before the patch was applied are covered by finding the existing launcher
        // object and refreshing at once. If it is absent, broker stays null and TranslationsReady
        // returns early until Created supplies one.
        broker = GameObject.Find("ModQuickConfigLauncher")?.GetComponent(brokerType);
        TranslationsReady(Localization.instance);
    }

    /// <summary>
    /// Postfix on EnsureCornerButton: the method's instance becomes the broker whose fields
    /// TranslationsReady reads later, and the returned button is captioned right away.
    /// </summary>
    private static void Created(Component __instance, GameObject __result)
    {
        broker = __instance;
        Refresh(__result, Localization.instance);
    }

    /// <summary>
    /// Refreshes both stored buttons; fields that still hold null are skipped inside Refresh.
    /// </summary>
    private static void TranslationsReady(Localization localization)
    {
        if (broker == null) return;
        Refresh((GameObject)mainButton.GetValue(broker), localization);
        Refresh((GameObject)pauseButton.GetValue(broker), localization);
    }

    private static void Refresh(GameObject button, Localization localization)
    {
        if (button == null) return;
        string label = Translate(localization, Token);
        // A result equal to the token in square brackets is treated as no translation, and the
        // button keeps its current text.
        if (label == "[" + Token + "]") return;
        // The true argument also searches inactive children, so a hidden button gets its caption
        // before it is shown.
        Text text = button.GetComponentInChildren<Text>(true);
        if (text != null) text.text = label;
    }

    /// <summary>
    /// Open-instance delegate: its first argument is the Localization object Translate runs on, so
    /// each call avoids reflective Invoke.
    /// </summary>
    private static readonly Func<Localization, string, string> Translate =
        AccessTools.MethodDelegate<Func<Localization, string, string>>(
            AccessTools.Method(typeof(Localization), "Translate"));
    private const string Token = "modquickconfig_button";
    private static Component broker;
    private static System.Reflection.FieldInfo mainButton;
    private static System.Reflection.FieldInfo pauseButton;
}

/// <summary>
/// Redirects the single GetEquipmentMovementModifier call in each stamina method to Modifier, so
/// those costs see the equipment modifier without the speed bonus.
/// </summary>
[HarmonyPatch]
internal static class MovementStamina
{
    internal static float Modifier(Character character)
    {
        // Epic Loot's movement speed bonus must not lower a Player's stamina cost; other
        // characters keep the full equipment movement modifier.
        float total = character.GetEquipmentMovementModifier();
        // Example: a total of 0.2 and a SpeedBonus of 0.15 give 0.05 for a Player, while any other
        // character with 0.2 keeps 0.2.
        return character is Player player ? total - EpicLootMovementCache.SpeedBonus(player) : total;
    }

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Player), "CheckRun");
        yield return AccessTools.Method(typeof(Player), "OnJump");
        yield return AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
        yield return AccessTools.Method(typeof(Character), "Jump");
        // Epic Loot samples the same movement context for its own Double Jump availability.
        // Keep that Player surface, but do not let a movement speed bonus satisfy a jump discount.
        yield return AccessTools.Method(typeof(EpicLoot.MagicItemEffects.DoubleJump), "HaveJumpStamina");
    }

    /// <summary>
    /// The replaced call is an instance call on Character, and Modifier is static with one
    /// Character parameter, so the object already on the stack becomes its argument. The 1 is the
    /// number of calls expected in each target; the message names the method when that no longer
    /// holds.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original) =>
        Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.GetEquipmentMovementModifier))),
            AccessTools.Method(typeof(MovementStamina), nameof(Modifier)), 1,
            original.DeclaringType.Name + "." + original.Name + " changed; expected one movement modifier in its stamina cost.");
}

/// <summary>
/// Gates the multi-shot effect's own prefixes. Priority.First runs these before them, and returning
/// false skips them. Only an Attack whose character is the local player passes Trigger, and Burst
/// then accepts only that same Attack, compared by reference.
/// </summary>
[HarmonyPatch]
internal static class MultiShotAttackState
{
    /// <summary>
    /// The last Attack that passed Trigger; Burst matches against it.
    /// </summary>
    private static Attack rolled;

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.MultiShot), "Attack_OnAttackTrigger_Prefix"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Trigger(Attack __0)
    {
        // A null attack, or no local player yet, also fails, and rolled then keeps its earlier
        // value.
        if (__0 == null || Player.m_localPlayer == null || GameFields.AttackCharacter(__0) != Player.m_localPlayer) return false;
        rolled = __0;
        return true;
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.MultiShot), "Attack_FireProjectileBurst_Prefix"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Burst(Attack __0) => __0 != null && ReferenceEquals(__0, rolled);
}

/// <summary>
/// Removes every Gold requirement from the SaddleMoose recipe after both ObjectDB.Awake and
/// CopyOtherDB. Requirements without an item are kept, and the others keep their amounts. Filtering
/// a second time finds nothing to remove.
/// </summary>
[HarmonyPatch]
internal static class MooseSaddleRecipe
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
    }

    private static void Postfix(ObjectDB __instance)
    {
        foreach (Recipe recipe in __instance.m_recipes)
        {
            if (recipe.m_item && recipe.m_item.gameObject.name == "SaddleMoose")
            {
                recipe.m_resources = recipe.m_resources.Where(resource => !resource.m_resItem || resource.m_resItem.gameObject.name != "Gold").ToArray();
            }
        }
    }
}

/// <summary>
/// Stores one antler variant per leveled moose in its ZDO under VariantKey, where 0 means none
/// chosen yet and 1 or 2 selects a level setup. The level plugin's visuals and setup queue are
/// patched to follow it. Only the owner writes the choice, and every client reads it from the same
/// ZDO value.
/// </summary>
internal static class MooseAntlers
{
    internal const string VariantKey = "valheim.epiclootprogressionfix.moose-antlers";
    /// <summary>
    /// Matches the prefab name exactly, so other moose prefabs such as Moose_spiritcaller are not
    /// handled here.
    /// </summary>
    private static bool Adult(Character character) => character && Utils.GetPrefabName(character.gameObject) == "Moose";

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Without the level plugin there is nothing to patch.
        if (!StarLevelSystem.Installed)
        {
            return;
        }

        System.Reflection.Assembly assembly = StarLevelSystem.Assembly;
        harmony.Patch(
            AccessTools.Method(assembly.GetType("StarLevelSystem.modules.Colorization", true), "ApplyLevelVisual"),
            prefix: new HarmonyMethod(typeof(MooseAntlers), nameof(UseSavedAntlers)));
        harmony.Patch(
            AccessTools.Method(assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureSetupQueue", true), "AwaitsOwnerPass"),
            postfix: new HarmonyMethod(typeof(MooseAntlers), nameof(AwaitAppearance)));
        harmony.Patch(
            AccessTools.Method(assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureSetupControl", true), "RunCharacterSetup"),
            postfix: new HarmonyMethod(typeof(MooseAntlers), nameof(KeepHornless)));
    }

    /// <summary>
    /// Postfix that can only raise __result to true. The level is read from the ZDO, with the
    /// character's own level as fallback, and once a variant is saved the original answer stands.
    /// </summary>
    private static void AwaitAppearance(Character chara, ZDO zdo, ref bool __result)
    {
        // A leveled adult keeps waiting for its owner pass until an antler variant has been saved.
        if (Adult(chara) && zdo.GetInt(ZDOVars.s_level, chara.GetLevel()) > 1 &&
            zdo.GetInt(VariantKey, 0) == 0)
        {
            __result = true;
        }
    }

    private static bool UseSavedAntlers(Character charc)
    {
        // Level one keeps every antler model off; higher levels show one saved antler variant,
        // chosen once by the owner.
        if (!Adult(charc)) return true;
        ZNetView view = charc.GetComponent<ZNetView>();
        ZDO zdo = view.GetZDO();
        int variant = zdo.GetInt(VariantKey, 0);
        // Only the owner picks; a non-owner that still finds 0 shows no antlers until the ZDO
        // holds a variant.
        if (charc.GetLevel() > 1 && variant == 0 && view.IsOwner())
        {
            // Unity's integer Random.Range excludes its upper bound, so this yields 1 or 2.
            variant = UnityEngine.Random.Range(1, 3);
            zdo.Set(VariantKey, variant);
        }
        // Example: a level 3 moose with saved variant 2 enables only the second level setup's
        // model; a level 1 moose passes 0 and turns every model off.
        SetModels(charc, charc.GetLevel() > 1 ? variant : 0);
        // Returning false skips ApplyLevelVisual for adults, so the level plugin's own visual step
        // does not run for them.
        return false;
    }

    /// <summary>
    /// Postfix on RunCharacterSetup: once setup reports success, a level-one adult has every model
    /// switched off again.
    /// </summary>
    private static void KeepHornless(Character __0, bool __result)
    {
        if (__result && Adult(__0) && __0.GetLevel() <= 1) SetModels(__0, 0);
    }

    /// <summary>
    /// Maps variant v to setup index v - 1; any other value, including 0, leaves every model
    /// inactive. Setups without an enable object are skipped.
    /// </summary>
    private static void SetModels(Character character, int variant)
    {
        List<LevelEffects.LevelSetup> setups = character.GetComponentInChildren<LevelEffects>(true).m_levelSetups;
        for (int index = 0; index < setups.Count; ++index)
        {
            GameObject model = setups[index].m_enableObject;
            if (model) model.SetActive(index + 1 == variant);
        }
    }
}

/// <summary>
/// Adds to each moose prefab a child holding one convex MeshCollider built around its two body
/// capsules, so the body collides as one continuous shape. A prefab without exactly two such
/// capsules is recorded in DisabledFeatures and left unchanged.
/// </summary>
[HarmonyPatch]
internal static class MooseBody
{
    private const string Feature = "Moose shoreline collision";
    private const string Hull = "Continuous body";
    private const int Sides = 8;
    private static readonly string[] Prefabs = { "Moose", "Moose_spiritcaller" };

    /// <summary>
    /// Recognises the added hull by collider type, by the Hull name and by having a parent, all of
    /// which hold for every hull made here.
    /// </summary>
    internal static bool IsContinuousBody(Collider collider) =>
        collider is MeshCollider && collider.name == Hull && collider.transform.parent != null;

    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
    private static void CloseGrooves(ZNetScene __instance)
    {
        // Runs unless ZNet reports a dedicated server; with no ZNet instance yet, the work still
        // runs.
        if (ZNet.instance && ZNet.instance.IsDedicated()) return;
        foreach (string name in Prefabs)
        {
            GameObject prefab = __instance.GetPrefab(name);
            // A prefab that already has the Hull child is skipped, so a repeated ZNetScene.Awake
            // adds no second hull. A missing prefab falls through and is reported below.
            if (!prefab || !prefab.transform.Find(Hull))
            {
                // Only enabled, non-trigger capsules count, including ones on inactive children.
                CapsuleCollider[] capsules = prefab ?
                    prefab.GetComponentsInChildren<CapsuleCollider>(true)
                        .Where(capsule => capsule.enabled && !capsule.isTrigger).ToArray() : null;
                if (capsules == null || capsules.Length != 2)
                {
                    DisabledFeatures.Set(Feature, name + " no longer has two body capsules");
                    continue;
                }
                var hullGameObject = new GameObject(Hull) { layer = prefab.layer };
                hullGameObject.SetActive(false);
                // worldPositionStays false leaves the child at the parent's origin with no
                // rotation or scale of its own. Its local space therefore equals the prefab root's
                // space, which Build writes the vertices in.
                hullGameObject.transform.SetParent(prefab.transform, false);
                hullGameObject.AddComponent<MeshCollider>().sharedMesh = Build(name, prefab.transform, capsules);
                // Convex makes the collider use the hull around all vertices. That joins both
                // capsules' rings into one shape, even though the triangles only link rings of the
                // same capsule.
                hullGameObject.GetComponent<MeshCollider>().convex = true;
                // The child stays inactive until here, so its Awake runs after it has a parent.
                hullGameObject.AddComponent<SharedFriction>();
                hullGameObject.SetActive(true);
            }
        }
    }

    // Build one convex hull over rings sampled along both body capsules.
    private static Mesh Build(string name, Transform root, CapsuleCollider[] capsules)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        foreach (CapsuleCollider source in capsules)
        {
            // Unity's CapsuleCollider.direction uses 0 X, 1 Y, and 2 Z.
            Vector3 axis = source.direction == 0 ? Vector3.right : source.direction == 1 ? Vector3.up : Vector3.forward;
            // Ring basis: circle is an axis perpendicular to the capsule axis (up for X, right for
            // Y and Z), and the cross product gives the third perpendicular.
            Vector3 circle = source.direction == 0 ? Vector3.up : Vector3.right;
            Vector3 depth = Vector3.Cross(axis, circle);
            float radius = source.radius;
            // half is the distance from the centre to where the cylinder ends and the cap begins.
            // Max keeps it at 0 when the height is under twice the radius, which leaves a sphere.
            float half = Mathf.Max(0f, source.height * 0.5f - radius);
            // Each end narrows to a point on the capsule's axis.
            float[] stations = { -half - radius, -half - radius * 0.866f, -half - radius * 0.5f,
                                  -half, half, half + radius * 0.5f, half + radius * 0.866f, half + radius };
            // Each ring scale and its station's offset beyond half satisfy 0.866² + 0.5² ≈ 1, so
            // cap rings lie on a sphere of the capsule's radius. Example: radius 0.5 and height 2
            // give half 0.5 and stations from -1 to 1.
            float[] radii = { 0f, 0.5f, 0.866f, 1f, 1f, 0.866f, 0.5f, 0f };
            // first is this capsule's starting vertex index; each capsule adds 8 stations × 8
            // sides = 64 vertices, so the second capsule's indices start after the first's.
            int first = vertices.Count;
            for (int station = 0; station < stations.Length; ++station)
            {
                for (int side = 0; side < Sides; ++side)
                {
                    float angle = side * Mathf.PI * 2f / Sides;
                    Vector3 local = source.center + axis * stations[station] + (circle * Mathf.Cos(angle) + depth * Mathf.Sin(angle)) * radii[station] * radius;
                    // Convert each point from the capsule's space to the root's space.
                    vertices.Add(root.InverseTransformPoint(source.transform.TransformPoint(local)));
                }
                // The last ring has no following ring to join.
                if (station == stations.Length - 1) continue;
                for (int side = 0; side < Sides; ++side)
                {
                    // Rings station and station + 1 are joined by two triangles per side, and
                    // (side + 1) % Sides wraps the last side back to 0. End rings have radius 0,
                    // so their eight vertices coincide and their triangles have zero area.
                    int a = first + station * Sides + side;
                    int b = first + station * Sides + (side + 1) % Sides;
                    triangles.AddRange(new[] { a, b, a + Sides, b, b + Sides, a + Sides });
                }
            }
        }
        var mesh = new Mesh { name = name + " continuous body" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        UnityEngine.Object.DontDestroyOnLoad(mesh);
        return mesh;
    }

    // Give the hull the same physic material as the parent's body capsule.
    private sealed class SharedFriction : MonoBehaviour
    {
        private void Awake()
        {
            GetComponent<Collider>().sharedMaterial = transform.parent.GetComponent<CapsuleCollider>().material;
        }
    }
}

/// <summary>
/// Replaces the riding plugin's steering for the locally ridden mount. Calls inside that plugin's
/// methods are rewritten to point here, where a desired yaw is turned by sideways input. Patches on
/// Sadle and Character handle the mount owner's side, holding a mount in the Turn state while it
/// faces its control direction. Both sides act only while the plugin's Enabled and DirectSteering
/// settings are on.
/// </summary>
internal static class MountedSteering
{
    /// <summary>
    /// Carries the plugin assembly and config file through the lookup helpers during Initialize.
    /// </summary>
    private struct Source
    {
        public System.Reflection.Assembly assembly;
        public BepInEx.Configuration.ConfigFile settings;
    }

    private static BepInEx.Configuration.ConfigEntry<bool> enabled;
    private static BepInEx.Configuration.ConfigEntry<bool> directSteering;
    private static BepInEx.Configuration.ConfigEntry<float> steeringRate;
    private static Func<Sadle, bool> isLocalSaddle;
    private static Action<Sadle> originalStop;
    /// <summary>
    /// Rider-side state: desiredYaw belongs to localSaddle, and any other saddle resets it to that
    /// mount's heading.
    /// </summary>
    private static Sadle localSaddle;
    private static float desiredYaw;
    private static System.Reflection.MethodInfo inputBefore;

    /// <summary>
    /// Looks up a type under the riding plugin's namespace prefix; a missing type or method throws.
    /// </summary>
    private static System.Reflection.MethodInfo TargetMethod(string type, string name, ref Source source) =>
        AccessTools.Method(source.assembly.GetType("Ainzworth.TameRidingOverhaul." + type, true), name) ??
        throw new MissingMethodException(type, name);

    /// <summary>
    /// Only existing entries are bound; a missing entry throws instead of creating a new setting.
    /// </summary>
    private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key, ref Source source)
    {
        if (!source.settings.TryGetEntry(section, key, out BepInEx.Configuration.ConfigEntry<T> entry))
        {
            throw new InvalidOperationException("TameRidingOverhaul's " + section + "." + key + " setting changed.");
        }
        return entry;
    }

    internal static void Initialize(IntegrationPatches harmony, System.Reflection.Assembly assembly, BepInEx.Configuration.ConfigFile settings)
    {
        var source = new Source { assembly = assembly, settings = settings };
        enabled = Setting<bool>("General", "Enabled", ref source);
        directSteering = Setting<bool>("Movement", "DirectSteering", ref source);
        steeringRate = Setting<float>("Movement", "SteeringDegreesPerSecond", ref source);
        isLocalSaddle = AccessTools.MethodDelegate<Func<Sadle, bool>>(TargetMethod("Runtime.MountRuntime", "IsLocalSadle", ref source));
        // The delegate is made from ForceStop itself, which is never patched. Only calls to it
        // inside the rewritten methods go to StopInput, so originalStop still runs the plugin's
        // own stop.
        var vanillaStop = TargetMethod("Runtime.MountDirectInput", "ForceStop", ref source);
        originalStop = AccessTools.MethodDelegate<Action<Sadle>>(vanillaStop);
        inputBefore = TargetMethod("Runtime.MountDirectInput", "ApplyBeforeVanilla", ref source);

        // Cleared first, so a second Initialize starts from an empty map.
        Replacements.Clear();
        // Each name must match a method here that takes the same arguments, because only the
        // call's target changes and the stack is left as it was.
        foreach (string name in new[] { "Reset", "Clear", "Apply", "TurnAround" })
        {
            Replacements.Add(TargetMethod("Runtime.MountSteering", name, ref source), AccessTools.Method(typeof(MountedSteering), name));
        }
        // The radius only blocks forward speed; adding a stationary facing lock would override
        // both A/D and mouse-look whenever the forward gate denies input. Hold the captured ride
        // yaw instead while the player is backing or remains inside that radius.
        Replacements.Add(TargetMethod("Runtime.MountSteering", "ApplyStationaryFacingLock", ref source), null);
        // Only the local mount skips the original stop.
        Replacements.Add(vanillaStop, AccessTools.Method(typeof(MountedSteering), nameof(StopInput)));
        // Each of these bodies is rewritten with the shared map, and RewriteSteering rejects any
        // body whose count of mapped calls is not the one it expects.
        var rewrite = new HarmonyMethod(typeof(MountedSteering), nameof(RewriteSteering));
        foreach (var target in new[] { TargetMethod("TameRidingOverhaulPlugin", "OnDestroy", ref source),
            TargetMethod("Runtime.MountRuntime", "Begin", ref source), TargetMethod("Runtime.MountRuntime", "End", ref source), TargetMethod("Runtime.MountRuntime", "Clear", ref source),
            inputBefore, TargetMethod("Patches.SadleApplyControllsPatch", "Prefix", ref source),
            TargetMethod("Patches.SadleApplyControllsPatch", "Postfix", ref source),
            TargetMethod("Patches.SadleFixedUpdatePatch", "Postfix", ref source) })
        {
            harmony.Patch(target, transpiler: rewrite);
        }
        harmony.Patch(TargetMethod("Runtime.MountDirectInput", "ApplyAfterVanilla", ref source),
            prefix: new HarmonyMethod(typeof(MountedSteering), nameof(KeepControlledStop)));

        // A turn request for a directly steered mount is received as a stop, and a received
        // turn holds the mount in place facing its control direction.
        harmony.Patch(
            AccessTools.Method(typeof(Sadle), "RPC_Controls"),
            prefix: new HarmonyMethod(typeof(MountedSteering), nameof(AcceptTurn)),
            postfix: new HarmonyMethod(typeof(MountedSteering), nameof(ReceiveControls)));
        harmony.Patch(
            AccessTools.Method(typeof(Sadle), "UpdateRiding"),
            prefix: new HarmonyMethod(typeof(MountedSteering), nameof(HoldBeforeFirstInput)));
        // While a controlled mount is turning, its control direction sets its heading.
        harmony.Patch(
            AccessTools.Method(typeof(Character), "UpdateRotation"),
            prefix: new HarmonyMethod(typeof(MountedSteering), nameof(RotateControlledMount)));
        // The SettingChanged handlers go to IntegrationChanges.Defer as a subscribe action and a
        // matching unsubscribe action; toggling either setting clears the rider state.
        IntegrationChanges.Defer(
            () =>
            {
                enabled.SettingChanged += SettingsChanged;
                directSteering.SettingChanged += SettingsChanged;
            },
            () =>
            {
                enabled.SettingChanged -= SettingsChanged;
                directSteering.SettingChanged -= SettingsChanged;
            });
    }

    /// <summary>
    /// Every call whose target is a key in Replacements is retargeted, and a null value turns the
    /// call into a pop with no operand. The count check runs after the last instruction is yielded,
    /// so it throws once the whole body has been read. ApplyBeforeVanilla must hold two mapped
    /// calls and every other target one.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewriteSteering(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
    {
        int changed = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.operand is System.Reflection.MethodInfo call && Replacements.TryGetValue(call, out var target))
            {
                instruction.opcode = target == null ? OpCodes.Pop : OpCodes.Call;
                instruction.operand = target;
                ++changed;
            }
            yield return instruction;
        }
        int expected = __originalMethod == inputBefore ? 2 : 1;
        if (changed != expected) throw new InvalidOperationException("TameRidingOverhaul's steering calls changed in " + __originalMethod.Name + ".");
    }

    /// <summary>
    /// Rider-side gate: both settings on, a live saddle, and the plugin reporting it as the local
    /// rider's.
    /// </summary>
    private static bool Local(Sadle saddle) => enabled.Value && directSteering.Value && saddle && isLocalSaddle(saddle);

    private static void Reset(Sadle saddle)
    {
        localSaddle = saddle;
        // The yaw starts at the mount's current heading, or 0 when there is no character.
        desiredYaw = saddle && saddle.GetCharacter() ? saddle.GetCharacter().transform.eulerAngles.y : 0f;
    }

    private static void Clear() { localSaddle = null; desiredYaw = 0f; }

    private static void TurnAround(Sadle saddle)
    {
        if (!Local(saddle)) return;
        if (localSaddle != saddle) Reset(saddle);
        // Example: 270 becomes 90, and 300 becomes 120 after Repeat wraps 480.
        desiredYaw = Mathf.Repeat(desiredYaw + 180f, 360f);
    }

    private static void Apply(Sadle saddle, ref Vector3 moveDir, ref Vector3 lookDir, ref bool block)
    {
        if (!Local(saddle)) return;
        if (localSaddle != saddle) Reset(saddle);
        // Sideways input turns the yaw at steeringRate degrees per second, and a negative rate
        // counts as 0. Example: a rate of 90, input 1 and a 0.02 s frame add 1.8°, and 359 wraps
        // to 0.8. Input within 0.01 of zero is ignored.
        if (Mathf.Abs(moveDir.x) > .01f) desiredYaw = Mathf.Repeat(desiredYaw + moveDir.x * Mathf.Max(0f, steeringRate.Value) * Time.deltaTime, 360f);
        lookDir = Quaternion.Euler(0f, desiredYaw, 0f) * Vector3.forward;
        // Sideways input is spent on turning and never strafes; forward input of 0.5 or less,
        // including backing, sets block.
        moveDir.x = 0f;
        if (moveDir.z <= .5f) block = true;
    }

    private static void StopInput(Sadle saddle)
    {
        // Saddles that fail Local still get the plugin's own stop.
        if (!Local(saddle)) originalStop(saddle);
    }

    private static bool KeepControlledStop(Sadle sadle) => !Local(sadle);

    /// <summary>
    /// Owner-side gate: both settings on, an active saddle with a valid user, a tamed mount, and
    /// this client owning the mount's view, whose ZDO records a user.
    /// </summary>
    private static bool Controlled(Sadle saddle)
    {
        if (!enabled.Value || !directSteering.Value || !saddle || !saddle.isActiveAndEnabled || !saddle.HaveValidUser()) return false;
        if (!saddle.GetCharacter() || !saddle.GetCharacter().IsTamed()) return false;
        var character = GameFields.CharacterView(saddle.GetCharacter());
        return character && character.IsValid() && character.IsOwner() && character.GetZDO().GetLong(ZDOVars.s_user, 0L) != 0L;
    }

    private static void AcceptTurn(Sadle __instance, int rideSpeed)
    {
        // TurnRequest is the Turn value as the integer RPC_Controls receives, so a turn request on
        // a controlled mount is stored as Stop before the RPC body runs.
        if (rideSpeed == TurnRequest && Controlled(__instance)) SaddleSpeed.SetValue(__instance, Stopped);
    }

    private static void ReceiveControls(Sadle __instance)
    {
        // Only a mount still in Turn after the RPC is held: it gets no movement, no running, and
        // faces its control direction.
        if (!Controlled(__instance) || !Turning.Equals(SaddleSpeed.GetValue(__instance))) return;
        Character character = __instance.GetCharacter();
        character.SetMoveDir(Vector3.zero);
        character.SetRun(false);
        character.SetLookDir(ControlDirection(__instance));
    }

    private static void HoldBeforeFirstInput(Sadle __instance)
    {
        if (!Controlled(__instance)) return;
        // Stop here means no input has arrived yet, so the mount takes its current forward as
        // control direction and moves to Turn, which keeps it facing where it stood. A zero
        // control direction is replaced the same way in any state.
        bool firstInput = Stopped.Equals(SaddleSpeed.GetValue(__instance));
        if (firstInput || ControlDirection(__instance) == Vector3.zero)
            ControlDirection(__instance) = __instance.GetCharacter().transform.forward;
        if (firstInput) SaddleSpeed.SetValue(__instance, Turning);
    }

    /// <summary>
    /// Mounts without a rider, without a saddle, or not in Turn fall through to the original
    /// rotation. So does a flattened control direction of zero length, which has no heading to look
    /// along.
    /// </summary>
    private static bool RotateControlledMount(Character __instance, ref float __result)
    {
        if (!__instance.HaveRider()) return true;
        Tameable tameable = __instance.GetComponent<Tameable>();
        Sadle saddle = tameable ? tameable.m_saddle : null;
        if (!Controlled(saddle) || !Turning.Equals(SaddleSpeed.GetValue(saddle))) return true;

        Vector3 facing = ControlDirection(saddle);
        facing.y = 0f;
        if (facing.sqrMagnitude == 0f) return true;
        // Turn the mount directly toward its control direction.
        __instance.transform.rotation = Quaternion.LookRotation(facing);
        // Setting __result to 0 and returning false skips the original rotation for this frame.
        __result = 0f;
        return false;
    }

    internal static void SettingsChanged(object sender, EventArgs args) => Clear();

    /// <summary>
    /// Maps each plugin method to its replacement; a null value means the call is dropped.
    /// </summary>
    private static readonly Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo> Replacements = new Dictionary<System.Reflection.MethodInfo, System.Reflection.MethodInfo>();
    private static readonly System.Reflection.FieldInfo SaddleSpeed = AccessTools.Field(typeof(Sadle), "m_speed");
    /// <summary>
    /// Values parsed from the field's own enum type, so Equals matches the boxed value GetValue
    /// returns.
    /// </summary>
    private static readonly object Stopped = System.Enum.Parse(SaddleSpeed.FieldType, "Stop");
    private static readonly object Turning = System.Enum.Parse(SaddleSpeed.FieldType, "Turn");
    /// <summary>
    /// Integer form of Turn, compared with the rideSpeed that RPC_Controls receives.
    /// </summary>
    private static readonly int TurnRequest = Convert.ToInt32(Turning);
    /// <summary>
    /// Ref accessor, so ControlDirection(saddle) can be read and assigned.
    /// </summary>
    private static readonly AccessTools.FieldRef<Sadle, Vector3> ControlDirection = AccessTools.FieldRefAccess<Sadle, Vector3>("m_controlDir");
}
