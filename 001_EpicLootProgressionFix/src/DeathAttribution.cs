/*
 * Works out what killed the local player, packs it into the death broadcast as four integers, and
 * turns such a package back into a grouping key and display name. A prefix on damage application
 * snapshots each hit while the player is still alive. Burn and poison effects remember which
 * creature applied them, and a per-thread record of the ticking effect lets damage from their
 * ticks be traced back to that creature. When the death RPC goes out, the live last hit is
 * described again and merged with the snapshot only if it is the same hit object, and then the
 * captured state is cleared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class DeathAttribution
{
    /// <summary>
    /// Creature credited for a burn or poison effect: its network id, prefab id and level at the
    /// moment the effect was added or refreshed.
    /// </summary>
    internal sealed class Culprit
    {
        internal ZDOID Id;
        internal int Prefab, Level;
    }

    internal sealed class Source
    {
        internal string Key, Name;
    }

    /// <summary>
    /// First integer of every broadcast package; Read rejects any package that does not start with
    /// it.
    /// </summary>
    internal const int Marker = 0x44454131;
    /// <summary>
    /// Reads a character's private m_lastHit; SendDeath and FatalCulprit compare it by reference
    /// with the captured hit.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
        AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");
    /// <summary>
    /// Twelve low bits, one for each damage value Kinds collects; Read rejects kinds with any
    /// higher bit set.
    /// </summary>
    private const int DamageMask = (1 << 12) - 1;
    /// <summary>
    /// Effect whose UpdateStatusEffect is running on this thread, so Capture can tell which burn or
    /// poison tick produced the damage it sees.
    /// </summary>
    [ThreadStatic] private static StatusEffect tickingEffect;
    /// <summary>
    /// Culprit per effect instance, set when the effect is added or refreshed and removed when it
    /// stops or the network shuts down.
    /// </summary>
    private static readonly Dictionary<StatusEffect, Culprit> culprits = new Dictionary<StatusEffect, Culprit>();
    /// <summary>
    /// State from the last hit the living local player took; SendDeath uses it only when the
    /// death's last hit is this same object, and then resets it.
    /// </summary>
    private static Player capturedPlayer;
    private static HitData capturedHit;
    private static Snapshot captured;
    private static Culprit capturedCulprit;

    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Character), "ApplyDamage"),
            prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(Capture)));
        harmony.Patch(AccessTools.Method(typeof(Player), "OnDeath"),
            transpiler: new HarmonyMethod(typeof(DeathAttribution), nameof(IncludeCause)));
        HarmonyMethod remember = new HarmonyMethod(typeof(DeathAttribution), nameof(BurnAdded));
        harmony.Patch(AccessTools.Method(typeof(SE_Burning), "AddFireDamage"), postfix: remember);
        harmony.Patch(AccessTools.Method(typeof(SE_Burning), "AddSpiritDamage"), postfix: remember);
        harmony.Patch(AccessTools.Method(typeof(SE_Poison), "AddDamage"),
            prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(PoisonOffered)),
            postfix: new HarmonyMethod(typeof(DeathAttribution), nameof(PoisonAdded)));

        MethodInfo[] ticks =
        {
            AccessTools.Method(typeof(SE_Burning), "UpdateStatusEffect"),
            AccessTools.Method(typeof(SE_Poison), "UpdateStatusEffect")
        };
        foreach (MethodInfo tick in ticks)
        {
            harmony.Patch(tick,
                prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(TickStarts)),
                finalizer: new HarmonyMethod(typeof(DeathAttribution), nameof(TickEnds)));
        }
        harmony.Patch(AccessTools.Method(typeof(StatusEffect), "Stop"),
            prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(EffectStopped)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Shutdown"),
            prefix: new HarmonyMethod(typeof(DeathAttribution), nameof(Forget)));
    }

    /// <summary>
    /// Harmony prefix on Character.ApplyDamage, so it sees the hit before health is reduced. A
    /// player already at zero health is skipped, which keeps the snapshot of the hit that killed
    /// rather than any later one.
    /// </summary>
    private static void Capture(Character __instance, HitData __0)
    {
        if (__instance != Player.m_localPlayer || __0 == null || __instance.GetHealth() <= 0f)
        {
            return;
        }
        capturedPlayer = Player.m_localPlayer;
        capturedHit = __0;
        captured = Describe(__0);
        capturedCulprit = null;
        // A burn or poison tick carries no attacker; if the effect ticking right now belongs to
        // this player and has a recorded culprit, that creature's prefab stands in for the missing
        // attacker.
        if (captured.Prefab == 0 && __0.m_attacker == ZDOID.None
            && (__0.m_hitType == HitData.HitType.Burning || __0.m_hitType == HitData.HitType.Poison)
            && tickingEffect != null && GameFields.EffectCharacter(tickingEffect) == __instance
            && culprits.TryGetValue(tickingEffect, out Culprit culprit))
        {
            capturedCulprit = culprit;
            captured.Prefab = culprit.Prefab;
        }
    }

    /// <summary>
    /// Returns the creature behind a fatal tick only while the player's last hit is still the
    /// captured object, so a capture left over from an earlier hit never answers.
    /// </summary>
    internal static Culprit FatalCulprit(Player player)
    {
        return player != null && player == capturedPlayer
            && capturedCulprit != null && ReferenceEquals(LastHit(player), capturedHit)
            ? capturedCulprit
            : null;
    }

    /// <summary>
    /// Only an add that returned true updates the culprit.
    /// </summary>
    private static void BurnAdded(SE_Burning __instance, bool __result)
    {
        if (__result)
        {
            Remember(__instance);
        }
    }

    /// <summary>
    /// Runs before SE_Poison.AddDamage and records whether the offered damage is at least what the
    /// effect still has left; for example, 20 offered against 30 left gives false, and the earlier
    /// culprit stays.
    /// </summary>
    private static void PoisonOffered(SE_Poison __instance, float damage, out bool __state)
    {
        __state = damage >= GameFields.PoisonLeft(__instance);
    }

    private static void PoisonAdded(SE_Poison __instance, bool __state)
    {
        if (__state)
        {
            Remember(__instance);
        }
    }

    /// <summary>
    /// Credits the effect to the attacker of the hit the local player last received. Effects on
    /// other characters are ignored, and so are hits without a live attacker unless they are self
    /// hits.
    /// </summary>
    private static void Remember(StatusEffect effect)
    {
        Player player = Player.m_localPlayer;
        if (player == null || GameFields.EffectCharacter(effect) != player)
        {
            return;
        }
        HitData hit = CorpseRotKillCredit.HitReceivedBy(player);
        if (hit == null)
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        if (attacker == null && hit.m_hitType != HitData.HitType.Self)
        {
            return;
        }
        // Player attackers and self hits give prefab 0, which removes any older entry so the
        // effect is no longer credited to an earlier creature.
        int prefab = attacker != null && !attacker.IsPlayer()
            ? GameFields.CharacterView(attacker)?.GetZDO()?.GetPrefab() ?? 0
            : 0;
        if (prefab == 0)
        {
            culprits.Remove(effect);
            return;
        }
        culprits[effect] = new Culprit { Id = attacker.GetZDOID(), Prefab = prefab, Level = attacker.GetLevel() };
    }

    /// <summary>
    /// Saves the previous ticking effect in the Harmony state and installs this one; the finalizer
    /// restores it even when the update throws, so nested ticks unwind correctly.
    /// </summary>
    private static void TickStarts(StatusEffect __instance, out StatusEffect __state)
    {
        __state = tickingEffect;
        tickingEffect = __instance;
    }

    private static void TickEnds(StatusEffect __state) => tickingEffect = __state;
    private static void EffectStopped(StatusEffect __instance) => culprits.Remove(__instance);
    /// <summary>
    /// Runs when ZNet shuts down, so culprits from one session are not carried into the next.
    /// </summary>
    private static void Forget()
    {
        culprits.Clear();
        capturedCulprit = null;
    }

    /// <summary>
    /// Compact death description that becomes the last three integers of the broadcast.
    /// </summary>
    private struct Snapshot
    {
        internal int Prefab;
        internal HitData.HitType HitType;
        internal int DamageKinds;
    }

    /// <summary>
    /// A null hit yields all zeros. A player attacker turns any non-self hit into PlayerHit with no
    /// prefab. A loaded creature gives its view's prefab, and an attacker that is not loaded but
    /// still has an id falls back to the ZDO manager's record.
    /// </summary>
    private static Snapshot Describe(HitData hit)
    {
        if (hit == null)
        {
            return default(Snapshot);
        }
        Snapshot snapshot = new Snapshot { HitType = hit.m_hitType, DamageKinds = Kinds(hit.m_damage) };
        Character attacker = hit.GetAttacker();
        if (attacker != null && attacker.IsPlayer())
        {
            if (snapshot.HitType != HitData.HitType.Self)
            {
                snapshot.HitType = HitData.HitType.PlayerHit;
            }
        }
        else if (attacker != null)
        {
            snapshot.Prefab = GameFields.CharacterView(attacker)?.GetZDO()?.GetPrefab() ?? 0;
        }
        else if (hit.m_attacker != ZDOID.None)
        {
            snapshot.Prefab = ZDOMan.instance?.GetZDO(hit.m_attacker)?.GetPrefab() ?? 0;
        }
        return snapshot;
    }

    /// <summary>
    /// Bit i is set when the i-th value below is positive; for example, blunt 10 and fire 5 set
    /// bits 1 and 6, giving 66. The order must match the names in CauseName.
    /// </summary>
    private static int Kinds(HitData.DamageTypes damage)
    {
        int kinds = 0;
        float[] values =
        {
            damage.m_damage, damage.m_blunt, damage.m_slash, damage.m_pierce, damage.m_chop,
            damage.m_pickaxe, damage.m_fire, damage.m_frost, damage.m_lightning, damage.m_poison,
            damage.m_spirit, damage.m_nonPlayer
        };
        for (int i = 0; i < values.Length; i++)
        {
            if (values[i] > 0f)
            {
                kinds |= 1 << i;
            }
        }
        return kinds;
    }

    /// <summary>
    /// Stands in for the InvokeRPC call in Player.OnDeath. Only the local player's own view
    /// broadcasting OnDeath to everybody is rewritten; every other call passes through unchanged.
    /// </summary>
    private static void SendDeath(ZNetView view, long target, string method, object[] parameters)
    {
        Player player = Player.m_localPlayer;
        bool extend = player != null && GameFields.CharacterView(player) == view
            && view.IsOwner() && target == ZNetView.Everybody && method == "OnDeath";
        if (extend)
        {
            HitData hit = LastHit(player);
            Snapshot snapshot = Describe(hit);
            // The snapshot from before the damage is merged only for the same hit object. It fills
            // in a prefab the live lookup could not find, and it keeps a player attack that now
            // reads as an enemy hit.
            if (player == capturedPlayer && ReferenceEquals(hit, capturedHit))
            {
                if (snapshot.Prefab == 0)
                {
                    snapshot.Prefab = captured.Prefab;
                }
                if (captured.HitType == HitData.HitType.PlayerHit && snapshot.HitType == HitData.HitType.EnemyHit)
                {
                    snapshot.HitType = HitData.HitType.PlayerHit;
                }
            }
            parameters = new object[] { Marker, snapshot.Prefab, (int)snapshot.HitType, snapshot.DamageKinds };
        }
        try
        {
            view.InvokeRPC(target, method, parameters);
        }
        finally
        {
            // Capture state is reset even if the RPC throws, so the next death starts clean.
            if (extend)
            {
                capturedPlayer = null;
                capturedHit = null;
                captured = default(Snapshot);
                capturedCulprit = null;
            }
        }
    }

    /// <summary>
    /// Swaps the OnDeath call to ZNetView.InvokeRPC(long, string, object[]) for SendDeath, whose
    /// first parameter receives the view that the instance call was made on.
    /// </summary>
    private static IEnumerable<CodeInstruction> IncludeCause(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            x => x.Calls(AccessTools.Method(typeof(ZNetView), "InvokeRPC",
                new[] { typeof(long), typeof(string), typeof(object[]) })),
            AccessTools.Method(typeof(DeathAttribution), nameof(SendDeath)), 1,
            "Native player death broadcast changed.");
    }

    /// <summary>
    /// Decodes a broadcast package into a key and a name, or returns null for an empty one.
    /// Malformed data throws InvalidDataException, and the finally block restores the read position
    /// so callers see the package unmoved.
    /// </summary>
    internal static Source Read(ZPackage package)
    {
        if (package == null || package.Size() == 0)
        {
            return null;
        }
        int start = package.GetPos();
        try
        {
            // Exactly four 4-byte integers: marker, prefab, hit type and damage kinds.
            if (package.Size() != 16)
            {
                throw new InvalidDataException("Death attribution must contain four integers.");
            }
            package.SetPos(0);
            if (package.ReadInt() != Marker)
            {
                throw new InvalidDataException("Unsupported death attribution version.");
            }
            int prefab = package.ReadInt();
            // Only the low byte of the hit type is kept before it is checked against the defined
            // values.
            HitData.HitType type = (HitData.HitType)(byte)package.ReadInt();
            int kinds = package.ReadInt();
            if (!Enum.IsDefined(typeof(HitData.HitType), type) || kinds < 0 || (kinds & ~DamageMask) != 0)
            {
                throw new InvalidDataException("Invalid death attribution values.");
            }
            // A creature prefab takes precedence over the hit type; the key is creature: followed
            // by the character's m_name, or by the prefab name when m_name is blank.
            if (prefab != 0)
            {
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                Character enemy = prefabObject != null ? prefabObject.GetComponent<Character>() : null;
                if (enemy == null || enemy.IsPlayer())
                {
                    throw new InvalidDataException("Death attribution has no creature prefab.");
                }
                string internalName = string.IsNullOrWhiteSpace(enemy.m_name) ? prefabObject.name : enemy.m_name;
                EnglishText.TryTranslate(internalName, out string name);
                return new Source { Key = "creature:" + internalName, Name = name };
            }
            // Only Unknown and EnemyHit keys carry the kinds, so those deaths are grouped by
            // damage mix; a fall gives cause:Fall.
            return new Source
            {
                Key = "cause:" + type + (type == HitData.HitType.Unknown || type == HitData.HitType.EnemyHit ? ":" + kinds : ""),
                Name = CauseName(type, kinds)
            };
        }
        finally
        {
            package.SetPos(start);
        }
    }

    /// <summary>
    /// Named hit types return a fixed label; all other types are described by their damage kinds.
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
            case HitData.HitType.Poison: return "Poison";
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
            case HitData.HitType.Stalactite: return "Falling stalactite";
            case HitData.HitType.Catapult: return "Catapult";
            case HitData.HitType.Cinder: return "Cinder fire";
            case HitData.HitType.ASHSea: return "Ashlands sea";
            case HitData.HitType.ASHLava: return "Ashlands lava";
            case HitData.HitType.Incinerator: return "Incinerator";
            case HitData.HitType.Drawbridge: return "Drawbridge";
        }
        if (kinds == 0)
        {
            return "Health loss";
        }
        // A kinds value of 1 means only the generic damage value was positive.
        if (kinds == 1)
        {
            return type == HitData.HitType.EnemyHit ? "Unidentified creature attack" : "Other damage";
        }
        List<string> list = new List<string>();
        // The index order matches Kinds. Both the generic value and the non-player value read as
        // other, and duplicates are skipped, so kinds 2049 gives Other damage and 66 gives
        // Blunt/fire damage.
        string[] names = { "other", "blunt", "slash", "piercing", "chop", "pickaxe", "fire", "frost", "lightning", "poison", "spirit", "other" };
        for (int i = 0; i < names.Length; i++)
        {
            if ((kinds & (1 << i)) != 0 && !list.Contains(names[i]))
            {
                list.Add(names[i]);
            }
        }
        string text = string.Join("/", list);
        return char.ToUpperInvariant(text[0]) + text.Substring(1) + " damage";
    }
}
