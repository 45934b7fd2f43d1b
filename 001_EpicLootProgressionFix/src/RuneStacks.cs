/*
 * Makes carved runes stack by reducing their stored magic JSON to a canonical text and moving
 * matching runes onto one shared prefab and rarity. Initialize installs Harmony patches and paired
 * add/remove event hooks. Inventory adds, loads, chest reads and socket returns all lead into
 * Normalize, which depends on CanonicalMagic to parse and reduce the payload. Migrate then merges
 * and splits rune stacks across a whole inventory, capped at Limit. Work waits until effect
 * definitions are loaded and, on a client, until ReadyPlayer sets playerReady. LeavingWorld clears
 * that flag and the cache, and DefinitionsChanged drops the cache and the per-container records.
 */
using BepInEx;
using EpicLoot;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using static EpicLoot.LegendarySystem.UniqueLegendaryHelper;

namespace EpicLootProgressionFix
{
  // Runes that carry the same valueless effect or the same legendary set are moved onto one shared prefab and
  // rarity, so they stack with each other. Rune stacks are capped at the configured size.
  internal static class RuneStacks
  {
    /// <summary>
    /// Set by ReadyPlayer once the local player exists and definitions are loaded, and cleared by
    /// LeavingWorld; on a client CanNormalize stays false until it is set.
    /// </summary>
    private static bool playerReady;

