using System;
using System.Reflection;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class PluginIds
{
    internal const string EpicLoot = "randyknapp.mods.epicloot", EpicLootVersion = "0.14.13",
        ServerCharacters = "org.bepinex.plugins.servercharacters", QuickStack = "goldenrevolver.quick_stack_store",
        EquipmentAndQuickSlots = "randyknapp.mods.equipmentandquickslots", DropThat = "asharppen.valheim.drop_that",
        StarLevelSystem = "MidnightsFX.StarLevelSystem", DiscordBot = "RustyMods.DiscordBot",
        DiscordConnector = "nwesterhausen.DiscordConnector", FedoHud = "fedo.hud", Jalsalin = "ezomic.valheim.jalsalin",
        AaaCrafting = "Azumatt.AzuAntiArthriticCrafting", SkilledCarryWeight = "Searica.Valheim.SkilledCarryWeight",
        AzuCraftyBoxes = "Azumatt.AzuCraftyBoxes", ComfortMe = "hardwire99.comfortme",
        AmmoCount = "aedenthorn.AmmoCount", NoSmokeStayLit = "TastyChickenLegs.NoSmokeStayLit",
        BetterUi = "MK_BetterUI", PlantEasily = "advize.PlantEasily", PlantEverything = "advize.PlantEverything",
        ItemStacks = "shudnal.ItemStacksItemWeights", Sailing = "org.bepinex.plugins.sailing", BetterWisps = "digitalroot.mods.betterWisps",
        MultiUserChest = "com.maxsch.valheim.MultiUserChest", FortifySkills = "dethkube.Valheim.FortifySkillsReborn",
        FastLink = "Azumatt.FastLink", LogoutTweaks = "com.orianaventure.mod.LogoutTweaks";

    internal static bool TryGet(string id, out PluginInfo plugin)
    {
        if (!Chainloader.PluginInfos.TryGetValue(id, out plugin)) return false;
        if (plugin.Metadata.Version != new Version(Versions[id]))
            throw new InvalidOperationException($"Requires {plugin.Metadata.Name} {Versions[id]}; found {plugin.Metadata.Version}.");
        return true;
    }

    private static readonly Dictionary<string, string> Versions = new()
    {
        [EpicLoot] = EpicLootVersion,
        [ServerCharacters] = "1.4.17",
        [QuickStack] = "1.4.15",
        [EquipmentAndQuickSlots] = "3.1.3",
        [DropThat] = "3.1.7",
        [StarLevelSystem] = "1.26.0",
        [DiscordBot] = "1.4.9",
        [DiscordConnector] = "3.1.3",
        [FedoHud] = "1.1.2",
        [Jalsalin] = "1.4.2",
        [AaaCrafting] = "2.1.11",
        [SkilledCarryWeight] = "1.5.0",
        [AzuCraftyBoxes] = "1.8.28",
        [ComfortMe] = "1.3.1",
        [AmmoCount] = "0.5.1",
        [NoSmokeStayLit] = "2.4.2",
        [BetterUi] = "2.5.13",
        [PlantEasily] = "2.3.0",
        [PlantEverything] = "1.21.3",
        [ItemStacks] = "1.1.1",
        [Sailing] = "1.1.12",
        [BetterWisps] = "1.0.44",
        [MultiUserChest] = "0.6.2",
        [FortifySkills] = "1.7.1",
        [FastLink] = "1.5.0",
        [LogoutTweaks] = "1.0.0"
    };
}

[HarmonyPatch(typeof(PoisonToTrueDamage), "ModifyOutgoingHit")]
internal static class PoisonConversion
{
    private static readonly HitData.DamageType[] DamageTypes =
    {
        HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire,
        HitData.DamageType.Frost, HitData.DamageType.Lightning,
        HitData.DamageType.Spirit
    };
    private static readonly MethodInfo OriginalSelection = AccessTools.Method(typeof(PoisonToTrueDamage), "AddToLeastResisted");
    private static readonly Func<HitData.DamageModifier, float> Effectiveness =
        AccessTools.MethodDelegate<Func<HitData.DamageModifier, float>>(AccessTools.Method(typeof(PoisonToTrueDamage), "Effectiveness"));
    private static readonly PropertyInfo ReceivedDamageModifiers;
    private static readonly object[] StarDamageTypes;

    static PoisonConversion()
    {
        if (!StarLevelSystem.Installed) return;
        ReceivedDamageModifiers = AccessTools.Property(StarLevelSystem.CharacterCacheEntry, "DamageRecievedModifiers");
        if (ReceivedDamageModifiers == null)
            throw new InvalidOperationException("StarLevelSystem's damage resistances changed.");
        Type type = ReceivedDamageModifiers.PropertyType.GetGenericArguments()[0];
        StarDamageTypes = new object[DamageTypes.Length];
        for (int i = 0; i < DamageTypes.Length; i++)
            StarDamageTypes[i] = Enum.Parse(type, DamageTypes[i].ToString());
    }

