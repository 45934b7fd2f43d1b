using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.CraftingV2;
using EpicLoot.Data;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class BossRewardStacks
{
    // ItemStacksItemWeights is optional, so keep its internals behind this boundary.
    private static Func<ItemDrop.ItemData.SharedData, bool> patchShared = null!;
    private static Func<ItemDrop.ItemData.SharedData, int> defaultStack = null!;
    private static Dictionary<string, int> stackSizes = null!;

    internal static bool IsWishbone(ItemDrop.ItemData? item) => item?.m_shared?.m_name == "$item_wishbone";
    private static bool IsReward(ItemDrop.ItemData.SharedData? shared) =>
        shared?.m_name is "$item_cryptkey" or "$item_wishbone" or "$item_bloodgoldkey";

    internal static void Initialize(Harmony harmony)
    {
        if (!PluginIds.TryGet("shudnal.ItemStacksItemWeights", out BepInEx.PluginInfo plugin)) return;
        Type logic = plugin.Instance.GetType().Assembly.GetType("ItemStacksItemWeights.ItemProcessing", true);
        Type defaults = plugin.Instance.GetType().Assembly.GetType("ItemStacksItemWeights.ItemDefaults", true);
        defaultStack = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, int>>(
            AccessTools.Method(defaults, "GetDefaultItemStack")
            ?? throw new MissingMethodException(defaults.FullName, "GetDefaultItemStack"));
        MethodInfo shared = AccessTools.Method(logic, "PatchShared")
            ?? throw new MissingMethodException(logic.FullName, "PatchShared");
        MethodInfo item = AccessTools.Method(logic, "PatchItem")
            ?? throw new MissingMethodException(logic.FullName, "PatchItem");
        object config = (AccessTools.Field(logic, "itemConfig")
            ?? throw new MissingFieldException(logic.FullName, "itemConfig")).GetValue(null);
        stackSizes = (Dictionary<string, int>)(AccessTools.Field(config.GetType(), "stackSize")
            ?? throw new MissingFieldException(config.GetType().FullName, "stackSize")).GetValue(config);
        patchShared = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, bool>>(shared);
        Type patch = typeof(BossRewardStacks);
        harmony.Patch(shared, transpiler: new HarmonyMethod(patch, nameof(IncludeBossRewards)));
        harmony.Patch(item, postfix: new HarmonyMethod(patch, nameof(RefreshItem)));
        harmony.Patch(AccessTools.Method(typeof(EpicLoot.EpicLoot), nameof(EpicLoot.EpicLoot.Nonstackable)),
            postfix: new(patch, nameof(SingleWishbone)));
        harmony.Patch(AccessTools.Method(typeof(ItemInfo), nameof(ItemInfo.IsStackable)),
            prefix: new(patch, nameof(KeepModifiedWishbonesSeparate)));
        harmony.Patch(AccessTools.Method(typeof(MagicItemComponent), nameof(MagicItemComponent.SetMagicItem)), postfix: new(patch, nameof(MagicChanged)));
        foreach (string method in new[] { nameof(EnchantingUIController.GetEnchantableItems), nameof(EnchantingUIController.GetAugmentableItems),
            nameof(EnchantingUIController.GetRuneModifyableItems), nameof(EnchantingUIController.GetDisenchantItems) })
            harmony.Patch(AccessTools.Method(typeof(EnchantingUIController), method), postfix: new(patch, nameof(SingleTargets)));
        // A picker opened earlier may cache its old eligibility list; recheck before every action command.
        foreach (Type panel in new[] { typeof(EpicLoot_UnityLib.EnchantUI), typeof(EpicLoot_UnityLib.AugmentUI),
            typeof(EpicLoot_UnityLib.RuneUI), typeof(EpicLoot_UnityLib.DisenchantUI) })
            harmony.Patch(AccessTools.Method(panel, nameof(EpicLoot_UnityLib.EnchantingTableUIPanelBase.DoMainAction)),
                prefix: new(patch, nameof(RecheckSingleTarget)) { priority = Priority.First });
    }

    private static IEnumerable<CodeInstruction> IncludeBossRewards(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        int changed = 0;
        for (int i = 1; i < code.Count - 1; ++i)
        {
            if (code[i - 1].opcode != OpCodes.Ldloc_2 || code[i].opcode != OpCodes.Ldc_I4_1
                || code[i + 1].opcode != OpCodes.Cgt) continue;
            // Keep ItemStacksItemWeights' enabled state without exposing its mutable item definitions.
            code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
            code[i + 1].opcode = OpCodes.Call;
            code[i + 1].operand = AccessTools.Method(typeof(BossRewardStacks), nameof(CanScale));
            ++changed;
        }
        return changed == 1 ? code : throw new InvalidOperationException(
            "ItemStacksItemWeights' original stack-limit check changed.");
    }

    private static bool CanScale(int originalLimit, ItemDrop.ItemData.SharedData shared) =>
        originalLimit > 1 || IsReward(shared) || shared.m_itemType == ItemDrop.ItemData.ItemType.Material
        // Only configured feast, mead base and barley wine base materials are scaled beyond one.
        && stackSizes.ContainsKey(shared.m_name) && (shared.m_name.StartsWith("$item_feast", StringComparison.Ordinal)
        || shared.m_name.StartsWith("$item_meadbase", StringComparison.Ordinal)
        || shared.m_name == "$item_barleywinebase");

    internal static int GameStackLimit(ItemDrop.ItemData.SharedData shared) =>
        defaultStack?.Invoke(shared) ?? shared.m_maxStackSize;

    internal static bool Modified(MagicItem? magic) => magic is not null && (magic.Rarity != ItemRarity.Epic
        || magic.Effects.Count != 1 || magic.Effects[0].EffectType != MagicEffectType.Wishbone
        || magic.Effects[0].EffectValue != 1 || magic.SocketCount != 0 || magic.Sockets.Count != 0
        || !string.IsNullOrEmpty(magic.LegendaryID) || !string.IsNullOrEmpty(magic.SetID));

    // Modified Wishbones should still stack among themselves, but never with the unmodified resource.
    private static bool KeepModifiedWishbonesSeparate(ItemDrop.ItemData a, ItemDrop.ItemData b,
        ref Dictionary<string, string>? __result)
    {
        if (!(IsWishbone(a) && Modified(a.GetMagicItem()) || IsWishbone(b) && Modified(b.GetMagicItem())))
            return true;
        __result = null;
        return false;
    }

    private static void SingleWishbone(ItemDrop.ItemData item, ref bool __result)
    {
        if (IsWishbone(item)) __result = item.m_stack == 1;
    }

    // Enchanting is all-or-nothing; hide a larger Wishbone stack instead of weakening it.
    private static void SingleTargets(List<EpicLoot_UnityLib.InventoryItemListElement> __result) =>
        __result.RemoveAll(entry => IsWishbone(entry.GetItem()) && entry.GetItem().m_stack != 1);

    private static bool RecheckSingleTarget(EpicLoot_UnityLib.EnchantingTableUIPanelBase __instance)
    {
        EpicLoot_UnityLib.MultiSelectItemList list = __instance switch
        {
            EpicLoot_UnityLib.EnchantUI ui => ui.AvailableItems,
            EpicLoot_UnityLib.AugmentUI ui => ui.AvailableItems,
            EpicLoot_UnityLib.RuneUI ui => ui.AvailableItems,
            EpicLoot_UnityLib.DisenchantUI ui => ui.AvailableItems,
            _ => throw new InvalidOperationException("Unexpected Wishbone modification panel."),
        };
        ItemDrop.ItemData target = list.GetSelectedItems<EpicLoot_UnityLib.InventoryItemListElement>()
            .FirstOrDefault()?.Item1.GetItem();
        if (!IsWishbone(target) || target.m_stack == 1) return true;

        // Closing before the base runs prevents its subsequent DoAction callback from consuming a new stack.
        __instance.Cancel();
        list.DeselectAll();
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "Separate one Wishbone before modifying it. Nothing was consumed.");
        return false;
    }

    private static readonly Func<object, object> CloneShared = AccessTools.MethodDelegate<Func<object, object>>(
        AccessTools.Method(typeof(object), "MemberwiseClone"));

    private static bool LimitModified(ItemDrop.ItemData item, MagicItem? magic)
    {
        if (!IsWishbone(item) || !Modified(magic) || item.m_shared.m_maxStackSize == 1) return false;
        // Never change a shared prefab field; give this item its own copy.
        item.m_shared = (ItemDrop.ItemData.SharedData)CloneShared(item.m_shared);
        item.m_shared.m_maxStackSize = 1;
        return true;
    }

    private static void RefreshItem(ItemDrop.ItemData __0, ref int __result)
    {
        if (!IsWishbone(__0) || !LimitModified(__0, __0.GetMagicItem())) return;
        __result = 1;
    }

    private static void MagicChanged(MagicItemComponent __instance)
    {
        ItemDrop.ItemData item = __instance.Item;
        if (!IsWishbone(item)) return;
        // ItemStacksItemWeights' own item postfix can run before EpicLoot creates this data.
        patchShared(item.m_shared);
        LimitModified(item, __instance.MagicItem);
    }
}

