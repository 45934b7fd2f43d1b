/*
 * A player-side off switch for the spirit animal is built on SpiritAnimal's private state, reached
 * through reflected field refs and method delegates. Pressing the bound key or gamepad button
 * while aimless flips a marker in the player's custom data. While the marker is set, CanSummon
 * refuses, Tick dismisses any live spirit, and a status icon, checked at most every quarter
 * second, shows the off state. Tick also dismisses a spirit that strays past the leash or outlasts
 * a ten-second grace after the magic effect ends. Bind carries the current spirit's return delay
 * over to a newly bound record.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace EpicLootProgressionFix;

// The spirit animal key, used while not looking at a creature, switches the spirit off and back on.
internal static class SpiritAnimalToggle
{
    /// <summary>
    /// Only the presence of this key matters; the stored value is never read.
    /// </summary>
    internal const string OffKey = "valheim.epiclootprogressionfix.spirit-animal-off";
    internal const string OffIndicatorName = "EpicLootProgressionFix_SpiritAnimalOff";
    /// <summary>
    /// This is the number of seconds a spirit may stay after the magic effect stops before Tick
    /// dismisses it.
    /// </summary>
    internal const float SetOffGrace = 10f;

    private static StatusEffect offIndicator;
    /// <summary>
    /// This holds the Time.time before which Tick skips ShowOff; zero forces a check on the next
    /// tick.
    /// </summary>
    private static float nextIndicatorCheck;

    private static readonly Type Spirits = typeof(SpiritAnimal);
    private static readonly FieldInfo State = AccessTools.Field(Spirits, "_state");
    /// <summary>
    /// Parsing the name against the field's own enum type gives a boxed value that Equals and
    /// SetValue can use with the reflected field.
    /// </summary>
    private static readonly object Returning = Enum.Parse(State.FieldType, "Returning");
    /// <summary>
    /// These refs read and write SpiritAnimal's static fields directly, so an assignment such as
    /// ReturnAt() = x changes its state.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character> Spirit =
        AccessTools.StaticFieldRefAccess<Character>(AccessTools.Field(Spirits, "_spirit"));
    private static readonly AccessTools.FieldRef<float> ExpireAt =
        AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(Spirits, "_expireAt"));
    private static readonly AccessTools.FieldRef<float> ReturnAt =
        AccessTools.StaticFieldRefAccess<float>(AccessTools.Field(Spirits, "_returnAt"));
    private static readonly string RecordKey = (string)AccessTools.Field(Spirits, "RecordKey").GetValue(null);
    private static readonly Func<float> LeashDistance =
        AccessTools.MethodDelegate<Func<float>>(AccessTools.PropertyGetter(Spirits, "LeashDistance"));
    private static readonly Func<float> ReturnDelay =
        AccessTools.MethodDelegate<Func<float>>(AccessTools.PropertyGetter(Spirits, "ReturnDelay"));
    private static readonly Action<Character> Fall =
        AccessTools.MethodDelegate<Action<Character>>(AccessTools.Method(Spirits, "OnSpiritKilled"));
    private static readonly Func<Player, bool> CanUseKey =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(Spirits, "CanUseBindKey"));
    private static readonly Func<Player, Character> Hovered =
        AccessTools.MethodDelegate<Func<Player, Character>>(AccessTools.Method(Spirits, "GetHoveredCreature"));
    private static readonly Func<string> KeyLabel =
        AccessTools.MethodDelegate<Func<string>>(AccessTools.Method(Spirits, "KeyLabel"));
    private static readonly Func<StatusEffect> ReturnIndicator =
        AccessTools.MethodDelegate<Func<StatusEffect>>(AccessTools.Method(Spirits, "GetReturnIndicator"));
    private static readonly Action<Player, StatusEffect, float> ShowIndicator =
        AccessTools.MethodDelegate<Action<Player, StatusEffect, float>>(AccessTools.Method(Spirits, "ShowIndicator"));
    private static readonly Type Keys = AccessTools.TypeByName("EpicLoot.MagicItemEffects.SetAbilityKeys");
    private static readonly Func<Player, KeyCode, bool> GamepadDown =
        AccessTools.MethodDelegate<Func<Player, KeyCode, bool>>(AccessTools.Method(Keys, "GamepadButtonDown"));
    private static readonly Func<Player, KeyCode, bool> GamepadHeld =
        AccessTools.MethodDelegate<Func<Player, KeyCode, bool>>(AccessTools.Method(Keys, "GamepadButtonHeld"));
    private static readonly Action<KeyCode, bool> Consume =
        AccessTools.MethodDelegate<Action<KeyCode, bool>>(AccessTools.Method(typeof(OverwhelmingLaunch), "ConsumeKey"));
    private static readonly Type Settings = AccessTools.TypeByName("EpicLoot.Config.ELConfig");
    private static readonly FieldInfo KeySetting = AccessTools.Field(Settings, "SpiritAnimalKey");
    private static readonly FieldInfo ButtonSetting = AccessTools.Field(Settings, "SpiritAnimalGamepadButton");
    private static readonly AccessTools.FieldRef<Player, float> SinceTeleport =
        AccessTools.FieldRefAccess<Player, float>("m_teleportCooldown");

    /// <summary>
    /// NaN means no grace period is running; otherwise this holds the time the magic effect was
    /// first seen missing.
    /// </summary>
    private static float setOffSince = float.NaN;

    internal static bool IsOff(Player player) => player.m_customData.ContainsKey(OffKey);

    /// <summary>
    /// A missing setting or one that isn't a KeyCode entry reads as None, which the keyboard checks
    /// treat as unbound.
    /// </summary>
    private static KeyCode Bound(FieldInfo setting) =>
        (setting.GetValue(null) as ConfigEntry<KeyCode>)?.Value ?? KeyCode.None;

    internal static string KeyText()
    {
        string label = KeyLabel();
        // When Epic Loot gives an empty or null label, generic wording is used instead.
        return !string.IsNullOrEmpty(label) ? label : "the Spirit Animal Hotkey";
    }

    // The key only toggles while the player looks at nothing or at the spirit itself.
    private static bool Aimless(Player player)
    {
        Character hovered = Hovered(player);
        // Unity's boolean conversion counts a missing or destroyed hovered character as aimless,
        // and hovering the current spirit counts too.
        return !hovered || hovered == Spirit();
    }

    // A status icon tells a player with the effect that the spirit is switched off.
    private static void ShowOff(Player player)
    {
        // The next check is scheduled first, so even the early returns below wait a quarter second
        // before retrying.
        nextIndicatorCheck = Time.time + 0.25f;
        SEMan effects = player.GetSEMan();
        int hash = OffIndicatorName.GetStableHashCode();
        // The icon belongs only when the off marker is set and the spirit effect is worn; if that
        // already matches the icon's presence, nothing changes.
        bool shown = IsOff(player) && player.HasActiveMagicEffect(MagicEffectType.SpiritAnimal, out float _);
        if (shown == effects.HaveStatusEffect(hash)) return;
        if (!shown)
        {
            effects.RemoveStatusEffect(hash, true);
            return;
        }

        if (!offIndicator)
        {
            // The icon comes from the staff's item prefab. Without it, no status effect is created
            // and the check repeats after the interval.
            Sprite icon = ObjectDB.instance?.GetItemPrefab("StaffSpiritCaller")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            if (!icon) return;
            // The status effect is built once and reused; only its tooltip is rewritten each time,
            // so a rebound key label shows up.
            offIndicator = ScriptableObject.CreateInstance<StatusEffect>();
            offIndicator.name = OffIndicatorName;
            offIndicator.m_name = "Spirit off";
            offIndicator.m_icon = icon;
        }

        offIndicator.m_tooltip = "Your fylgja doesn't come to fight. Press " + KeyText()
            + " while not looking at a creature to call it again.";
        effects.AddStatusEffect(offIndicator, false, 0, 0f, -1);
    }

    [HarmonyPatch(typeof(SpiritAnimal), "HandleBindKey")]
    private static class Press
    {
        private static bool Prefix(Player player)
        {
            // Both bindings come from Epic Loot's config, and a press on either counts.
            KeyCode keyboard = Bound(KeySetting), button = Bound(ButtonSetting);
            bool keyPressed = keyboard != KeyCode.None && ZInput.GetKeyDown(keyboard, false);
            bool padPressed = GamepadDown(player, button);
            // Presses that didn't happen, are blocked by CanUseBindKey, or are made while hovering
            // another creature fall through to the original handler.
            if (!(keyPressed || padPressed) || !CanUseKey(player) || !Aimless(player)) return true;
            // Only the inputs actually pressed this frame are consumed.
            if (keyPressed) Consume(keyboard, true);
            if (padPressed) Consume(button, true);
            // The new state is off when the marker was absent, and then the marker is added.
            bool off = !IsOff(player);
            if (off) player.m_customData[OffKey] = "1";
            else player.m_customData.Remove(OffKey);
            player.Message(MessageHud.MessageType.Center, off ? "Spirit animal off" : "Spirit animal on", 0, null, false);
            // Zeroing the check time makes the next Tick refresh the icon immediately, and
            // returning false skips the original handler for this press.
            nextIndicatorCheck = 0f;
            return false;
        }
    }

    // A held key is consumed so the game doesn't act on it as well.
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    private static class Held
    {
        private static void Prefix(PlayerController __instance)
        {
            Player player = Player.m_localPlayer;
            // Only the local player's own controller is handled, and nothing is consumed while a
            // popup is visible.
            if (!player || __instance.gameObject != player.gameObject || UnifiedPopup.IsVisible()) return;
            KeyCode keyboard = Bound(KeySetting), button = Bound(ButtonSetting);
            bool keyDown = keyboard != KeyCode.None && ZInput.GetKey(keyboard, false);
            bool padDown = GamepadHeld(player, button);
            // This uses the same gate as Press, so a held input is consumed only when a press
            // would toggle.
            if (!(keyDown || padDown) || !CanUseKey(player) || !Aimless(player)) return;
            if (keyDown) Consume(keyboard, false);
            if (padDown) Consume(button, false);
        }
    }

    [HarmonyPatch(typeof(SpiritAnimal), "CanSummon")]
    private static class Summoning
    {
        private static bool Prefix(Player player, ref bool __result)
        {
            // A switched-off player cannot summon, because the original is skipped with a false
            // result.
            if (!IsOff(player)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(SpiritAnimal), "Tick")]
    private static class Leaving
    {
        private static bool Prefix(Player player)
        {
            // The icon refresh runs before any early return, so it follows the toggle even when no
            // spirit exists.
            if (Time.time >= nextIndicatorCheck) ShowOff(player);
            Character animal = Spirit();
            ZNetView view = animal ? GameFields.CharacterView(animal) : null;
            // Without a live, valid spirit, with a dead player, or after expiry, the grace clock
            // resets and the original Tick runs unchanged.
            if (!view || !view.IsValid() || player.IsDead() || Time.time >= ExpireAt())
            {
                setOffSince = float.NaN;
                return true;
            }
            bool active = player.HasActiveMagicEffect(MagicEffectType.SpiritAnimal, out float _);
            // The grace clock starts at the first tick without the effect and clears once the
            // effect is back. For example, losing the effect at 100 s dismisses the spirit at 110
            // s if the effect is still missing.
            if (active) setOffSince = float.NaN;
            else if (float.IsNaN(setOffSince)) setOffSince = Time.time;
            bool leashed = Vector3.Distance(player.transform.position, animal.transform.position) > LeashDistance();
            bool gone = IsOff(player)
                || !active && Time.time >= setOffSince + SetOffGrace;
            // Switching off or running past the grace period dismisses the spirit through the same
            // handler that its death uses.
            if (gone) Fall(animal);
            else if (leashed && !player.IsTeleporting() && SinceTeleport(player) >= 1.0f) Fall(animal);
            else if (!active && !leashed) return false;
            // A spirit past the leash is dismissed only when the player isn't teleporting and
            // m_teleportCooldown is at least 1. A spirit inside the leash during grace skips the
            // original Tick, and every other path, including one after a dismissal, still runs it.
            return true;
        }
    }

    // A new binding waits out the current spirit's return delay.
    [HarmonyPatch(typeof(SpiritAnimal), "Bind")]
    private static class Rebinding
    {
        private static void Prefix(Player player, out (string Record, float Window) __state)
        {
            // The record string from before Bind lets the postfix tell whether Bind replaced it.
            player.m_customData.TryGetValue(RecordKey, out string record);
            // The window is the time a replacement may appear. It is now plus ReturnDelay while a
            // spirit is live and unexpired, the pending ReturnAt if one is already returning, and
            // zero otherwise. For example, a live spirit at 50 s with a 30 s delay gives 80 s.
            float window = Spirit() && Time.time < ExpireAt() ? Time.time + ReturnDelay()
                : Returning.Equals(State.GetValue(null)) ? ReturnAt() : 0.0f;
            __state = (record, window);
        }

        private static void Postfix(Player player, (string Record, float Window) __state)
        {
            player.m_customData.TryGetValue(RecordKey, out string record);
            // An unchanged record, or a window already past, leaves Bind's outcome alone.
            if (record == __state.Record) return;
            if (__state.Window <= Time.time) return;
            // Otherwise the state is forced to Returning until the window, and the return
            // indicator shows the remaining seconds, such as 80 s minus the current time.
            State.SetValue(null, Returning);
            ReturnAt() = __state.Window;
            ShowIndicator(player, ReturnIndicator(), __state.Window - Time.time);
        }
    }
}
