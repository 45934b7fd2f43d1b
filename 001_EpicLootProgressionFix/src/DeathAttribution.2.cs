/*
 * Records why the local player died, packs it into a four-integer payload for the death broadcast,
 * and reads that payload back into a key and a readable name. A prefix on Character.ApplyDamage
 * captures each hit that reaches the local player. A transpiler on Player.OnDeath routes its
 * InvokeRPC call through SendDeath. SendDeath describes the player's last hit, fills gaps from the
 * capture when both refer to the same hit object, and then clears the capture. Read checks a
 * received package and names either the creature prefab or the hit type and damage kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DeathAttribution
{
    /// <summary>
    /// First integer of the payload; Read rejects any package that does not start with it.
    /// </summary>
    internal const int Marker = 1145389361;
    /// <summary>
    /// Twelve low bits, 4095, one for each damage field that Kinds checks.
    /// </summary>
    private const int DamageMask = (1 << 12) - 1;
    /// <summary>
    /// Capture writes these three and SendDeath clears them; a later hit on the local player
    /// replaces the earlier one, so only the most recent hit is kept.
    /// </summary>
    private static Player? capturedPlayer;
    private static HitData? capturedHit;
    private static Snapshot captured;
    private static readonly AccessTools.FieldRef<Character, HitData?> LastHit = AccessTools.FieldRefAccess<Character, HitData?>(
        "m_lastHit");

    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
            prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(Capture)));
        harmony.Patch(AccessTools.Method(typeof(Player), "OnDeath"),
            transpiler: new HarmonyMethod(typeof(DeathAttribution), nameof(IncludeCause)));
    }

    /// <summary>
    /// Ignores null hits and hits on any character other than the local player.
    /// </summary>
    private static void Capture(Character __instance, HitData __0)
    {
        if (__instance != Player.m_localPlayer || __0 is null) return;
        capturedPlayer = Player.m_localPlayer;
        capturedHit = __0;
        captured = Describe(__0);
    }

    /// <summary>
    /// A null hit gives default values: prefab 0, the default hit type and no kinds. A player
    /// attacker gives PlayerHit unless the hit is Self, and leaves Prefab 0. A creature attacker
    /// gives its ZDO prefab hash. With no attacker object, the attacker ZDOID is looked up
    /// directly, and any missing link yields 0.
    /// </summary>
    private static Snapshot Describe(HitData? hit)
    {
        if (hit is null) return default;
        Snapshot snapshot = new() { HitType = hit.m_hitType, DamageKinds = Kinds(hit.m_damage) };
        Character? attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer())
        {
            if (snapshot.HitType != HitData.HitType.Self) snapshot.HitType = HitData.HitType.PlayerHit;
        }
        else if (attacker != null)
            snapshot.Prefab = GameFields.CharacterView.Invoke(attacker)?.GetZDO()?.GetPrefab() ?? 0;
        else if (hit.m_attacker != ZDOID.None)
            snapshot.Prefab = ZDOMan.instance?.GetZDO(hit.m_attacker)?.GetPrefab() ?? 0;
        return snapshot;
    }

    /// <summary>
    /// Sets bit i when the i-th field in this order is positive. For example, blunt 10 and fire 5
    /// set bits 1 and 6, giving 2 + 64 = 66. The order must match the names in CauseName and stay
    /// within DamageMask.
    /// </summary>
    private static int Kinds(HitData.DamageTypes damage)
    {
        int result = 0;
        float[] values = [damage.m_damage, damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_chop, damage.m_pickaxe, damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison, damage.m_spirit, damage.m_nonPlayer];
        for (int i = 0; i < values.Length; i++) if (values[i] > 0) result |= 1 << i;
        return result;
    }

    /// <summary>
    /// Called with the same arguments as the InvokeRPC call in Player.OnDeath. The parameters are
    /// replaced only for the owned local player's OnDeath broadcast to everybody; every other call
    /// passes through unchanged.
    /// </summary>
    private static void SendDeath(ZNetView view, long target, string method, object[]? parameters)
    {
        Player? local = Player.m_localPlayer;
        bool include = local != null && GameFields.CharacterView.Invoke(local) == view && view.IsOwner() &&
            target == ZNetView.Everybody && method == "OnDeath";
        if (include)
        {
            HitData? hit = LastHit.Invoke(local!);
            Snapshot snapshot = Describe(hit);
            // The capture is merged only when it holds the exact object now stored as the last
            // hit, so a capture from an earlier hit or another player is not mixed in.
            if (local == capturedPlayer && ReferenceEquals(hit, capturedHit))
            {
                if (snapshot.Prefab == 0) snapshot.Prefab = captured.Prefab;
                // If the capture saw a player attacker but the fresh description yields only
                // EnemyHit, the player attribution is kept.
                if (captured.HitType == HitData.HitType.PlayerHit && snapshot.HitType == HitData.HitType.EnemyHit) snapshot.HitType = HitData.HitType.PlayerHit;
            }
            // This is the order Read expects: marker, prefab hash, hit type, damage-kind bits.
            parameters = [Marker, snapshot.Prefab, (int)snapshot.HitType, snapshot.DamageKinds];
        }

        try
        {
            view.InvokeRPC(target, method, parameters!);
        }
        finally
        {
            // The capture is cleared even if the RPC throws, so the next death starts without it.
            if (include)
            {
                capturedPlayer = null;
                capturedHit = null;
                captured = default;
            }
        }
    }

    /// <summary>
    /// SendDeath takes the ZNetView first, followed by InvokeRPC's three arguments, so the values
    /// already on the stack fit the replacement call.
    /// </summary>
    private static IEnumerable<CodeInstruction> IncludeCause(IEnumerable<CodeInstruction> instructions)
    {
        return instructions.CallInstead(static x => x.Calls(AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC),
                [typeof(long), typeof(string), typeof(object[])])),
            AccessTools.Method(typeof(DeathAttribution), nameof(SendDeath)), 1, "Native player death broadcast changed.");
    }

    /// <summary>
    /// Returns null for a missing or empty package and throws InvalidDataException for a malformed
    /// one. The original read position is restored in finally, so other readers of the same package
    /// are unaffected.
    /// </summary>
    internal static Source? Read(ZPackage? package)
    {
        if (package is null || package.Size() == 0) return null;
        int position = package.GetPos();
        try
        {
            // Four 4-byte integers make 16 bytes.
            if (package.Size() != 16) throw new InvalidDataException("Death attribution must contain four integers.");
            package.SetPos(0);
            if (package.ReadInt() != Marker) throw new InvalidDataException("Unsupported death attribution version.");
            int prefab = package.ReadInt();
            var hitType = (HitData.HitType)package.ReadInt();
            int kinds = package.ReadInt();
            // The kinds must fit within the twelve bits that Kinds can set; for example, 4096 or
            // any negative value is rejected.
            if (!Enum.IsDefined(typeof(HitData.HitType), hitType) || kinds < 0 || (kinds & ~DamageMask) != 0)
                throw new InvalidDataException("Invalid death attribution values.");
            if (prefab != 0)
            {
                GameObject? prefabObject = ZNetScene.instance.GetPrefab(prefab);
                Character? character = prefabObject != null ? prefabObject.GetComponent<Character>() : null;
                if (character == null || character.IsPlayer()) throw new InvalidDataException("Death attribution has no creature prefab.");
                // The key uses the character's m_name, or the prefab object's name when m_name is
                // blank. Name is whatever TryTranslate outputs.
                string canonical = string.IsNullOrWhiteSpace(character.m_name) ? prefabObject!.name : character.m_name;
                EnglishText.TryTranslate(canonical, out string name);
                return new Source { Key = "creature:" + canonical, Name = name };
            }
            // Only Undefined and EnemyHit add the kinds to the key, because CauseName tells those
            // apart only by damage kinds. For example, EnemyHit with kinds 66 gives
            // "cause:EnemyHit:66".
            return new Source { Key = "cause:" + hitType + (hitType is HitData.HitType.Undefined or HitData.HitType.EnemyHit ? ":" + kinds : ""),
                Name = CauseName(hitType, kinds) };
        }
        finally
        {
            package.SetPos(position);
        }
    }

    /// <summary>
    /// Listed hit types get fixed labels. Any other type, including EnemyHit and Undefined, is
    /// named by its damage kinds.
    /// </summary>
    private static string CauseName(HitData.HitType type, int kinds)
    {
        switch (type)
        {
            case HitData.HitType.PlayerHit: return "Other player";
            case HitData.HitType.Fall: return "Falling";
            case HitData.HitType.Drowning: return "Drowning";
            case HitData.HitType.Burning: return "Burning";
            case HitData.HitType.Freezing: return "Freezing";
            case HitData.HitType.Poisoned: return "Poison";
            case HitData.HitType.Water: return "Water";
            case HitData.HitType.Smoke: return "Smoke";
            case HitData.HitType.EdgeOfWorld: return "World edge";
            case HitData.HitType.Impact: return "Impact";
            case HitData.HitType.Cart: return "Cart";
            case HitData.HitType.Tree: return "Falling tree";
            case HitData.HitType.Self: return "Self-inflicted";
            case HitData.HitType.Structural: return "Collapsing structure";
            case HitData.HitType.Turret: return "Turret";
            case HitData.HitType.Boat: return "Boat";
            case HitData.HitType.Stalagtite: return "Falling stalactite";
            case HitData.HitType.Catapult: return "Catapult";
            case HitData.HitType.CinderFire: return "Cinder fire";
            case HitData.HitType.AshlandsOcean: return "Ashlands sea";
            case HitData.HitType.AshlandsLava: return "Ashlands lava";
            case HitData.HitType.Incinerator: return "Incinerator";
            case HitData.HitType.Drawbridge: return "Drawbridge";
        }
        if (kinds == 0) return "Direct health loss";
        // A value of 1 means only the first bit, direct damage, is set.
        if (kinds == 1) return "Direct damage";
        var parts = new List<string>();
        string[] names = ["direct", "blunt", "slash", "piercing", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit", "non-player"];
        // Kinds 66 lists blunt and fire, so the result is "Blunt/fire damage". Values that come
        // from Read are nonzero here and within twelve bits, so text is never empty.
        for (int i = 0; i < names.Length; i++) if ((kinds & (1 << i)) != 0) parts.Add(names[i]);
        string text = string.Join("/", parts);
        return char.ToUpperInvariant(text[0]) + text.Substring(1) + " damage";
    }

    /// <summary>
    /// Key joins a "creature:" or "cause:" prefix with the identifying value; Name is the readable
    /// label.
    /// </summary>
    internal sealed class Source
    {
        internal string Key = "";
        internal string Name = "";
    }

    private struct Snapshot
    {
        internal int Prefab;
        internal HitData.HitType HitType;
        internal int DamageKinds;
    }
}
