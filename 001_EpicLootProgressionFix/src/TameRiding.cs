/*
 * Bridges the riding add-on into this mod. Initialize finds that add-on's settings, types and
 * methods by reflection, mirrors its settings into the host configuration, and installs Harmony
 * patches that replace or wrap its behaviour. SetControls input is recorded into static fields,
 * and the rewritten mounted-input code later reads them through Held and Pressed. Ridden
 * characters' speed fields are multiplied on each update, and the originals are kept in Rides so
 * that restore and liquid resistance can undo the scaling. Stay requests from non-owners travel
 * over a registered RPC to the owner, which saves the follow target and home so that a release can
 * restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class TameRiding
{
    /// <summary>
    /// Namespace prefix of the riding add-on's runtime types; the Type helper in Initialize joins
    /// it with a type name.
    /// </summary>
    private const string Runtime = "Ainzworth.TameRidingOverhaul.Runtime.";
    /// <summary>
    /// ZDO key under which the riding add-on stores whether an animal is staying; HoldingPosition
    /// and the sit handlers read it.
    /// </summary>
    private static readonly int SitKey = "uk.ainzworth.tameridingoverhaul.sit".GetStableHashCode();
    /// <summary>
    /// ZDO key where SitThroughOwner saves the follow target when Stay begins, so ResumeFollowing
    /// can put it back; it is reset to empty after use.
    /// </summary>
    private static readonly int SitFollowHash = "valheim.epiclootprogressionfix.sit-follow".GetStableHashCode();
    /// <summary>
    /// RPC name that RegisterSit registers on each saddled tame and that SitThroughOwner calls from
    /// non-owners.
    /// </summary>
    private const string SitRpc = "valheim.epiclootprogressionfix.tame-sit";
    /// <summary>
    /// Per-machine settings: Synchronize makes no shared copies of these.
    /// </summary>
    private static readonly HashSet<string> Unsynchronized = new()
    {
        "General/DebugLogging",
        "Sit/Keybind",
        "Movement/StationaryTurnAssist",
        "Stamina/MoveDrainPerSecond",
        "Stamina/SprintDrainPerSecond",
        "Stamina/RegenerationPerSecond",
        "Stamina/RegenerationDelaySeconds",
    };

    /// <summary>
    /// Replacement descriptions keyed as Section/Key. They become the text of the shared copies,
    /// and for the Sit section they are also swapped into the add-on's own entries.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new()
    {
        ["Sit/Enabled"] = "Allow tamed animals to hold position while turning, reacting and eating food within reach.",
        ["Sit/Keybind"] = "Shortcut to toggle Stay while pointing at a saddled animal.",
        ["Sit/SitOnDismount"] = "Stay after dismounting. Mounting releases Stay.",
        ["Stamina/Enabled"] = "Use the mount attack costs below; stop sprinting at MinimumSprintStamina.",
        ["Movement/MoveSpeedMultiplier"] = "Mounted ground movement speed multiplier.",
        ["Movement/SprintSpeedMultiplier"] = "Mounted ground running speed multiplier.",
        ["Movement/AccelerationMultiplier"] = "Multiplier applied to mounted ground acceleration and braking.",
        ["Movement/TurnSpeedMultiplier"] = "Multiplier applied to the creature's normal and running ground turn speeds while ridden.",
    };

    /// <summary>
    /// Backing field of ConfigEntryBase.Description, written by reflection to swap the description
    /// shown for an entry.
    /// </summary>
    private static readonly FieldInfo ConfigurationDescription = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
    /// <summary>
    /// Direct access to Character.m_tamed, so the local flag can be set before the add-on's
    /// SetSitting is called.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> Tamed = AccessTools.FieldRefAccess<Character, bool>("m_tamed");
    /// <summary>
    /// Open delegate to BaseAI.SetPatrolPoint(Vector3); ResumeFollowing uses it to send the animal
    /// back to its remembered home.
    /// </summary>
    private static readonly Action<BaseAI, Vector3> SetHome = AccessTools.MethodDelegate<Action<BaseAI, Vector3>>(AccessTools.Method(typeof(BaseAI), "SetPatrolPoint", new[] { typeof(Vector3) }), null, true);
    // Indices: 0 move, 1 walk, 2 run, 3 acceleration, 4 turn, 5 running turn.
    private sealed class Ride { internal readonly float[] Original = new float[6]; internal readonly float[] Applied = { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN }; }
    /// <summary>
    /// Characters whose speeds are currently scaled. Entries leave through RestoreMovement, which
    /// also prunes destroyed characters.
    /// </summary>
    private static readonly Dictionary<Character, Ride> Rides = new();
    /// <summary>
    /// Entries from the riding add-on's own config file, read live on each use.
    /// </summary>
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> staminaEnabled;
    private static ConfigEntry<bool> stayEnabled;
    private static ConfigEntry<float> moveMultiplier;
    private static ConfigEntry<float> sprintMultiplier;
    private static ConfigEntry<float> accelerationMultiplier;
    private static ConfigEntry<float> turnMultiplier;
    /// <summary>
    /// Delegates built once in Initialize. restoreCollisions wraps the trample system's static
    /// RestoreExpiredCollisions.
    /// </summary>
    private static Action<Sadle, float> useStamina;
    private static Func<PlayerController, bool, bool> takeInput;
    private static Action restoreCollisions;
    /// <summary>
    /// The add-on's static SetSitting(Character, bool, Player, bool), invoked by reflection.
    /// </summary>
    private static MethodInfo setSitting;
    /// <summary>
    /// Controls captured by RecordControls. The four button flags stay true until Pressed consumes
    /// them, so a press remains readable across several SetControls calls.
    /// </summary>
    private static Vector3 ridingMove;
    private static bool ridingRun;
    private static bool attackPressed;
    private static bool blockPressed;
    private static bool secondaryPressed;
    private static bool jumpPressed;

    /// <summary>
    /// Does nothing unless the riding add-on is loaded. Every lookup throws with the missing name
    /// if a type, method or setting cannot be found.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ConfigFile settings)
    {
        if (!PluginIds.TryGet("uk.ainzworth.valheim.tameridingoverhaul", out var riding))
            return;
        var assembly = riding.Instance.GetType().Assembly;
        var companion = riding.Instance.Config;
        enabled = Entry<bool>(companion, "General", "Enabled");
        staminaEnabled = Entry<bool>(companion, "Stamina", "Enabled");
        stayEnabled = Entry<bool>(companion, "Sit", "Enabled");
        moveMultiplier = Entry<float>(companion, "Movement", "MoveSpeedMultiplier");
        sprintMultiplier = Entry<float>(companion, "Movement", "SprintSpeedMultiplier");
        accelerationMultiplier = Entry<float>(companion, "Movement", "AccelerationMultiplier");
        turnMultiplier = Entry<float>(companion, "Movement", "TurnSpeedMultiplier");
        var mountStamina = Type(Runtime + "MountStamina", assembly);
        var directInput = Type(Runtime + "MountDirectInput", assembly);
        var movement = Type(Runtime + "MountMovement", assembly);
        var trample = Type(Runtime + "TrampleSystem", assembly);
        var tameSit = Type(Runtime + "TameSitSystem", assembly);
        var mountedUpdate = Type("Ainzworth.TameRidingOverhaul.Patches.PlayerUpdateMountedActionsPatch", assembly);
        setSitting = Method(tameSit, "SetSitting");
        useStamina = AccessTools.MethodDelegate<Action<Sadle, float>>(AccessTools.Method(typeof(Sadle), "UseStamina"));
        takeInput = AccessTools.MethodDelegate<Func<PlayerController, bool, bool>>(AccessTools.Method(typeof(PlayerController), "TakeInput"));
        restoreCollisions = AccessTools.MethodDelegate<Action>(Method(trample, "RestoreExpiredCollisions"));
        // Settings are mirrored before patching. The patched methods read the add-on's entries,
        // which Synchronize keeps in step with the shared copies.
        Synchronize(companion, settings);

        var self = typeof(TameRiding);
        // The add-on's own stamina capture and apply steps are suppressed, so only attack costs
        // pass through, via SpendAttack.
        harmony.Patch(Method(mountStamina, "CaptureBeforeVanilla"), prefix: P(nameof(Skip)));
        harmony.Patch(Method(mountStamina, "ApplyAfterVanilla"), prefix: P(nameof(Skip)));
        harmony.Patch(Method(mountStamina, "SpendAttack"), prefix: P(nameof(SpendAttack)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), prefix: P(nameof(RecordControls), Priority.First));
        // In both the direct-input step and the mounted update postfix, ZInput button reads are
        // redirected to the recorded controls.
        harmony.Patch(Method(directInput, "ApplyBeforeVanilla"), transpiler: P(nameof(GuardedInput)));
        harmony.Patch(Method(mountedUpdate, "Postfix"), transpiler: P(nameof(GuardedInput)));
        // The Stay shortcut only runs while the player's controller is taking input.
        harmony.Patch(Method(tameSit, "UpdateManualInput"), prefix: P(nameof(SitShortcutAllowed)));
        // These prefixes all return false, so the add-on's movement code never runs and the
        // scaling below replaces it.
        harmony.Patch(Method(movement, "Update"), prefix: P(nameof(UpdateMovement)));
        harmony.Patch(Method(movement, "Restore"), prefix: P(nameof(RestoreMovement)));
        harmony.Patch(Method(movement, "RestoreAll"), prefix: P(nameof(RestoreAllMovement)));
        // Liquid resistance is computed from the unmultiplied speed; the mount's multiplier is reapplied afterwards.
        harmony.Patch(AccessTools.Method(typeof(Character), "ApplyLiquidResistance")
            ?? throw new InvalidOperationException("Character's liquid resistance moved."),
            P(nameof(WadeAtOwnSpeed)), P(nameof(KeepRidingMultiplier)));
        // Only the machine that owns the mount runs trample checks.
        harmony.Patch(Method(trample, "Update"), prefix: P(nameof(OwnerTramples)));
        harmony.Patch(Method(trample, "IsTrampleable"), postfix: P(nameof(ProtectPlantings)));
        harmony.Patch(AccessTools.Method(typeof(Sadle), "FixedUpdate"), postfix: P(nameof(RestoreCollisions)));
        // SitThroughOwner can route the call to the owner, ResumeFollowing runs after a release,
        // and StayWording renames the messages.
        harmony.Patch(setSitting, prefix: P(nameof(SitThroughOwner)), postfix: P(nameof(ResumeFollowing)), transpiler: P(nameof(StayWording)));
        harmony.Patch(Method(tameSit, "AppendHoverText"), transpiler: P(nameof(StayWording)));
        harmony.Patch(Method(tameSit, "ResolveRideableTame"), postfix: P(nameof(NoStayOnSummons)));
        harmony.Patch(Method(tameSit, "Update"), prefix: P(nameof(ReleaseUnsaddled)));
        harmony.Patch(AccessTools.Method(typeof(Tameable), "Awake"), postfix: P(nameof(RegisterSit)));
        harmony.Patch(AccessTools.Method(typeof(Tameable), "DropSaddle"), postfix: P(nameof(SaddleRemoved)));
        // Steering patches are set up separately with the same assembly and config.
        MountedSteering.Initialize(harmony, assembly, companion);

        // Local lookup helpers that throw with the missing name, so a renamed member in the add-on
        // stops Initialize with a clear message.
        System.Type Type(string name, Assembly source)
            => source.GetType(name) ?? throw new InvalidOperationException("TameRidingOverhaul's " + name + " moved.");

        MethodInfo Method(System.Type type, string name)
            => AccessTools.Method(type, name) ?? throw new InvalidOperationException("TameRidingOverhaul's " + type.Name + "." + name + " moved.");

        ConfigEntry<T> Entry<T>(ConfigFile file, string section, string key)
        {
            if (!file.TryGetEntry<T>(section, key, out var entry))
                throw new InvalidOperationException("TameRidingOverhaul's " + section + "." + key + " setting changed.");
            return entry;
        }

        // Builds a HarmonyMethod that points at a private static method of this class.
        HarmonyMethod P(string name, int priority = Priority.Normal)
            => new HarmonyMethod(self, name) { priority = priority };
    }

    /// <summary>
    /// Creates a typed copy in the host settings for every shared setting of the add-on, then
    /// copies changes from the copies back to the originals. All work is queued through
    /// IntegrationChanges.Defer with an undo action, so the copies, descriptions and event handler
    /// can be removed again.
    /// </summary>
    private static void Synchronize(ConfigFile riding, ConfigFile settings)
    {
        // Picks the generic Bind(ConfigDefinition, T, ConfigDescription) overload; Single throws
        // if there is none, or more than one, with that signature.
        var bind = typeof(ConfigFile).GetMethods().Single(method => method.Name == nameof(ConfigFile.Bind) && method.IsGenericMethodDefinition
            && method.GetParameters().Select(parameter => parameter.ParameterType.Name).SequenceEqual(new[] { nameof(ConfigDefinition), "T", nameof(ConfigDescription) }));
        // Maps each shared copy to the add-on entry it drives. Values only flow from the copy to
        // the original.
        var copies = new Dictionary<ConfigEntryBase, ConfigEntryBase>();
        // Copies a changed shared value onto the matching add-on entry; settings that are not keys
        // here are ignored.
        void Mirror(object sender, SettingChangedEventArgs change)
        {
            if (copies.TryGetValue(change.ChangedSetting, out var target)) target.BoxedValue = change.ChangedSetting.BoxedValue;
        }
        foreach (var definition in riding.Keys.ToList())
        {
            string key = definition.Section + "/" + definition.Key;
            var entry = riding[definition];
            // For example, Movement/MoveSpeedMultiplier takes its text from Descriptions, while a
            // key missing from that table keeps the add-on's own description.
            string text = Descriptions.TryGetValue(key, out var description) ? description : entry.Description.Description;
            // description is null when the key is missing from Descriptions, so only Sit entries
            // that have replacement text get swapped; undo restores the original.
            if (definition.Section == "Sit" && description != null)
            {
                var original = entry.Description;
                var shown = new ConfigDescription(text, original.AcceptableValues, original.Tags);
                IntegrationChanges.Defer(() => ConfigurationDescription.SetValue(entry, shown),
                    () => ConfigurationDescription.SetValue(entry, original));
            }
            // Internal entries and per-machine ones stay local. Each copy takes its name from the
            // section, so Movement becomes "Tame riding movement" with the same key, and it keeps
            // the add-on's default and acceptable values.
            if (definition.Section != "Internal" && !Unsynchronized.Contains(key))
                IntegrationChanges.Defer(() =>
                {
                    var copy = (ConfigEntryBase)bind.MakeGenericMethod(entry.SettingType).Invoke(settings, new object[]
                    {
                        new ConfigDefinition("Tame riding " + definition.Section.ToLowerInvariant(), definition.Key),
                        entry.DefaultValue,
                        Plugin.Synced(text, entry.Description.AcceptableValues),
                    });
                    copies[copy] = entry;
                }, () => settings.Remove(new ConfigDefinition("Tame riding " + definition.Section.ToLowerInvariant(), definition.Key)));
        }
        // Once all copies exist, the add-on's entries take the shared values, and the handler then
        // mirrors later changes. Undo detaches the handler.
        IntegrationChanges.Defer(() =>
        {
            foreach (var pair in copies) pair.Value.BoxedValue = pair.Key.BoxedValue;
            settings.SettingChanged += Mirror;
        }, () => settings.SettingChanged -= Mirror);
    }

    /// <summary>
    /// Prefix that always skips the original method.
    /// </summary>
    private static bool Skip() => false;

    /// <summary>
    /// True only for an unridden character whose synced data shows it staying, with both the add-on
    /// and its Stay option enabled.
    /// </summary>
    internal static bool HoldingPosition(Character character)
    {
        if (enabled?.Value != true || stayEnabled?.Value != true || !character || character.HaveRider()) return false;
        var view = GameFields.OwnView(character);
        return view && view.IsValid() && HoldingPosition(view.GetZDO());
    }

    /// <summary>
    /// Also requires this integration to be enabled. Missing entries count as off, so this returns
    /// false if Initialize never found the add-on.
    /// </summary>
    internal static bool HoldingPosition(ZDO data)
        => (enabled?.Value ?? false) && (stayEnabled?.Value ?? false) && data != null
        && OptionalIntegrations.Enabled(typeof(TameRiding)) && data.GetBool(SitKey);

    /// <summary>
    /// Replaces the add-on's attack cost. It spends saddle stamina only when stamina handling is on
    /// and the cost is positive, and it always skips the original.
    /// </summary>
    private static bool SpendAttack(Sadle sadle, float cost)
    {
        if (staminaEnabled.Value && cost > 0f && sadle) useStamina(sadle, cost);
        return false;
    }

    /// <summary>
    /// Records only the local player's controls. When the player is not riding, everything is
    /// cleared, so no press made on foot carries into a later ride.
    /// </summary>
    private static void RecordControls(Player __instance, Vector3 movedir, bool attack, bool secondaryAttack, bool block, bool jump, bool run)
    {
        if (__instance == Player.m_localPlayer)
        {
            if (!__instance.IsRiding())
            {
                ridingMove = Vector3.zero;
                jumpPressed = secondaryPressed = blockPressed = attackPressed = ridingRun = false;
                return;
            }
            ridingMove = movedir;
            ridingRun = run;
            // Buttons are OR-ed in, so a press stays set until Pressed reads it.
            attackPressed |= attack;
            blockPressed |= block;
            secondaryPressed |= secondaryAttack;
            jumpPressed |= jump;
        }
    }

    /// <summary>
    /// Rewrites each ZInput.GetButton or GetButtonDown call to call Held or Pressed with the same
    /// string argument. The button name must be a literal loaded just before the call. An unknown
    /// name, or no rewritten calls at all, throws during patching.
    /// </summary>
    private static IEnumerable<CodeInstruction> GuardedInput(IEnumerable<CodeInstruction> instructions)
    {
        var copy = instructions.ToList();
        var held = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) });
        var once = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
        int updated = 0;
        // Starts at 1 because the button name is read from the previous instruction.
        for (int index = 1; index < copy.Count; index++)
        {
            bool isHeld = copy[index].Calls(held);
            if (!isHeld && !copy[index].Calls(once)) continue;
            string button = copy[index - 1].opcode == OpCodes.Ldstr ? (string)copy[index - 1].operand : null;
            if (Array.IndexOf(isHeld ? new[] { "Forward", "Backward", "Run" } : new[] { "Jump", "Attack", "Block", "SecondaryAttack" }, button) < 0)
                throw new InvalidOperationException("TameRidingOverhaul reads an unexpected control: " + button);
            // Held and Pressed take the same string and return bool, so only the call target
            // changes and the stack stays balanced.
            copy[index].operand = AccessTools.Method(typeof(TameRiding), isHeld ? nameof(Held) : nameof(Pressed));
            updated++;
        }
        if (updated == 0) throw new InvalidOperationException("TameRidingOverhaul's mounted controls changed.");
        return copy;
    }

    /// <summary>
    /// Forward and Backward test the recorded move direction's z against 0.5: z of 0.7 counts as
    /// forward, and 0.3 counts as neither. Any other name, here only Run, returns the run flag.
    /// </summary>
    private static bool Held(string button)
        => button == "Forward" ? ridingMove.z > .5f : button == "Backward" ? ridingMove.z < -.5f : ridingRun;

    /// <summary>
    /// Returns the latched press and clears it, so each press is reported once. Names other than
    /// Jump, Attack and Block read SecondaryAttack.
    /// </summary>
    private static bool Pressed(string button)
    {
        bool result = button == "Jump" ? jumpPressed : button == "Attack" ? attackPressed : button == "Block" ? blockPressed : secondaryPressed;
        if (button == "Jump") jumpPressed = false;
        else if (button == "Attack") attackPressed = false;
        else if (button == "Block") blockPressed = false;
        else secondaryPressed = false;
        return result;
    }

    /// <summary>
    /// Returning false skips the add-on's shortcut handling; a missing player or controller blocks
    /// it too.
    /// </summary>
    private static bool SitShortcutAllowed(Player player)
    {
        var controller = player ? player.GetComponent<PlayerController>() : null;
        return controller && takeInput(controller, false);
    }

    /// <summary>
    /// Field indices follow the Ride comment; any index above 4 maps to the running turn speed.
    /// </summary>
    private static float Speed(Character character, int field) => field switch
    {
        0 => character.m_speed,
        1 => character.m_walkSpeed,
        2 => character.m_runSpeed,
        3 => character.m_acceleration,
        4 => character.m_turnSpeed,
        _ => character.m_runTurnSpeed,
    };

    private static void SetSpeed(Character character, int field, float value)
    {
        switch (field)
        {
            case 0: character.m_speed = value; break;
            case 1: character.m_walkSpeed = value; break;
            case 2: character.m_runSpeed = value; break;
            case 3: character.m_acceleration = value; break;
            case 4: character.m_turnSpeed = value; break;
            default: character.m_runTurnSpeed = value; break;
        }
    }

    /// <summary>
    /// Move and walk share the move multiplier. Every multiplier is clamped to at least 0.05, so
    /// scaled speeds never reach zero or change sign.
    /// </summary>
    private static float Multiplier(int field)
        => Mathf.Max(.05f, field <= 1 ? moveMultiplier.Value : field == 2 ? sprintMultiplier.Value : field == 3 ? accelerationMultiplier.Value : turnMultiplier.Value);

    /// <summary>
    /// Scales the ridden character's six speed fields on each call. A field still equal to its last
    /// applied value keeps its base and is rescaled with the current multiplier; any other value
    /// becomes the new base. For example, a base of 5
    /// with multiplier 1.5 is written as 7.5; if the game later sets 6, the next call stores 6 and
    /// writes 9. Returning false skips the add-on's own update.
    /// </summary>
    private static bool UpdateMovement(Character character)
    {
        if (!character) return false;
        // Turning the add-on off, or losing the rider, restores the unscaled speeds.
        if (!enabled.Value || !character.HaveRider()) { RestoreMovement(character); return false; }
        if (!Rides.TryGetValue(character, out var ride)) Rides.Add(character, ride = new Ride());
        for (int index = 0; index < 6; index++)
        {
            float value = Speed(character, index);
            if (value != ride.Applied[index]) ride.Original[index] = value;
            ride.Applied[index] = ride.Original[index] * Multiplier(index);
            SetSpeed(character, index, ride.Applied[index]);
        }
        return false;
    }

    /// <summary>
    /// Puts back only fields that still hold the applied value, so a speed changed elsewhere in the
    /// meantime is kept. It then removes the entry and every other destroyed key.
    /// </summary>
    private static bool RestoreMovement(Character character)
    {
        // "is null" is a plain reference check, so a destroyed but still referenced Unity object
        // can be looked up and removed.
        if (Rides.Count == 0 || character is null || !Rides.TryGetValue(character, out var ride)) return false;
        if (character)
            for (int index = 0; index < 6; index++)
                if (Speed(character, index) == ride.Applied[index])
                    SetSpeed(character, index, ride.Original[index]);
        Rides.Remove(character);
        foreach (var key in Rides.Keys.Where(key => !key).ToList()) Rides.Remove(key);
        return false;
    }

    /// <summary>
    /// Works on a copy of the keys because RestoreMovement removes entries from Rides.
    /// </summary>
    private static bool RestoreAllMovement()
    {
        foreach (var character in Rides.Keys.ToList()) RestoreMovement(character);
        return false;
    }

    /// <summary>
    /// Divides the incoming speed by the mount's current multiplier, so liquid resistance works on
    /// the unscaled value. For example, applied 7.5 over original 5 gives 1.5, and a speed of 7.5
    /// becomes 5. The ratio reaches the postfix through __state; it stays 1 if the character is
    /// unscaled or the field has changed.
    /// </summary>
    private static void WadeAtOwnSpeed(Character __instance, ref float speed, out float __state)
    {
        __state = 1f;
        if (Rides.Count == 0 || !Rides.TryGetValue(__instance, out var ride)) return;
        // Walking uses the walk field, running the run field, and anything else the move field.
        int field = __instance.IsWalking() ? 1 : __instance.IsRunning() ? 2 : 0;
        if (ride.Original[field] > 0f && Speed(__instance, field) == ride.Applied[field])
            __state = ride.Applied[field] / ride.Original[field];
        speed /= __state;
    }

    /// <summary>
    /// Multiplies the result back by the same ratio.
    /// </summary>
    private static void KeepRidingMultiplier(ref float speed, float __state) => speed *= __state;

    /// <summary>
    /// Returning false skips the trample update on machines that do not own the mount.
    /// </summary>
    private static bool OwnerTramples(Character mount)
    {
        var view = mount ? mount.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// Only narrows the original answer: a trampleable target becomes untrampleable if it, or the
    /// object that owns the hit collider, is protected.
    /// </summary>
    private static void ProtectPlantings(GameObject target, Collider hitCollider, ref bool __result)
    {
        if (!__result) return;
        var hit = hitCollider ? Projectile.FindHitObject(hitCollider) : null;
        if (TamedCropTrampling.Protected(target) || (hit && TamedCropTrampling.Protected(hit))) __result = false;
    }

    private static void RestoreCollisions() => restoreCollisions();

    /// <summary>
    /// Registered only on saddled tames with a valid network view. The handler runs only on the
    /// owner; it reloads the tamed flag from synced data, then applies the requested state through
    /// SetSitting with no player and no message. Afterwards, a tame that is staying without a
    /// saddle is released.
    /// </summary>
    private static void RegisterSit(Tameable __instance)
    {
        var view = __instance.GetComponent<ZNetView>();
        var character = __instance.GetComponent<Character>();
        if (!__instance.m_saddle || !view || !view.IsValid() || !character) return;
        view.Register<bool>(SitRpc, (_, sitting) =>
        {
            if (!view.IsValid() || !view.IsOwner()) return;
            Tamed(character) = view.GetZDO().GetBool(ZDOVars.s_tamed, Tamed(character));
            setSitting.Invoke(null, new object[] { character, sitting, null, false });
        });
        ReleaseUnsaddled(character);
    }

    /// <summary>
    /// A null result means no rideable tame is found, so Stay cannot be given when
    /// SpiritMounts.Bare is true for the tameable.
    /// </summary>
    private static void NoStayOnSummons(Tameable __0, ref Character __result)
    { if (SpiritMounts.Bare(__0)) __result = null; }

    /// <summary>
    /// Acts only when the saddle was actually dropped.
    /// </summary>
    private static void SaddleRemoved(Tameable __instance, bool __result)
    { if (__result) ReleaseUnsaddled(__instance.GetComponent<Character>()); }

    /// <summary>
    /// On the owner, ends Stay for a tamed animal that is staying without a saddle. The local tamed
    /// flag is set to match the synced flag before SetSitting runs.
    /// </summary>
    private static void ReleaseUnsaddled(Character character)
    {
        var view = character ? GameFields.OwnView(character) : null;
        if (!view || !view.IsValid() || !view.IsOwner()) return;
        var data = view.GetZDO();
        if (!data.GetBool(SitKey) || data.GetBool(ZDOVars.s_haveSaddleHash) || !data.GetBool(ZDOVars.s_tamed)) return;
        Tamed(character) = true;
        setSitting.Invoke(null, new object[] { character, false, null, false });
    }

    /// <summary>
    /// Renames the literal texts Sit, Release Sit and Sit released in the patched method. Each
    /// method must yield exactly two replacements, otherwise this throws while patching.
    /// </summary>
    private static IEnumerable<CodeInstruction> StayWording(IEnumerable<CodeInstruction> instructions)
    {
        int replaced = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldstr)
            {
                string text = (string)instruction.operand;
                if (text == "Sit" || text == "Release Sit" || text == "Sit released")
                {
                    instruction.operand = text == "Sit" ? "Stay" : text == "Release Sit" ? "Release stay" : "Stay released";
                    replaced++;
                }
            }
            yield return instruction;
        }
        if (replaced != 2) throw new InvalidOperationException("TameRidingOverhaul's command wording changed.");
    }

    // Clients that do not own the animal ask its owner to change the sit state.
    private static bool SitThroughOwner(Character character, bool sitting, Player player, bool showMessage)
    {
        // An invalid view lets the original run unchanged; Stay is refused outright for an
        // unsaddled animal.
        var view = character ? character.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return true;
        if (sitting && !view.GetZDO().GetBool(ZDOVars.s_haveSaddleHash)) return false;
        // Non-owners send the request, show the message locally and skip the original; the owner's
        // RPC handler then calls SetSitting.
        if (!view.IsOwner())
        {
            view.InvokeRPC(SitRpc, sitting);
            if (showMessage && player) player.Message(MessageHud.MessageType.Center,
                character.GetHoverName() + ": " + (sitting ? "Stay" : "Stay released"));
            return false;
        }
        // On the owner, before Stay begins, a patrol point is saved as home, and the current
        // follow target is saved so that a release can restore it.
        var data = view.GetZDO();
        if (!data.GetBool(SitKey) && data.GetBool(ZDOVars.s_patrol))
            data.Set(TamedHarpoonMovement.Home, data.GetVec3(ZDOVars.s_patrolPoint, Vector3.zero));
        if (sitting && !data.GetBool(SitKey))
            data.Set(SitFollowHash, data.GetString(ZDOVars.s_follow));
        return true;
    }

    /// <summary>
    /// After a release on the owner, restores the saved follow target and clears it. Without one,
    /// an animal that is following nobody returns to its saved home; a zero home means none was
    /// stored.
    /// </summary>
    private static void ResumeFollowing(Character character, bool sitting)
    {
        var view = character ? character.GetComponent<ZNetView>() : null;
        if (sitting || !view || !view.IsValid() || !view.IsOwner()) return;
        var data = view.GetZDO();
        string follow = data.GetString(SitFollowHash);
        if (follow.Length > 0)
        {
            data.Set(ZDOVars.s_follow, follow);
            data.Set(SitFollowHash, "");
        }
        else
        {
            var home = data.GetVec3(TamedHarpoonMovement.Home, Vector3.zero);
            if (home != Vector3.zero && data.GetString(ZDOVars.s_follow).Length == 0 && character.GetBaseAI())
                SetHome(character.GetBaseAI(), home);
        }
    }
}
