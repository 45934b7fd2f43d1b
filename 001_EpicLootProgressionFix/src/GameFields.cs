/*
 * Resolves private game and Epic Loot members once into Harmony FieldRef and method delegates,
 * plus two helpers built on them. A FieldRef returns a reference, so callers both read and assign
 * through it. Patches reach private state through these shared statics instead of reflecting at
 * each call; the delegates are created in the static initializer, so a renamed field fails when
 * the class is first touched.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class GameFields
{
    /// <summary>
    /// With m_nViewOverride set, the m_nview field is bypassed and the ZNetView on the character's
    /// own object is used; otherwise m_nview is read, falling back to that component when the field
    /// is null.
    /// </summary>
    internal static ZNetView OwnView(Character character) =>
        (character.m_nViewOverride == null ? CharacterView(character) : null) ?? character.GetComponent<ZNetView>();

    /// <summary>
    /// Keyed by the object itself; an entry, once added, stays, and a later rename of that object
    /// is not seen.
    /// </summary>
    private static readonly Dictionary<GameObject, string> PrefabNames = new();

    // UnityEngine.Object.name creates a managed string. These hot paths need a
    // stable prefab identity rather than repeated string allocations.
    internal static string PrefabName(GameObject prefab)
    {
        if (!PrefabNames.TryGetValue(prefab, out string name))
            PrefabNames[prefab] = name = prefab.name;
        return name;
    }
    /// <summary>
    /// Read by OwnView and by FriendlyBuildingDamage.Source to reach a character's network view.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
        AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static bool HeldCreature = true;
    internal static readonly AccessTools.FieldRef<Character, bool> Blocking =
        AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    internal static readonly AccessTools.FieldRef<Character, bool> AttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_attackHold");
    internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    internal static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    internal static readonly AccessTools.FieldRef<Player, int> InteractMask =
        AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    internal static readonly AccessTools.FieldRef<SEMan, Character> StatusCharacter =
        AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    /// <summary>
    /// The attack's owner and weapon, read together before area and melee attacks to decide whether
    /// the attack comes from an ally.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
    /// <summary>
    /// The projectile's owner, used when an impact finds no recorded origin.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Projectile, Character> ProjectileOwner =
        AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
    internal static readonly AccessTools.FieldRef<Projectile, ItemDrop.ItemData> ProjectileWeapon =
        AccessTools.FieldRefAccess<Projectile, ItemDrop.ItemData>("m_weapon");
    /// <summary>
    /// The area's owner seeds the origin at impact, and its view is where that origin is persisted.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Aoe, Character> AoeOwner =
        AccessTools.FieldRefAccess<Aoe, Character>("m_owner");
    internal static readonly AccessTools.FieldRef<Aoe, ZNetView> AoeView =
        AccessTools.FieldRefAccess<Aoe, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Container, ZNetView> ContainerView =
        AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Container, Inventory> ContainerInventory =
        AccessTools.FieldRefAccess<Container, Inventory>("m_inventory");
    internal static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
        AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
    /// <summary>
    /// Returns the delegate field itself, so it can be invoked or replaced through the reference.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Inventory, System.Action> InventoryChanged =
        AccessTools.FieldRefAccess<Inventory, System.Action>("m_onChanged");
    internal static readonly AccessTools.FieldRef<WearNTear, ZNetView> WearView =
        AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");
    /// <summary>
    /// Assigning through this reference swaps the whole profile byte array rather than editing it.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerProfile, byte[]> ProfileData =
        AccessTools.FieldRefAccess<PlayerProfile, byte[]>("m_playerData");
    /// <summary>
    /// Reads the private _mode of Epic Loot's conversion window.
    /// </summary>
    internal static readonly AccessTools.FieldRef<EpicLoot_UnityLib.ConvertUI, EpicLoot.CraftingV2.MaterialConversionType> ConversionMode =
        AccessTools.FieldRefAccess<EpicLoot_UnityLib.ConvertUI, EpicLoot.CraftingV2.MaterialConversionType>("_mode");
    /// <summary>
    /// The instance comes first because the bound delegate is open.
    /// </summary>
    internal delegate bool ReadPatrolPoint(BaseAI ai, out Vector3 point);
    internal static readonly ReadPatrolPoint PatrolPoint =
        AccessTools.MethodDelegate<ReadPatrolPoint>(AccessTools.Method(typeof(BaseAI), "GetPatrolPoint"), null, true);
    internal static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter =
        AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
    internal static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView =
        AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTameable =
        AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
    internal static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    internal static readonly AccessTools.FieldRef<MonsterAI, float> TimeSinceAttacking =
        AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
    internal static readonly AccessTools.FieldRef<BaseAI, float> LastFindPathTime =
        AccessTools.FieldRefAccess<BaseAI, float>("m_lastFindPathTime");
    internal static readonly AccessTools.FieldRef<Character, Vector3> CurrentVelocity =
        AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
    internal static readonly AccessTools.FieldRef<Character, Vector3> MoveDirection =
        AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
    internal static readonly AccessTools.FieldRef<Character, CapsuleCollider> CharacterCollider =
        AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
    internal static readonly AccessTools.FieldRef<StatusEffect, float> EffectTime =
        AccessTools.FieldRefAccess<StatusEffect, float>("m_time");
    internal static readonly AccessTools.FieldRef<StatusEffect, Character> EffectCharacter =
        AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
    internal static readonly AccessTools.FieldRef<SE_Shield, float> ShieldDamage =
        AccessTools.FieldRefAccess<SE_Shield, float>("m_damage");
    internal static readonly AccessTools.FieldRef<SE_Shield, float> ShieldCapacity =
        AccessTools.FieldRefAccess<SE_Shield, float>("m_totalAbsorbDamage");
    internal static readonly AccessTools.FieldRef<SE_Poison, float> PoisonLeft =
        AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
}
