/*
 * Stores an inventory helper's per-character favorites, trash marks and locked slots as JSON in
 * the player's custom data, and routes the helper's item checks through this class instead of its
 * own config files. Initialize runs once: it reflects into the helper assembly and installs every
 * Harmony patch. After each spawn or player load, AfterSpawn rebuilds the shared static state
 * (owner, state, playerConfig and the type sets), and every edit ends in Persist. Stackable types
 * are favorited by name, while individual items carry a marker in their own custom data that
 * counts only while it equals the current generation. Locked slots feed the patches on stacking,
 * moving, restocking and border drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

static class PersistentFavorites {
    /// <summary>
    /// Holds the load error message after a failed AfterSpawn; BeforeSpawn and BeforeLoad reset it
    /// to null.
    /// </summary>
    internal static string Problem { get; private set; }
    static readonly Color LockedColor = new(0.7f, 0.35f, 1f);
    /// <summary>
    /// Cells locked on the owner's inventory. Locking a cell also favorites it, unfavoriting it
    /// drops the lock, and LoadLocks discards saved locks whose cell is no longer favorited, so
    /// this set stays inside the favorited slots.
    /// </summary>
    static HashSet<Vector2i> lockedSlots = new();
    /// <summary>
    /// Reads the GUI's dragged object so LockClick can ignore clicks while an item is being
    /// dragged.
    /// </summary>
    static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    /// <summary>
    /// Shared between HideLockedStacks and ShowLockedStacks; it holds each removed item with its
    /// former list index, in descending index order.
    /// </summary>
    static readonly List<(int, ItemDrop.ItemData)> hidden = new();
    /// <summary>
    /// Rebuilt on every border update: the border images of locked cells, which SlotColor paints
    /// with LockedColor.
    /// </summary>
    static readonly HashSet<Graphic> lockedBorders = new();
    /// <summary>
    /// Caches the border child Image found under each cell's queued image; weak keys let destroyed
    /// cells drop out.
    /// </summary>
    static readonly ConditionalWeakTable<Image, Image> borderOf = new();
    /// <summary>
    /// Padlocks active after the last border update; FindLockedBorders fills nextPadlocks, toggles
    /// only the difference, then swaps the two sets.
    /// </summary>
    static HashSet<GameObject> shownPadlocks = new();
    static HashSet<GameObject> nextPadlocks = new();
    /// <summary>
    /// Delegate to the inventory's Changed(bool, bool), called with false, false to make the GUI
    /// redraw after favorites change.
    /// </summary>
    static readonly Action<Inventory, bool, bool> InventoryChanged = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
        AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));
    /// <summary>
    /// Maps a grid button to its cell; LockClick treats a result of (-1, -1) as not a cell.
    /// </summary>
    static readonly Func<InventoryGrid, GameObject, Vector2i> ButtonPosition = AccessTools.MethodDelegate<Func<InventoryGrid, GameObject, Vector2i>>(
        AccessTools.Method(typeof(InventoryGrid), "GetButtonPos"));

    /// <summary>
    /// Installs the lock patches. Each helper member it needs is checked or fetched with
    /// throwOnError, so a changed helper fails here instead of being patched wrongly.
    /// </summary>
    static void InitializeLocks(IntegrationPatches harmony, Assembly assembly) {
        harmony.Patch(AccessTools.Method(userConfig, "ToggleSlotFavoriting"), postfix: Patch("SlotFavoriteToggled"));
        // Both stack searches run with locked items taken out of the list. The prefix runs first,
        // and the finalizer puts the items back even if the search throws.
        foreach (var name in new[] { "FindFreeStackItem", "FindFreeStackSpace" })
            harmony.Patch(AccessTools.Method(typeof(Inventory), name),
                new HarmonyMethod(typeof(PersistentFavorites), nameof(HideLockedStacks)) { priority = Priority.First },
                finalizer: Patch("ShowLockedStacks"));
        // The MoveAll prefix and finalizer bracket the movingAll flag, so KeepMoveAllOutOfLocks
        // blocks locked cells only during a move-all.
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveAll)), Patch("StartMoveAll"),
            finalizer: Patch("EndMoveAll"));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] {
                typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
            }), Patch("KeepMoveAllOutOfLocks"));
        // A restock check that still returns true is turned to false when the item sits in a
        // locked cell.
        var ShouldRestockItem = AccessTools.Method(assembly.GetType("QuickStackStore.RestockModule", throwOnError: true),
            "ShouldRestockItem") ?? throw new MissingMemberException("Quick Stack restocking changed.");
        harmony.Patch(ShouldRestockItem, postfix: Patch("SkipLockedRestock"));
        var UpdateGui = AccessTools.Method(assembly.GetType("QuickStackStore.BorderRenderer", throwOnError: true), "UpdateGui");
        // slotColor is the config field that LockedBorderColors searches for in the border drawing
        // code.
        slotColor = AccessTools.Field(assembly.GetType("QuickStackStore.QSSConfig+FavoriteConfig", throwOnError: true),
            "BorderColorFavoritedSlot") ?? throw new MissingMemberException("Quick Stack favorite borders changed.");
        // The prefix gathers locked borders before the body runs, and the transpiler makes the
        // body's slot colour lookup consult them.
        harmony.Patch(UpdateGui, prefix: Patch("FindLockedBorders"),
            transpiler: Patch("LockedBorderColors"));
    }
    static void LoadLocks(int[][] saved) {
        // Keeps only saved locks whose cell is still a favorited slot. For example, with saved
        // {[1,0],[2,0]} and favorited slots {(1,0)}, only (1,0) stays locked.
        var config = (HashSet<Vector2i>)slots.GetValue(playerConfig);
        lockedSlots = new(saved.Select(x => new Vector2i(x[0], x[1])).Where(config.Contains));
    }
    /// <summary>
    /// Locks apply only to the current owner's inventory, compared by reference, and only while
    /// favorites are active. The Count check skips the lookup when nothing is locked.
    /// </summary>
    internal static bool Locked(Inventory inventory, Vector2i position)
        => Active && lockedSlots.Count > 0 && ReferenceEquals(inventory, owner.GetInventory()) && lockedSlots.Contains(position);
    /// <summary>
    /// Counts locked cells in the first rows rows that fall inside the grid width, are empty, and
    /// are not reported by RecallRecovery.Reserves. Other inventories and the inactive state count
    /// as zero.
    /// </summary>
    internal static int EmptyLockedCells(Inventory inventory, int rows) {
        if (!Active || lockedSlots.Count == 0 || !ReferenceEquals(inventory, owner.GetInventory())) return 0;
        var count = 0;
        foreach (var position in lockedSlots)
            if (position.y < rows && position.x < inventory.GetWidth() && inventory.GetItemAt(position.x, position.y) is null
                && !RecallRecovery.Reserves(inventory, position)) {
                ++count;
            }
        return count;
    }
    /// <summary>
    /// Handles Ctrl+Alt clicks on the player grid as lock toggles. It returns true when the click
    /// was consumed, with result set to false, and false to let the normal click go on.
    /// </summary>
    static bool LockClick(InventoryGui gui, InventoryGrid grid, UIInputHandler element, ref bool result) {
        if (!ReferenceEquals(grid, gui.m_playerGrid) || Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting()
            || DragGo(gui) != null || (!ZInput.GetKey(KeyCode.LeftControl) && !ZInput.GetKey(KeyCode.RightControl)) ||
            (!ZInput.GetKey(KeyCode.LeftAlt) && !ZInput.GetKey(KeyCode.RightAlt))) return false;
        var position = ButtonPosition(grid, element.gameObject);
        if (position == new Vector2i(-1, -1)) return false;
        // From here the click is consumed even while inactive, so a lock click never falls through
        // to a normal click.
        result = false;
        if (!Active) return true;
        var config = (HashSet<Vector2i>)slots.GetValue(playerConfig);
        // Removing an existing lock leaves the slot favorited. Adding a lock also favorites the
        // slot, which keeps lockedSlots inside the favorited slots.
        if (!lockedSlots.Remove(position)) {
            lockedSlots.Add(position);
            config.Add(position);
        }
        Persist();
        return true;
    }
    /// <summary>
    /// Postfix on slot favoriting: once a slot is no longer favorited, its lock is dropped and
    /// saved as well.
    /// </summary>
    static void SlotFavoriteToggled(object __instance, Vector2i __0) {
        if (CanEdit(__instance) && !((HashSet<Vector2i>)slots.GetValue(playerConfig)).Contains(__0) && lockedSlots.Remove(__0)) Persist();
    }
    /// <summary>
    /// Removes items in locked cells from the inventory list so the game's stack search cannot pick
    /// them. Walking backwards keeps the remaining indices valid. The early return on a non-empty
    /// hidden list stops a nested call from hiding twice, and __state tells the finalizer whether
    /// this call did the hiding.
    /// </summary>
    static void HideLockedStacks(Inventory __instance, List<ItemDrop.ItemData> ___m_inventory, out bool __state) {
        __state = false;
        if (hidden.Count > 0 || !Active || lockedSlots.Count == 0 || !ReferenceEquals(__instance, owner.GetInventory())) return;
        for (var i = ___m_inventory.Count - 1; i >= 0; --i)
            if (lockedSlots.Contains(___m_inventory[i].m_gridPos)) {
                hidden.Add((i, ___m_inventory[i]));
                ___m_inventory.RemoveAt(i);
            }
        __state = hidden.Count > 0;
    }
    static void ShowLockedStacks(List<ItemDrop.ItemData> ___m_inventory, bool __state) {
        if (!__state) return;
        // Reinserts from the smallest saved index upward, so every item lands at its old index.
        // With items hidden from indices 3 and then 1, inserting 1 first and then 3 restores both.
        for (var i = hidden.Count - 1; i >= 0; --i) ___m_inventory.Insert(hidden[i].Item1, hidden[i].Item2);
        hidden.Clear();
    }
    static bool movingAll;
    static void StartMoveAll() => movingAll = true;
    static void EndMoveAll() => movingAll = false;
    /// <summary>
    /// Prefix on AddItem with a target cell: during MoveAll, a locked target cell reports failure
    /// and skips the original.
    /// </summary>
    static bool KeepMoveAllOutOfLocks(Inventory __instance, int x, int y, ref bool __result) {
        if (!movingAll || !Locked(__instance, new Vector2i(x, y))) return true;
        __result = false;
        return false;
    }
    static void SkipLockedRestock(ItemDrop.ItemData __0, ref bool __result) {
        // The null-conditional lets Locked run when there is no owner; then the reference test
        // fails, so nothing is skipped.
        if (__result && Locked(owner?.GetInventory(), __0.m_gridPos)) __result = false;
    }
    static FieldInfo slotColor;
    const string PadlockName = "LockedSlotPadlock";
    const string BorderName = "QuickStackStoreBorderImage";
    static Sprite padlock;
    /// <summary>
    /// Prefix on the helper's border update. The locked border set is cleared on every call, but
    /// padlocks change only for a player's own inventory. Padlocks are collected only for the owner
    /// while active, so when that stops they are all hidden.
    /// </summary>
    static void FindLockedBorders(Player __0, Inventory __1, List<InventoryElement> __2) {
        lockedBorders.Clear();
        if (__0 == null || !ReferenceEquals(__1, __0.GetInventory())) return;
        nextPadlocks.Clear();
        if (Active && lockedSlots.Count > 0 && ReferenceEquals(__0, owner) && ReferenceEquals(__1, owner.GetInventory()))
            FindLockedCells(__1, __2);
        foreach (var padlock in shownPadlocks)
            if (padlock != null && !nextPadlocks.Contains(padlock)) padlock.SetActive(false);
        foreach (var padlock in nextPadlocks)
            if (!shownPadlocks.Contains(padlock)) padlock.SetActive(true);
        (shownPadlocks, nextPadlocks) = (nextPadlocks, shownPadlocks);
    }
    static void FindLockedCells(Inventory inventory, List<InventoryElement> elements) {
        var width = inventory.GetWidth();
        foreach (var position in lockedSlots) {
            // Cells are laid out row by row, so index is y times width plus x. With width 8, cell
            // (3, 2) is element 19.
            var index = position.y * width + position.x;
            if (position.x < 0 || position.x >= width || index < 0 || index >= elements.Count) continue;
            nextPadlocks.Add(Padlock(elements[index]));
            // A cell whose border child does not exist yet is skipped without caching, so it is
            // looked up again on the next update. Its padlock has already been added.
            if (!borderOf.TryGetValue(elements[index].m_queued, out var border)) {
                var child = elements[index].m_queued.transform.Find(BorderName);
                if (child == null) continue;
                border = child.GetComponent<Image>();
                borderOf.Add(elements[index].m_queued, border);
            }
            // The implicit Unity bool skips border images that have been destroyed.
            if (border) lockedBorders.Add(border);
        }
    }
    /// <summary>
    /// Returns the cell's padlock object, creating it inactive on first use; FindLockedBorders
    /// controls whether it is shown.
    /// </summary>
    static GameObject Padlock(InventoryElement element) {
        var existing = element.transform.Find(PadlockName);
        if (existing) return existing.gameObject;
        var gameObject = new GameObject(PadlockName, typeof(RectTransform), typeof(Image));
        gameObject.SetActive(false);
        var rect = (RectTransform)gameObject.transform;
        rect.SetParent(element.transform, false);
        // Anchored at the top-left corner. It moves further down when the cell's binding text is
        // showing, so the two do not overlap.
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        var binding = element.transform.Find("binding")?.GetComponent<TMPro.TMP_Text>();
        rect.anchoredPosition = new Vector2(3f, binding && binding.enabled ? -19f : -3f);
        rect.sizeDelta = new Vector2(12f, 14f);
        var image = gameObject.GetComponent<Image>();
        // All padlocks share one sprite, drawn on first use and cached in the padlock field.
        image.sprite = padlock ? padlock : (padlock = DrawPadlock());
        // Turning off raycasts keeps the overlay from taking clicks meant for the cell.
        image.raycastTarget = false;
        return gameObject;
    }
    static Sprite DrawPadlock() {
        // Signed distance to a rounded box: negative inside, zero on the edge, positive outside.
        // The box is given by its center, half size and corner radius.
        float Box(Vector2 z, Vector2 center, Vector2 half, float radius) {
            var q = new Vector2(Mathf.Abs(z.x - center.x), Mathf.Abs(z.y - center.y)) - half + new Vector2(radius, radius);
            return new Vector2(Mathf.Max(q.x, 0f), Mathf.Max(q.y, 0f)).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - radius;
        }
        var texture = new Texture2D(48, 56, TextureFormat.RGBA32, true) { name = PadlockName, wrapMode = TextureWrapMode.Clamp };
        var lit = new Color(0.78f, 0.78f, 0.78f);
        var shadow = new Color(0.08f, 0.08f, 0.08f);
        var pixels = new Color[48 * 56];
        for (var y = 0; y < 56; ++y)
            for (var x = 0; x < 48; ++x) {
                // Every pixel maps to a point in a 12 by 14 unit space, four pixels per unit,
                // sampled at the pixel center. This matches the 12 by 14 sizeDelta set in Padlock.
                var point = new Vector2((x + 0.5f) / 4f, (y + 0.5f) / 4f);
                var hole = point - new Vector2(6f, 8.2f);
                // The shackle is a ring of radius 3.2 and half-thickness 0.8. Taking the max with
                // -hole.y keeps only the part at or above the ring's center.
                var padlock = Mathf.Max(Mathf.Abs(hole.magnitude - 3.2f) - 0.8f, -hole.y);
                padlock = Mathf.Min(padlock, Mathf.Min(
                    Box(point, new(2.8f, 7.6f), new(0.8f, 0.7f), 0f),
                    Box(point, new(9.2f, 7.6f), new(0.8f, 0.7f), 0f)));
                // The rounded body joins the shackle and its two small foot boxes into one shape.
                var body = Mathf.Min(Box(point, new(6f, 4.6f), new(5f, 3.6f), 1.2f), padlock);
                var keyhole = Mathf.Min((point - new Vector2(6f, 5.2f)).magnitude - 1.1f,
                    Box(point, new(6f, 3.6f), new(0.45f, 1.3f), 0f));
                // mask covers the body with the keyhole cut out, and max with the negated keyhole
                // subtracts it. Scaling by 4 turns units into pixels, so edges fade over about one
                // pixel.
                var mask = Mathf.Clamp01(0.5f - Mathf.Max(body, -keyhole) * 4f);
                // fill is the same body grown by 0.7 units. The ring between fill and mask becomes
                // a dark outline, which also shows through the keyhole.
                var fill = Mathf.Clamp01(0.5f - (body - 0.7f) * 4f);
                var color = Color.Lerp(shadow, lit, fill > 0f ? mask / fill : 0f);
                // Where mask is zero (the outline and the keyhole), alpha is lowered to 0.85 of
                // fill.
                color.a = fill * (mask > 0f ? 1f : 0.85f);
                pixels[y * 48 + x] = color;
            }
        texture.SetPixels(pixels);
        // Builds mipmaps and then frees the CPU copy of the pixels, since the texture is never
        // written again.
        texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
        return Sprite.Create(texture, new Rect(0f, 0f, 48f, 56f), new Vector2(0.5f, 0.5f), 100f);
    }
    /// <summary>
    /// Called from the rewritten border code with the border being drawn and the helper's colour
    /// entry. The Count test skips the hash lookup when nothing is locked.
    /// </summary>
    static Color SlotColor(Graphic border, ConfigEntry<Color> color)
        => lockedBorders.Count > 0 && lockedBorders.Contains(border) ? LockedColor : color.Value;
    /// <summary>
    /// Rewrites the single load-local, load-colour-field, get-Value sequence into load-local, dup,
    /// load-field, call SlotColor. The stack keeps its shape: one border and one Color, as before.
    /// Labels move to the inserted dup so jumps still land at the start of the sequence. Any other
    /// shape, or a match count other than one, throws.
    /// </summary>
    static IEnumerable<CodeInstruction> LockedBorderColors(IEnumerable<CodeInstruction> instructions) {
        var code = instructions.ToList();
        var Value = AccessTools.PropertyGetter(typeof(ConfigEntry<Color>), "Value");
        var SlotColor = AccessTools.Method(typeof(PersistentFavorites), nameof(PersistentFavorites.SlotColor));
        var replaced = 0;
        for (var i = 1; i + 1 < code.Count; ++i) {
            if (code[i].opcode != OpCodes.Ldsfld || !Equals(code[i].operand, slotColor)) continue;
            if (!code[i - 1].IsLdloc() || !code[i + 1].Calls(Value)) throw new InvalidOperationException("Quick Stack favorite borders changed.");
            var dup = new CodeInstruction(OpCodes.Dup);
            dup.labels.AddRange(code[i].labels);
            code[i].labels.Clear();
            // After inserting, i points at the field load again, so code[i + 1] is the Value
            // getter that gets replaced.
            code.Insert(i++, dup);
            code[i + 1].opcode = OpCodes.Call;
            code[i + 1].operand = SlotColor;
            ++replaced;
        }
        if (replaced != 1) throw new InvalidOperationException("Quick Stack favorite borders changed.");
        return code;
    }
    static Type userConfig;
    static FieldInfo itemNames;
    static FieldInfo slots;
    static FieldInfo trashNames;
    static FieldInfo configPath;
    static MethodInfo getPlayerConfig;
    static MethodInfo consideredTrash;
    static MethodInfo literalTrash;
    static object playerConfig;
    static ManualLogSource logger;
    static Player owner;
    static FavoriteState state;
    static HashSet<string> resolvedTypes;
    static HashSet<string> inheritedTypes;
    static string itemKey;
    static bool spawning;
    static Func<InventoryGrid, bool> ignoreClick;
    static Func<InventoryGrid, Vector2i, bool, bool> handleClick;
    static AccessTools.FieldRef<ConfigEntry<Color>> favoriteColor;
    static Func<Image, Image> createBorder;
    static MethodInfo resetCommand;
    static object trashConfig;
    static Func<ItemDrop.ItemData.SharedData, bool> trashCheck;
    /// <summary>
    /// Returns silently when the helper plugin is not loaded. Otherwise every missing member
    /// throws, which aborts setup before any partial patching of that member.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
        if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out var quickStack)) return;
        logger = log;
        var assembly = quickStack.Instance.GetType().Assembly;
        userConfig = assembly.GetType("QuickStackStore.UserConfig", throwOnError: true);
        itemNames = AccessTools.Field(userConfig, "favoritedItems");
        slots = AccessTools.Field(userConfig, "favoritedSlots");
        trashNames = AccessTools.Field(userConfig, "trashFlaggedItems");
        configPath = AccessTools.Field(userConfig, "_configPath");
        getPlayerConfig = AccessTools.Method(userConfig, "GetPlayerConfig");
        consideredTrash = AccessTools.Method(userConfig, "IsItemNameConsideredTrashFlagged");
        literalTrash = AccessTools.Method(userConfig, "IsItemNameLiterallyTrashFlagged");
        if (itemNames == null || slots == null || trashNames == null || configPath == null || getPlayerConfig == null || consideredTrash == null
            || literalTrash == null) throw new MissingMemberException("Quick Stack favorite storage changed.");
        // Each helper method that takes SharedData is replaced by a static method of this class
        // taking (config, ItemData). The instance receiver becomes the first argument, and
        // ItemChecks turns the m_shared load into a no-op so the whole item is passed.
        foreach (var (source, replacement) in new (string, string)[] {
            ("IsItemNameFavorited", "IsItemFavorite"),
            ("IsItemNameConsideredTrashFlagged", "IsTrash"),
            ("ToggleItemNameFavoriting", "ToggleFavorite"),
            ("ToggleItemNameTrashFlagging", "ToggleTrash")

        }) replacements.Add(AccessTools.Method(userConfig, source), AccessTools.Method(typeof(PersistentFavorites), replacement));
        // The numbers give how many replaceable calls each method must contain; ItemChecks throws
        // if the count differs.
        foreach (var (type, name, calls) in new (string, string, int)[] {
            ("UserConfig", "IsItemNameOrSlotFavorited", 1),
            ("InventoryGridButtonHandlingPatches", "HandleClickInternal", 1),
            ("BorderRenderer", "UpdateGui", 2),
            ("TooltipRenderer", "GetTooltip", 2),
            ("SortModule", "ShouldSortItem", 1),
            ("SortModule", "GetAllowedSlots", 1),
            ("TrashModule", "QuickTrash", 1),
            ("TrashModule+TrashItemsPatches", "UpdateItemDrag_Postfix", 3),
            ("TrashModule+TrashItemPlayerPatches", "ShouldAutoPickup", 1),
        }) {
            var method = AccessTools.Method(assembly.GetType("QuickStackStore." + type, throwOnError: true), name);
            expectedCalls.Add(method, calls);
            harmony.Patch(method, transpiler: Patch(nameof(ItemChecks)));
        }
        // Load is skipped and replaced by emptying the sets, and Save is skipped and replaced by
        // Persist. So the helper's own files are never read or written here; the sets are filled
        // only from the player's data.
        harmony.Patch(AccessTools.Method(userConfig, "Load"), Patch(nameof(EmptyConfig)));
        harmony.Patch(AccessTools.Method(userConfig, "Save"), Patch(nameof(SaveConfig)));
        // Slot toggles and both reset paths run only while favorites are active and, where the
        // check uses it, only for the current player's config.
        harmony.Patch(AccessTools.Method(userConfig, "ToggleSlotFavoriting"), Patch(nameof(CanEdit)));
        harmony.Patch(AccessTools.Method(userConfig, "ResetAllFavoriting"), Patch(nameof(ResetFavorites)));
        var requestReset = AccessTools.Method(assembly.GetType("QuickStackStore.QSSConfig", throwOnError: true),
            "ResetAllFavoritingData_SettingChanged");
        harmony.Patch(requestReset, Patch(nameof(CanReset)));
        resetCommand = requestReset;
        // AfterSpawn runs last and after the server characters plugin, so it sees the player data
        // in its final form.
        harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.SpawnPlayer)),
            Patch(nameof(BeforeSpawn)), new(typeof(PersistentFavorites), nameof(AfterSpawn)) {
                priority = Priority.Last,
                after = new[] { "org.bepinex.plugins.servercharacters" }
            });
        // Player.Load is bracketed too: the prefix clears state for the local player, and the
        // postfix reloads only when the load is not part of a spawn.
        harmony.Patch(AccessTools.Method(typeof(Player), "Load"), Patch(nameof(BeforeLoad)), Patch(nameof(AfterLoad)));
        harmony.Patch(AccessTools.Method(typeof(Player), "Save"), Patch(nameof(BeforeSave)));
        // StacksWith gets two postfixes. CanStack can veto stacking, and AutoStackJoin, running
        // last, sees the final result.
        var StacksWith = AccessTools.Method(typeof(MagicItemData), "StacksWith");
        harmony.Patch(StacksWith, postfix: Patch(nameof(CanStack)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.FindFreeStackItem)),
            postfix: Patch(nameof(JoinedStack)));
        // The same AddItem overload also gets the lock prefix from InitializeLocks; here it
        // records the target cell's stack before and after.
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] {
                typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
            }), Patch(nameof(BeforeCellJoin)), Patch(nameof(AfterCellJoin)));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.AutoStackItems)),
            new HarmonyMethod(typeof(PersistentFavorites), nameof(StartAutoStack)) { priority = Priority.First },
            finalizer: Patch(nameof(EndAutoStack)));
        harmony.Patch(StacksWith, postfix: new HarmonyMethod(typeof(PersistentFavorites), nameof(AutoStackJoin)) {
            priority = Priority.Last
        });
        var borderColor = AccessTools.Field(assembly.GetType("QuickStackStore.QSSConfig+FavoriteConfig", throwOnError: true),
            "BorderColorFavoritedItem");
        var createImage = AccessTools.Method(assembly.GetType("QuickStackStore.BorderRenderer", throwOnError: true),
            "CreateBorderImage", new[] { typeof(Image) });
        if (borderColor == null || createImage == null) throw new MissingMemberException("Quick Stack favorite borders changed.");
        harmony.Patch(createImage, postfix: Patch(nameof(WidenBorder)));
        favoriteColor = AccessTools.StaticFieldRefAccess<ConfigEntry<Color>>(borderColor);
        createBorder = AccessTools.MethodDelegate<Func<Image, Image>>(createImage);
        // A postfix on every grid update; ContainerBorders itself ignores grids other than the
        // container grid and the socket grids.
        harmony.Patch(AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), postfix: Patch(nameof(ContainerBorders)));
        var buttons = assembly.GetType("QuickStackStore.InventoryGridButtonHandlingPatches", throwOnError: true);
        var ShouldIgnoreClick = AccessTools.Method(buttons, "ShouldIgnoreFavoritingClick");
        var HandleClick = AccessTools.Method(buttons, "HandleClickInternal");
        var ButtonClick = AccessTools.Method(buttons, "HandleClick");
        if (ShouldIgnoreClick == null || HandleClick == null || ButtonClick == null) throw new MissingMemberException("Quick Stack favoriting clicks changed.");
        ignoreClick = AccessTools.MethodDelegate<Func<InventoryGrid, bool>>(ShouldIgnoreClick);
        handleClick = AccessTools.MethodDelegate<Func<InventoryGrid, Vector2i, bool, bool>>(HandleClick);
        harmony.Patch(ButtonClick, prefix: Patch(nameof(ContainerClick)));
        InitializeLocks(harmony, assembly);
        log.LogInfo("Quick Stack's borders are one pixel wider, and favorites show and can be set in open containers too.");
    }
    static HarmonyMethod Patch(string name) => new(typeof(PersistentFavorites), name);
    /// <summary>
    /// The helper keeps favorites and trash as sets of item names on its config object; these read
    /// them by reflection.
    /// </summary>
    static HashSet<string> Names(object config) => (HashSet<string>)itemNames.GetValue(config);
    static HashSet<string> TrashNames(object config) => (HashSet<string>)trashNames.GetValue(config);
    /// <summary>
    /// Favorites are active only when the loaded state belongs to the current local player.
    /// </summary>
    static bool Active => owner != null && owner == Player.m_localPlayer && state != null;
    static bool CanEdit(object __instance) => Active && __instance == playerConfig;
    static bool CanReset() => Active;
    /// <summary>
    /// Used as a skipping prefix on the helper's Load and also called directly. It installs fresh
    /// empty sets and returns false so the original Load never runs.
    /// </summary>
    static bool EmptyConfig(object __instance) {
        itemNames.SetValue(__instance, new HashSet<string>());
        slots.SetValue(__instance, new HashSet<Vector2i>());
        trashNames.SetValue(__instance, new HashSet<string>());
        return false;
    }
    /// <summary>
    /// Clears everything before a spawn so the previous character's data cannot be edited or saved
    /// in between; spawning makes AfterLoad defer to AfterSpawn.
    /// </summary>
    static void BeforeSpawn() {
        spawning = true;
        owner = null;
        state = null;
        playerConfig = null;
        Problem = null;
    }
    static void BeforeLoad(Player __instance) {
        if (ReferenceEquals(__instance, Player.m_localPlayer)) {
            owner = null;
            state = null;
            playerConfig = null;
            Problem = null;
        }
    }
    static void AfterLoad(Player __instance) {
        if (!spawning && ReferenceEquals(__instance, Player.m_localPlayer)) AfterSpawn();
    }
    /// <summary>
    /// Rebuilds all state for the local player. On any failure, owner and state are cleared so
    /// Active stays false and the error is kept in Problem. While inactive, IsItemFavorite calls
    /// every item a favorite, so IsTrash calls nothing trash.
    /// </summary>
    static void AfterSpawn() {
        spawning = false;
        var player = Player.m_localPlayer;
        if (player == null) return;
        try {
            playerConfig = getPlayerConfig.Invoke(null, new object[] { player.GetPlayerID() });
            EmptyConfig(playerConfig);
            // Markers are per character: the key ends with the player ID in invariant digits.
            itemKey = ItemKeyPrefix + player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            if (player.m_customData.TryGetValue(StateKey, out var stored))
                state = JsonConvert.DeserializeObject<FavoriteState>(stored, jsonSettings);
            else {
                // With no stored state, the helper's old preference file is read once. Its
                // favorites become both type favorites and inherited types, so individual items of
                // those types start out favorited.
                var old = QuickStackPreferences.Read((string)configPath.GetValue(playerConfig));
                state = new FavoriteState {
                    ItemTypes = old.Favorites,
                    Slots = old.Slots,
                    TrashTypes = old.Trash,
                    InheritedTypes = old.Favorites
                };
            }
            // Every array and entry is checked before use, so partial or malformed JSON never
            // reaches the live sets.
            if (state == null || state.Version != 1 || state.EquipmentGeneration < 0 || state.ItemTypes == null || state.TrashTypes == null
                || state.ResolvedTypes == null || state.Slots == null || state.Slots.Any(x => x == null || x.Length != 2)
                || state.InheritedTypes == null || state.InheritedTypes.Any(x => x == null) || state.LockedSlots == null
                || state.LockedSlots.Any(x => x == null || x.Length != 2) || state.ItemTypes.Any(x => x == null)
                || state.TrashTypes.Any(x => x == null) || state.ResolvedTypes.Any(x => x == null))
                throw new InvalidDataException("Invalid saved favorites; the original data has been left intact.");
            itemNames.SetValue(playerConfig, new HashSet<string>(state.ItemTypes));
            slots.SetValue(playerConfig, new HashSet<Vector2i>(state.Slots.Select(x => new Vector2i(x[0], x[1]))));
            trashNames.SetValue(playerConfig, new HashSet<string>(state.TrashTypes));
            resolvedTypes = new(state.ResolvedTypes);
            inheritedTypes = new(state.InheritedTypes);
            LoadLocks(state.LockedSlots);
            // owner is set before migration and Persist, because both need Active and the owner's
            // custom data.
            owner = player;
            foreach (var item in player.GetInventory().GetAllItems()) if (!Individual(item)) Migrate(item);
            Persist();
            InventoryChanged(player.GetInventory(), false, false);
            // Calls the helper's reset-setting handler with two null arguments; CanReset lets it
            // through now that favorites are active.
            resetCommand.Invoke(null, new object[2]);
        } catch (Exception error) {
            owner = null;
            state = null;
            Problem = "Favorites could not load: " + error.GetBaseException().Message;
            logger.LogError(Problem);
        }
    }
    /// <summary>
    /// The generation as invariant text: a marker counts only while its value equals this string,
    /// so a reset that bumps the generation unmarks every item at once.
    /// </summary>
    static string Generation => state.EquipmentGeneration.ToString(CultureInfo.InvariantCulture);
    internal static bool IsMarker(string key) => key.StartsWith(ItemKeyPrefix, StringComparison.Ordinal);
    /// <summary>
    /// Ammo is never treated as equipment, even when equipable.
    /// </summary>
    static bool Equipment(ItemDrop.ItemData item)
        => item.m_shared.m_itemType is not ItemDrop.ItemData.ItemType.Ammo and not ItemDrop.ItemData.ItemType.AmmoNonEquipable
        && item.IsEquipable();
    /// <summary>
    /// Decides between per-item marks and per-type names. Wishbones follow
    /// BossRewardStacks.Modified; other equipment is individual when its game stack limit is at
    /// most one; anything else is individual if it has magic effects or carries any favorite
    /// marker.
    /// </summary>
    static bool Individual(ItemDrop.ItemData item) {
        if (BossRewardStacks.IsWishbone(item)) return BossRewardStacks.Modified(item, item.GetMagicItem());
        if (Equipment(item)) return BossRewardStacks.GameStackLimit(item.m_shared) <= 1;
        return item.GetMagicItem()?.Effects?.Count > 0 || item.m_customData.Keys.Any(IsMarker);
    }
    static void Migrate(ItemDrop.ItemData item) {
        // A stackable item holding this player's current marker promotes its type to a type
        // favorite, once per type: a false from resolvedTypes.Add, for a type already resolved,
        // stops it. The type also leaves the trash names.
        if (!item.m_customData.TryGetValue(itemKey, out var seen) || seen != Generation || !resolvedTypes.Add(item.m_shared.m_name)) return;
        TrashNames(playerConfig).Remove(item.m_shared.m_name);
        Names(playerConfig).Add(item.m_shared.m_name);
        Persist();
    }
    /// <summary>
    /// Marks a stackable equipment type as decided by hand, so markers later found on such items do
    /// not override the choice.
    /// </summary>
    static void Resolve(ItemDrop.ItemData item) { if (Equipment(item) && !Individual(item)) resolvedTypes.Add(item.m_shared.m_name); }
    static void CanStack(ItemDrop.ItemData existing, ItemDrop.ItemData item, ref bool __result) {
        // True when every marker on left appears on right with the same value; CanStack checks
        // both directions.
        bool SameMarkers(ItemDrop.ItemData left, ItemDrop.ItemData right)
            => left.m_customData.Where(pair => IsMarker(pair.Key)).All(pair => right.m_customData.TryGetValue(pair.Key, out var value) && value == pair.Value);
        // Does nothing when the game already refused, when an item is compared with itself, or
        // when neither item has custom data.
        if (!__result || ReferenceEquals(existing, item) || (existing.m_customData.Count == 0 && item.m_customData.Count == 0)) return;
        if (!SameMarkers(existing, item) || !SameMarkers(item, existing)) {
            // Differing markers block stacking only when one side is individual; plain stackables
            // still merge and KeepMarkers combines their markers.
            if (Individual(existing) || Individual(item)) __result = false;
        }
    }
    /// <summary>
    /// Copies each favorite marker from the joined item onto the stack when the stack lacks it or
    /// holds an older generation. For example, a stack at "1" joined with "2" becomes "2", while a
    /// stack at "2" keeps "2" when "1" joins.
    /// </summary>
    internal static void KeepMarkers(ItemDrop.ItemData stack, ItemDrop.ItemData joined) {
        if (stack == null || joined == null || ReferenceEquals(stack, joined)) return;
        foreach (var marker in joined.m_customData)
            if (IsMarker(marker.Key)) {
                if (!stack.m_customData.TryGetValue(marker.Key, out var seen) || Later(marker.Value, seen)) stack.m_customData[marker.Key] = marker.Value;
            }
    }
    static readonly AccessTools.FieldRef<ItemDrop.ItemData> Adding = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(
        AccessTools.Field(typeof(MagicItemData), "_adding"));
    /// <summary>
    /// Postfix on FindFreeStackItem: the found stack takes the markers of the item in
    /// MagicItemData's _adding field.
    /// </summary>
    static void JoinedStack(ItemDrop.ItemData __result) => KeepMarkers(__result, Adding());
    static void BeforeCellJoin(Inventory __instance, int x, int y, out (ItemDrop.ItemData, int) __state) {
        var target = __instance.GetItemAt(x, y);
        // Records the item in the target cell and its count; a count of 0 stands for an empty
        // cell.
        __state = (target, target?.m_stack ?? 0);
    }
    static void AfterCellJoin(ItemDrop.ItemData item, (ItemDrop.ItemData, int) __state) {
        // A grown stack at the target cell means the added item merged into it, so its markers
        // carry over.
        if (__state.Item1 != null && __state.Item1.m_stack > __state.Item2) KeepMarkers(__state.Item1, item);
    }
    static bool autoStacking;
    static void StartAutoStack() => autoStacking = true;
    static void EndAutoStack() => autoStacking = false;
    /// <summary>
    /// Only during AutoStackItems, which the flag brackets, does a positive stack check copy
    /// markers.
    /// </summary>
    static void AutoStackJoin(ItemDrop.ItemData existing, ItemDrop.ItemData item, bool __result) {
        if (__result && autoStacking) KeepMarkers(existing, item);
    }
    /// <summary>
    /// An unparsable value never counts as later; an unparsable stored value is always replaced by
    /// a parsable one.
    /// </summary>
    static bool Later(string value, string than) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
        && (!int.TryParse(than, NumberStyles.Integer, CultureInfo.InvariantCulture, out var current) || v > current);
    /// <summary>
    /// Replaces the helper's favorite check. Any other config, or the inactive state, reports a
    /// favorite. Individual items count when their type is inherited or their marker matches the
    /// generation. Stackable items first migrate any marker and then go by type name.
    /// </summary>
    static bool IsItemFavorite(object config, ItemDrop.ItemData item) {
        if (!Active || config != playerConfig) return true;
        if (Individual(item))
            return inheritedTypes.Contains(item.m_shared.m_name) ||
                (item.m_customData.TryGetValue(itemKey, out var seen) && seen == Generation);
        Migrate(item);
        return Names(config).Contains(item.m_shared.m_name);
    }
    internal static bool IsFavoriteItem(ItemDrop.ItemData item) => IsItemFavorite(playerConfig, item);
    /// <summary>
    /// Favorites are never trash. The helper's trash check is bound as a delegate to the config
    /// object and rebuilt only when the config changes.
    /// </summary>
    static bool IsTrash(object config, ItemDrop.ItemData item) {
        if (IsItemFavorite(config, item)) return false;
        if (config != trashConfig) {
            trashCheck = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, bool>>(consideredTrash, config);
            trashConfig = config;
        }
        return trashCheck(item.m_shared);
    }
    sealed class CellBorders {
        internal InventoryElement[] Elements = Array.Empty<InventoryElement>();
        internal Image[] Borders = Array.Empty<Image>();
    }
    static bool[] favoriteSlots = Array.Empty<bool>();
    static readonly ConditionalWeakTable<InventoryGrid, CellBorders> BorderCells = new();
    /// <summary>
    /// Draws favorite borders on the container grid and on grids that SocketFavorites reports as
    /// showing. Favorites are judged against the player's own config.
    /// </summary>
    static void ContainerBorders(InventoryGrid __instance, Inventory ___m_inventory, List<InventoryElement> ___m_elements) {
        if (InventoryGui.instance == null || (!ReferenceEquals(__instance, GameFields.ContainerGrid(InventoryGui.instance))
            && !SocketFavorites.Showing(__instance)))
            return;
        var width = ___m_inventory.GetWidth();
        // A shared buffer grows to the largest grid seen and is cleared only as far as the current
        // element count.
        if (favoriteSlots.Length < ___m_elements.Count) favoriteSlots = new bool[___m_elements.Count];
        Array.Clear(favoriteSlots, 0, ___m_elements.Count);
        foreach (var item in ___m_inventory.GetAllItems()) {
            var index = item.m_gridPos.y * width + item.m_gridPos.x;
            // Items outside the grid width or the element range are skipped, not wrapped onto
            // another cell.
            if (item.m_gridPos.x >= 0 && item.m_gridPos.x < width && index >= 0 && index < ___m_elements.Count && IsItemFavorite(playerConfig, item))
                favoriteSlots[index] = true;
        }
        var cells = BorderCells.GetOrCreateValue(__instance);
        // The cached borders are rebuilt whenever the element list differs in length or in any
        // element, since grids can recreate their cells.
        var stale = cells.Elements.Length != ___m_elements.Count;
        for (var i = 0; !stale && i < ___m_elements.Count; ++i) stale = !ReferenceEquals(cells.Elements[i], ___m_elements[i]);
        if (stale) {
            cells.Elements = ___m_elements.ToArray();
            cells.Borders = new Image[___m_elements.Count];
            for (var i = 0; i < ___m_elements.Count; ++i) {
                var border = ___m_elements[i].m_queued.transform.Find(BorderName);
                cells.Borders[i] = border == null ? null : border.GetComponent<Image>();
            }
        }
        for (var i = 0; i < ___m_elements.Count; ++i) {
            var favoriteSlot = favoriteSlots[i];
            var image = cells.Borders[i];
            // A border image is created only when a cell first needs it. Existing borders are
            // recoloured and switched on or off, so cells no longer favorited lose their border.
            if (image == null && !favoriteSlot) continue;
            if (image == null) cells.Borders[i] = image = createBorder(___m_elements[i].m_queued);
            image.color = favoriteColor().Value;
            image.enabled = favoriteSlot;
        }
    }
    static void WidenBorder(Image __result) => __result.gameObject.AddComponent<WiderBorder>();
    /// <summary>
    /// Prefix on the helper's click handler. When the third argument is false, the click goes to
    /// LockClick. Otherwise it favorites in open containers or socket grids and leaves other grids
    /// to the original.
    /// </summary>
    static bool ContainerClick(InventoryGrid __0, UIInputHandler __1, bool __2, ref bool __result) {
        var gui = InventoryGui.instance;
        if (gui == null) return true;
        if (!__2) return !LockClick(gui, __0, __1, ref __result);
        var socketsShown = SocketFavorites.Showing(__0);
        if (!socketsShown && (!ReferenceEquals(__0, GameFields.ContainerGrid(gui)) || GameFields.CurrentContainer(gui) == null))
            return true;
        // Clicks the helper would ignore are reported as handled without changing anything.
        if (ignoreClick(gui.m_playerGrid)) {
            __result = true;
            return false;
        }
        var index = ButtonPosition(__0, __1.gameObject);
        var item = __0.GetInventory().GetItemAt(index.x, index.y);
        var individual = item != null && Individual(item);
        if (socketsShown) {
            __result = handleClick(__0, index, true);
            // Individual favorites live on the item, so the grid is told to redraw its borders.
            if (individual) InventoryChanged(__0.GetInventory(), false, false);
            return false;
        }
        // A marker on an individual item in a chest owned by someone else is refused with a
        // message, and the click reports failure.
        if (individual && !GameFields.CurrentContainer(gui).IsOwner()) {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Another player is using this chest. Reopen it after they close it to mark its equipment.");
            __result = false;
            return false;
        }
        __result = handleClick(__0, index, true);
        if (individual) InventoryChanged(__0.GetInventory(), false, false);
        return false;
    }
    /// <summary>
    /// Stackable items toggle by type name, but only when not literally trash-flagged. Toggling
    /// clears any inheritance and resolves the type. Individual items flip their own marker and, if
    /// the type was inherited, drop the type from both inherited and favorite names.
    /// </summary>
    static bool ToggleFavorite(object config, ItemDrop.ItemData item) {
        if (!CanEdit(config)) return false;
        if (!Individual(item)) {
            if ((bool)literalTrash.Invoke(config, new object[] { item.m_shared })) return false;
            inheritedTypes.Remove(item.m_shared.m_name);
            if (!Names(config).Remove(item.m_shared.m_name)) Names(config).Add(item.m_shared.m_name);
            Resolve(item);
        } else {
            var enabled = IsItemFavorite(config, item);
            if (inheritedTypes.Remove(item.m_shared.m_name)) Names(config).Remove(item.m_shared.m_name);
            // The marker is removed or set to the current generation; after this, IsItemFavorite
            // gives the opposite of enabled.
            if (enabled) item.m_customData.Remove(itemKey);
            else item.m_customData[itemKey] = Generation;
            InventoryChanged(owner.GetInventory(), false, false);
        }
        Persist();
        return true;
    }
    static bool ToggleTrash(object config, ItemDrop.ItemData item) {
        // Favorites cannot be marked as trash; otherwise the type name is toggled in the trash
        // set.
        if (!CanEdit(config) || IsItemFavorite(config, item)) return false;
        if (!TrashNames(config).Remove(item.m_shared.m_name)) TrashNames(config).Add(item.m_shared.m_name);
        Resolve(item);
        Persist();
        return true;
    }
    /// <summary>
    /// Prefix on the helper's reset: it bumps the generation so all markers lapse, clears inherited
    /// types and locks, and returns true so the original reset still runs. The checked add throws
    /// instead of wrapping at int.MaxValue.
    /// </summary>
    static bool ResetFavorites(object __instance) {
        if (!CanEdit(__instance)) return false;
        state.EquipmentGeneration = checked(state.EquipmentGeneration + 1);
        inheritedTypes.Clear();
        lockedSlots.Clear();
        return true;
    }
    /// <summary>
    /// Replaces the helper's file save with Persist and always skips the original.
    /// </summary>
    static bool SaveConfig(object __instance) { if (CanEdit(__instance)) Persist(); return false; }
    /// <summary>
    /// Writes favorites into the owner's custom data just before the game saves the player.
    /// </summary>
    static void BeforeSave(Player __instance) { if (Active && ReferenceEquals(__instance, owner)) Persist(); }
    /// <summary>
    /// Serializes every set into state and stores it under StateKey. Sorting by ordinal and by row
    /// then column gives the same JSON for the same sets. Callers check Active or CanEdit first,
    /// because this needs owner, state and playerConfig.
    /// </summary>
    static void Persist() {
        state.ItemTypes = Names(playerConfig).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        state.TrashTypes = TrashNames(playerConfig).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        state.ResolvedTypes = resolvedTypes.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        state.InheritedTypes = inheritedTypes.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        state.Slots = ((HashSet<Vector2i>)slots.GetValue(playerConfig)).OrderBy(x => x.y).ThenBy(x => x.x)
            .Select(x => new[] { x.x, x.y }).ToArray();
        state.LockedSlots = lockedSlots.OrderBy(x => x.y).ThenBy(x => x.x).Select(x => new[] { x.x, x.y }).ToArray();
        owner.m_customData[StateKey] = JsonConvert.SerializeObject(state, jsonSettings);
    }
    /// <summary>
    /// No type names are written or read, so the JSON holds only FavoriteState's plain fields.
    /// </summary>
    static readonly JsonSerializerSettings jsonSettings = new() { TypeNameHandling = TypeNameHandling.None };
    /// <summary>
    /// Saved form: cells are [x, y] pairs. AfterSpawn rejects any version other than 1, a negative
    /// generation and any null array or entry.
    /// </summary>
    sealed class FavoriteState {
        public int EquipmentGeneration;
        public int Version = 1;
        public string[] ItemTypes = Array.Empty<string>();
        public int[][] Slots = Array.Empty<int[]>();
        public string[] TrashTypes = Array.Empty<string>();
        public string[] ResolvedTypes = Array.Empty<string>();
        public string[] InheritedTypes = Array.Empty<string>();
        public int[][] LockedSlots = Array.Empty<int[]>();
    }
    const string StateKey = "valheim.epiclootprogressionfix.favorites";
    const string ItemKeyPrefix = "valheim.epiclootprogressionfix.favorite.";
    static readonly Dictionary<MethodBase, int> expectedCalls = new();
    static readonly Dictionary<MethodInfo, MethodInfo> replacements = new();
    /// <summary>
    /// Rewrites each call to a replaced helper method so it calls this class's static replacement.
    /// The load of m_shared just before the call becomes a no-op, so the item itself is passed. A
    /// call without that load, or a total count different from expectedCalls, throws rather than
    /// patching.
    /// </summary>
    static IEnumerable<CodeInstruction> ItemChecks(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
        var code = instructions.ToList();
        var shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
        var changed = 0;
        for (var i = 1; i < code.Count; ++i) {
            if (code[i].operand is MethodInfo source && replacements.TryGetValue(source, out var replacement)) {
                if (!code[i - 1].LoadsField(shared)) throw new InvalidOperationException("Quick Stack item argument changed: " + __originalMethod);
                code[i - 1].opcode = OpCodes.Nop;
                code[i - 1].operand = null;
                code[i].opcode = OpCodes.Call;
                code[i].operand = replacement;
                ++changed;
            }
        }
        if (changed != expectedCalls[__originalMethod]) throw new InvalidOperationException("Quick Stack favorite call sites changed: " + __originalMethod);
        return code;
    }
}