    /// <summary>
    /// Delegates to non-public game methods are bound once, so later calls skip reflection; Changed
    /// is raised after Migrate edits stack counts directly.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    internal static readonly Func<ItemDrop.ItemData, ItemDrop.ItemData, bool> StacksWith = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(MagicItemData), "StacksWith"));
    private static readonly Action<Container> SaveContainer = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));
    /// <summary>
    /// Records, per container, the inventory object last migrated, so OwnedContainer migrates each
    /// inventory only once; keys are weak, so destroyed containers are not kept alive.
    /// DefinitionsChanged replaces the table instead of clearing it.
    /// </summary>
    private static ConditionalWeakTable<Container, Inventory> migratedContainers = new ConditionalWeakTable<Container, Inventory>();
    /// <summary>
    /// Custom data key under which the magic item JSON is stored on an item.
    /// </summary>
    private const string MagicKey = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
    /// <summary>
    /// Every set rune is moved to this rarity and to the prefab named "EtchedRunestone" plus its
    /// name.
    /// </summary>
    private const EpicLoot.ItemRarity SetRuneRarity = EpicLoot.ItemRarity.Legendary;
    /// <summary>
    /// Matches either a whole JSON string literal, escapes included, or a number. Strings are
    /// matched so that digits inside them are consumed and never taken as numbers; ReadPayload uses
    /// only the "number" matches, in document order.
    /// </summary>
    private static readonly Regex JsonTokens = new Regex(@"""(?:\\.|[^""\\])*""|(?<number>-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+\-]?[0-9]+)?)");
    internal static int Limit => Plugin.RuneStackSize.Value;
    private static bool DefinitionsReady => Plugin.Ready && MagicItemEffectDefinitions.AllDefinitions.Count > 0;
    private static bool CanNormalize => DefinitionsReady && ZNet.instance != null && (ZNet.instance.IsServer() || playerReady);

    /// <summary>
    /// A rune by shared data: a tool whose ammo type ends in "|Runestone" and whose name starts
    /// with either the localization token or the plain prefix.
    /// </summary>
    private static bool Etched(ItemDrop.ItemData.SharedData shared) => shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && shared.m_ammoType?.EndsWith("|Runestone", StringComparison.Ordinal) == true && (shared.m_name.StartsWith("$mod_epicloot_etched_rune ", StringComparison.Ordinal) || shared.m_name.StartsWith("Etched ", StringComparison.Ordinal));

    /// <summary>
    /// Also accepts tool items whose shared data no longer matches but that carry magic data and
    /// still drop as an EtchedRunestone prefab.
    /// </summary>
    internal static bool IsRune(ItemDrop.ItemData item) => item != null && (Etched(item.m_shared) || item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && item.m_customData.ContainsKey(MagicKey) && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("EtchedRunestone", StringComparison.Ordinal));

    internal static void Initialize(IntegrationPatches harmony)
    {
      // When the quick-stack plugin is present, its AddItem call is redirected through
      // QuickStackRune by a transpiler.
      if (PluginIds.TryGet("goldenrevolver.quick_stack_store", out PluginInfo quickStack)) harmony.Patch(AccessTools.Method(quickStack.Instance.GetType().Assembly.GetType("QuickStackStore.QuickStackModule", true), "GetQuickStackCountIntoThisContainer"), null, null, new HarmonyMethod(typeof(RuneStacks), nameof(QuickStackMatching)));
      // When the stack-size plugin is present, a postfix makes its stack size for runes give way
      // to Limit.
      if (PluginIds.TryGet("shudnal.ItemStacksItemWeights", out PluginInfo stacks)) harmony.Patch(AccessTools.Method(stacks.Instance.GetType().Assembly.GetType("ItemStacksItemWeights.ItemProcessing", true), "PatchShared"), null, new HarmonyMethod(typeof(RuneStacks), nameof(AfterStackSettings)));
      IntegrationChanges.Defer(
        () =>
        {
          PrefabManager.OnPrefabsRegistered += LimitPrefabs;
        },
        () => { PrefabManager.OnPrefabsRegistered -= LimitPrefabs; });
      // Re-applies the cap when the setting changes, but only once ObjectDB exists and the prefabs
      // can be looked up.
      EventHandler refresh = (sender, arguments) => { if (ObjectDB.instance != null) LimitPrefabs(); };
      IntegrationChanges.Defer(() => { Plugin.RuneStackSize.SettingChanged += refresh; }, () => { Plugin.RuneStackSize.SettingChanged -= refresh; });

      // Every GetItemPrefab overload gets the postfix, so any rune prefab handed out carries the
      // current cap.
      foreach (MethodInfo objectPrefab in AccessTools.GetDeclaredMethods(typeof(ObjectDB)).Where(method => method.Name == "GetItemPrefab")) harmony.Patch(objectPrefab, null, new HarmonyMethod(typeof(RuneStacks), nameof(LoadedPrefab)));

      // A last-priority postfix, so ReadyPlayer starts after other mods' spawn postfixes.
      harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.SpawnPlayer)), null, new HarmonyMethod(typeof(RuneStacks), nameof(AfterSpawn)) { priority = Priority.Last });
      harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), new HarmonyMethod(typeof(RuneStacks), nameof(LeavingWorld)));
      // A last-priority postfix, so migration sees the loaded items after other postfixes have
      // changed them.
      harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) }), null, new HarmonyMethod(typeof(RuneStacks), nameof(AfterInventoryLoad)) { priority = Priority.Last });
      // The prefab-hash AddItem overload is picked by its 14 parameters and leading int; Single
      // throws unless exactly one matches, which stops Initialize.
      MethodInfo added = AccessTools.GetDeclaredMethods(typeof(Inventory)).Single(method => method.Name == nameof(Inventory.AddItem) && method.GetParameters().Length == 14 && method.GetParameters()[0].ParameterType == typeof(int));
      harmony.Patch(added, new HarmonyMethod(typeof(RuneStacks), nameof(SavedRuneCount)), new HarmonyMethod(typeof(RuneStacks), nameof(RestoreSavedRuneCount)));
      // The first-priority prefix normalizes the item before other prefixes and the game's own
      // checks run, so CanAddItem's room check and AddItem's stack merge both see the shared
      // prefab.
      foreach (MethodInfo method in AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(method => (method.Name == nameof(Inventory.AddItem) || method.Name == nameof(Inventory.CanAddItem)) && method.GetParameters().Length != 0 && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))) harmony.Patch(method, new HarmonyMethod(typeof(RuneStacks), nameof(BeforeAdd)) { priority = Priority.First });
      harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.GetInventory)), null, new HarmonyMethod(typeof(RuneStacks), nameof(OwnedContainer)) { priority = Priority.Last });
      // The prefix stores the revision before loading, and the postfix compares it afterwards.
      harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.Load)), new HarmonyMethod(typeof(RuneStacks), nameof(ContainerLoading)), new HarmonyMethod(typeof(RuneStacks), nameof(ContainerReloaded)));
      harmony.Patch(AccessTools.Method(typeof(EpicLoot.ShardStones.ShardSocketManager), nameof(EpicLoot.ShardStones.ShardSocketManager.ReconstructShardItem)), null, new HarmonyMethod(typeof(RuneStacks), nameof(ReturnedRune)));
      harmony.Patch(AccessTools.Method(typeof(MagicItemData), nameof(MagicItemData.StacksWith)), null, new HarmonyMethod(typeof(RuneStacks), nameof(StackRunes)) { priority = Priority.First });
      // Two prefixes on DropItem: KeepSocketSingle runs first and can veto the drop; SwapRunes
      // runs last and does nothing if an earlier prefix has already skipped the original.
      harmony.Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)), new HarmonyMethod(typeof(RuneStacks), nameof(KeepSocketSingle)) { priority = Priority.First });
      harmony.Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)), new HarmonyMethod(typeof(RuneStacks), nameof(SwapRunes)) { priority = Priority.Last });
    }

    private static void AfterStackSettings(ItemDrop.ItemData.SharedData __0, ref bool __result)
    {
      // __0 is the shared data the plugin has just adjusted, and __result reports whether it
      // changed anything. For example, if the plugin set 50 and Limit is 20, the result becomes
      // true and the size becomes 20.
      if (!Etched(__0)) return;
      __result = __result || (__0.m_maxStackSize != Limit);
      __0.m_maxStackSize = Limit;
    }

    // Quick stacking only moves a rune into a container that already holds a stack it joins.
    private static IEnumerable<CodeInstruction> QuickStackMatching(IEnumerable<CodeInstruction> instructions)
    {
      // Finds the single AddItem(ItemData) call and retargets it to the static QuickStackRune. The
      // inventory and the item are already on the stack in that order, so swapping the operand
      // keeps the stack shape. Single throws if there are no such calls or several, so the patch
      // fails.
      List<CodeInstruction> code = instructions.ToList();
      MethodInfo addItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) });
      CodeInstruction call = code.Single(instruction => instruction.Calls(addItem));
      call.opcode = OpCodes.Call;
      call.operand = AccessTools.Method(typeof(RuneStacks), nameof(QuickStackRune));
      return code;
    }

    private static bool QuickStackRune(Inventory inventory, ItemDrop.ItemData item)
    {
      // Non-runes, and runes that match a stored stack, go through AddItem. A rune with nothing to
      // join returns false, so the caller treats it as not added.
      if (IsRune(item) && !inventory.GetAllItems().Any(stored => IsRune(stored) && stored.m_shared.m_name == item.m_shared.m_name && stored.m_quality == item.m_quality && stored.m_variant == item.m_variant && stored.m_worldLevel == item.m_worldLevel && StacksWith(stored, item))) return false;
      return inventory.AddItem(item);
    }

    private static void LimitPrefabs()
    {
      // There is one prefab per rarity, named "EtchedRunestone" plus the enum name; rarities
      // without a prefab are skipped.
      foreach (EpicLoot.ItemRarity rarity in Enum.GetValues(typeof(EpicLoot.ItemRarity)))
      {
        GameObject prefab = PrefabManager.Instance.GetPrefab("EtchedRunestone" + rarity);
        if (prefab != null) prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = Limit;
      }
    }

    private static void LoadedPrefab(GameObject __result)
    {
      // Applied on every lookup, so a prefab capped before Limit changed is corrected.
      if (__result != null && __result.name.StartsWith("EtchedRunestone", StringComparison.Ordinal)) __result.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = Limit;
    }

    // Items are only converted once the definitions are loaded, on the server or after the local player is ready.
    internal static bool Normalize(ItemDrop.ItemData item)
    {
      if (!IsRune(item)) return false;
      // The cap is applied even when normalization cannot run yet.
      item.m_shared.m_maxStackSize = Limit;
      if (!CanNormalize) return false;
      // Malformed payloads and unknown effects leave the item as it is.
      if (!CanonicalMagic(item, out string canonical)) return false;
      string raw = item.m_customData[MagicKey];
      MagicItem magic = item.GetMagicItem();
      // raw is compared after GetMagicItem, so any rewrite it makes to the stored payload is
      // reported as a change.
      bool changed = item.m_customData[MagicKey] != raw;
      if (magic != null && !string.IsNullOrEmpty(magic.SetID)) return NormalizeSetRune(item, magic) || changed;
      // Only identified runes with exactly one effect, no sockets, no legendary and no set
      // qualify.
      if (magic == null || magic.Effects.Count != 1 || magic.SocketCount != 0 || magic.Sockets.Count != 0 || !string.IsNullOrEmpty(magic.LegendaryID) || !string.IsNullOrEmpty(magic.SetID) || magic.IsUnidentified) return changed;
      MagicItemEffect effect = magic.Effects[0];
      // The effect must be runifiable, rollable and valueless.
      if (!MagicItemEffectDefinitions.TryGet(effect.EffectType, out MagicItemEffectDefinition definition) || !definition.CanBeRunified || definition.Requirements == null || definition.Requirements.NoRoll || !MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType)) return changed;

      MagicItemEffectRequirements requirements = definition.Requirements;
      // Rarities come in enum order, kept by AllowedRarities (null or empty allows all) and
      // removed by ExcludedRarities, so allowed[0] is the lowest rarity left. If only the two
      // highest rarities are allowed, a rune of the higher one moves down to the lower one.
      List<EpicLoot.ItemRarity> allowed = Enum.GetValues(typeof(EpicLoot.ItemRarity)).Cast<EpicLoot.ItemRarity>().Where(rarity => (requirements.AllowedRarities == null || requirements.AllowedRarities.Count == 0 || requirements.AllowedRarities.Contains(rarity)) && (requirements.ExcludedRarities == null || !requirements.ExcludedRarities.Contains(rarity))).ToList();
      // A rune below the lowest allowed rarity is left alone.
      if (allowed.Count == 0 || magic.Rarity < allowed[0]) return changed;

      GameObject expected = PrefabManager.Instance.GetPrefab("EtchedRunestone" + allowed[0]);
      if (expected == null) throw new InvalidOperationException("Missing normalized rune prefab: " + allowed[0]);
      // Already on the right rarity, prefab and value, so nothing more is needed.
      if (magic.Rarity == allowed[0] && item.m_dropPrefab == expected && effect.EffectValue == 1f) return changed;

      MagicItem result = RuneExtractionPower.Deserialize(RuneExtractionPower.Serialize(magic));
      result.Rarity = allowed[0];
      // Every copy of a valueless effect is stored with value 1, so copies from any rarity end up
      // with identical payloads.
      result.Effects[0].EffectValue = 1f;
      MagicItemEffects.Indestructible.Revert(item);
      item.m_dropPrefab = expected;
      // The item takes the prefab's SharedData object, so all runes normalized to this rarity
      // share one name and one stack cap, which the game compares when stacking.
      item.m_shared = expected.GetComponent<ItemDrop>().m_itemData.m_shared;
      item.m_shared.m_maxStackSize = Limit;
      item.SaveMagicItem(result);
      return true;
    }

    private static bool NormalizeSetRune(ItemDrop.ItemData item, MagicItem magic)
    {
      // Only identified set runes with no effects, no sockets, at least SetRuneRarity and a known
      // set qualify.
      if (magic.Effects.Count != 0 || magic.SocketCount != 0 || magic.Sockets.Count != 0 || magic.IsUnidentified || magic.Rarity < SetRuneRarity || !TryGetLegendarySetInfo(magic.SetID, out _)) return false;
      GameObject mythic = PrefabManager.Instance.GetPrefab("EtchedRunestone" + SetRuneRarity);
      if (mythic == null) throw new InvalidOperationException("Missing set rune prefab: " + SetRuneRarity);
      if (magic.Rarity == SetRuneRarity && magic.LegendaryID == null && item.m_dropPrefab == mythic) return false;
      MagicItem result = RuneExtractionPower.Deserialize(RuneExtractionPower.Serialize(magic));
      result.Rarity = SetRuneRarity;
      // LegendaryID is cleared so that runes of the same set from different legendaries carry
      // equal payloads.
      result.LegendaryID = null;
      item.m_dropPrefab = mythic;
      item.m_shared = mythic.GetComponent<ItemDrop>().m_itemData.m_shared;
      item.m_shared.m_maxStackSize = Limit;
      item.SaveMagicItem(result);
      return true;
    }

    private static string NumberText(string text)
    {
      // Rewrites JSON number text as digits without leading or trailing zeros plus an exponent, so
      // equal values written differently give the same text. "1.50" gives digits "150" and
      // exponent -2, and stripping the zero gives "15e-1"; "2500" and "2.5e3" both give "25e2";
      // "0.05" gives "5e-2".
      bool negative = text.StartsWith("-", StringComparison.Ordinal);
      if (negative) text = text.Substring(1);
      string[] parts = text.Split('e', 'E');
      int exponent = parts.Length == 2 ? int.Parse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture) : 0;
      int point = parts[0].IndexOf('.');
      string digits = parts[0].Replace(".", "").TrimStart('0');
      // Any form of zero, "-0.0" included, becomes "0" without its sign.
      if (digits.Length == 0) return "0";
      if (point >= 0) exponent -= parts[0].Length - point - 1;
      while (digits.EndsWith("0", StringComparison.Ordinal))
      {
        digits = digits.Substring(0, digits.Length - 1);
        ++exponent;
      }
      return (negative ? "-" : "") + digits + (exponent == 0 ? "" : "e" + exponent.ToString(CultureInfo.InvariantCulture));
    }

    private static JToken Ordered(JToken token)
    {
      // Objects are rebuilt with properties in ordinal name order, so property order in stored
      // JSON cannot change the canonical text; arrays keep their order.
      if (token is JObject obj) return new JObject(obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property => new JProperty(property.Name, Ordered(property.Value))));
      if (token is JArray array) return new JArray(array.Select(Ordered));
      return token.DeepClone();
    }

    private static bool SingleValue(JToken token, out float value)
    {
      // Only JRaw tokens count, and ReadPayload turns every number into one. The text, such as
      // "15e-1", is parsed as a float, and NaN and infinity are rejected; value is 0 on failure.
      value = 0;
      return token is JRaw && float.TryParse(token.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value);
    }

    // null is the cache marker for data EpicLoot or this behaviour does not promise to understand.
    internal static bool CanonicalMagic(ItemDrop.ItemData item, out string canonical) => CanonicalMagic(item.m_customData.TryGetValue(MagicKey, out string raw) ? raw : null, out canonical);

    internal static JObject ReadPayload(string raw, bool savedText = false)
    {
      using JsonTextReader reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None };
      // Duplicate property names throw instead of letting the last one win.
      JObject payload = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
      // Any token after the object means the text is more than one magic item.
      if (reader.Read()) throw new JsonSerializationException("Unexpected data after the magic item.");
      string[] tokens = JsonTokens.Matches(raw).Cast<Match>().Where(match => match.Groups["number"].Success).Select(match => match.Value).ToArray();
      JToken[] numbers = payload.Descendants().Where(token => token.Type == JTokenType.Integer || token.Type == JTokenType.Float).ToArray();
      // The regex matches and the parsed numeric tokens are paired by position, both in document
      // order. A number form the regex does not match makes the counts differ and throws.
      if (tokens.Length != numbers.Length) throw new JsonSerializationException("Invalid numeric magic item data.");
      // Each number keeps its exact text as JRaw: the original text when savedText is set, the
      // NumberText form otherwise, so no value passes through a double or long.
      for (int i = 0; i < numbers.Length; ++i) numbers[i].Replace(new JRaw(savedText ? tokens[i] : NumberText(tokens[i])));
      return payload;
    }

    private static bool CanonicalMagic(string raw, out string canonical)
    {
      bool StaleMemory(KeptCanonical kept)
      {
        // A cached answer is stale when any effect type it looked up has appeared or disappeared,
        // or has changed whether it is valueless.
        foreach ((string type, bool existed, bool noisy) in kept.Asked) if (MagicItemEffectDefinitions.TryGet(type, out _) != existed || (existed && MagicItemEffectDefinitions.IsValuelessEffect(type) != noisy)) return true;
        return false;
      }

      // The cache is bypassed when turned off, for empty text, and when global serializer defaults
      // are set, since the deserialize step in WorkOutCanonicalMagic reads them.
      if (!KeepCanonicalTexts || string.IsNullOrEmpty(raw) || JsonConvert.DefaultSettings != null) return WorkOutCanonicalMagic(raw, out canonical, null);
      if (canonicalTexts.TryGetValue(raw, out KeptCanonical kept))
      {
        if (!StaleMemory(kept))
        {
          // A kept null text records a failure, so it returns false without reparsing.
          canonical = kept.Text;
          return canonical != null;
        }
      }

      kept = new KeptCanonical();
      // Failures are cached too, together with the lookups that led to them.
      WorkOutCanonicalMagic(raw, out var thought, kept);
      kept.Text = thought;
      // A full cache is emptied all at once for a new key: with 4096 kept, the next new raw text
      // clears everything and is then stored alone.
      if (canonicalTexts.Count >= KeptCanonicalTexts && !canonicalTexts.ContainsKey(raw)) canonicalTexts.Clear();
      canonicalTexts[raw] = kept;
      canonical = thought;
      return canonical != null;
    }

    // Results are kept by the raw text and an answer is forgotten when any definition it asked about has changed.
    private static bool WorkOutCanonicalMagic(string raw, out string canonical, KeptCanonical asked)
    {
      canonical = null;
      if (string.IsNullOrEmpty(raw)) return false;
      try
      {
        JObject payload = ReadPayload(raw, false);
        // Requires an integer Rarity defined in the enum and an Effects array, with at least one
        // effect or a non-empty SetID.
        if (!(payload["Rarity"] is JRaw rarityToken) || !int.TryParse(rarityToken.ToString(), out int rarity) || !Enum.IsDefined(typeof(EpicLoot.ItemRarity), rarity) || !(payload["Effects"] is JArray effects) || effects.Count == 0 && string.IsNullOrEmpty((string)payload["SetID"])) return false;
        foreach (JToken entry in effects)
        {
          // Each effect must be an object with a string EffectType.
          if (!(entry is JObject effect) || effect["EffectType"]?.Type != JTokenType.String) return false;
          string type = (string)effect["EffectType"];
          if (!MagicItemEffectDefinitions.TryGet(type, out MagicItemEffectDefinition definition))
          {
            // An unknown type is recorded as missing, so the cached failure is dropped once the
            // type is defined.
            asked?.Asked.Add((type, false, false));
            return false;
          }
          bool noise = MagicItemEffectDefinitions.IsValuelessEffect(type);
          asked?.Asked.Add((type, true, noise));
          // The value must be a finite number; a valueless effect may also hold the string "NaN".
          if (!SingleValue(effect["EffectValue"], out float value) && !(noise && effect["EffectValue"]?.Type == JTokenType.String && (string)effect["EffectValue"] == "NaN")) return false;
          // A valueless effect's value means nothing, so every such value counts as 1 while the values of other
          // effects stay as they are.
          if (noise) value = 1;
          effect["EffectValue"] = new JRaw(NumberText(value.ToString("R", CultureInfo.InvariantCulture)));
          // A valueless effect without an extraction power field stays without one.
          if (noise && effect["HighestRuneExtractionPower"] == null) continue;
          float power = 1.1f;
          // Other effects default to 1.1 when the field is absent, so a missing field and a stored
          // 1.1 give the same text. A field that is present but not a number, or a power
          // ValidPower rejects, fails.
          if (effect["HighestRuneExtractionPower"] != null && !SingleValue(effect["HighestRuneExtractionPower"], out power) || !RuneExtractionPower.ValidPower(power)) return false;
          effect["HighestRuneExtractionPower"] = new JRaw(NumberText(power.ToString("R", CultureInfo.InvariantCulture)));
        }

        // The edited payload must still deserialize into a MagicItem with non-null socket and
        // index lists. Only the listed exception kinds return false; others propagate.
        MagicItem magic = JsonConvert.DeserializeObject<MagicItem>(payload.ToString(Formatting.None));
        if (magic.Sockets == null || magic.AugmentedEffectIndices == null || magic.TemperedEffectIndices == null) return false;
        canonical = Ordered(payload).ToString(Formatting.None);
        return true;
      }
      catch (Exception error) when (error is JsonException || error is FormatException || error is OverflowException || error is InvalidCastException) { return false; }
    }

    // Two runes carry the same magic when their payloads reduce to the same canonical text.
    internal static bool SameMagic(ItemDrop.ItemData left, ItemDrop.ItemData right) => IsRune(left) && IsRune(right) && CanonicalMagic(left, out string first) && CanonicalMagic(right, out string second) && first == second;

    // Run when a chest is used, so runes that reappeared without an inventory event are brought together.
    private static bool Migrate(Inventory inventory)
    {
      if (!CanNormalize || inventory == null) return false;
      bool changed = false;
      List<ItemDrop.ItemData> items = inventory.GetAllItems();
      // Every item is normalized first, so the merge below compares shared names after runes have
      // moved onto their shared prefabs.
      foreach (ItemDrop.ItemData item in items) changed |= Normalize(item);

      bool local = Player.m_localPlayer != null && inventory == Player.m_localPlayer.GetInventory();
      foreach (ItemDrop.ItemData source in items.ToArray())
      {
        if (!IsRune(source) || source.m_equipped || source.m_stack <= 0) continue;
        // In the local player's inventory, items below the visible rows, or favorited ones, are
        // neither sources nor targets; without VisibleRows the whole height counts.
        if (local && (source.m_gridPos.y >= (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight()) || FavoriteProtection.IsFavorite(Player.m_localPlayer, source))) continue;
        foreach (ItemDrop.ItemData target in items)
        {
          // A source only fills items listed before it, so each pair is considered once and stacks
          // gather toward earlier entries. With Limit 20, [A 15, B 10]: B gives A 5, leaving A 20
          // and B 5.
          if (source == target) break;
          if (!IsRune(target) || target.m_equipped || target.m_stack >= Limit || target.m_shared.m_name != source.m_shared.m_name || target.m_quality != source.m_quality || target.m_variant != source.m_variant || target.m_worldLevel != source.m_worldLevel) continue;
          if (local && (target.m_gridPos.y >= (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight()) || FavoriteProtection.IsFavorite(Player.m_localPlayer, target))) continue;
          if (!StacksWith(target, source)) continue;
          int moved = Math.Min(source.m_stack, Limit - target.m_stack);
          target.m_stack += moved;
          source.m_stack -= moved;
          changed |= moved > 0;
          if (source.m_stack == 0) break;
        }
      }

      // Rune stacks that have been emptied are removed.
      items.RemoveAll(item => IsRune(item) && item.m_stack == 0);
      foreach (ItemDrop.ItemData excess in items.Where(item => IsRune(item) && item.m_stack > Limit).ToArray())
      {
        // An oversized stack is split into the first free slot found row by row (visible rows only
        // for the player), and the excess stays if no slot is free. With Limit 20 and 45: one
        // split of 20 leaves 25, then one of 5 leaves 20.
        while (excess.m_stack > Limit)
        {
          int height = local ? (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight()) : inventory.GetHeight();
          Vector2i free = new Vector2i(-1, -1);
          for (int y = 0; y < height && free.x < 0; ++y) for (int x = 0; x < inventory.GetWidth(); ++x) if (inventory.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
          if (free.x < 0) break;
          // The clone keeps the custom data, so the split part stacks with the original.
          ItemDrop.ItemData split = excess.Clone();
          split.m_stack = Math.Min(Limit, excess.m_stack - Limit);
          split.m_gridPos = free;
          excess.m_stack -= split.m_stack;
          items.Add(split);
          changed = true;
        }
      }
      // Listeners are told once, after all merges and splits.
      if (changed) Changed(inventory, false, false);
      return changed;
    }

    // Wait for the local player and the loaded effect definitions before migrating the player's inventory.
    private static void AfterSpawn(Game __instance) => __instance.StartCoroutine(ReadyPlayer());

    private static IEnumerator ReadyPlayer()
    {
      // Waits one frame, then keeps waiting while the player and network exist but definitions are
      // not loaded; leaving ends the wait with playerReady false.
      yield return null;
      while (Player.m_localPlayer != null && ZNet.instance != null && !DefinitionsReady) yield return null;
      playerReady = Player.m_localPlayer != null;
      if (playerReady) Migrate(Player.m_localPlayer.GetInventory());
    }

    private static void LeavingWorld()
    {
      // Runs as a prefix on ZNet.Shutdown, so the next world waits for its own player again.
      playerReady = false;
      canonicalTexts.Clear();
    }

    private static void AfterInventoryLoad(Inventory __instance)
    {
      // Only the local player's inventory migrates on load; containers migrate through
      // OwnedContainer when read.
      if (Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetInventory()) Migrate(__instance);
    }

    private static void BeforeAdd(ItemDrop.ItemData __0) => Normalize(__0);

    // Adding an item by prefab caps its stack, so remember a rune count above the limit and put it back on the
    // added rune.
    private static void SavedRuneCount(int prefabHash, int stack, out int __state)
    {
      GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
      // __state 0 means there is nothing to restore.
      __state = stack > Limit && prefab != null && prefab.name.StartsWith("EtchedRunestone", StringComparison.Ordinal) ? stack : 0;
    }

    private static void RestoreSavedRuneCount(Inventory __instance, Vector2i pos, bool __result, int __state)
    {
      // The count is restored only when the add succeeded and a rune sits at pos. Adding 35 with
      // Limit 20 keeps 35, and a later Migrate splits it.
      if (!__result || __state == 0) return;
      ItemDrop.ItemData item = __instance.GetItemAt(pos.x, pos.y);
      if (IsRune(item)) item.m_stack = __state;
    }

    /// <summary>
    /// A rune rebuilt from a socket is normalized like a newly added one.
    /// </summary>
    private static void ReturnedRune(ItemDrop.ItemData __result) => Normalize(__result);

    private static void OwnedContainer(Container __instance, Inventory __result)
    {
      if (!__instance) return;
      ZNetView view = GameFields.ContainerView(__instance);
      // Only the owner of a valid container migrates it, and only once for each inventory object
      // it returns.
      if (view == null || !view.IsValid() || !view.IsOwner() || !CanNormalize || (migratedContainers.TryGetValue(__instance, out Inventory checkedInventory) && checkedInventory == __result)) return;
      if (Migrate(__result)) SaveContainer(__instance);
      // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key.
      migratedContainers.Remove(__instance);
      migratedContainers.Add(__instance, __result);
    }

    private static void ContainerLoading(uint ___m_lastRevision, out uint __state) => __state = ___m_lastRevision;

    private static void ContainerReloaded(Container __instance, uint ___m_lastRevision, uint __state)
    {
      // A changed revision means the load replaced the contents, so the record is dropped and the
      // next GetInventory migrates again.
      if (___m_lastRevision != __state) migratedContainers.Remove(__instance);
    }

    internal static void DefinitionsChanged()
    {
      // Cached texts and container records may depend on the old definitions; ReadyPlayer then
      // migrates the player inventory again.
      migratedContainers = new ConditionalWeakTable<Container, Inventory>();
      canonicalTexts.Clear();
      if (playerReady && Game.instance != null) Game.instance.StartCoroutine(ReadyPlayer());
    }

    private static void StackRunes(ItemDrop.ItemData existing, ItemDrop.ItemData item, ref bool __result)
    {
      // The game's answer is kept when the two are the same object or neither is a rune; a rune
      // and a non-rune never stack.
      if (existing == item || !IsRune(existing) && !IsRune(item)) return;
      // The magic entries must reduce to the same canonical text, so payloads that differ only in
      // number format, property order or valueless effect values stack; every other custom data
      // entry must match exactly.
      __result = IsRune(existing) && IsRune(item) && existing.m_customData.Count == item.m_customData.Count && CanonicalMagic(existing, out string first) && CanonicalMagic(item, out string second) && first == second && existing.m_customData.All(entry => item.m_customData.TryGetValue(entry.Key, out string value) && (entry.Key == MagicKey || value == entry.Value));
    }

    // A rune from the socket row may only swap with a single rune or join a stack it matches.
    private static bool KeepSocketSingle(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
      // Only drags out of the socket row are checked.
      if (fromInventory != OpenSockets.Row || !IsRune(item)) return true;
      ItemDrop.ItemData target = __instance.GetInventory().GetItemAt(pos.x, pos.y);
      // The drop is allowed onto a non-rune, a single rune, or a stack the rune joins.
      if (!IsRune(target) || target.m_stack <= 1 || target.m_shared.m_name == item.m_shared.m_name && target.m_quality == item.m_quality && target.m_variant == item.m_variant && target.m_worldLevel == item.m_worldLevel && StacksWith(target, item)) return true;
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Split one rune before swapping it into a socket.");
      // Skipping the original makes the drop report failure.
      __result = false;
      return false;
    }

    // Dropping a whole rune stack onto a different rune of the same name swaps the two stacks.
    private static bool SwapRunes(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result, bool __runOriginal)
    {
      // An earlier prefix has skipped the original, so this one does too.
      if (!__runOriginal) return false;
      Inventory inventory = __instance.GetInventory();
      ItemDrop.ItemData target = inventory.GetItemAt(pos.x, pos.y);
      // The whole stack must be dropped onto a same-named rune it cannot stack with, with neither
      // side being the socket row; stackable pairs are left to the normal merge.
      if (target != null && target != item && item.m_stack == amount && IsRune(item) && IsRune(target) && target.m_shared.m_name == item.m_shared.m_name && fromInventory != OpenSockets.Row && inventory != OpenSockets.Row && !(target.IsSameType(item) && StacksWith(target, item)))
      {
        // The dragged item is removed first, so its old slot is free for the target, which then
        // moves there before the dragged item goes to pos.
        fromInventory.RemoveItem(item);
        fromInventory.MoveItemToThis(inventory, target, target.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        __result = true;
        return false;
      }
      return true;
    }
    /// <summary>
    /// Turns the canonical text cache on or off.
    /// </summary>
    internal static bool KeepCanonicalTexts = true;
    private const int KeptCanonicalTexts = 4096;
    private static readonly Dictionary<string, KeptCanonical> canonicalTexts = new Dictionary<string, KeptCanonical>();
    /// <summary>
    /// Text holds the canonical result, or null for a failure; Asked holds every definition lookup
    /// the result depended on, for StaleMemory.
    /// </summary>
    private sealed class KeptCanonical
    {
      internal string Text;
      internal readonly List<(string Type, bool Existed, bool NoEffectValue)> Asked = new List<(string, bool, bool)>();
    }
  }
}