internal static class BossStars
{
    internal const int BaseStars = 4, KillsPerStar = 5, Spread = 2, MaxStars = 200;
    private static long spawningFor;
    private static readonly Dictionary<string, string> Bosses = new()
    {
        ["Eikthyr"] = "Eikthyr", ["gd_king"] = "gd_king", ["Bonemass"] = "Bonemass", ["Dragon"] = "Dragon",
        ["GoblinKing"] = "GoblinKing", ["SeekerQueen"] = "SeekerQueen", ["Fader"] = "Fader",
        ["FrozenKing"] = "FrozenKing_p3",
    };
    private static readonly HashSet<string> Capped = new(Bosses.Keys) { "FrozenKing_p3" };
    internal static readonly string KillsKey = "valheim.epiclootprogressionfix.boss-kills.";
    internal static readonly string SummonerKey = "valheim.epiclootprogressionfix.boss-summoner";
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<OfferingBowl, object> Summoners = new();

    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Type selector = StarLevelSystem.Assembly.GetType(
            "StarLevelSystem.modules.LevelSystem.LevelSelection", true);
        MethodInfo roll = AccessTools.Method(selector, "DetermineLevel", new[] { typeof(Character), typeof(ZDO),
            StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects+CreatureSpecificSetting", true),
            StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects+BiomeSpecificSetting", true),
            typeof(Heightmap.Biome), typeof(int), typeof(bool) });
        MethodInfo capLookup = AccessTools.Method(selector, "GetMaxCreatureLevel");
        if (roll?.ReturnType != typeof(int) || capLookup?.ReturnType != typeof(int)
            || capLookup!.GetParameters().FirstOrDefault()?.ParameterType != typeof(Character))
            throw new InvalidOperationException("StarLevelSystem's level selection changed.");
        harmony.Patch(roll, prefix: new(typeof(BossStars), nameof(BeforeLevel)),
            postfix: new(typeof(BossStars), nameof(RollLevel)));
        harmony.Patch(capLookup, postfix: new(typeof(BossStars), nameof(RaiseCap)));
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Spawned { private static void Postfix(Player __instance)
    { if (__instance == Player.m_localPlayer) Publish(); } }
    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    private static class Killed { private static void Postfix() => Publish(); }

