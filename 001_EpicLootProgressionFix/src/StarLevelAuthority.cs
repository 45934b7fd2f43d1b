using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class StarLevelAuthority
{
    private const string Request = "valheim.epiclootprogressionfix.creature-change";
    private const string Approved = Request + "-approved";
    private const string StatRpc = "SLS_SetStat";
    private const string ApiRpc = "SLS_ApiRelay";
    private static readonly Func<ZNet, string, bool> IsAdmin = AccessTools.MethodDelegate<Func<ZNet, string, bool>>(AccessTools.Method(typeof(ZNet), nameof(IsAdmin), new[] { typeof(string) }));

    private static MethodInfo receiveStat, replayApi, validateStat;
    private static Type statGroup, apiOperation, baseAttribute, levelAttribute, damageType, modifierType;
    private static IDictionary modifierDefinitions;

    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed) return;

        Assembly assembly = StarLevelSystem.Assembly;
        Type stats = assembly.GetType("StarLevelSystem.modules.CreatureSetup.CreatureStatOverrides", true);
        Type api = assembly.GetType("StarLevelSystem.APIOwnerRelay")
            ?? assembly.GetTypes().Single(type => type.Name == "APIOwnerRelay");
        statGroup = assembly.GetType("StarLevelSystem.modules.CreatureSetup.StatGroup", true);
        apiOperation = api.GetNestedType("Op", BindingFlags.Public | BindingFlags.NonPublic);
        baseAttribute = assembly.GetType("StarLevelSystem.common.DataObjects+CreatureBaseAttribute", true);
        levelAttribute = assembly.GetType("StarLevelSystem.common.DataObjects+CreaturePerLevelAttribute", true);
        damageType = assembly.GetType("StarLevelSystem.common.DataObjects+DamageType", true);
        modifierType = assembly.GetType("StarLevelSystem.common.DataObjects+ModifierType", true);
        modifierDefinitions = AccessTools.Field(assembly.GetType("StarLevelSystem.Data.CreatureModifiersData", true), "ModifierDefinitions")?.GetValue(null) as IDictionary;
        receiveStat = AccessTools.Method(stats, "Receive");
        replayApi = AccessTools.Method(api, "Replay");
        validateStat = AccessTools.Method(stats, "Validate");
        if (receiveStat is null || replayApi is null || validateStat is null || apiOperation is null || modifierDefinitions is null)
            throw new InvalidOperationException("StarLevelSystem's creature command transport changed.");

        Type patch = typeof(StarLevelAuthority);
        harmony.Patch(AccessTools.Method(stats.GetNestedType("RegisterSetStatRPC", BindingFlags.Public | BindingFlags.NonPublic), "Postfix"), postfix: new HarmonyMethod(patch, nameof(RegisterStat)));
        harmony.Patch(AccessTools.Method(api.GetNestedType("RegisterApiRelayRPC", BindingFlags.Public | BindingFlags.NonPublic), "Postfix"), postfix: new HarmonyMethod(patch, nameof(RegisterApi)));
        harmony.Patch(AccessTools.Method(stats, "Send"), prefix: new HarmonyMethod(patch, nameof(SendStat)));
        harmony.Patch(AccessTools.Method(api, "Send"), prefix: new HarmonyMethod(patch, nameof(SendApi)));
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    private static class Registration
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (!StarLevelSystem.Installed) return;
            if (__instance.IsServer()) peer.m_rpc.Register<ZPackage>(Request, (_, package) =>
            {
                if (ReferenceEquals(peer.m_rpc, _) && peer.IsReady()) ReceiveRequest(peer, package);
            });
            else if (peer.m_server) peer.m_rpc.Register<ZPackage>(Approved, (rpc, package) =>
            {
                if (ReferenceEquals(ZNet.instance?.GetServerPeer()?.m_rpc, rpc)) ApplyApproved(package);
            });
        }
    }

    private static void RegisterStat(Character __0) => Register(__0, StatRpc);
    private static void RegisterApi(Character __0) => Register(__0, ApiRpc);

    private static void Register(Character character, string name)
    {
        ZNetView view = character ? character.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid() || character.IsPlayer()) return;
        view.Unregister(name);
        view.Register<ZPackage>(name, (_, _) => { });
    }

    private static bool SendStat(Character __0, object __1, int __2, bool __3, float __4)
    {
        ZNetView view = __0 ? __0.GetComponent<ZNetView>() : null;
        if (!view || !view.IsValid()) return false;
        ZPackage package = new();
        package.Write(Convert.ToInt32(__1));
        package.Write(__2);
        package.Write(__3);
        package.Write(__4);
        Submit(view.GetZDO().m_uid, true, package);
        return false;
    }

    private static bool SendApi(ZNetView __0, int __1, object __2, ZPackage __3)
    {
        if (!__0 || !__0.IsValid()) return false;
        ZPackage package = new();
        package.Write(__1);
        package.Write(Convert.ToInt32(__2));
        package.Write(__3);
        Submit(__0.GetZDO().m_uid, false, package);
        return false;
    }

    private static void Submit(ZDOID id, bool command, ZPackage change)
    {
        if (!ValidPackage(command, change) || !ZNet.instance || ZRoutedRpc.instance is null) return;
        ZPackage envelope = new();
        envelope.Write(id);
        envelope.Write(command);
        envelope.Write(change);
        if (ZNet.instance.IsServer()) ReceiveRequest(null, new ZPackage(envelope.GetArray()));
        else ZNet.instance.GetServerPeer()?.m_rpc.Invoke(Request, envelope);
    }

    private static void ReceiveRequest(ZNetPeer peer, ZPackage envelope)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        ZDOID id;
        bool command;
        ZPackage change;
        try
        {
            id = envelope.ReadZDOID();
            command = envelope.ReadBool();
            change = envelope.ReadPackage();
        }
        catch (Exception exception) when (exception is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException)
        {
            return;
        }

        ZDO zdo = ZDOMan.instance.GetZDO(id);
        GameObject prefab = zdo is null || !ZNetScene.instance ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        Character character = prefab ? prefab.GetComponent<Character>() : null;
        if (!character || character.IsPlayer() || !ValidPackage(command, change)) return;

        bool local = peer is null;
        long sender = local ? ZDOMan.GetSessionID() : peer.m_uid;
        if (!local && (!peer.IsReady() || !peer.m_rpc.IsConnected() || peer.m_server || sender == ZDOMan.GetSessionID()))
            return;
        bool privileged = local || IsAdmin(ZNet.instance, peer.m_socket.GetHostName());
        if (!privileged && (command || (zdo.GetOwner() != sender && !CreatureOwnership.CanOwn(zdo, sender))))
            return;
        if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());

        ZPackage approved = new();
        approved.Write(id);
        approved.Write(command);
        approved.Write(change);
        if (command || zdo.GetOwner() == ZDOMan.GetSessionID())
            ApplyApproved(new ZPackage(approved.GetArray()));
        foreach (ZNetPeer remote in ZNet.instance.GetPeers())
            if (remote.IsReady() && remote.m_rpc.IsConnected() && (command || remote.m_uid == zdo.GetOwner()))
                remote.m_rpc.Invoke(Approved, approved);
    }

    private static void ApplyApproved(ZPackage envelope)
    {
        ZDOID id;
        bool command;
        ZPackage change;
        try
        {
            id = envelope.ReadZDOID();
            command = envelope.ReadBool();
            change = envelope.ReadPackage();
        }
        catch (Exception exception) when (exception is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException)
        {
            return;
        }
        GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
        Character character = instance ? instance.GetComponent<Character>() : null;
        if (!character || character.IsPlayer() || !ValidPackage(command, change)) return;
        (command ? receiveStat : replayApi).Invoke(null, new object[] { character, change });
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool ValidStat(int group, int stat, float value, bool reset)
    {
        if (!Enum.IsDefined(statGroup, group) || !Finite(value)) return false;
        Type enumType = group switch { 0 => baseAttribute, 1 => levelAttribute, _ => damageType };
        return Enum.IsDefined(enumType, stat) && (reset || validateStat.Invoke(null, new[] { Enum.ToObject(statGroup, group), stat, value }) is null);
    }

    private static bool ValidPackage(bool command, ZPackage package)
    {
        int cursor = package.GetPos();
        package.SetPos(0);
        try
        {
            if (command)
            {
                int group = package.ReadInt();
                int stat = package.ReadInt();
                bool reset = package.ReadBool();
                return ValidStat(group, stat, package.ReadSingle(), reset);
            }

            int targetGroup = package.ReadInt();
            int operation = package.ReadInt();
            if (targetGroup is < 0 or > 3 || !Enum.IsDefined(apiOperation, operation)) return false;
            ZPackage payload = package.ReadPackage();
            switch (operation)
            {
                case 0:
                    return payload.ReadInt() > 0;
                case 1:
                    payload.ReadBool();
                    return true;
                case 2 or 4 or 6 or 8:
                    return ValidStat((operation - 2) / 2, payload.ReadInt(), payload.ReadSingle(), false);
                case 3 or 5 or 7 or 9:
                    int group = (operation - 3) / 2;
                    int count = payload.ReadInt();
                    Type enumType = group switch { 0 => baseAttribute, 1 => levelAttribute, _ => damageType };
                    if (count < 0 || count > Enum.GetValues(enumType).Length) return false;
                    HashSet<int> stats = new();
                    for (int n = 0; n < count; ++n) {
                        int stat = payload.ReadInt();
                        if (!stats.Add(stat) || !ValidStat(group, stat, payload.ReadSingle(), false)) return false;
                    }
                    return true;
                case 10:
                    return true;
                case 11:
                    string modifier = payload.ReadString();
                    int type = payload.ReadInt();
                    payload.ReadBool();
                    return modifierDefinitions.Contains(modifier) && Enum.IsDefined(modifierType, type);
                default:
                    return false;
            }
        }
        catch (Exception exception) when (exception is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException or OverflowException)
        {
            return false;
        }
        finally { package.SetPos(cursor); }
    }
}

