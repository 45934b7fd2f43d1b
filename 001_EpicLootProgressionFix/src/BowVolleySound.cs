/*
 * Confirms a kill by the local player's triple-shot volley with one sound, however many of its
 * arrows land. The hits of one shot arrive within a short window and are captured under one
 * Volley; the first kill confirmed for it plays the sound from the plugin's own audio source, and
 * later kills of the same volley stay silent.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using EpicLoot;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BowVolleySound
{
    // The three projectiles of one shot land within this many seconds of each other.
    private const float VolleyWindow = 0.25f;

    internal sealed class Volley
    {
        internal float Fired;
        internal readonly HashSet<ZDOID> Killed = new HashSet<ZDOID>();
    }

    private static Volley current;
    private static AudioSource source;

    internal static void Initialize(Plugin plugin, ManualLogSource log)
    {
        source = plugin.gameObject.GetComponent<AudioSource>() ?? plugin.gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        // A blank placeholder: the plugin ships no sound of its own.
        source.clip = AudioClip.Create("Volley kill", 4410, 1, 44100, false);
    }

    /// <summary>
    /// The volley of a ranged hit by the local player's bow or crossbow under triple shot; null
    /// for every other hit.
    /// </summary>
    internal static Volley CaptureImpact(Character creature, HitData hit, Character owner)
    {
        if (!creature || !hit.m_ranged || owner == null || owner != Player.m_localPlayer) return null;
        Player player = (Player)owner;
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_skillType is not (Skills.SkillType.Bows or Skills.SkillType.Crossbows)
            || !player.HasActiveMagicEffect(MagicEffectType.TripleBowShot)) return null;
        if (current == null || Time.time - current.Fired > VolleyWindow) current = new Volley { Fired = Time.time };
        return current;
    }

    internal static void ConfirmKill(Volley volley, ZDOID target)
    {
        // Only the volley's first kill sounds; a repeated confirmation of a target adds nothing.
        if (volley == null || !volley.Killed.Add(target) || volley.Killed.Count > 1 || source == null) return;
        source.Play();
    }
}
