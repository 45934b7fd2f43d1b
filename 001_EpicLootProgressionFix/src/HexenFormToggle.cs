/*
 * Wires Hexen's toggle key into EpicLoot's set ability keys. It binds private EpicLoot methods
 * through delegates and throws during setup if any is missing. ReadKey, a prefix to Player.Update,
 * toggles the form on a fresh press and records the choosing player in chosenFor. HoldKey, a
 * prefix to PlayerController.FixedUpdate, keeps consuming the key while it is held. KeepOwnBody, a
 * postfix on WantedScale, forces scale 0 for every player except chosenFor, and forgets chosenFor
 * once that player's scale drops to 0.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Transformation;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class HexenFormToggle
{
    /// <summary>
    /// Delegate to Player's private TakeInput.
    /// </summary>
    private static readonly Func<Player, bool> TakeInput = AccessTools.MethodDelegate<Func<Player, bool>>(
        AccessTools.Method(typeof(Player), "TakeInput"));

    private static Func<Player, KeyCode, bool> gamepadButtonDown;
    private static Func<Player, KeyCode, bool> gamepadButtonHeld;
    private static Action<KeyCode, bool> consumeKey;

    // The player who turned the form on by key.
    private static Player chosenFor;

    internal static void Initialize(IntegrationPatches harmony)
    {
        Type patches = typeof(HexenFormToggle);
        // EpicLoot's hotkey type is looked up by name.
        Type keys = AccessTools.TypeByName("EpicLoot.MagicItemEffects.SetAbilityKeys");
        if (keys == null)
        {
            throw new InvalidOperationException("EpicLoot's set ability keys moved.");
        }

        gamepadButtonDown = AccessTools.MethodDelegate<Func<Player, KeyCode, bool>>(
            Required(keys, "GamepadButtonDown"));
        gamepadButtonHeld = AccessTools.MethodDelegate<Func<Player, KeyCode, bool>>(
            Required(keys, "GamepadButtonHeld"));
        consumeKey = AccessTools.MethodDelegate<Action<KeyCode, bool>>(
            Required(AccessTools.TypeByName("EpicLoot.MagicItemEffects.OverwhelmingLaunch"), "ConsumeKey"));

        // Hexen's keys join EpicLoot's set ability hotkeys.
        Dictionary<string, (Func<ConfigEntry<KeyCode>> Primary, Func<ConfigEntry<KeyCode>> Secondary)> hotkeys =
            AccessTools.Field(keys, "Hotkeys")?.GetValue(null)
            as Dictionary<string, (Func<ConfigEntry<KeyCode>> Primary, Func<ConfigEntry<KeyCode>> Secondary)>
            ?? throw new InvalidOperationException("EpicLoot's set ability key list moved.");
        // The lambdas read the config entries each time they are called, so the plugin's current
        // entries are used.
        hotkeys[MagicEffectType.Hexen] = (() => Plugin.HexenFormKey, () => Plugin.HexenFormGamepadButton);

        harmony.Patch(Required(typeof(HexenForm), "WantedScale"),
            postfix: new HarmonyMethod(patches, nameof(KeepOwnBody)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Update"),
            prefix: new HarmonyMethod(patches, nameof(ReadKey)));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "FixedUpdate"),
            prefix: new HarmonyMethod(patches, nameof(HoldKey)));
    }

    private static MethodInfo Required(Type type, string name)
    {
        // Throws, naming the method, when either the type or the method is missing.
        MethodInfo method = type != null ? AccessTools.Method(type, name) : null;
        return method ?? throw new InvalidOperationException($"EpicLoot's {name} moved.");
    }

    // Only the player who chose the form by key keeps its scale.
    private static void KeepOwnBody(Player ____player, ref float __result)
    {
        // A debug scale leaves every result unchanged.
        if (HexenForm.DebugScale.HasValue)
        {
            return;
        }

        // A scale of 0 or less means the form is off; if it was the chosen player's form, the
        // choice is forgotten.
        if (__result <= 0f)
        {
            if (ReferenceEquals(chosenFor, ____player))
            {
                chosenFor = null;
            }

            return;
        }

        // A positive scale for any other player becomes 0, so only the key-chosen form takes size.
        if (!ReferenceEquals(chosenFor, ____player))
        {
            __result = 0f;
        }
    }

    // The local, living player outside place mode, taking input, with Hexen active.
    private static bool CanUseKey(Player player)
    {
        return ReferenceEquals(player, Player.m_localPlayer)
            && !player.IsDead()
            && !player.InPlaceMode()
            && TakeInput(player)
            && player.HasActiveMagicEffect(MagicEffectType.Hexen);
    }

    // A press of the key or button toggles the form and consumes the press.
    private static void ReadKey(Player __instance)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer))
        {
            return;
        }

        KeyCode key = Plugin.HexenFormKey.Value;
        KeyCode button = Plugin.HexenFormGamepadButton.Value;
        // KeyCode.None means no keyboard key is bound.
        bool keyboardDown = key != KeyCode.None && ZInput.GetKeyDown(key);
        bool gamepadDown = gamepadButtonDown(__instance, button);
        // Nothing happens while the radial HUD is open, when the key cannot be used, or without a
        // HexenForm component.
        if ((!keyboardDown && !gamepadDown) || Hud.InRadial() || !CanUseKey(__instance)
            || __instance.GetComponent<HexenForm>() is not { } form)
        {
            return;
        }

        if (keyboardDown)
        {
            // Pressed keys are consumed with true; held keys in HoldKey with false.
            consumeKey(key, true);
        }

        if (gamepadDown)
        {
            consumeKey(button, true);
        }

        // Turning off clears chosenFor before Refresh, so WantedScale returns 0; turning on sets
        // it first, so the new scale is kept.
        chosenFor = form.Active ? null : __instance;
        form.Refresh();
    }

    // A held key or button keeps being consumed.
    private static void HoldKey(PlayerController __instance)
    {
        Player player = Player.m_localPlayer;
        // Covers a missing or destroyed local player and any controller on another object.
        if (!player
            || __instance.gameObject != player.gameObject)
        {
            return;
        }

        KeyCode key = Plugin.HexenFormKey.Value;
        KeyCode button = Plugin.HexenFormGamepadButton.Value;
        bool keyboardHeld = key != KeyCode.None && ZInput.GetKey(key);
        bool gamepadHeld = gamepadButtonHeld(player, button);
        if ((!keyboardHeld && !gamepadHeld) || !CanUseKey(player))
        {
            return;
        }

        if (keyboardHeld)
        {
            consumeKey(key, false);
        }

        if (gamepadHeld)
        {
            consumeKey(button, false);
        }
    }
}