    private static bool Prepare() => StarLevelSystem.Installed;

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var changes = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!instruction.Calls(OriginalSelection)) { yield return instruction; continue; }
            yield return new CodeInstruction(OpCodes.Ldarg_0)
                .MoveLabelsFrom(instruction)
                .MoveBlocksFrom(instruction);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(PoisonConversion), nameof(AddConvertedDamage)));
            ++changes;
        }
        if (changes != 1) throw new InvalidOperationException("EpicLoot's poison conversion changed.");
    }

    private static void AddConvertedDamage(ref HitData.DamageTypes damage, HitData.DamageModifiers resistances,
        float amount, Character target)
    {
        IDictionary starResistances = StarLevelSystem.CacheEntryOf(target) is { } cache
            ? (IDictionary)ReceivedDamageModifiers.GetValue(cache)
            : null;
        var selected = HitData.DamageType.Blunt;
        var selectedEffectiveness = float.MinValue;
        for (var index = 0; index < DamageTypes.Length; index++)
        {
            HitData.DamageType type = DamageTypes[index];
            var effectiveness = Effectiveness(resistances.GetModifier(type));
            if (starResistances != null && starResistances.Contains(StarDamageTypes[index]))
                effectiveness *= (float)starResistances[StarDamageTypes[index]];
            if (effectiveness <= selectedEffectiveness) continue;
            selected = type;
            selectedEffectiveness = effectiveness;
        }
        switch (selected)
        {
            case HitData.DamageType.Blunt: damage.m_blunt += amount; break;
            case HitData.DamageType.Slash: damage.m_slash += amount; break;
            case HitData.DamageType.Pierce: damage.m_pierce += amount; break;
            case HitData.DamageType.Fire: damage.m_fire += amount; break;
            case HitData.DamageType.Frost: damage.m_frost += amount; break;
            case HitData.DamageType.Lightning: damage.m_lightning += amount; break;
            case HitData.DamageType.Spirit: damage.m_spirit += amount; break;
        }
    }
}

internal static class PotionBuffRefresh
{
    internal static void Initialize(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Player), "CanConsumeItem"),
            transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(AllowRefresh)));
        harmony.Patch(AccessTools.Method(typeof(Player), "ConsumeItem"),
            transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(ReplaceRefreshed)));
        if (!PluginIds.TryGet(PluginIds.MultiUserChest, out PluginInfo multiUserChest)) return;
        Assembly assembly = multiUserChest.Instance.GetType().Assembly;
        MethodInfo response = AccessTools.Method(assembly.GetType("MultiUserChest.InventoryHandler", true),
            "RPC_RequestItemConsumeResponse", new[] { assembly.GetType("MultiUserChest.RequestConsumeResponse", true) });
        if (response == null) throw new InvalidOperationException("MultiUserChest's chest drink moved.");
        harmony.Patch(response, transpiler: new HarmonyMethod(typeof(PotionBuffRefresh), nameof(ReplaceRefreshed)));
    }

    internal static bool Lasting(StatusEffect effect) =>
        effect.m_ttl > 0f && (effect is not SE_Stats stats || stats.m_healthUpFront <= 0f &&
            stats.m_healthOverTime <= 0f && stats.m_staminaUpFront <= 0f && stats.m_staminaOverTime <= 0f &&
            stats.m_eitrUpFront <= 0f && stats.m_eitrOverTime <= 0f);

    private static bool Refreshable(StatusEffect active)
    {
        var window = Plugin.BuffRefreshWindowPercent.Value;
        return window > 0f && Lasting(active) && active.GetRemaningTime() <= active.m_ttl * window / 100f;
    }

    private static IEnumerable<StatusEffect> Conflicts(SEMan effects, StatusEffect drink) =>
        effects.GetStatusEffects().Where(active => active.NameHash() == drink.NameHash() ||
            drink.m_category.Length > 0 && active.m_category == drink.m_category);

    private static IEnumerable<CodeInstruction> AllowRefresh(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo same = AccessTools.Method(typeof(SEMan), "HaveStatusEffect", new[] { typeof(int) });
        MethodInfo category = AccessTools.Method(typeof(SEMan), "HaveStatusEffectCategory");
        FieldInfo categoryField = AccessTools.Field(typeof(StatusEffect), "m_category");
        List<CodeInstruction> sameChecks = code.Where(instruction => instruction.Calls(same)).ToList();
        List<CodeInstruction> categoryChecks = code.Where((instruction, index) =>
            instruction.Calls(category) && index > 0 && code[index - 1].LoadsField(categoryField)).ToList();
        if (sameChecks.Count != 1 || categoryChecks.Count != 1)
            throw new InvalidOperationException("The game's consumable effect checks changed.");
        sameChecks[0].opcode = OpCodes.Call;
        sameChecks[0].operand = AccessTools.Method(typeof(PotionBuffRefresh), nameof(BlockedBySameEffect));
        CodeInstruction drink = code[code.IndexOf(categoryChecks[0]) - 1];
        drink.opcode = OpCodes.Nop;
        drink.operand = null;
        categoryChecks[0].opcode = OpCodes.Call;
        categoryChecks[0].operand = AccessTools.Method(typeof(PotionBuffRefresh), nameof(BlockedByCategory));
        return code;
    }

    private static bool BlockedBySameEffect(SEMan effects, int nameHash)
    {
        StatusEffect active = effects.GetStatusEffect(nameHash);
        return active != null && !Refreshable(active);
    }

    private static bool BlockedByCategory(SEMan effects, StatusEffect drink)
    {
        if (drink.m_category.Length == 0) return false;
        List<StatusEffect> groups = effects.GetStatusEffects()
            .Where(active => active.m_category == drink.m_category).ToList();
        return groups.Count > 0 && (!Lasting(drink) || !groups.All(Refreshable));
    }

    private static IEnumerable<CodeInstruction> ReplaceRefreshed(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(SEMan), "AddStatusEffect",
                new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })),
            AccessTools.Method(typeof(PotionBuffRefresh), nameof(AddFresh)), 1,
            "A consumable's effect is added differently.");

    private static StatusEffect AddFresh(SEMan effects, StatusEffect drink, bool resetTime, int itemLevel,
        float skillLevel, short variant)
    {
        if (Lasting(drink))
            foreach (StatusEffect conflict in Conflicts(effects, drink).Where(Refreshable).ToList())
                effects.RemoveStatusEffect(conflict.NameHash(), true);
        return effects.AddStatusEffect(drink, resetTime, itemLevel, skillLevel, variant);
    }
}