    // Only a request that newly schedules DelayedSpawnBoss records its summoner.
    [HarmonyPatch(typeof(OfferingBowl), nameof(OfferingBowl.RPC_SpawnBoss))]
    private static class Summoned
    {
        private static void Prefix(OfferingBowl __instance, out bool __state)
        { __state = __instance.IsInvoking("DelayedSpawnBoss"); }
        private static void Postfix(OfferingBowl __instance, long senderId, bool __state)
        {
            if (__state || !__instance.IsInvoking("DelayedSpawnBoss")) return;
            // Keyed by spawner; DelayedSpawnBoss owns senderId only for one request.
            Summoners.Remove(__instance);
            Summoners.Add(__instance, senderId);
        }
    }
    [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
    private static class Spawning
    {
        private static void Prefix(OfferingBowl __instance) =>
            spawningFor = Summoners.TryGetValue(__instance, out object player) ? (long)player : 0;
        private static void Finalizer() => spawningFor = 0;
    }
    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static class Appeared { private static void Postfix(Character __instance)
    {
        if (spawningFor == 0 || !IsBoss(__instance, out _)) return;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid() && view.IsOwner())
            view.GetZDO().Set(SummonerKey, spawningFor);
    } }

    internal static (int Minimum, int Maximum) Range(int kills)
    {
        int target = Mathf.Min(BaseStars + Mathf.Max(0, kills) / KillsPerStar, MaxStars);
        int spread = Mathf.Min(Spread, Mathf.Min(target - BaseStars, MaxStars - target));
        return (target - spread, target + spread);
    }

