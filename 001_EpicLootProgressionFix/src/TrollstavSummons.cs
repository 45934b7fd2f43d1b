/*
 * Caps Trollstav trolls and Staff of the Wild roots at the maximum instance count stored on each
 * summon, counted per caster. It also feeds troll skill gains to the caster, using Dead Raiser's
 * skeleton training settings. Scene startup validates the staff and copies the skeleton's unsummon
 * effect, skill and factor. Newly created summons owned by the local caster are checked against
 * the cap, and the oldest surplus ones are removed through a broadcast RPC. Skill gains travel to
 * the caster's client through a second RPC when the caster is not local.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class TrollstavSummons
{
    internal const string Troll = "Troll_Summoned";
    internal const string Staff = "StaffRedTroll";
    private const string Spawn = "staff_redtroll_spawn";
    private const string RootStaff = "StaffGreenRoots";
    private const string UnsummonRpc = "EpicLootProgressionFix_TrollUnsummon";
    private const string SkillRpc = "EpicLootProgressionFix_TrollSkill";
    private static readonly int TrollHash = StringExtensionMethods.GetStableHashCode(Troll);
    private static readonly int RootHash = StringExtensionMethods.GetStableHashCode("staff_greenroots_tentaroot");
    private static EffectList unsummonEffect;
    private static Skills.SkillType casterSkill;
    private static float skillFactor;

    /// <summary>
    /// True when the spawn object's prefab name is the Trollstav spawn.
    /// </summary>
    internal static bool Summons(SpawnAbility spawn) => spawn && Utils.GetPrefabName(spawn.gameObject) == Spawn;
    internal static bool IsTroll(ZDO data) => data?.GetPrefab() == TrollHash;
    internal static bool LimitsPerCaster(SpawnAbility spawn) => Summons(spawn) || StaffQuality.IsRoots(spawn);

    /// <summary>
    /// Gives the staff prefab name, the staff's display text and the species word for a capped
    /// prefab, or null for any other prefab.
    /// </summary>
    private static (string StaffName, string StaffText, string Species)? Limited(ZDO data) => IsTroll(data) ? (Staff, "Trollstav", "troll") : data?.GetPrefab() == RootHash ? (RootStaff, "Staff of the Wild", "root") : null;

    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
    private static void ReadDeadRaiser(ZNetScene __instance)
    {
        SpawnAbility spawn = __instance.GetPrefab(Staff)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile?.GetComponent<SpawnAbility>();
        GameObject troll = spawn && spawn.m_spawnPrefab?.Length == 1 ? spawn.m_spawnPrefab[0] : null;
        if (!Summons(spawn) || !troll || troll.name != Troll || troll.GetComponent<Tameable>() || !spawn.m_setMaxInstancesFromWeaponLevel || spawn.m_levelUpSettings == null || !spawn.m_levelUpSettings.Any(setting => setting.m_skillLevel <= 0))
            throw new InvalidOperationException("The Trollstav's untamed troll summoning changed.");
        Tameable skeleton = __instance.GetPrefab("Skeleton_Friendly")?.GetComponent<Tameable>();
        if (!skeleton || skeleton.m_levelUpOwnerSkill != Skills.SkillType.BloodMagic || skeleton.m_levelUpFactor <= 0f || skeleton.m_unSummonEffect == null) throw new InvalidOperationException("Dead Raiser's skeleton training or unsummoning changed.");
        unsummonEffect = skeleton.m_unSummonEffect;
        casterSkill = skeleton.m_levelUpOwnerSkill;
        skillFactor = skeleton.m_levelUpFactor;
    }

    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) }), HarmonyPostfix]
    private static void Register(ZRoutedRpc __instance)
    {
        __instance.Register<ZDOID>(UnsummonRpc, Unsummon);
        __instance.Register<long, float>(SkillRpc, Train);
    }

    [HarmonyPatch(typeof(SpawnAbility), "SetupAoe"), HarmonyPostfix, HarmonyPriority(Priority.Low)]
    private static void Created(Character __0, Character ___m_owner)
    {
        if (___m_owner is not Player player || player != Player.m_localPlayer || !__0) return;
        ZNetView view = GameFields.CharacterView(__0);
        if (!view || !view.IsValid() || !view.IsOwner() || !Limited(view.GetZDO()).HasValue) return;
        if (IsTroll(view.GetZDO()))
        {
            if (player.HasActiveMagicEffect(MagicEffectType.ModifySummonDamage, out float damage)) view.GetZDO().Set("el-msd", damage);
            SummonHealth.Record(__0, player);
        }
        if (!CreatureSpawnPlacement.Marked(__0)) Landed(__0);
    }

    /// <summary>
    /// Requires an owned, unmarked summon whose ownership record names the matching staff, and a
    /// max of at least 1. Matching summons are sorted newest first, and the first max are kept. For
    /// example, with max 2 and trolls aged 1, 5 and 9 seconds, the 9-second troll is surplus.
    /// </summary>
    internal static void Landed(Character character)
    {
        ZNetView view = GameFields.CharacterView(character);
        (string StaffName, string StaffText, string Species)? limited = view && view.IsValid() ? Limited(view.GetZDO()) : null;
        if (limited is not { } state || !view.IsOwner() || CreatureSpawnPlacement.Marked(character)) return;
        (string staffName, string staffText, string species) = state;
        if (!SummonOwnership.TryGet(character, out long caster, out string recordedStaff) || recordedStaff != staffName) return;
        int max = view.GetZDO().GetInt(ZDOVars.s_maxInstances);
        int prefab = view.GetZDO().GetPrefab();
        if (max < 1) return;
        List<Character> surplus = Character.GetAllCharacters().Where(other => Counts(other, prefab, caster, staffName)).OrderBy(other => other.GetBaseAI().GetTimeSinceSpawned()).Skip(max).ToList();
        if (surplus.Count == 0) return;
        // The RPC goes to every peer, so each one plays the effect and the owner destroys the
        // object.
        foreach (Character other in surplus) ZRoutedRpc.instance.InvokeRoutedRPC(0L, UnsummonRpc, GameFields.CharacterView(other).GetZDO().m_uid);
        Player local = Player.m_localPlayer;
        // Only the caster's own client shows the message.
        if (local && local.GetPlayerID() == caster) local.Message(MessageHud.MessageType.Center, $"Your {staffText} holds {max} {species}{(max == 1 ? "" : "s")}, so your oldest one left.");
    }

    /// <summary>
    /// Counts only live, unmarked, same-prefab characters with a base AI that are recorded for this
    /// caster and staff.
    /// </summary>
    private static bool Counts(Character character, int prefab, long caster, string staff)
    {
        ZNetView view = character ? GameFields.CharacterView(character) : null;
        return view && view.IsValid() && view.GetZDO().GetPrefab() == prefab && !character.IsDead() && character.GetBaseAI() && !CreatureSpawnPlacement.Marked(character) && SummonOwnership.Recorded(view.GetZDO(), caster, staff);
    }

    /// <summary>
    /// Every receiver plays the unsummon effect, but only the object's owner destroys it.
    /// </summary>
    private static void Unsummon(long sender, ZDOID id)
    {
        GameObject gameObject = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        ZNetView view = gameObject ? gameObject.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || !Limited(view.GetZDO()).HasValue) return;
        unsummonEffect.Create(gameObject.transform.position, gameObject.transform.rotation);
        if (view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RaiseSkill)), HarmonyPostfix]
    private static void TrainCaster(Character __instance, float value)
    {
        if (__instance.IsPlayer() || __instance.IsTamed() || !SummonOwnership.TryGet(__instance, out long caster, out string staff) || staff != Staff) return;
        float amount = value * skillFactor;
        Player local = Player.m_localPlayer;
        if (local && local.GetPlayerID() == caster) local.GetSkills().RaiseSkill(casterSkill, amount);
        else if (Player.GetPlayer(caster) is { } owner && GameFields.CharacterView(owner) is { } view && view.IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(), SkillRpc, caster, amount);
    }

    /// <summary>
    /// Ignored unless this client's local player is the caster.
    /// </summary>
    private static void Train(long sender, long caster, float amount)
    {
        Player local = Player.m_localPlayer;
        if (local && local.GetPlayerID() == caster) local.GetSkills().RaiseSkill(casterSkill, amount);
    }
}