internal static class StarLootScaling
{
    private static readonly AccessTools.FieldRef<CharacterDrop, Character> CharacterOf = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");

    private static ConfigEntry<float> perLevelScale;
    private static FieldInfo lootStyle;
    private static object perLevelStyle;
    private static MethodInfo distanceBonusOf;
    private static PropertyInfo minimumBonus, maximumBonus;
    private static bool smooth;
    private static float multiplier;

    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Assembly assembly = StarLevelSystem.Assembly;
        Type factors = assembly.GetType("StarLevelSystem.modules.Loot.LootStyles");
        Type distance = assembly.GetType("StarLevelSystem.common.DataObjects+DistanceLootModifier");
        perLevelScale = AccessTools.Field(assembly.GetType("StarLevelSystem.common.ValConfig"), "PerLevelLootScale")?.GetValue(null) as ConfigEntry<float>;
        lootStyle = AccessTools.Field(factors, "SelectedLootFactor");
        perLevelStyle = lootStyle is not null && lootStyle.FieldType.IsEnum && Enum.IsDefined(lootStyle.FieldType, "PerLevel") ? Enum.Parse(lootStyle.FieldType, "PerLevel") : null;
        distanceBonusOf = distance is null ? null : AccessTools.Method(factors, "SelectCharacterLootSettings", new[] { typeof(Character), distance.MakeByRefType() });
        minimumBonus = AccessTools.Property(distance, "MinAmountScaleFactorBonus");
        maximumBonus = AccessTools.Property(distance, "MaxAmountScaleFactorBonus");
        MethodInfo customAmount = distance is null ? null : AccessTools.Method(factors, "MultiplyLootPerLevel", new[] { typeof(int), typeof(int), distance, typeof(float), typeof(StringBuilder) });
        if (perLevelScale is null || perLevelStyle is null || distanceBonusOf is null || minimumBonus is null || maximumBonus is null || customAmount is null)
            throw new InvalidOperationException("StarLevelSystem's loot scaling changed.");

