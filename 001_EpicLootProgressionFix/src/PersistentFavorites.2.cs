/*
 * Moves Quick Stack's favorite, trash and favorited-slot sets out of its own config handling and
 * into the local player's custom data as JSON. Individual items, such as unstackable equipment,
 * magic items and items already carrying markers, are marked one by one with a per-player
 * custom-data key stamped with a generation number, instead of by item name. Initialize resolves
 * Quick Stack members by reflection, rewrites selected Quick Stack methods so their name-based
 * checks reach this class with the whole item, and hooks spawn, load and save. AfterSpawn rebuilds
 * the sets from saved state and only then sets owner and state, which Active requires before any
 * edit or Persist. Container grids also get favorite borders and favoriting clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Label = System.Reflection.Emit.Label;

namespace EpicLootProgressionFix
{
    /// <summary>Keeps Quick Stack favorite and trash flags in the player's save data.</summary>
    internal static class PersistentFavorites
    {
        /// <summary>
        /// StateKey holds the whole serialized FavoriteState on the player. ItemKeyPrefix plus a
        /// player ID forms the per-item marker key, so markers from different characters on one
        /// item use different keys, and IsMarker still recognizes all of them.
        /// </summary>
        private const string StateKey = "valheim.epiclootprogressionfix.favorites";
        private const string ItemKeyPrefix = "valheim.epiclootprogressionfix.favorite.";
        /// <summary>
        /// Name of the child looked up under each container slot's queued image, so an existing
        /// border is reused instead of another being created on every refresh.
        /// </summary>
        private const string BorderName = "QuickStackStoreBorderImage";
        /// <summary>
        /// Invoked with (false, false) after marker edits, because those edits touch only item
        /// custom data and nothing else reports the inventory as changed.
        /// </summary>
        private static readonly Action<Inventory, bool, bool> InventoryChanged =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));
        /// <summary>
        /// These field refs and the button-position delegate let ContainerBorders and
        /// ContainerClick recognise the container grid and map a clicked button to a grid slot.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGridOf =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGui, Container> ContainerOf =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly Func<InventoryGrid, GameObject, Vector2i> ButtonPosition =
            AccessTools.MethodDelegate<Func<InventoryGrid, GameObject, Vector2i>>(
                AccessTools.Method(typeof(InventoryGrid), "GetButtonPos"));
        /// <summary>
        /// With TypeNameHandling.None, the JSON names no .NET types, and deserialization only
        /// builds FavoriteState.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None };
        /// <summary>
        /// Holds the number of replaced call sites each transpiled Quick Stack method must contain.
        /// ItemChecks throws when the count differs, so a body that no longer matches fails to
        /// patch instead of being only partly rewritten.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> expectedCalls = new Dictionary<MethodBase, int>();

        /// <summary>
        /// Maps Quick Stack's name-based checks to this class's item-based versions. Initialize
        /// fills it before any transpiler runs, which ItemChecks depends on.
        /// </summary>
        private static readonly Dictionary<MethodInfo, MethodInfo> replacements = new Dictionary<MethodInfo, MethodInfo>();
        private static Type userConfig;
        private static FieldInfo itemNames;
        private static FieldInfo slots;
        private static FieldInfo trashNames;
        private static MethodInfo getPlayerConfig;
        private static MethodInfo consideredTrash;
        private static MethodInfo literalTrash;
        /// <summary>
        /// The player's Quick Stack config object, fetched in AfterSpawn. CanEdit and
        /// IsItemFavorite act only when they are handed this exact instance.
        /// </summary>
        private static object playerConfig;
        private static ManualLogSource logger;
        /// <summary>
        /// owner and state are set together only after a successful load. Spawn, a local-player
        /// load and a load failure clear them, and Active needs both.
        /// </summary>
        private static Player owner;
        private static FavoriteState state;
        /// <summary>
        /// Names of item types already settled at name level. Because Migrate adds a name here at
        /// most once, a leftover individual marker becomes a name favorite only for the first item
        /// of that type it meets.
        /// </summary>
        private static HashSet<string> resolvedTypes;
        private static string itemKey;
        /// <summary>
        /// Set by BeforeSpawn and cleared by AfterSpawn, so AfterLoad does not load a second time
        /// during a spawn. A Player.Load outside a spawn loads through AfterLoad instead.
        /// </summary>
        private static bool spawning;
        private static Func<InventoryGrid, bool> ignoreClick;
        private static Func<InventoryGrid, Vector2i, bool, bool> handleClick;
        private static AccessTools.FieldRef<ConfigEntry<Color>> favoriteColor;
        private static Func<Image, Image> createBorder;
        /// <summary>
        /// Scratch buffer reused by ContainerBorders. It grows to the largest element count seen
        /// and never shrinks.
        /// </summary>
        private static bool[] favoriteSlots = Array.Empty<bool>();
        private static MethodInfo resetCommand;
        /// <summary>
        /// trashConfig and trashCheck cache a delegate bound to the last config passed to IsTrash.
        /// The delegate is rebuilt only when a different config object arrives.
        /// </summary>
        private static object trashConfig;
        private static Func<ItemDrop.ItemData.SharedData, bool> trashCheck;

        /// <summary>
        /// Message from the last failed load. BeforeSpawn and a local-player BeforeLoad reset it to
        /// null.
        /// </summary>
        internal static string Problem { get; private set; }

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            // Without the Quick Stack plugin nothing is resolved or patched, and Active stays
            // false.
            if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out PluginInfo plugin))
            {
                return;
            }

            logger = log;
            Assembly assembly = plugin!.Instance.GetType().Assembly;
            userConfig = assembly.GetType("QuickStackStore.UserConfig", true);
            itemNames = AccessTools.Field(userConfig, "favoritedItems");
            slots = AccessTools.Field(userConfig, "favoritedSlots");
            trashNames = AccessTools.Field(userConfig, "trashFlaggedItems");
            getPlayerConfig = AccessTools.Method(userConfig, "GetPlayerConfig");
            consideredTrash = AccessTools.Method(userConfig, "IsItemNameConsideredTrashFlagged");
            literalTrash = AccessTools.Method(userConfig, "IsItemNameLiterallyTrashFlagged");
            // All six members are checked before any patch is applied, so a missing one throws
            // with nothing patched yet.
            if (itemNames == null || slots == null || trashNames == null || getPlayerConfig == null || consideredTrash == null || literalTrash == null)
            {
                throw new MissingMemberException("Quick Stack favorite storage changed.");
            }

            // Each replacement takes (object config, ItemData item) where Quick Stack's method
            // takes the config and shared data. ItemChecks drops the m_shared load, so the whole
            // item reaches the replacement.
            foreach ((string fromName, string toName) in new[]
            {
                ("IsItemNameFavorited", nameof(IsItemFavorite)),
                ("IsItemNameConsideredTrashFlagged", nameof(IsTrash)),
                ("ToggleItemNameFavoriting", nameof(ToggleFavorite)),
                ("ToggleItemNameTrashFlagging", nameof(ToggleTrash))
            })
            {
                replacements.Add(
                    AccessTools.Method(userConfig, fromName),
                    AccessTools.Method(typeof(PersistentFavorites), toName));
            }

            // Every listed method gets the ItemChecks transpiler together with its expected
            // replacement count. For example, BorderRenderer.UpdateGui must contain exactly two
            // replaced calls.
            foreach ((string typeName, string methodName, int expected) in new[]
            {
                ("UserConfig", "IsItemNameOrSlotFavorited", 1),
                ("InventoryGridButtonHandlingPatches", "HandleClickInternal", 1),
                ("BorderRenderer", "UpdateGui", 2),
                ("TooltipRenderer", "GetTooltip", 2),
                ("SortModule", "ShouldSortItem", 1),
                ("SortModule", "GetAllowedSlots", 1),
                ("TrashModule", "QuickTrash", 1),
                ("TrashModule+TrashItemsPatches", "UpdateItemDrag_Postfix", 3),
                ("TrashModule+TrashItemPlayerPatches", "ShouldAutoPickup", 1)
            })
            {
                Type type = assembly.GetType("QuickStackStore." + typeName, true)!;
                MethodInfo original = AccessTools.Method(type, methodName)!;
                expectedCalls.Add(original, expected);
                harmony.Patch(
                    original,
                    transpiler: Patch(nameof(ItemChecks)));
            }

            // Both prefixes return false, so Quick Stack's own Load and Save never run. Load
            // leaves empty sets, and Save is redirected to Persist when the config is editable.
            harmony.Patch(AccessTools.Method(userConfig, "Load")!,
                prefix: Patch(nameof(EmptyConfig)));
            harmony.Patch(AccessTools.Method(userConfig, "Save")!,
                prefix: Patch(nameof(SaveConfig)));
            // Slot toggles and the reset run only when CanEdit passes for the loaded player's
            // config.
            harmony.Patch(
                AccessTools.Method(userConfig, "ToggleSlotFavoriting")!,
                prefix: Patch(nameof(CanEdit)));
            harmony.Patch(
                AccessTools.Method(userConfig, "ResetAllFavoriting")!,
                prefix: Patch(nameof(ResetFavorites)));
            // The reset setting's change handler is gated by CanReset, and it is also kept so
            // AfterSpawn can invoke it after loading.
            MethodInfo reset = AccessTools.Method(
                assembly.GetType("QuickStackStore.QSSConfig", true), "ResetAllFavoritingData_SettingChanged");
            harmony.Patch(reset, prefix: Patch(nameof(CanReset)));
            resetCommand = reset;

            // BeforeSpawn clears everything first. AfterSpawn runs with last priority and after
            // the listed patch owner's postfix, so it reads the player's data as that postfix left
            // it.
            harmony.Patch(AccessTools.Method(typeof(Game), "SpawnPlayer"),
                prefix: Patch(nameof(BeforeSpawn)),
                postfix: new HarmonyMethod(typeof(PersistentFavorites), nameof(AfterSpawn))
                {
                    priority = Priority.Last,
                    after = new[] { "org.bepinex.plugins.servercharacters" }
                });
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Load)),
                prefix: Patch(nameof(BeforeLoad)),
                postfix: Patch(nameof(AfterLoad)));
            // Persisting before Player.Save puts the current state into m_customData before the
            // game writes it.
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Save)),
                prefix: Patch(nameof(BeforeSave)));
            // On Epic Loot's IsStackable, the prefix can refuse to stack items whose markers
            // differ, and the postfix carries the newest marker values into the merged data.
            harmony.Patch(AccessTools.Method(typeof(EpicLoot.Data.ItemInfo), "IsStackable"),
                prefix: Patch(nameof(CanStack)), postfix: Patch(nameof(KeepMarkers)));

            // The colour entry and border factory are resolved so container grids can draw borders
            // with Quick Stack's own look.
            FieldInfo borderColour = AccessTools.Field(assembly.GetType("QuickStackStore.QSSConfig+FavoriteConfig", true), "BorderColorFavoritedItem");
            MethodInfo makeBorder = AccessTools.Method(
                assembly.GetType("QuickStackStore.BorderRenderer", true), "CreateBorderImage", new[] { typeof(Image) });
            if (borderColour == null || makeBorder == null)
            {
                throw new MissingMemberException("Quick Stack favorite borders changed.");
            }
            harmony.Patch(makeBorder, postfix: Patch(nameof(WidenBorder)));
            favoriteColor = AccessTools.StaticFieldRefAccess<ConfigEntry<Color>>(borderColour);
            createBorder = AccessTools.MethodDelegate<Func<Image, Image>>(makeBorder);

            // This postfix runs after every InventoryGrid.UpdateGui, but ContainerBorders returns
            // at once for any grid other than the container grid.
            harmony.Patch(
                AccessTools.Method(typeof(InventoryGrid), "UpdateGui"),
                postfix: Patch(nameof(ContainerBorders)));
            Type buttons = assembly.GetType("QuickStackStore.InventoryGridButtonHandlingPatches", true);
            MethodInfo ignores = AccessTools.Method(buttons, "ShouldIgnoreFavoritingClick");
            MethodInfo click = AccessTools.Method(buttons, "HandleClickInternal");
            MethodInfo mouse = AccessTools.Method(buttons, "HandleClick");
            if (ignores == null || click == null || mouse == null)
            {
                throw new MissingMemberException("Quick Stack favoriting clicks changed.");
            }
            ignoreClick = AccessTools.MethodDelegate<Func<InventoryGrid, bool>>(ignores);
            handleClick = AccessTools.MethodDelegate<Func<InventoryGrid, Vector2i, bool, bool>>(click);
            // ContainerClick runs before Quick Stack's HandleClick and can take over clicks on the
            // container grid.
            harmony.Patch(mouse, prefix: Patch(nameof(ContainerClick)));
            log.LogInfo("Quick Stack's borders are one pixel wider, and favorites show and can be set in open containers too.");
        }

        private static HarmonyMethod Patch(string name) =>
            new HarmonyMethod(typeof(PersistentFavorites), name);

        /// <summary>
        /// The set is read from the config on every call because EmptyConfig and AfterSpawn replace
        /// the set instances.
        /// </summary>
        private static HashSet<string> Names(object config) => (HashSet<string>)itemNames.GetValue(config);

        private static HashSet<string> TrashNames(object config) => (HashSet<string>)trashNames.GetValue(config);

        /// <summary>
        /// Active also requires the owner to still be the local player, so edits stop after a
        /// character change until the next load succeeds.
        /// </summary>
        private static bool Active => owner != null && owner == Player.m_localPlayer && state != null;
        /// <summary>
        /// CanEdit serves both as a Harmony prefix, where false skips the original, and as a plain
        /// guard.
        /// </summary>
        private static bool CanEdit(object __instance) => Active && __instance == playerConfig;
        private static bool CanReset() => Active;

        /// <summary>
        /// As the Load prefix, this installs three empty sets and skips the original. AfterSpawn
        /// also calls it directly, so a failed load leaves empty sets rather than the previous
        /// character's.
        /// </summary>
        private static bool EmptyConfig(object __instance)
        {
            itemNames.SetValue(__instance, new HashSet<string>());
            slots.SetValue(__instance, new HashSet<Vector2i>());
            trashNames.SetValue(__instance, new HashSet<string>());
            return false;
        }

        private static void BeforeSpawn()
        {
            spawning = true;
            owner = null;
            state = null;
            playerConfig = null;
            Problem = null;
        }

        /// <summary>
        /// Only the local player's load resets state, so loads of other Player objects leave it
        /// alone.
        /// </summary>
        private static void BeforeLoad(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                owner = null;
                state = null;
                playerConfig = null;
                Problem = null;
            }
        }

        private static void AfterLoad(Player __instance)
        {
            if (!spawning && __instance == Player.m_localPlayer)
            {
                AfterSpawn();
            }
        }

        /// <summary>
        /// Runs as the SpawnPlayer postfix, or from AfterLoad outside a spawn. It loads, validates
        /// and installs the saved state, then migrates inventory items.
        /// </summary>
        private static void AfterSpawn()
        {
            spawning = false;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                playerConfig = getPlayerConfig.Invoke(null, new object[] { player.GetPlayerID() });
                EmptyConfig(playerConfig);
                // For a player ID of 12345, the marker key is ItemKeyPrefix followed by "12345",
                // formatted with the invariant culture.
                itemKey = ItemKeyPrefix + player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
                // When no saved key exists, a new FavoriteState with Version 1 and empty arrays is
                // used, and it passes the checks below.
                FavoriteState loaded = player.m_customData.TryGetValue(StateKey, out string data)
                    ? JsonConvert.DeserializeObject<FavoriteState>(data, jsonSettings)
                    : new FavoriteState();
                // Any null array, null entry or slot pair whose length is not 2 rejects the whole
                // state. The throw comes before Persist, so the saved string in m_customData is
                // left as it was.
                if (loaded == null || loaded.Version != 1 || loaded.EquipmentGeneration < 0 || loaded.ItemTypes == null ||
                    loaded.TrashTypes == null || loaded.ResolvedTypes == null || loaded.Slots == null ||
                    loaded.Slots.Any(x => x == null || x.Length != 2) || loaded.ItemTypes.Any(x => x == null) ||
                    loaded.TrashTypes.Any(x => x == null) || loaded.ResolvedTypes.Any(x => x == null))
                {
                    throw new InvalidDataException("Invalid saved favorites; the original data has been left intact.");
                }
                // The sets are filled first, and owner and state are assigned last, so Active
                // becomes true only once the data is in place.
                itemNames.SetValue(playerConfig, new HashSet<string>(loaded.ItemTypes));
                slots.SetValue(playerConfig, new HashSet<Vector2i>(loaded.Slots.Select(x => new Vector2i(x[0], x[1]))));
                trashNames.SetValue(playerConfig, new HashSet<string>(loaded.TrashTypes));
                resolvedTypes = new HashSet<string>(loaded.ResolvedTypes);
                owner = player;
                state = loaded;
                // Non-individual inventory items may carry markers from when they counted as
                // individual. Migrate turns a current-generation marker into a name favorite.
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    if (!Individual(item))
                    {
                        Migrate(item);
                    }
                }

                // Persist writes the normalized, sorted state back at once.
                Persist();
                InventoryChanged(player.GetInventory(), false, false);
                // The handler is invoked with two null arguments.
                resetCommand.Invoke(null, new object[2]);
            }
            catch (Exception exception)
            {
                owner = null;
                state = null;
                Problem = "Favorites could not load: " + exception.GetBaseException().Message;
                logger.LogError(Problem);
            }
        }

        /// <summary>
        /// ResetFavorites increments the generation, so every marker stamped with an older value
        /// stops counting without any item being touched. For example, markers reading "0" are
        /// stale once the generation is 1.
        /// </summary>
        private static string Generation => state.EquipmentGeneration.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The comparison is ordinal, and it matches the marker of any player ID, not only the
        /// current one.
        /// </summary>
        internal static bool IsMarker(string key) => key.StartsWith(ItemKeyPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Counts as equipment when the item is equipable and is not either kind of ammo.
        /// </summary>
        private static bool Equipment(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo &&
            item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable &&
            item.IsEquipable();

        /// <summary>
        /// The checks run in order. A wishbone's result comes only from BossRewardStacks.Modified;
        /// other equipment is individual when its game stack limit is at most 1; anything else is
        /// individual when it has magic effects or carries any marker key.
        /// </summary>
        private static bool Individual(ItemDrop.ItemData item)
        {
            if (BossRewardStacks.IsWishbone(item))
            {
                return BossRewardStacks.Modified(item.GetMagicItem());
            }

            if (Equipment(item))
            {
                return BossRewardStacks.GameStackLimit(item.m_shared) <= 1;
            }

            return item.GetMagicItem()?.Effects?.Count > 0 ||
                item.m_customData.Keys.Any(IsMarker);
        }

        /// <summary>
        /// The conversion happens only when the item's marker equals the current generation and the
        /// type name is new to resolvedTypes. The name then leaves the trash set and joins the
        /// favorites, and the result is saved.
        /// </summary>
        private static void Migrate(ItemDrop.ItemData item)
        {
            if (!item.m_customData.TryGetValue(itemKey, out string stamp) || stamp != Generation ||
                !resolvedTypes.Add(item.m_shared.m_name))
            {
                return;
            }
            TrashNames(playerConfig).Remove(item.m_shared.m_name);
            Names(playerConfig).Add(item.m_shared.m_name);
            Persist();
        }

        /// <summary>
        /// Records an equipment type that was toggled by name, so Migrate later cannot override the
        /// user's choice for that type with an old marker.
        /// </summary>
        private static void Resolve(ItemDrop.ItemData item)
        {
            if (Equipment(item) && !Individual(item))
            {
                resolvedTypes.Add(item.m_shared.m_name);
            }
        }

        /// <summary>
        /// Returning true lets the original IsStackable decide. Stacking is allowed when both items
        /// hold identical marker keys and values in both directions, or when neither item is
        /// individual. Otherwise the result is null and the original is skipped. For example, an
        /// individual item marked "2" beside an unmarked one is refused.
        /// </summary>
        private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b, ref Dictionary<string, string> __result)
        {
            bool SameMarkers(ItemDrop.ItemData left, ItemDrop.ItemData right)
            {
                return left.m_customData.Where(pair => IsMarker(pair.Key))
                    .All(pair => right.m_customData.TryGetValue(pair.Key, out string value) && value == pair.Value);
            }

            if ((SameMarkers(a, b) && SameMarkers(b, a)) || (!Individual(a) && !Individual(b)))
            {
                return true;
            }
            __result = null;
            return false;
        }

        /// <summary>Keeps the newer favorite marker in the merged item data.</summary>
        private static void KeepMarkers(ItemDrop.ItemData a, ItemDrop.ItemData b, Dictionary<string, string> __result)
        {
            if (__result == null)
            {
                return;
            }

            // For every marker key on either item, the value Later ranks highest is kept. For
            // example, "1" on one item and "3" on the other leave "3" in the merged result.
            foreach (KeyValuePair<string, string> marker in a.m_customData.Concat(b.m_customData))
            {
                if (IsMarker(marker.Key) && (!__result.TryGetValue(marker.Key, out string result) || Later(marker.Value, result)))
                {
                    __result[marker.Key] = marker.Value;
                }
            }
        }

        /// <summary>
        /// The value wins only if it parses as an integer and the current value either does not
        /// parse or is smaller. A non-numeric value never replaces anything.
        /// </summary>
        private static bool Later(string value, string than)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) &&
                (!int.TryParse(than, NumberStyles.Integer, CultureInfo.InvariantCulture, out int other) || number > other);
        }

        /// <summary>
        /// Reports every item as favorite while inactive or for any config other than the player's.
        /// Individual items need the current-generation stamp, while other items are migrated and
        /// then looked up by name.
        /// </summary>
        private static bool IsItemFavorite(object config, ItemDrop.ItemData item)
        {
            if (!Active || config != playerConfig)
            {
                return true;
            }

            if (Individual(item))
            {
                return item.m_customData.TryGetValue(itemKey, out string stamp) && stamp == Generation;
            }

            Migrate(item);
            return Names(config).Contains(item.m_shared.m_name);
        }

        internal static bool IsFavoriteItem(ItemDrop.ItemData item) => IsItemFavorite(playerConfig, item);

        /// <summary>
        /// Favorites are never trash. The check uses Quick Stack's considered-trash method, bound
        /// to the given config instance.
        /// </summary>
        private static bool IsTrash(object config, ItemDrop.ItemData item)
        {
            if (IsItemFavorite(config, item))
            {
                return false;
            }

            if (config != trashConfig)
            {
                trashCheck = AccessTools.MethodDelegate<Func<ItemDrop.ItemData.SharedData, bool>>(consideredTrash, config);
                trashConfig = config;
            }

            return trashCheck(item.m_shared);
        }

        /// <summary>Shows favorite borders in the open container grid.</summary>
        private static void ContainerBorders(InventoryGrid __instance, Inventory ___m_inventory,
            List<InventoryElement> ___m_elements)
        {
            if (InventoryGui.instance == null || __instance != ContainerGridOf(InventoryGui.instance))
            {
                return;
            }

            int columns = ___m_inventory.GetWidth();
            if (favoriteSlots.Length < ___m_elements.Count)
            {
                favoriteSlots = new bool[___m_elements.Count];
            }

            Array.Clear(favoriteSlots, 0, ___m_elements.Count);
            foreach (ItemDrop.ItemData item in ___m_inventory.GetAllItems())
            {
                // Slots are numbered row-major. On a grid 8 columns wide, an item at (3,2) maps to
                // slot 19. The x bound check keeps an out-of-range column from spilling into the
                // next row.
                int slot = item.m_gridPos.y * columns + item.m_gridPos.x;
                if (item.m_gridPos.x >= 0 && item.m_gridPos.x < columns && slot >= 0 &&
                    slot < ___m_elements.Count && IsItemFavorite(playerConfig, item))
                {
                    favoriteSlots[slot] = true;
                }
            }

            for (int slot = 0; slot < ___m_elements.Count; slot++)
            {
                bool favorite = favoriteSlots[slot];
                Image frame = ___m_elements[slot].m_queued;
                Transform existing = frame.transform.Find(BorderName);
                // A border is created only when a slot is favorite and has none yet. Existing
                // borders are recoloured and switched on or off, so a slot that never held a
                // favorite gets no border.
                if (existing != null || favorite)
                {
                    Image border = existing != null ? existing.GetComponent<Image>() : createBorder(frame);
                    border.color = favoriteColor().Value;
                    border.enabled = favorite;
                }
            }
        }

        /// <summary>
        /// Every border Quick Stack creates gets a WiderBorder component.
        /// </summary>
        private static void WidenBorder(Image __result) => __result.gameObject.AddComponent<WiderBorder>();

        /// <summary>Lets favoriting clicks work in the container grid.</summary>
        private static bool ContainerClick(InventoryGrid __0, UIInputHandler __1, bool __2, ref bool __result)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!__2 || gui == null || __0 != ContainerGridOf(gui))
            {
                return true;
            }

            bool showing = SocketFavorites.Showing(__0);
            if (!showing && ContainerOf(gui) == null)
            {
                return true;
            }

            // The ignore check takes the player grid, and a true result consumes the click without
            // favoriting.
            if (ignoreClick(gui.m_playerGrid))
            {
                __result = true;
                return false;
            }

            Vector2i slot = ButtonPosition(__0, __1.gameObject);
            ItemDrop.ItemData item = __0.GetInventory().GetItemAt(slot.x, slot.y);
            bool individual = item != null && Individual(item);
            if (showing)
            {
                __result = handleClick(__0, slot, true);
                if (individual)
                {
                    InventoryChanged(__0.GetInventory(), false, false);
                }
                return false;
            }

            // Marking individual items writes their custom data, so this is refused unless the
            // local player owns the open container.
            if (individual && !ContainerOf(gui).IsOwner())
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Another player is using this chest. Reopen it after they close it to mark its equipment.");
                __result = false;
                return false;
            }

            __result = handleClick(__0, slot, true);
            // This signals the container's inventory, whereas ToggleFavorite signals the owner's
            // inventory.
            if (individual)
            {
                InventoryChanged(__0.GetInventory(), false, false);
            }
            return false;
        }

        /// <summary>
        /// Acts as the replacement for Quick Stack's favorite toggle. Items handled by name cannot
        /// be favorited while literally trash-flagged; otherwise their name is added or removed. An
        /// individual item gets or loses a stamp of the current generation, and a stale stamp
        /// counts as not favorite, so the next toggle restamps it.
        /// </summary>
        private static bool ToggleFavorite(object config, ItemDrop.ItemData item)
        {
            if (!CanEdit(config))
            {
                return false;
            }

            if (!Individual(item))
            {
                if ((bool)literalTrash.Invoke(config, new object[] { item.m_shared }))
                {
                    return false;
                }
                if (!Names(config).Remove(item.m_shared.m_name))
                {
                    Names(config).Add(item.m_shared.m_name);
                }

                Resolve(item);
            }
            else
            {
                if (IsItemFavorite(config, item))
                {
                    item.m_customData.Remove(itemKey);
                }
                else
                {
                    item.m_customData[itemKey] = Generation;
                }

                InventoryChanged(owner.GetInventory(), false, false);
            }

            Persist();
            return true;
        }

        /// <summary>
        /// Favorites cannot be trash-flagged. The type name is toggled in the trash set, recorded
        /// by Resolve and saved.
        /// </summary>
        private static bool ToggleTrash(object config, ItemDrop.ItemData item)
        {
            if (!CanEdit(config) || IsItemFavorite(config, item))
            {
                return false;
            }

            if (!TrashNames(config).Remove(item.m_shared.m_name))
            {
                TrashNames(config).Add(item.m_shared.m_name);
            }

            Resolve(item);
            Persist();
            return true;
        }

        /// <summary>
        /// checked arithmetic throws rather than wrap at int.MaxValue. Returning true still lets
        /// Quick Stack's own reset run after the generation is bumped.
        /// </summary>
        private static bool ResetFavorites(object __instance)
        {
            if (!CanEdit(__instance))
            {
                return false;
            }

            state.EquipmentGeneration = checked(state.EquipmentGeneration + 1);
            return true;
        }

        /// <summary>
        /// Quick Stack's Save is always skipped, and state is persisted only when the player's
        /// config is editable.
        /// </summary>
        private static bool SaveConfig(object __instance)
        {
            if (CanEdit(__instance))
            {
                Persist();
            }
            return false;
        }

        private static void BeforeSave(Player __instance)
        {
            if (Active && __instance == owner)
            {
                Persist();
            }
        }

        /// <summary>
        /// Every caller reaches this only with owner, state and playerConfig set. Sorting names
        /// ordinally and slots by row, then column, keeps the saved JSON identical whenever the
        /// contents are the same.
        /// </summary>
        private static void Persist()
        {
            state.ItemTypes = Names(playerConfig).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            state.TrashTypes = TrashNames(playerConfig).OrderBy(x => x, StringComparer.Ordinal).ToArray();
            state.ResolvedTypes = resolvedTypes.OrderBy(x => x, StringComparer.Ordinal).ToArray();
            state.Slots = ((HashSet<Vector2i>)slots.GetValue(playerConfig)).OrderBy(x => x.y).ThenBy(x => x.x)
                .Select(x => new[] { x.x, x.y }).ToArray();
            owner.m_customData[StateKey] = JsonConvert.SerializeObject(state, jsonSettings);
        }

        /// <summary>
        /// The loop starts at index 1 because it inspects the instruction before each call. That
        /// instruction must load m_shared. It becomes a Nop rather than being removed, which keeps
        /// the instruction list aligned, and the call is swapped for a static call to the
        /// replacement.
        /// </summary>
        private static IEnumerable<CodeInstruction> ItemChecks(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
            int replaced = 0;
            for (int index = 1; index < code.Count; index++)
            {
                if (code[index].operand is MethodInfo source && replacements.TryGetValue(source, out MethodInfo destination))
                {
                    if (!code[index - 1].LoadsField(shared))
                    {
                        throw new InvalidOperationException("Quick Stack item argument changed: " + __originalMethod);
                    }

                    code[index - 1].opcode = OpCodes.Nop;
                    code[index - 1].operand = null;
                    code[index].opcode = OpCodes.Call;
                    code[index].operand = destination;
                    replaced++;
                }
            }

            // Looked up by the method being patched, which Initialize registered before calling
            // Patch.
            if (replaced != expectedCalls[__originalMethod])
            {
                throw new InvalidOperationException("Quick Stack favorite call sites changed: " + __originalMethod);
            }
            return code;
        }

        /// <summary>
        /// A state loads only with Version 1, a non-negative EquipmentGeneration and no null arrays
        /// or entries. Each Slots entry holds an [x, y] pair.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1812", Justification = "Instantiated by Newtonsoft.Json.")]
        private sealed class FavoriteState
        {
            public int EquipmentGeneration;
            public int Version = 1;
            public string[] ItemTypes = Array.Empty<string>();
            public int[][] Slots = Array.Empty<int[]>();
            public string[] TrashTypes = Array.Empty<string>();
            public string[] ResolvedTypes = Array.Empty<string>();
        }
    }
}
