/*
 * Speeds up the player's recipe and piece discovery pass by replacing the two list-enumerator
 * MoveNext calls in that method with NextRecipe and NextPiece. Those two skip entries already
 * known, or already seen to fail, and only stop on entries the original loop body must still test.
 * Results live in a Catalog per known-recipe set, reached through a one-entry cache. NextRecipe
 * leaves the entry it stopped on in static fields, and the Requirements postfix reads them to
 * store a failed test as an Unmet snapshot. Pickup marks the player doing the collecting, which is
 * the only player served when EveryCheck is off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Vanilla tests every unknown recipe and every unknown piece each time the known recipe list is
/// updated. Memberships of the known-recipe set are cached per list slot and revalidated by the
/// set's version and by name reference. The recipe gates may consult the current station, known
/// materials and known stations, so failed tests are only remembered while no foreign patch hooks
/// the requirement check. Catalogs are keyed weakly by the knowledge set and the piece list.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateKnownRecipesList))]
static class HarvestDiscovery
{
    /// <summary>Uses the cached checks for every player, not only for the current collector.</summary>
    internal static bool EveryCheck = true;

    /// <summary>Memoizes recipe test failures until the player, station or material state changes.</summary>
    internal static bool RememberUnmet = true;

    /// <summary>
    /// Declaring types of patches that RequirementHooksKnown tolerates on the requirement methods;
    /// the last entry is this class's own Requirements postfix, so its presence alone never
    /// disables the feature.
    /// </summary>
    static readonly string[] KnownRequirementHooks =
    [
        "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatchRBoolInt",
        "AzuCraftyBoxes.Patches.PlayerHaveRequirementsPatch",
        typeof(Requirements).FullName!
    ];

    /// <summary>
    /// Name under which RequirementHooksKnown reports this feature as disabled or enabled.
    /// </summary>
    internal const string UnmetFeature = "Skipping recipes still out of reach";
    static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterial =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
    static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations =
        AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");
    /// <summary>
    /// The collection's private _version, which changes when the map is mutated and lets Epoch
    /// notice new stations without copying them.
    /// </summary>
    static readonly AccessTools.FieldRef<Dictionary<string, int>, int> MapVersion =
        AccessTools.FieldRefAccess<Dictionary<string, int>, int>("_version");
    static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");
    static readonly AccessTools.FieldRef<HashSet<string>, int> SetVersion =
        AccessTools.FieldRefAccess<HashSet<string>, int>("_version");
    /// <summary>
    /// Position of the next element the enumerator will read, so a value read before MoveNext is
    /// the list slot of the element that MoveNext yields.
    /// </summary>
    static readonly AccessTools.StructFieldRef<List<Recipe>.Enumerator, int> RecipeIndex =
        AccessTools.StructFieldRefAccess<List<Recipe>.Enumerator, int>("_index");
    static readonly AccessTools.StructFieldRef<List<GameObject>.Enumerator, int> PieceIndex =
        AccessTools.StructFieldRefAccess<List<GameObject>.Enumerator, int>("_index");
    /// <summary>
    /// The list being enumerated, used as the weak key that picks the piece table.
    /// </summary>
    static readonly AccessTools.StructFieldRef<List<GameObject>.Enumerator, List<GameObject>> PieceList =
        AccessTools.StructFieldRefAccess<List<GameObject>.Enumerator, List<GameObject>>("_list");
    static readonly AccessTools.FieldRef<UnityEngine.Object, IntPtr> NativePointer =
        AccessTools.FieldRefAccess<UnityEngine.Object, IntPtr>("m_CachedPtr");
    /// <summary>
    /// Weak keys let a catalog be collected together with its knowledge set, so slot caches never
    /// outlive the player state they describe.
    /// </summary>
    static readonly ConditionalWeakTable<HashSet<string>, Catalog> Catalogs = new();

    /// <summary>
    /// Player inside the outermost Pickup call, or null outside one; read by NextRecipe and
    /// NextPiece when EveryCheck is off.
    /// </summary>
    internal static Player? Collector;
    /// <summary>
    /// Hand-off from NextRecipe to the Requirements postfix: the recipe about to be tested, its
    /// player, catalog, slot and epoch. It is set only when failures may be remembered.
    /// </summary>
    static Recipe? asked;
    static Player? askedBy;
    static Catalog? askedCatalog;
    static int askedSlot;
    static int askedEpoch;
    /// <summary>
    /// Null until the first check, then fixed for the rest of the process.
    /// </summary>
    static bool? requirementHooksKnown;
    /// <summary>
    /// One-entry cache in front of Catalogs, so a loop over one player skips the weak-table lookup.
    /// </summary>
    static HashSet<string>? currentKnowledge;
    static Catalog? currentCatalog;

    /// <summary>
    /// Needs both a non-null reference and a set native pointer, so a destroyed object counts as
    /// dead even while the managed reference is held.
    /// </summary>
    static bool Alive(UnityEngine.Object? value) => value != null && NativePointer(value) != IntPtr.Zero;

    static Catalog ForKnowledge(HashSet<string> knowledge)
    {
        if (currentKnowledge != knowledge)
        {
            currentKnowledge = knowledge;
            // Creates an empty catalog the first time a set is seen.
            currentCatalog = Catalogs.GetValue(knowledge, _ => new());
        }
        return currentCatalog!;
    }

    internal static void Pickup(Player player, GameObject output)
    {
        // Keeps the outer collector so that nested pickups restore it rather than clearing it.
        Player? previous = Collector;
        Collector = player;
        try { player.Pickup(output, false, false); }
        finally
        {
            Collector = previous;
            // Only the outermost call clears the one-entry cache, because those static strong
            // references would otherwise keep the last knowledge set, and with it its weak-table
            // catalog, alive.
            if (previous == null)
            {
                currentCatalog = null;
                currentKnowledge = null;
            }
        }
    }

    /// <summary>
    /// Cached answer to whether one name is in the knowledge set, valid only for the exact string
    /// reference and set version it was computed with.
    /// </summary>
    struct Membership
    {
        string? name;
        int version;
        bool known;

        /// <summary>Rehashes only when the name reference or the knowledge version changes.</summary>
        internal bool IsKnown(string? currentName, HashSet<string> knowledge, int revision)
        {
            // A null name is never cached.
            if (currentName == null) return knowledge.Contains(null!);
            if (!ReferenceEquals(currentName, name) || revision != version)
            {
                name = currentName;
                version = revision;
                known = knowledge.Contains(currentName);
            }
            return known;
        }
    }

    /// <summary>
    /// Stands in for MoveNext in the recipe loop and takes the owning player, pushed by the
    /// transpiler. It returns true only on a recipe the loop body must test, and false at the end
    /// of the list. Skipped recipes are known names or remembered failures whose inputs are
    /// unchanged.
    /// </summary>
    static bool NextRecipe(ref List<Recipe>.Enumerator items, Player player)
    {
        // Cleared on every call so that a stale entry never lets the postfix record a failure for
        // a recipe this call did not hand out.
        asked = null;
        if (!EveryCheck && !ReferenceEquals(player, Collector)) return items.MoveNext();
        HashSet<string> knowledge = KnownRecipes(player);
        Catalog catalog = ForKnowledge(knowledge);
        int knowledgeVersion = SetVersion(knowledge);
        int index = RecipeIndex(ref items);
        bool remember = RememberUnmet && RequirementHooksKnown();
        // Zero when failures are not remembered; in that case Unmet entries are neither read nor
        // written.
        int epoch = remember ? catalog.Epoch(player) : 0;
        while (items.MoveNext())
        {
            Recipe current = items.Current;
            string? name = current.m_item?.m_itemData?.m_shared?.m_name;
            // Grows both arrays together so Recipes and Unmet always share one length. For
            // example, index 0 on an empty catalog gives 64 slots, and reaching index 64 gives
            // 128.
            if (index >= catalog.Recipes.Length)
            {
                Array.Resize(ref catalog.Recipes, Math.Max(64, index * 2));
                Array.Resize(ref catalog.Unmet, catalog.Recipes.Length);
            }
            int slot = index++;
            if (name != null && catalog.Recipes[slot].IsKnown(name, knowledge, knowledgeVersion)) continue;
            // The recipe is skipped only when it failed before and every recorded input is
            // unchanged within the same epoch.
            if (name != null && remember && catalog.Unmet[slot]?.Matches(current, epoch) == true) continue;
            if (remember)
            {
                asked = current;
                askedBy = player;
                askedCatalog = catalog;
                askedSlot = slot;
                askedEpoch = epoch;
            }
            // Returns to the original loop body, which runs its own tests on this recipe.
            return true;
        }
        return false;
    }

    /// <summary>
    /// Looks for patches from other assemblies on the requirement check and on the methods it may
    /// consult. Any such patch could make a remembered failure wrong, so one foreign patch turns
    /// off failure memory for the whole process.
    /// </summary>
    static bool RequirementHooksKnown()
    {
        if (requirementHooksKnown.HasValue) return requirementHooksKnown.Value;

        List<string> active = (from method in (MethodBase[])[
                AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements), [typeof(Recipe), typeof(bool), typeof(int), typeof(int)]),
                AccessTools.Method(typeof(Player), nameof(Player.HaveRequirementItems)),
                AccessTools.Method(typeof(Player), nameof(Player.KnowStationLevel)),
                AccessTools.Method(typeof(Player), "GetCurrentCraftingStation"),
                AccessTools.Method(typeof(DLCMan), nameof(DLCMan.IsDLCInstalled), [typeof(string)])
            ]
            let info = Harmony.GetPatchInfo(method)
            where info != null
            from patch in info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.Transpilers)
            where !patch.owner.StartsWith("test-client")
            select patch.PatchMethod.DeclaringType?.FullName
            into type where !KnownRequirementHooks.Contains(type) select type)
            .Distinct().ToList();
        // True only when no untolerated patch type was found; the reason string names every such
        // type once.
        requirementHooksKnown = active.Count == 0;
        DisabledFeatures.Set(UnmetFeature,
            active.Count == 0 ? null : "the recipe requirement check is also hooked by " + string.Join(", ", active));
        return requirementHooksKnown.Value;
    }

    /// <summary>
    /// Same role as NextRecipe for the piece loop, without failure memory. It returns true on a
    /// prefab with no Piece component or whose piece name is not in the knowledge set.
    /// </summary>
    static bool NextPiece(ref List<GameObject>.Enumerator items, Player player)
    {
        if (!EveryCheck && !ReferenceEquals(player, Collector)) return items.MoveNext();
        HashSet<string> knowledge = KnownRecipes(player);
        List<GameObject> pieces = PieceList(ref items);
        // One slot table per piece list inside the catalog, grown but never shrunk to the list's
        // length.
        PieceCatalog table = ForKnowledge(knowledge).Tables.GetValue(pieces, _ => new());
        if (table.Slots.Length < pieces.Count) Array.Resize(ref table.Slots, pieces.Count);
        int knowledgeVersion = SetVersion(knowledge);
        int index = PieceIndex(ref items);
        while (items.MoveNext())
        {
            ref PieceSlot slot = ref table.Slots[index++];
            GameObject current = items.Current;
            // Reloads the component when the slot now holds a different prefab, or when the cached
            // component is missing or destroyed.
            if (!ReferenceEquals(slot.Prefab, current) || slot.Component is null ||
                NativePointer(slot.Component) == IntPtr.Zero)
            {
                slot.Prefab = current;
                slot.Component = current.GetComponent<Piece>();
            }
            if (slot.Component is null ||
                !slot.Membership.IsKnown(slot.Component.m_name, knowledge, knowledgeVersion)) return true;
        }
        return false;
    }

    /// <summary>
    /// Rewrites each matching MoveNext call into a call to NextRecipe or NextPiece, placing the
    /// player argument just before it. The enumerator address already on the stack becomes the ref
    /// argument. Branch labels move onto the inserted load so jumps to the loop test still push the
    /// player. Anything other than exactly one call of each kind throws, so the patch fails rather
    /// than redirecting the wrong loop.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo recipe = AccessTools.Method(typeof(List<Recipe>.Enumerator), nameof(List<Recipe>.Enumerator.MoveNext));
        MethodInfo piece = AccessTools.Method(typeof(List<GameObject>.Enumerator), nameof(List<GameObject>.Enumerator.MoveNext));
        int recipeLoops = 0, pieceLoops = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            bool isRecipe = instruction.Calls(recipe);
            if (isRecipe || instruction.Calls(piece))
            {
                if (isRecipe) recipeLoops++;
                else pieceLoops++;
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(HarvestDiscovery), isRecipe ? nameof(NextRecipe) : nameof(NextPiece));
            }
            yield return instruction;
        }
        if (recipeLoops != 1 || pieceLoops != 1)
            throw new InvalidOperationException("The recipe discovery iterators changed.");
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), [typeof(Recipe), typeof(bool), typeof(int), typeof(int)])]
    static class Requirements
    {
        /// <summary>
        /// Runs after the other postfixes so the result it stores is the final one.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance, Recipe recipe, bool discover, int qualityLevel, int amount, bool __result)
        {
            // Stores only a failed discovery test with quality level 0 and amount 1, and only for
            // the recipe and player that NextRecipe just handed out.
            if (__result || !discover || qualityLevel != 0 || amount != 1 ||
                !ReferenceEquals(recipe, asked) || !ReferenceEquals(__instance, askedBy)) return;
            // Cleared so one hand-off stores at most one failure.
            asked = null;
            (askedCatalog!.Unmet[askedSlot] ??= new()).Record(recipe, askedEpoch);
        }
    }

    /// <summary>
    /// Per-knowledge-set cache: recipe membership and failure snapshots indexed by list slot, piece
    /// tables keyed by list, and an epoch counter.
    /// </summary>
    sealed class Catalog
    {
        HashSet<string>? material;
        Dictionary<string, int>? stations;
        int materialVersion, stationsVersion, epoch;
        bool atStation;

        /// <summary>
        /// Increments the epoch whenever the known-material set or known-station map is swapped or
        /// mutated, or whenever the player moves onto or off a crafting station. Snapshots from an
        /// older epoch then stop matching.
        /// </summary>
        internal int Epoch(Player player)
        {
            HashSet<string> material = KnownMaterial(player);
            Dictionary<string, int> stations = KnownStations(player);
            bool atStation = player.GetCurrentCraftingStation() != null;
            if (!ReferenceEquals(this.material, material) || materialVersion != SetVersion(material) ||
                !ReferenceEquals(this.stations, stations) || stationsVersion != MapVersion(stations) ||
                this.atStation != atStation)
            {
                this.material = material;
                materialVersion = SetVersion(material);
                this.stations = stations;
                stationsVersion = MapVersion(stations);
                this.atStation = atStation;
                epoch++;
            }
            return epoch;
        }

        internal Membership[] Recipes = [];
        internal Unmet?[] Unmet = [];
        internal readonly ConditionalWeakTable<List<GameObject>, PieceCatalog> Tables = new();
    }

    sealed class PieceCatalog
    {
        internal PieceSlot[] Slots = [];
    }

    struct PieceSlot
    {
        internal GameObject? Prefab;
        internal Piece? Component;
        internal Membership Membership;
    }

    /// <summary>Snapshot of a failed recipe's inputs; it is reused only while every input is unchanged.</summary>
    sealed class Unmet
    {
        int epoch;
        Recipe? recipe;
        ItemDrop? item;
        ItemDrop.ItemData.SharedData? shared;
        string? dlc, stationName;
        CraftingStation? station;
        bool stationAlive, onlyOne;
        int stationLevel;
        Piece.Requirement[]? resources;
        Piece.Requirement[] requirements = [];
        ItemDrop?[] materials = [];
        bool[] materialsAlive = [];
        bool[] upgraders = [];
        string?[] names = [];
        int[] amounts = [];

        /// <summary>
        /// Copies every input the failed test saw, so Matches can later compare each one by
        /// reference or value. The per-requirement arrays are reused while the requirement count
        /// stays the same.
        /// </summary>
        internal void Record(Recipe current, int currentEpoch)
        {
            epoch = currentEpoch;
            recipe = current;
            item = current.m_item;
            shared = item.m_itemData.m_shared;
            dlc = shared.m_dlc;
            station = current.m_craftingStation;
            stationAlive = HarvestDiscovery.Alive(station);
            stationName = stationAlive ? station!.m_name : null;
            stationLevel = current.m_minStationLevel;
            onlyOne = current.m_requireOnlyOneIngredient;
            resources = current.m_resources;
            // A null resource array counts as zero requirements.
            int count = resources?.Length ?? 0;
            if (requirements.Length != count)
            {
                requirements = new Piece.Requirement[count];
                materials = new ItemDrop[count];
                materialsAlive = new bool[count];
                upgraders = new bool[count];
                names = new string[count];
                amounts = new int[count];
            }
            for (int i = 0; i < count; i++)
            {
                Piece.Requirement? requirement = resources![i];
                requirements[i] = requirement!;
                // Null requirements keep only their null reference; Matches compares that
                // reference and then skips the entry.
                if (requirement == null) continue;
                materials[i] = requirement.m_resItem;
                materialsAlive[i] = HarvestDiscovery.Alive(requirement.m_resItem);
                names[i] = materialsAlive[i] ? requirement.m_resItem.m_itemData?.m_shared?.m_name : null;
                upgraders[i] = requirement.m_upgraderResource;
                amounts[i] = requirement.m_amount;
            }
        }

        /// <summary>Names are compared by reference, so any reassignment invalidates the entry.</summary>
        internal bool Matches(Recipe current, int currentEpoch)
        {
            // Any change in epoch, recipe, item, shared data, DLC string, station identity,
            // liveness or name, minimum level, single-ingredient flag or resource array means the
            // entry does not match.
            if (epoch != currentEpoch || !ReferenceEquals(recipe, current) ||
                !ReferenceEquals(item, current.m_item) || !HarvestDiscovery.Alive(item) ||
                !ReferenceEquals(shared, item!.m_itemData?.m_shared) ||
                !ReferenceEquals(dlc, shared!.m_dlc) ||
                !ReferenceEquals(station, current.m_craftingStation) ||
                stationAlive != HarvestDiscovery.Alive(station) ||
                stationAlive && !ReferenceEquals(stationName, station!.m_name) ||
                stationLevel != current.m_minStationLevel || onlyOne != current.m_requireOnlyOneIngredient ||
                !ReferenceEquals(resources, current.m_resources)) return false;
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement? requirement = resources![i];
                if (!ReferenceEquals(requirement, requirements[i])) return false;
                if (requirement == null) continue;
                ItemDrop? material = requirement.m_resItem;
                // Each requirement matches only when its material, liveness, upgrader flag and
                // amount are unchanged, and, for a live material, its name is the same string
                // reference.
                if (ReferenceEquals(material, materials[i]) &&
                    materialsAlive[i] == HarvestDiscovery.Alive(material) &&
                    upgraders[i] == requirement.m_upgraderResource && amounts[i] == requirement.m_amount &&
                    (!materialsAlive[i] ||
                        ReferenceEquals(names[i], material!.m_itemData?.m_shared?.m_name))) continue;
                return false;
            }
            return true;
        }
    }
}