        Type patch = typeof(StarLootScaling);
        harmony.Patch(AccessTools.Method(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList)), transpiler: new HarmonyMethod(patch, nameof(ScaleLevelMultiplier)) { priority = Priority.Last });
        harmony.Patch(customAmount, prefix: new HarmonyMethod(patch, nameof(ScaleCustomAmount)));
    }

    private static IEnumerable<CodeInstruction> ScaleLevelMultiplier(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        int begin = 0, chance = 0, amount = 0, unrelated = 0;
        for (int index = 0; index < code.Count; ++index)
        {
            if (code[index].opcode == OpCodes.Stloc_1)
            {
                code.InsertRange(index, new[] {
                    new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[index]),
                    CodeInstruction.Call(typeof(StarLootScaling), nameof(Begin))
                });
                index += 2;
                ++begin;
            }
            else if (code[index].opcode == OpCodes.Ldloc_1)
            {
                CodeInstruction next = index + 1 < code.Count ? code[index + 1] : null;
                if (next?.opcode == OpCodes.Mul)
                {
                    next.opcode = OpCodes.Call;
                    next.operand = AccessTools.Method(typeof(StarLootScaling), nameof(ScaleAmount));
                    ++amount;
                }
                else if (next?.opcode == OpCodes.Conv_R4 || (next?.operand as MethodInfo)?.ReturnType == typeof(float))
                {
                    code.Insert(index + 2, CodeInstruction.Call(typeof(StarLootScaling), nameof(ScaleChance)));
                    ++chance;
                }
                else ++unrelated;
            }
        }
        if (begin != 1 || chance != 1 || amount != 1 || unrelated != 0)
            throw new InvalidOperationException("Valheim's drop level multiplier changed.");
        return code;
    }

    private static int Begin(int levelMultiplier, CharacterDrop drop)
    {
        Character character = CharacterOf(drop);
        smooth = character && lootStyle.GetValue(null).Equals(perLevelStyle);
        if (smooth)
        {
            int stars = Math.Max(0, character.GetLevel() - 1);
            float bonus = 0f;
            if (stars > 0)
            {
                object[] arguments = { character, null };
                distanceBonusOf.Invoke(null, arguments);
                bonus = BonusOf(arguments[1]);
            }
            multiplier = Multiplier(stars, 1f, bonus);
        }
        return levelMultiplier;
    }

    private static float ScaleChance(float levelMultiplier) => smooth ? multiplier : levelMultiplier;
    private static int ScaleAmount(int amount, int levelMultiplier) => smooth ? RandomRound(amount * multiplier) : amount * levelMultiplier;

    private static bool ScaleCustomAmount(int __0, int __1, object __2, float __3, ref int __result)
    {
        if (!lootStyle.GetValue(null).Equals(perLevelStyle)) return true;
        __result = RandomRound(__0 * Multiplier(Math.Max(0, __1 - 1), __3, BonusOf(__2)));
        return false;
    }

    private static float Multiplier(int stars, float share, float bonus) => 1f + stars * share * (perLevelScale.Value + bonus);
    private static float BonusOf(object distanceBonus) => distanceBonus is null ? 0f : UnityEngine.Random.Range((float)minimumBonus.GetValue(distanceBonus), (float)maximumBonus.GetValue(distanceBonus));
    private static int RandomRound(float amount) { int whole = Mathf.FloorToInt(amount); return UnityEngine.Random.value < amount - whole ? whole + 1 : whole; }
}