    private static bool IsBoss(Character? character, out string killedAs)
    {
        killedAs = null;
        return character && Bosses.TryGetValue((string)Utils.GetPrefabName(character!.gameObject), out killedAs);
    }

    private static void BeforeLevel(Character __0, ZDO __1, int __5, bool __6, out bool __state) =>
        __state = __6 && __5 <= 0 && __1 != null && __1.GetInt(ZDOVars.s_level) <= 0 && IsBoss(__0, out _);

    private static void RollLevel(Character __0, ZDO __1, ref int __result, bool __state)
    {
        if (!__state || !IsBoss(__0, out string? killedAs)) return;
        (int minimum, int maximum) = Range(KillsOf(__0, __1, killedAs));
        __result = UnityEngine.Random.Range(minimum, maximum + 1) + 1;
        __1.Set(ZDOVars.s_level, __result);
    }

    private static void RaiseCap(Character __0, ref int __result)
    {
        if (__0 && Capped.Contains((string)Utils.GetPrefabName(__0!.gameObject)))
            __result = Mathf.Max(__result, 201);
    }

    private static int KillsOf(Character boss, ZDO data, string killedAs)
    {
        // Prefer the summoner's published kills, otherwise those of the nearest player.
        long summoner = data.GetLong(SummonerKey, spawningFor);
        List<Player> players = Player.GetAllPlayers()
            .Where(player => player && player.GetComponent<ZNetView>()?.GetZDO() != null).ToList();
        Player? owner = players.FirstOrDefault(player => summoner != 0
            && player.GetComponent<ZNetView>().GetZDO().GetOwner() == summoner);
        Player? target = owner ?? players.OrderBy(player =>
            Vector3.Distance(player.transform.position, boss.transform.position)).FirstOrDefault();
        return !target ? 0 : target!.GetComponent<ZNetView>().GetZDO().GetInt(KillsKey + killedAs);
    }

    // Publish only integer boss kill counts from the local player's statistics.
    internal static void Publish()
    {
        Player player = Player.m_localPlayer;
        ZDO data = player ? player.GetComponent<ZNetView>()?.GetZDO() : null;
        if (data == null || Game.instance == null || ZNetScene.instance == null) return;
        Dictionary<string, float> kills = Game.instance.GetPlayerProfile()
            .m_playerStats[0].m_enemyStats[0];
        foreach (string boss in Bosses.Values.Distinct())
        {
            string? killedName = ZNetScene.instance.GetPrefab(boss)?.GetComponent<Character>()?.m_name;
            int published = killedName != null && kills.TryGetValue(killedName, out float statistic)
                ? Mathf.FloorToInt(statistic) : 0;
            if (data.GetInt(KillsKey + boss) != published) data.Set(KillsKey + boss, published);
        }
    }
}

