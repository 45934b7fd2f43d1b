/*
 * Tracks which tamed creature, or which player wielding magic, lies behind an attack or effect,
 * and cancels that damage against player-built pieces and listed ice prefabs. Attack, projectile,
 * area, death and fire-spread patches save the static current origin as Harmony state, replace it
 * for the original call and restore it in a finalizer, so nested calls see the innermost source.
 * Effects are tagged with an Origin in a weak table and, when this client owns them, in their ZDO,
 * so later hits and spawned cinders or fires read it back.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class FriendlyBuildingDamage
{
    private sealed class Origin
    {
        internal readonly ZDOID Creature;

        internal Origin(ZDOID creature) => Creature = creature;
    }

    private static readonly KeyValuePair<int, int> OriginKey = ZDO.GetHashZDOID("valheim.epiclootprogressionfix.friendly-origin");
    /// <summary>
    /// Keyed weakly by effect component, so an entry disappears with its effect and needs no
    /// cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, Origin> Origins = new();
    /// <summary>
    /// Ambient origin for the patched call in progress; null means no allied source. Each prefix
    /// sets it and the paired finalizer puts the previous value back.
    /// </summary>
    private static Origin current;

    private static ZNetView EffectView(Component effect)
    {
        ZNetView view = effect is Aoe area ? GameFields.AoeView(area) : effect.GetComponentInParent<ZNetView>();
        // A view found on a Character is refused, so an effect parented to a creature never writes
        // the origin key into that creature's ZDO.
        return view && !view.GetComponent<Character>() ? view : null;
    }

    private static Origin Capture(Character owner, ItemDrop.ItemData weapon = null)
    {
        // With no owner the ambient origin is inherited, so an ownerless effect spawned inside a
        // traced call stays traced.
        if (!owner)
            return current;
        // A tamed creature always qualifies and a wild one never does; a player qualifies only
        // with a magic weapon, so a player passed no weapon gives null.
        bool ally = owner.IsPlayer() ? IsMagic(weapon) : owner.IsTamed();
        return ally ? Source(owner) : null;
    }

    private static Origin Source(Character owner)
    {
        ZNetView view = GameFields.CharacterView(owner);
        return view && view.IsValid() ? new Origin(view.GetZDO().m_uid) : null;
    }

    private static bool IsMagic(ItemDrop.ItemData weapon)
    {
        return weapon != null && (HexenCollateralDamage.IsWitchWeapon(weapon) || weapon.m_shared.m_skillType is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic);
    }

    private static void Remember(Component effect, Origin origin)
    {
        // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first; a
        // null origin just leaves it cleared.
        Origins.Remove(effect);
        if (origin != null)
            Origins.Add(effect, origin);

        ZNetView view = EffectView(effect);
        // Only the view's owner writes the ZDO; other clients keep the local table entry alone.
        if (!view || !view.IsValid() || !view.IsOwner())
            return;
        ZDO zdo = view.GetZDO();
        if (origin != null)
            zdo.Set(OriginKey, origin.Creature);
        else if (zdo.GetZDOID(OriginKey) != ZDOID.None)
            zdo.Set(OriginKey, ZDOID.None);
    }

    private static Origin Read(Component effect)
    {
        if (Origins.TryGetValue(effect, out var origin))
            return origin;

        ZNetView view = EffectView(effect);
        var saved = view && view.IsValid() ? view.GetZDO().GetZDOID(OriginKey) : ZDOID.None;
        return saved == ZDOID.None ? null : new Origin(saved);
    }

    internal static void Remember(GameObject effect, Character owner)
    {
        if (!effect)
            return;
        Origin origin = Capture(owner);
        foreach (Aoe area in effect.GetComponentsInChildren<Aoe>(true))
            Remember(area, origin);
        foreach (Projectile projectile in effect.GetComponentsInChildren<Projectile>(true))
            Remember(projectile, origin);
    }

    private static bool FromFriend(HitData hit)
    {
        // Hits without an attacker id are friendly exactly when an ambient origin is set.
        if (hit.m_attacker == ZDOID.None)
            return current != null;
        // Matching the ambient id also covers a player whose magic attack set it, which the tamed
        // checks below would reject.
        if (current != null && hit.m_attacker == current.Creature)
            return true;

        Character attacker = hit.GetAttacker();
        if (attacker)
            return !attacker.IsPlayer() && attacker.IsTamed();
        // When the attacker isn't loaded, its ZDO's tamed flag decides; a missing ZDO manager or
        // ZDO counts as not friendly.
        return ZDOMan.instance?.GetZDO(hit.m_attacker)?.GetBool(ZDOVars.s_tamed) == true;
    }

    // Native Hexen Staff-of-Claws blasts use no player as their owner. The AoE
    // prefab remembers the creature which cast it, whether by wild intent or
    // temporary taming, and preserves that through its bounded spread.
    private static bool FromTame(HitData hit)
    {
        // Unlike FromFriend, a bare ambient origin is not enough: the id, taken from the hit or
        // else the ambient origin, must belong to a tamed non-player.
        ZDOID attacker = hit.m_attacker != ZDOID.None ? hit.m_attacker : current?.Creature ?? ZDOID.None;
        if (attacker == ZDOID.None)
            return false;
        if (hit.m_attacker != ZDOID.None)
        {
            Character direct = hit.GetAttacker();
            if (direct)
                return !direct.IsPlayer() && direct.IsTamed();
        }
        return ZDOMan.instance?.GetZDO(attacker)?.GetBool(ZDOVars.s_tamed) == true;
    }

    [HarmonyPatch]
    private static class BuildingHits
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (System.Type type in new[] { typeof(WearNTear), typeof(Destructible) })
            {
                // Both the direct Damage call and its RPC handler are patched, so the check
                // applies on whichever path a hit takes.
                yield return AccessTools.Method(type, "Damage", new[] { typeof(HitData) });
                yield return AccessTools.Method(type, "RPC_Damage", new[] { typeof(long), typeof(HitData) });
            }
            yield return AccessTools.Method(typeof(MineRock5), "Damage", new[] { typeof(HitData) });
            yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage", new[] { typeof(long), typeof(HitData), typeof(int) });
        }

        // Players see these prefabs as buildable ice rather than resource
        // nodes. Keep every damage path, including Brimstone's environmental
        // spread, from removing their ordinary ice-wall upgrade progression.
        private static readonly HashSet<int> BuildableIce = new()
        {
            StringExtensionMethods.GetStableHashCode("IceShore"),
            StringExtensionMethods.GetStableHashCode("IceShore_1"),
            StringExtensionMethods.GetStableHashCode("IceShore_frac"),
            StringExtensionMethods.GetStableHashCode("IcePond_rock"),
            StringExtensionMethods.GetStableHashCode("IcePond_rock_frac"),
        };

        private static bool IsBuildableIce(Component target)
        {
            ZNetView view = target.GetComponent<ZNetView>();
            return view && view.IsValid() && BuildableIce.Contains(view.GetZDO().GetPrefab());
        }

        private static bool Prefix(Component __instance, HitData hit)
        {
            // Ice is spared only from tamed creatures, even when nobody built it; a player's magic
            // still damages it.
            if (IsBuildableIce(__instance))
                return !FromTame(hit);

            Piece piece = __instance.GetComponent<Piece>();
            // A creator of 0 marks an object no player built, which keeps its normal damage.
            if (!piece || piece.GetCreator() == 0L)
                return true;

            // Only temporarily allied attacks disappear here.
            if (__instance is Destructible destructible && (__instance.GetComponent<Plant>() || __instance.GetComponent<Pickable>() || (destructible.GetDestructibleType() & DestructibleType.Tree) != 0))
                return true;
            // Returning false makes Harmony skip the original damage method, so the hit is dropped
            // entirely rather than reduced.
            return !FromFriend(hit);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    private static class ProjectileSetup
    {
        private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item) =>
            Remember(__instance, Capture(owner, item));
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    private static class AreaSetup
    {
        // The native homing Brimstone projectile releases its blast with no
        // owner. The caster no longer holds the staff at that point, so its
        // temporary-taming item buff remains the authority.
        private static void Postfix(Aoe __instance, Character owner, ItemDrop.ItemData item) =>
            Remember(__instance, owner && Utils.GetPrefabName(__instance.transform.root.gameObject) == "staff_redtroll_aoe" ? Source(owner) : Capture(owner, item));
    }

    [HarmonyPatch]
    private static class EffectAwake
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Aoe), "Awake");
            yield return AccessTools.Method(typeof(Cinder), "Awake");
            yield return AccessTools.Method(typeof(Fire), "Awake");
        }

        private static void Postfix(Component __instance)
        {
            // Awake runs before Setup, so inside a traced call the effect is tagged at creation; a
            // later Setup tags it again through Remember.
            if (current != null)
                Remember(__instance, current);
        }
    }

    [HarmonyPatch]
    private static class FireSpread
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CinderSpawner), "SpawnCinder");
            yield return AccessTools.Method(typeof(Cinder), "OnHit");
            yield return AccessTools.Method(typeof(Fire), "Dot");
            yield return AccessTools.Method(typeof(Fire), "HitTerrain");
        }

        private static void Prefix(Component __instance, out Origin __state)
        {
            __state = current;
            // An untagged effect keeps the outer origin rather than clearing it.
            current = Read(__instance) ?? current;
        }

        /// <summary>
        /// Finalizers run even if the original throws, so the ambient origin cannot outlive the
        /// call.
        /// </summary>
        private static void Finalizer(Origin __state) => current = __state;
    }

    [HarmonyPatch(typeof(Cinder), "CanBurn")]
    private static class Ignition
    {
        // This gate precedes HealthChanged on native and EpicLoot wooden walls
        // alike, preventing their passive effects from noticing a first ignition.
        private static void Postfix(Collider collider, ref bool __result)
        {
            // Any ambient origin suffices here, tamed or player magic, and only when the cinder
            // would otherwise burn.
            if (__result && current != null && PlayerBuilt(collider))
                __result = false;
        }
    }

    private static bool PlayerBuilt(Collider collider)
    {
        WearNTear wear = collider ? collider.GetComponentInParent<WearNTear>() : null;
        Piece piece = wear ? wear.GetComponent<Piece>() : null;
        return piece && piece.GetCreator() != 0L;
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    private static class ProjectileImpact
    {
        private static void Prefix(Projectile __instance, out Origin __state)
        {
            __state = current;
            Origin remembered = Read(__instance);
            // With no tag the owner is captured without a weapon, so a player owner yields null
            // and a null owner keeps the ambient origin.
            current = remembered ?? Capture(GameFields.ProjectileOwner(__instance));
        }

        private static void Finalizer(Origin __state) => current = __state;
    }

    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class AreaImpact
    {
        private static void Prefix(Aoe __instance, out Origin __state)
        {
            __state = current;
            Character owner = GameFields.AoeOwner(__instance);
            current = Read(__instance) ?? Capture(owner ? owner : __instance.GetComponentInParent<Character>());
        }

        private static void Finalizer(Origin __state) => current = __state;
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    private static class DeathEffects
    {
        // Capture the creature before other death listeners run.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, out Origin __state)
        {
            __state = current;
            // A dying tamed creature becomes the source for its death effects; a dying player
            // captures null, clearing the ambient origin until the finalizer.
            current = Capture(__instance);
        }

        private static void Finalizer(Origin __state) => current = __state;
    }

    [HarmonyPatch]
    private static class DirectAttack
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
            yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        }

        [HarmonyPriority(Priority.First)]
        private static void Prefix(Attack __instance, out Origin __state)
        {
            __state = current;
            // Example: a player swinging a staff whose skill is ElementalMagic sets the ambient id
            // to that player, a tamed wolf sets its own, and a wild creature sets null.
            current = Capture(GameFields.AttackCharacter(__instance), GameFields.AttackWeapon(__instance));
        }

        private static void Finalizer(Origin __state) => current = __state;
    }
}