[HarmonyPatch]
internal static class PrepaidMaterials
{
    internal static Execution Current;

    [HarmonyPostfix, HarmonyPatch(typeof(Inventory), "CountItems", typeof(string), typeof(int), typeof(bool))]
    private static void ReservedCount(Inventory __instance, string name, int quality, ref int __result)
    {
        Execution execution = Current;
        if (execution == null || __instance != execution.Player.GetInventory()) return;
        __result += execution.Requirements.Where(cost => (quality < 0 || cost.Quality < 0 || quality == cost.Quality) &&
                ObjectDB.instance.GetItemPrefab(cost.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name == name)
            .Sum(cost => cost.Amount);
    }

    internal sealed class Execution : IDisposable
    {
        internal readonly Player Player;
        internal readonly ConfirmedMaterials.Reservation Payment;
        internal readonly List<ConfirmedMaterials.Cost> Requirements;
        internal readonly Execution Previous;
        internal bool Committed;
        private readonly bool refundUnused;

        internal Execution(Player player, ConfirmedMaterials.Reservation payment,
            IEnumerable<ConfirmedMaterials.Cost> requirements, bool refund = true)
        {
            Player = player;
            Payment = payment;
            Requirements = requirements.ToList();
            Previous = Current;
            Current = this;
            refundUnused = refund;
        }

        internal void Commit()
        {
            if (Committed) return;
            Payment.Commit();
            Committed = true;
        }

        public void Dispose()
        {
            Current = Previous;
            if (!Committed && refundUnused) Payment.Refund();
        }
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.CanSwitchPVP))]
internal static class PvpToggleCooldown
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        List<CodeInstruction> ten = code.Where(instruction =>
            instruction.LoadsConstant(10d)).ToList();
        if (ten.Count != 1) throw new InvalidOperationException("Player.CanSwitchPVP no longer has one ten-second combat cooldown" );
        ten[0].operand = 1f;
        return code;
    }
}

[HarmonyPatch]
internal static class QueuedBowCancellation
{
    private static readonly ConditionalWeakTable<Attack, object> Cancelled = new();
    private static readonly object CancelledMarker = new();
    private static Player queuedPlayer;
    private static Attack queuedAttack;

    internal static void Track(Player player, Attack attack)
    {
        queuedPlayer = player;
        queuedAttack = attack;
    }

    private static void ClearPending()
    {
        queuedPlayer = null;
        queuedAttack = null;
    }

    internal static void Abandon(Attack attack)
    {
        if (!Cancelled.TryGetValue(attack, out _)) Cancelled.Add(attack, CancelledMarker);
        if (attack == queuedAttack) ClearPending();
    }