internal static class BountifulHarvestPicks
{
    internal static void Initialize(Harmony harmony)
    {
        MethodInfo postfix = AccessTools.Method(
            AccessTools.Inner(typeof(BountifulHarvest), "Pickable_Interact_Patch"), "Postfix")
            ?? throw new InvalidOperationException("EpicLoot's Bountiful Harvest moved.");
        harmony.Patch(postfix, prefix: new(typeof(BountifulHarvestPicks), nameof(SkipEpicLoot)));
        harmony.Patch(AccessTools.Method(typeof(Pickable), nameof(Pickable.Interact)),
            transpiler: new(typeof(BountifulHarvestPicks), nameof(AddToPick)));
    }

    private static bool SkipEpicLoot() => false;
    private static IEnumerable<CodeInstruction> AddToPick(IEnumerable<CodeInstruction> instructions)
    {
        CodeMatcher matcher = new CodeMatcher(instructions)
            .MatchStartForward(new CodeMatch(OpCodes.Ldstr, "RPC_Pick"))
            .MatchStartForward(new CodeMatch(OpCodes.Box, typeof(int)));
        return matcher.IsInvalid ? throw new InvalidOperationException("The game's pick request changed.")
            : matcher.InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BountifulHarvestPicks), nameof(Bonus))))
            .InstructionEnumeration();
    }

    internal static int Bonus(int bonus, Pickable pickable, Humanoid character, bool repeat)
    {
        Player local = Player.m_localPlayer;
        if (repeat || local == null || character != local || pickable.GetPicked()
            || pickable.m_itemPrefab == null) return bonus;
        float chance = local.GetTotalActiveMagicEffectValue(
            MagicEffectType.BountifulHarvest, 0.01f);
        return chance > 0 && UnityEngine.Random.value < chance ? bonus + 1 : bonus;
    }
}

[HarmonyPatch(typeof(BountiesAdventureFeature), nameof(BountiesAdventureFeature.OnBountyTargetSlain),
    typeof(AdventureSaveData), typeof(string), typeof(string), typeof(bool))]
internal static class BountyCompletion
{
    // Cross the exact null, state, and count checks, without adding a second completion path.
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo slain = AccessTools.Field(typeof(BountyInfo), nameof(BountyInfo.Slain));
        int read = code.FindIndex(instruction => instruction.LoadsField(slain));
        int count = code.FindIndex(instruction => instruction.operand is MethodInfo method
            && method.DeclaringType == typeof(Enumerable) && method.Name == nameof(Enumerable.Sum)
            && method.ReturnType == typeof(int) && method.IsGenericMethod
            && method.GetGenericArguments().SequenceEqual(new[] { typeof(BountyTargetInfo) }));
        if (read < 0 || count <= read + 2 || count + 3 >= code.Count
            || code[read + 1].opcode != OpCodes.Brfalse && code[read + 1].opcode != OpCodes.Brfalse_S
            || code[count + 1].opcode != OpCodes.Ldc_I4_0 || code[count + 2].opcode != OpCodes.Ceq
            || code[count + 3].opcode != OpCodes.Br && code[count + 3].opcode != OpCodes.Br_S)
            throw new InvalidOperationException("EpicLoot's bounty completion condition changed.");
        int start = read + 2, length = count + 3 - start;
        CodeInstruction allCount = new(OpCodes.Ldc_I4_1);
        foreach (CodeInstruction previous in code.GetRange(start, length))
        { allCount.labels.AddRange(previous.labels); allCount.blocks.AddRange(previous.blocks); }
        code.RemoveRange(start, length); code.Insert(start, allCount); return code;
    }

    private static void Prefix(AdventureSaveData saveData, string bountyID, out bool __state) =>
        __state = saveData?.GetBountyInfoByID(bountyID)?.State == BountyState.InProgress;

    private static void Postfix(AdventureSaveData saveData, string bountyID, bool __state)
    {
        if (__state && saveData.GetBountyInfoByID(bountyID)?.State == BountyState.Complete)
            AndvaranautTracking.RefreshTarget();
    }
}
