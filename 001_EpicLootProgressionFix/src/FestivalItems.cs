/*
 * Keeps chosen festivals' build pieces and recipes available all year by setting m_enabled across
 * the player's seasonal item groups. Apply runs before each Player's Awake and again when any
 * festival setting changes. It enables an item if its first-seen state was on or its festival is
 * switched on. For each festival it reports to DisabledFeatures either a reason it cannot be kept
 * or null. After a change, it rebuilds the local player's recipe and piece lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class FestivalItems
{
    /// <summary>
    /// Built in Initialize; Apply and Refresh read it, so both depend on Initialize having run
    /// first.
    /// </summary>
    private static Festival[] festivals;

    private static readonly AccessTools.FieldRef<Player, List<SeasonalItemGroup>> Groups =
        AccessTools.FieldRefAccess<Player, List<SeasonalItemGroup>>("m_seasonalItemGroups");
    private static readonly Action<Player> UpdateKnownRecipes =
        AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
    private static readonly Action<Player> UpdateAvailablePieces =
        AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));
    /// <summary>
    /// First m_enabled value seen for each piece or recipe. Because it is kept, switching a
    /// festival off restores that state rather than the forced one.
    /// </summary>
    private static readonly Dictionary<UnityEngine.Object, bool> Native = new Dictionary<UnityEngine.Object, bool>();

    internal static void Initialize(IntegrationPatches patches)
    {
        festivals = new[]
        {
            new Festival
            {
                Season = "Yule", Setting = Plugin.YuleAllYear,
                Pieces = new[]
                {
                    "piece_gift1", "piece_gift2", "piece_gift3",
                    "piece_xmascrown", "piece_xmasgarland", "piece_xmastree", "piece_mistletoe"
                },
                Recipes = new string[0]
            },
            new Festival
            {
                Season = "Halloween", Setting = Plugin.HalloweenAllYear,
                Pieces = new[] { "piece_jackoturnip" },
                Recipes = new[] { "Recipe_HelmetPointyHat" }
            },
            new Festival
            {
                Season = "Midsummer", Setting = Plugin.MidsummerAllYear,
                Pieces = new[] { "piece_maypole" },
                Recipes = new[] { "Recipe_HelmetMidsummerCrown" }
            }
        };
        patches.Patch(AccessTools.Method(typeof(Player), "Awake"), prefix: new HarmonyMethod(typeof(FestivalItems), nameof(BeforePlayer)));
        foreach (var festival in festivals)
        {
            // Attaching and detaching Refresh are passed as a pair, so the handler can be removed
            // again.
            IntegrationChanges.Defer(
                () => festival.Setting.SettingChanged += Refresh,
                () => festival.Setting.SettingChanged -= Refresh);
        }
    }

    private static void BeforePlayer(Player __instance) => Apply(Groups(__instance));

    private static void Refresh(object sender, EventArgs arguments)
    {
        var player = Player.m_localPlayer;
        var prefabPlayer = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>();
        // Falls back to the ZNetScene Player prefab's groups when no local player exists. The
        // lists are rebuilt only for a real local player, and only when Apply changed something.
        var source = player != null ? player : prefabPlayer;
        if (source == null || !Apply(Groups(source)) || player == null)
        {
            return;
        }

        UpdateKnownRecipes(player); UpdateAvailablePieces(player);
    }

    private static bool Apply(List<SeasonalItemGroup> groups)
    {
        if (groups == null)
        {
            return false;
        }

        var seasonalItems = new HashSet<UnityEngine.Object>();
        foreach (var festival in festivals)
        {
            var group = groups.FirstOrDefault(value => value != null && value.name == festival.Season);
            // A festival that is switched off reports null and adds nothing to seasonalItems.
            if (!festival.Setting.Value)
            {
                DisabledFeatures.Set(festival.Feature, null);
                continue;
            }

            // Lists expected names missing from the group. For example, Halloween without
            // piece_jackoturnip reports "Halloween no longer includes piece_jackoturnip". Items
            // that are still present are forced on regardless.
            var removed = group == null ? null : festival.Pieces.Where(name =>
                    !group.Pieces.Any(piece => piece != null && piece.name == name))
                .Concat(festival.Recipes.Where(name =>
                    !group.Recipes.Any(recipe => recipe != null && recipe.name == name))).ToList();
            DisabledFeatures.Set(festival.Feature,
                group == null ? "the game has no " + festival.Season + " festival" :
                removed.Count > 0 ? festival.Season + " no longer includes " + string.Join(", ", removed) : null);
            if (group == null)
            {
                continue;
            }

            // Pieces are keyed by their Piece component and recipes by the recipe object, matching
            // what the loop below looks up.
            seasonalItems.UnionWith(group.Pieces.Where(piece => piece != null).Select(piece => piece.GetComponent<Piece>()).Where(piece => piece != null));
            seasonalItems.UnionWith(group.Recipes.Where(recipe => recipe != null));
        }

        var changed = false; var recipesChanged = false;
        // Walks every group, not just the selected festivals, so items of a festival switched off
        // go back to their remembered state.
        foreach (var group in groups.Where(value => value != null))
        {
            foreach (var piece in group.Pieces.Where(value => value != null).Select(value => value.GetComponent<Piece>())
                .Where(value => value != null))
            {
                // Example: a maypole first seen disabled becomes enabled while Midsummer is on.
                // When Midsummer is turned off, NativeValue returns false and the maypole is
                // disabled again.
                var enabled = NativeValue(piece, piece.m_enabled) || seasonalItems.Contains(piece);
                if (piece.m_enabled != enabled) { piece.m_enabled = enabled; changed = true; }
            }

            foreach (var recipe in group.Recipes.Where(value => value != null))
            {
                var enabled = NativeValue(recipe, recipe.m_enabled) || seasonalItems.Contains(recipe);
                if (recipe.m_enabled != enabled) { recipe.m_enabled = enabled; changed = recipesChanged = true; }
            }
        }

        if (recipesChanged && ObjectDB.instance != null) RefinementIdols.Describe(ObjectDB.instance);
        // True only if some m_enabled value actually flipped, which gates the list rebuild in
        // Refresh.
        return changed;
    }

    private static bool NativeValue(UnityEngine.Object item, bool current)
    {
        // Stores the value on first lookup only; later calls ignore current.
        if (!Native.TryGetValue(item, out var value)) Native[item] = value = current;
        return value;
    }

    private sealed class Festival
    {
        internal string Season; internal ConfigEntry<bool> Setting; internal string[] Pieces; internal string[] Recipes;
        /// <summary>
        /// Key passed to DisabledFeatures, for example "Yule items all year".
        /// </summary>
        internal string Feature => Season + " items all year";
    }
}