    private static void CheckCancellation()
    {
        if (queuedAttack == null) return;
        if (queuedPlayer && queuedPlayer == Player.m_localPlayer && !queuedPlayer.IsDead() &&
            GameFields.CurrentAttack(queuedPlayer) == queuedAttack &&
            queuedPlayer.GetCurrentWeapon() == queuedAttack.GetWeapon() && !GameFields.Blocking(queuedPlayer))
            return;
        CancelPending();
    }

    private static void CancelPending()
    {
        if (queuedAttack == null) return;
        Cancelled.Add(queuedAttack, CancelledMarker);
        queuedAttack.Abort();
        queuedAttack.Stop();
        ClearPending();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown)), HarmonyPrefix]
    private static void Leaving() => CancelPending();

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls)), HarmonyPostfix]
    private static void ControlsUpdated(Player __instance)
    {
        if (__instance == queuedPlayer || queuedPlayer != Player.m_localPlayer) CheckCancellation();
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger)), HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
    private static bool BeforeTrigger(Attack __instance)
    {
        CheckCancellation();
        if (Cancelled.TryGetValue(__instance, out _)) return false;
        if (__instance == queuedAttack) ClearPending();
        return true;
    }

    [HarmonyPatch(typeof(MultiShot), nameof(MultiShot.Attack_OnAttackTrigger_Prefix)), HarmonyPrefix,
     HarmonyPriority(Priority.VeryHigh)]
    private static bool BeforeMultiShot(Attack __0) => !Cancelled.TryGetValue(__0, out _);
}

internal static class QuickCartKey
{
    private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
        AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));
    private static readonly Func<Vagon, GameObject, bool> CanAttach = AccessTools.MethodDelegate<Func<Vagon, GameObject, bool>>(AccessTools.Method(typeof(Vagon), "CanAttach"));

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet(PluginIds.SkilledCarryWeight, out PluginInfo plugin)) return;
        MethodInfo inPlaceMode = AccessTools.Method(plugin.Instance.GetType(), "PlayerCanAttach", Type.EmptyTypes);
        MethodInfo closest = AccessTools.Method(plugin.Instance.GetType(), "TryGetClosestVagon");
        if (inPlaceMode == null || closest == null)
            throw new InvalidOperationException("SkilledCarryWeight's quick cart checks moved.");
        harmony.Patch(inPlaceMode, transpiler: new HarmonyMethod(typeof(QuickCartKey), nameof(IgnorePlaceMode)));
        harmony.Patch(closest, prefix: new HarmonyMethod(typeof(QuickCartKey), nameof(SelectCart)));
        log.LogInfo("SkilledCarryWeight's quick cart key detaches the current cart first and attaches by reticle, including with build tools.");
    }

    private static bool SelectCart(ref Vagon __0, ref bool __result)
    {
        Player player = Player.m_localPlayer;
        foreach (Vagon cart in Carts())
        {
            if (!cart || !cart.IsAttached(player)) continue;
            __0 = cart;
            __result = true;
            return false;
        }
        __0 = null;
        __result = false;
        if (!GameCamera.instance) return false;
        Transform view = GameCamera.instance.transform;
        RaycastHit[] hits = Physics.RaycastAll(view.position, view.forward, 50f, GameFields.InteractMask(player));
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.attachedRigidbody &&
                hit.collider.attachedRigidbody.gameObject == player.gameObject) continue;
            Vagon cart = hit.collider.GetComponentInParent<Vagon>();
            if (!cart || cart.InUse() || !CanAttach(cart, player.gameObject)) break;
            __0 = cart;
            __result = true;
            break;
        }
        return false;
    }

    private static IEnumerable<CodeInstruction> IgnorePlaceMode(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.InPlaceMode))),
            AccessTools.Method(typeof(QuickCartKey), nameof(NeverInPlaceMode)), 1,
            "SkilledCarryWeight's quick cart check changed.");

    private static bool NeverInPlaceMode(Character character) => false;
}

internal static class QuickStackDragonEggs
{
    internal static void Initialize(Harmony harmony)
    {
        if (!PluginIds.TryGet(PluginIds.QuickStack, out PluginInfo plugin)) return;
        harmony.Patch(
            AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("QuickStackStore.QuickStackModule", true),
                "ShouldQuickStackItem"),
            transpiler: new HarmonyMethod(typeof(QuickStackDragonEggs), nameof(IncludeEggs)));
    }

    private static IEnumerable<CodeInstruction> IncludeEggs(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.LoadsField(AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_maxStackSize))),
            AccessTools.Method(typeof(QuickStackDragonEggs), nameof(StackLimit)), 1,
            "Quick Stack's stackable item check changed.");

    private static int StackLimit(ItemDrop.ItemData.SharedData shared) =>
        shared.m_name == "$item_dragonegg" ? 2 : shared.m_maxStackSize;
}