internal static class StarLevelWorldBalance
{
    internal static void Initialize(Harmony harmony)
    {
        if (!StarLevelSystem.Installed) return;
        Type rates = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.WorldRates", true);
        MethodInfo levelUp = AccessTools.PropertyGetter(rates, "LevelUpRate");
        MethodInfo size = AccessTools.Method(rates, "CreatureSizeFactor");
        MethodInfo nova = AccessTools.Method(StarLevelSystem.Assembly.GetType("StarLevelSystem.Modifiers.DeathNova+DeathNovaOnDeathPatch", true), "TriggerNova");
        if (levelUp?.ReturnType != typeof(float) || size?.ReturnType != typeof(float) || nova is null)
            throw new InvalidOperationException("StarLevelSystem's world multipliers changed.");

        Type patch = typeof(StarLevelWorldBalance);
        HarmonyMethod keepPackFactor = new(patch, nameof(KeepPackFactor));
        harmony.Patch(levelUp, postfix: keepPackFactor);
        harmony.Patch(size, postfix: keepPackFactor);
        harmony.Patch(nova, transpiler: new HarmonyMethod(patch, nameof(KeepNovaDamage)));
    }

    private static void KeepPackFactor(ref float __result) => __result = 1f;

    private static IEnumerable<CodeInstruction> KeepNovaDamage(IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo multiplier = AccessTools.Field(typeof(Game), nameof(Game.m_enemyDamageRate));
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.LoadsField(multiplier))
            {
                instruction.opcode = OpCodes.Ldc_R4;
                instruction.operand = 1f;
                ++replaced;
            }
            yield return instruction;
        }
        if (replaced != 1) throw new InvalidOperationException("StarLevelSystem's nova world multiplier changed.");
    }
}
