/*
 * Patches game and add-on behaviour through Harmony; some patches are applied by attribute and
 * others at initialization, only when another plugin is present. Junk salvage is wrapped so that
 * inventory counts and payments skip favourite items. Recipe listing, the convert panel and the
 * main action set static flags that the Inventory prefixes read, and finalizers restore the
 * previous values so nested or failing calls leave the flags as they were. Sap collection walks
 * nearby extractors in a coroutine: each extractor's owner extracts on request and replies with
 * the spawned drop ids, which are then picked up. A replacement collector tick moves the collector
 * to its root's owner and takes units only after the root's regeneration is applied. Other classes
 * cap repeats of one sound, strip hue and saturation from seal colours, clear a stored server
 * password and hook into the sailing and server-character plugins.
 */
using BepInEx;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Removes the sailing plugin's own death handlers from Skills.OnDeath; does nothing when that
    /// plugin is absent.
    /// </summary>
    internal static class SailingDeathPenalty
    {
        internal static void Initialize(IntegrationPatches harmony) =>
            RemoveOwnDeathSkillHandler(harmony);
        static void RemoveOwnDeathSkillHandler(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out BepInEx.PluginInfo sailing))
            {
                return;
            }
            // Passing true makes a missing SkillManager.Skill type throw instead of returning
            // null.
            Type skill = sailing.Instance.GetType().Assembly.GetType("SkillManager.Skill", true);
            MethodInfo source = AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath));
            foreach (string name in new[] { "Patch_Skills_OnDeath_Prefix", "Patch_Skills_OnDeath_Finalizer" })
            {
                // A missing handler name throws, so a changed sailing plugin stops initialization
                // instead of being skipped silently.
                MethodInfo patch = AccessTools.DeclaredMethod(skill, name)
                                   ?? throw new MissingMethodException(skill.FullName, name);
                harmony.Unpatch(source, patch);
            }
        }
    }

    internal static class SailingShipHealth
    {
        /// <summary>
        /// Stays null when the sailing plugin is absent, and OnPlaced then does nothing.
        /// </summary>
        static Action<WearNTear> addShipBonus;

        internal static void Initialize()
        {
            if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out BepInEx.PluginInfo sailing))
            {
                return;
            }
            Type add = sailing.Instance.GetType().GetNestedType("AddZDO", BindingFlags.NonPublic);
            addShipBonus = AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(add, "Postfix"));
        }

        /// <summary>
        /// Only ship pieces whose ZDO has no "Sailing Skill Level" value get the sailing bonus, so
        /// a ship that already carries the value is not given it a second time.
        /// </summary>
        internal static void OnPlaced(WearNTear piece)
        {
            if (addShipBonus != null && piece.GetComponent<Ship>()
                                     && !piece.GetComponent<ZNetView>().GetZDO().GetFloat("Sailing Skill Level", out _))
            {
                addShipBonus(piece);
            }
        }
    }

    internal static class SalvageJunkProtection
    {
        /// <summary>
        /// Bound to the two-bool overload of Inventory.Changed; the payment prefix calls it after
        /// editing stacks directly.
        /// </summary>
        internal static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(
            typeof(Inventory), nameof(Inventory.Changed), new[] { typeof(bool), typeof(bool) }));

        /// <summary>
        /// Set while junk conversion recipes are being built.
        /// </summary>
        internal static bool ListingJunk;
        /// <summary>
        /// Set for the whole of a junk salvage main action.
        /// </summary>
        internal static bool ConvertingJunk;
        /// <summary>
        /// The only flag the Inventory prefixes read; the other two decide when it is switched on.
        /// </summary>
        internal static bool FilteringInventory;

        /// <summary>
        /// A null panel counts as not junk.
        /// </summary>
        internal static bool IsJunk(ConvertUI panel) =>
            panel != null && GameFields.ConversionMode(panel) == MaterialConversionType.Junk;

        /// <summary>
        /// Uses the first ConvertUI that is active and enabled; returns false when the table UI is
        /// missing or hidden.
        /// </summary>
        internal static bool ShowingJunk()
        {
            EnchantingTableUI ui = EnchantingTableUI.instance;
            if (ui == null || !ui.gameObject.activeInHierarchy)
            {
                return false;
            }

            foreach (EnchantingTableUIPanelBase panel in ui.Panels)
            {
                if (panel is ConvertUI convert && convert.isActiveAndEnabled)
                {
                    return IsJunk(convert);
                }
            }

            return false;
        }

        /// <summary>
        /// A null name matches any item and a negative quality matches any quality; with
        /// matchWorldLevel, items below the current world level are excluded. Before Plugin.Ready,
        /// or without a local player, nothing counts, so filtered counts are zero and payments
        /// remove nothing.
        /// </summary>
        internal static bool CanUse(Inventory inventory, ItemDrop.ItemData item, string name, int quality, bool matchWorldLevel)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.Ready || player == null
                              || name != null && item.m_shared.m_name != name
                              || quality >= 0 && item.m_quality != quality
                              || matchWorldLevel && item.m_worldLevel < Game.m_worldLevel)
            {
                return false;
            }

            // Items in the player's own inventory use the player favourite check; any other
            // inventory uses the storage favourite check.
            return inventory != player.GetInventory() ? !FavoriteProtection.IsFavoriteInStorage(item) : !FavoriteProtection.IsFavorite(player, item);
        }

        /// <summary>
        /// For example, usable stacks of 5 and 3 beside a favourite stack of 4 give 8.
        /// </summary>
        internal static int Count(Inventory inventory, string name, int quality = -1, bool matchWorldLevel = true)
        {
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (CanUse(inventory, item, name, quality, matchWorldLevel))
                {
                    count += item.m_stack;
                }
            }

            return count;
        }
    }

    [HarmonyPatch(typeof(EnchantingUIController), nameof(EnchantingUIController.GetConversionRecipes))]
    internal static class SalvageJunkRecipeCounts
    {
        /// <summary>
        /// __0 is the conversion type; the old flag goes into __state so that the finalizer can
        /// restore it.
        /// </summary>
        static void Prefix(MaterialConversionType __0, out bool __state)
        {
            __state = SalvageJunkProtection.ListingJunk;
            SalvageJunkProtection.ListingJunk = __0 == MaterialConversionType.Junk;
        }

        /// <summary>
        /// Finalizers run even when the original throws, so the flag never stays set after a
        /// failure.
        /// </summary>
        static void Finalizer(bool __state) => SalvageJunkProtection.ListingJunk = __state;
    }

    [HarmonyPatch]
    internal static class SalvageJunkMaterialScope
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Only these two overloads are wrapped; other count and removal paths stay unfiltered.
            yield return AccessTools.Method(typeof(InventoryManagement), nameof(InventoryManagement.CountItem), new[] { typeof(string) });
            yield return AccessTools.Method(typeof(InventoryManagement), nameof(InventoryManagement.RemoveItem), new[] { typeof(string), typeof(int) });
        }

        static void Prefix(MethodBase __originalMethod, out bool __state)
        {
            __state = SalvageJunkProtection.FilteringInventory;
            // Filtering is switched on for every call during a junk conversion, and for counts
            // alone while junk recipes are listed or the junk panel is shown. Removals outside a
            // conversion keep the normal behaviour. The prefix never switches the flag off; only
            // the finalizer restores it.
            if (SalvageJunkProtection.ConvertingJunk
                || __originalMethod.Name == nameof(InventoryManagement.CountItem)
                && (SalvageJunkProtection.ListingJunk || SalvageJunkProtection.ShowingJunk()))
            {
                SalvageJunkProtection.FilteringInventory = true;
            }
        }

        static void Finalizer(bool __state) => SalvageJunkProtection.FilteringInventory = __state;
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), new[] { typeof(string), typeof(int), typeof(bool) })]
    internal static class SalvageJunkInventoryCounts
    {
        // __0 is the name, __1 the quality and __2 the world-level flag, passed to Count
        // unchanged; returning false skips the original count.
        static bool Prefix(Inventory __instance, string __0, int __1, bool __2, ref int __result)
        {
            if (!SalvageJunkProtection.FilteringInventory)
            {
                return true;
            }

            __result = SalvageJunkProtection.Count(__instance, __0, __1, __2);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class SalvageJunkInventoryPayment
    {
        static bool Prefix(Inventory __instance, string __0, int __1, int __2, bool __3)
        {
            // Payment is filtered only during a junk conversion, never merely because the junk
            // panel is shown.
            if (!SalvageJunkProtection.FilteringInventory || !SalvageJunkProtection.ConvertingJunk)
            {
                return true;
            }

            // Stacks are paid in list order, each giving up to what is still owed. For example, a
            // cost of 7 over usable 5, favourite 4 and usable 3 takes 5 and then 2, leaving 1 and
            // the favourite stack untouched.
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            {
                if (SalvageJunkProtection.CanUse(__instance, item, __0, __2, __3))
                {
                    int removed = Math.Min(item.m_stack, __1);
                    item.m_stack -= removed;
                    __1 -= removed;
                    if (__1 <= 0)
                    {
                        break;
                    }
                }
            }

            // Emptied stacks are removed after the loop, because removing them during the foreach
            // would invalidate the enumeration. If usable stacks hold less than the cost, all of
            // them are taken and no shortfall is reported here; RecheckSalvageJunk checks the cost
            // first.
            __instance.GetAllItems().RemoveAll(item => item.m_stack <= 0);
            // The stacks were changed directly, so the change notification is raised here.
            SalvageJunkProtection.Changed(__instance, false, false);
            return false;
        }
    }

    [HarmonyPatch(typeof(ConvertUI), nameof(ConvertUI.DoMainAction))]
    internal static class RecheckSalvageJunk
    {
        /// <summary>
        /// Non-junk actions pass through with the flag unchanged.
        /// </summary>
        static bool Prefix(ConvertUI __instance, out bool __state)
        {
            __state = SalvageJunkProtection.ConvertingJunk;
            if (!SalvageJunkProtection.IsJunk(__instance))
            {
                return true;
            }

            // The flag is set before the cost check and stays set while the original action runs,
            // so the Inventory prefixes filter both.
            SalvageJunkProtection.ConvertingJunk = true;
            List<InventoryItemListElement> costs =
                ConvertUI.GetConversionCost(__instance.AvailableItems.GetSelectedItems<ConversionRecipeUnity>());
            // When the plugin is not ready, the action is always cancelled, even with the no-cost
            // cheat.
            if (Plugin.Ready)
            {
                if (Player.m_localPlayer.NoCostCheat()
                    || costs.All(cost => InventoryManagement.Instance.HasItem(cost.GetItem())))
                {
                    return true;
                }
            }

            FavoriteProtection.CancelSelection(__instance, __instance.RefreshAvailableItems,
                Plugin.Ready
                    ? "Salvage cancelled: not enough unprotected materials remain."
                    : "Salvage blocked: EpicLoot Progression Fix did not initialize. Fix the mod installation first.");
            return false;
        }

        /// <summary>
        /// Restores whatever ConvertingJunk held before the action, including after a throw.
        /// </summary>
        static void Finalizer(bool __state) => SalvageJunkProtection.ConvertingJunk = __state;
    }

    internal static class SameSoundLimit
    {
        /// <summary>
        /// The most copies of one sound allowed to play close to each other at once.
        /// </summary>
        const int Copies = 3;
        /// <summary>
        /// The fade-out length used when an older copy is cut off; longer or missing fades are
        /// shortened to this.
        /// </summary>
        const float FadeSeconds = 0.05f;

        /// <summary>
        /// The key is the first clip's instance id. When there are no clips, or the first clip is
        /// missing, the effect's own hash is used instead.
        /// </summary>
        static int Sound(ZSFX sfx)
        {
            AudioClip[] clips = sfx.m_audioClips;
            return clips.Length == 0 || !clips[0] ? sfx.m_hash : clips[0].GetInstanceID();
        }
        /// <summary>
        /// Lists are in start order, each with the position where the copy started. Finished copies
        /// are pruned only when the same key is requested again.
        /// </summary>
        static readonly Dictionary<int, List<(ZSFX, Vector3)>> playing = new();

        internal static void Initialize(IntegrationPatches patches)
        {
            MethodInfo method = AccessTools.Method(typeof(AudioMan), nameof(AudioMan.RequestPlaySound));
            patches.Patch(method, postfix: new HarmonyMethod(typeof(SameSoundLimit), nameof(Postfix)));
        }

        internal static bool Limiting = true;

        /// <summary>
        /// Failed requests and looping sounds are never tracked or faded.
        /// </summary>
        static void Postfix(ZSFX sfx, bool __result)
        {
            if (!__result || !Limiting || sfx.IsLooping())
            {
                return;
            }

            int sound = Sound(sfx);
            Vector3 position = sfx.transform.position;
            // Old copies are faded before the new one is added, so a call never fades the sound it
            // is recording.
            if (!playing.TryGetValue(sound, out List<(ZSFX, Vector3)> copies))
            {
                playing.Add(sound, copies = new List<(ZSFX, Vector3)>());
            }
            else
            {
                FadeOldest(sfx, copies, position);
            }

            copies.Add((sfx, position));
        }

        static void FadeOldest(ZSFX sfx, List<(ZSFX Sound, Vector3 Position)> copies, Vector3 position)
        {
            // The radius that counts as close: the source's minimum distance (at least 1) when
            // concurrency distance is ignored, otherwise the concurrency distance.
            float cooldown = sfx.m_ignoreConcurrencyDistance
                ? Mathf.Max(1f, sfx.GetComponent<AudioSource>().minDistance)
                : sfx.GetConcurrencyDistance();
            int close = 0;
            // Runs backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = copies.Count - 1; i >= 0; i--)
            {
                (ZSFX Sound, Vector3 Position) copy = copies[i];
                if (!copy.Sound || !copy.Sound.IsPlaying())
                {
                    copies.RemoveAt(i);
                }
                else if (Vector3.Distance(copy.Position, position) < cooldown)
                {
                    close++;
                }
            }

            // Fades the oldest close copies until fewer than Copies remain; the new copy then
            // brings the count back to at most Copies. For example, 3 close copies give close = 3,
            // so the oldest is faded, close becomes 2, and the new one makes 3.
            for (int i = 0; i < copies.Count && close >= Copies; i++)
            {
                (ZSFX Sound, Vector3 Position) oldest = copies[i];
                if (Vector3.Distance(oldest.Position, position) >= cooldown)
                {
                    continue;
                }

                if (oldest.Sound.m_fadeOutDuration <= 0f || oldest.Sound.m_fadeOutDuration > FadeSeconds)
                {
                    oldest.Sound.m_fadeOutDuration = FadeSeconds;
                }

                oldest.Sound.FadeOut();
                // Decrementing i keeps the loop on the entry that moved into the removed slot.
                copies.RemoveAt(i--);
                close--;
            }
        }
    }

    [HarmonyPatch]
    internal static class SapCollection
    {
        /// <summary>
        /// Invoked directly by the owner's request handler, with the requesting peer as sender.
        /// </summary>
        static readonly Action<SapCollector, long> Extract =
            AccessTools.MethodDelegate<Action<SapCollector, long>>(AccessTools.Method(typeof(SapCollector), "RPC_Extract"));
        static readonly Func<SapCollector, int> Level =
            AccessTools.MethodDelegate<Func<SapCollector, int>>(AccessTools.Method(typeof(SapCollector), "GetLevel"));
        const string CollectRpc = "ProgressionFixCollectSap";
        const string PickupRpc = "ProgressionFixSapPickup";
        /// <summary>
        /// Per-extractor state handed to ReceiveCollection; weak keys let entries go with their
        /// extractor.
        /// </summary>
        static readonly ConditionalWeakTable<SapCollector, Dictionary<long, (int Request, ZDOID[] Outputs)>> Receipts = new();
        /// <summary>
        /// Requests sent by this client that await the owner's reply, keyed by request number.
        /// </summary>
        static readonly Dictionary<int, Collection> Pending = new();
        /// <summary>
        /// Non-null only while Extract runs inside the request handler, so RememberSap records only
        /// drops from a bulk collection.
        /// </summary>
        static List<GameObject> collectionOutputs;
        /// <summary>
        /// Allows only one bulk collection at a time, both for interaction and for the hover hint.
        /// </summary>
        static bool running;

        sealed class Collection
        {
            internal SapCollector Extractor;
            internal long Owner;
            internal List<ZDOID> Outputs;
        }

        static int nextRequest;

        /// <summary>
        /// Returns the target plus extractors of the same prefab whose centre lies within the
        /// radius, keeping only those with sap and ward access. Ordered with the target first and
        /// the rest by distance. The HashSet keeps an extractor with several colliders from being
        /// listed twice.
        /// </summary>
        static List<SapCollector> Collectable(SapCollector target, Player player, float radius)
        {
            HashSet<SapCollector> extractors = new() { target };
            string prefab = Utils.GetPrefabName(target.gameObject);
            foreach (Collider hit in Physics.OverlapSphere(target.transform.position, radius))
            {
                SapCollector extractor = hit.GetComponentInParent<SapCollector>();
                // The sphere can catch a collider whose extractor centre lies outside the radius,
                // so the centre distance is checked again.
                if (extractor
                    && Utils.GetPrefabName(extractor.gameObject) == prefab
                    && (extractor.transform.position - target.transform.position).sqrMagnitude <= radius * radius)
                {
                    extractors.Add(extractor);
                }
            }

            return extractors
                .Where(extractor => Level(extractor) > 0 && WardAccess.Allowed(extractor, player.GetPlayerID()))
                .OrderBy(extractor => extractor == target ? -1f : (extractor.transform.position - target.transform.position).sqrMagnitude)
                .ToList();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.Interact))]
        static bool CollectNearby(SapCollector __instance, Humanoid character, bool repeat, ref bool __result)
        {
            // Repeated presses, other characters, and no available harvest radius fall back to the
            // normal interaction.
            if (repeat || character != Player.m_localPlayer
                       || !BulkPickup.TryGetHarvestRadius(out float radius, false))
            {
                return true;
            }

            Player player = character as Player;
            __result = false;
            // Presses made while a collection runs are consumed and reported as not handled.
            if (running)
            {
                return false;
            }

            List<SapCollector> extractors = Collectable(__instance, player, radius);
            // With nothing to collect, the game's own interaction still runs.
            if (extractors.Count == 0)
            {
                return true;
            }

            __result = true;
            player.StartCoroutine(Collect(extractors, player));
            return false;
        }

        static IEnumerator Collect(List<SapCollector> extractors, Player player)
        {
            running = true;
            try
            {
                foreach (SapCollector extractor in extractors)
                {
                    // Stops the whole run if the player is gone, replaced or dead.
                    if (!player || player != Player.m_localPlayer || player.IsDead())
                    {
                        yield break;
                    }

                    ZNetView netView = extractor ? extractor.GetComponent<ZNetView>() : null;
                    // Each extractor is checked again, because things may have changed while
                    // earlier ones were waited on.
                    if (!netView
                        || !netView.IsValid()
                        || Level(extractor) == 0
                        || !WardAccess.Allowed(extractor, player.GetPlayerID()))
                    {
                        continue;
                    }

                    // An unowned extractor is claimed so that the request has an owner to go to.
                    if (netView.GetZDO().GetOwner() == 0)
                    {
                        netView.ClaimOwnership();
                    }

                    int request = ++nextRequest;
                    Collection collection = new() { Extractor = extractor, Owner = netView.GetZDO().GetOwner() };
                    Pending.Add(request, collection);
                    netView.InvokeRPC(collection.Owner, CollectRpc, request);
                    // Waits up to 5 seconds of game time for the reply handler to fill Outputs.
                    float deadline = Time.time + 5f;
                    while (collection.Outputs == null && Time.time < deadline)
                    {
                        yield return null;
                    }

                    // The request is removed whether or not it was answered, so a late reply is
                    // ignored.
                    Pending.Remove(request);
                    if (collection.Outputs == null)
                    {
                        if (player)
                        {
                            player.Message(MessageHud.MessageType.Center, "The sap extractor did not respond.");
                        }

                        yield break;
                    }

                    // An extractor that produced nothing ends the run for all remaining
                    // extractors.
                    if (collection.Outputs.Count == 0)
                    {
                        yield break;
                    }

                    Game.instance.IncrementPlayerStat(PlayerStatType.SapHarvested, 1f);
                    // Each pickup is finished before the next extractor is asked.
                    yield return HarvestOutputPickup.Pickup(player, collection.Outputs, false);
                }
            }
            finally
            {
                // Clears the flag when the run ends normally or through yield break.
                running = false;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.Awake))]
        static void Register(SapCollector __instance, ZNetView ___m_nview)
        {
            // Handlers are registered only on a valid view.
            if (!___m_nview || !___m_nview.IsValid())
            {
                return;
            }

            // Runs on the owner. The receipt table, sender, request number and reply name go to
            // ReceiveCollection, and the extraction it runs has collectionOutputs set so that
            // spawned drops are recorded.
            ___m_nview.Register<int>(CollectRpc, (sender, request) =>
                HarvestOutputPickup.ReceiveCollection(___m_nview, Receipts.GetOrCreateValue(__instance), sender,
                    request, PickupRpc, outputs =>
                    {
                        collectionOutputs = outputs;
                        try
                        {
                            Extract(__instance, sender);
                        }
                        finally
                        {
                            // Cleared even if extraction throws, so later ordinary extractions are
                            // not captured.
                            collectionOutputs = null;
                        }
                    }));
            ___m_nview.Register<int, ZPackage>(PickupRpc, (sender, request, package) =>
            {
                // A reply is used only if it matches a pending request for this same extractor and
                // comes from the peer it was sent to.
                if (Pending.TryGetValue(request, out Collection waiting) && waiting.Extractor == __instance
                    && waiting.Owner == sender)
                {
                    waiting.Outputs = HarvestOutputPickup.ReadIds(package);
                }
            });
        }

        /// <summary>
        /// Inserts a call to RememberSap for the ItemDrop created during extraction; the text
        /// describes the case where the creation code does not match.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(SapCollector), "RPC_Extract")]
        static IEnumerable<CodeInstruction> CaptureSap(IEnumerable<CodeInstruction> instructions) =>
            HarvestOutputPickup.CaptureInstantiate<ItemDrop>(instructions,
                AccessTools.Method(typeof(SapCollection), nameof(RememberSap)),
                "The sap extractor's sap creation changed.");

        /// <summary>
        /// Outside a bulk collection collectionOutputs is null, so this does nothing.
        /// </summary>
        static void RememberSap(ItemDrop output) => collectionOutputs?.Add(output.gameObject);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.GetHoverText))]
        static void Hint(SapCollector __instance, ref string __result)
        {
            Player player = Player.m_localPlayer;
            // Without a local player or a harvest radius, the hover text stays as it is.
            if (!player || !BulkPickup.TryGetHarvestRadius(out float radius, true))
            {
                return;
            }

            if (running)
            {
                __result += BulkPickup.Hint("Collecting sap");
                return;
            }

            // The count is the sum of extractor levels, so levels 2 and 3 show "(5)"; with no sap
            // the hint is empty. HoverPreviews.Get takes the preview text from the lambda.
            __result += HoverPreviews.Get(__instance, 8, HoverPreviews.With(0, radius), () =>
            {
                List<SapCollector> extractors = Collectable(__instance, player, radius);
                int count = extractors.Sum(SapCollection.Level);
                return count <= 0 ? "" : BulkPickup.Hint($"Collect sap nearby ({count})");
            });
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        static void ResetForNewPlayer(Player __instance)
        {
            // Setting the same player again keeps an ongoing collection.
            if (Player.m_localPlayer == __instance)
            {
                return;
            }

            // A new local player starts with no run in progress and no outstanding requests.
            running = false;
            Pending.Clear();
        }
    }

    [HarmonyPatch]
    internal static class SapCollectorProduction
    {
        /// <summary>
        /// Private fields and methods are bound once here and used by the replacement tick and the
        /// drain prefix.
        /// </summary>
        static readonly AccessTools.FieldRef<SapCollector, ZNetView> View =
            AccessTools.FieldRefAccess<SapCollector, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<SapCollector, ResourceRoot> Root =
            AccessTools.FieldRefAccess<SapCollector, ResourceRoot>("m_root");
        static readonly AccessTools.FieldRef<ResourceRoot, ZNetView> RootView =
            AccessTools.FieldRefAccess<ResourceRoot, ZNetView>("m_nview");
        static readonly Action<SapCollector> UpdateEffects =
            AccessTools.MethodDelegate<Action<SapCollector>>(AccessTools.Method(typeof(SapCollector), "UpdateEffects"));
        static readonly Func<ResourceRoot, double> RootElapsed =
            AccessTools.MethodDelegate<Func<ResourceRoot, double>>(
                AccessTools.Method(typeof(ResourceRoot), "GetTimeSinceLastUpdate"));
        static readonly Action<ResourceRoot, float> ModifyLevel = AccessTools.MethodDelegate<Action<ResourceRoot, float>>(
            AccessTools.Method(typeof(ResourceRoot), "ModifyLevel"));
        [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.UpdateTick))]
        static class Production
        {
            /// <summary>
            /// Replaces UpdateTick entirely. Every client searches for a root and updates effects,
            /// but only the owner produces.
            /// </summary>
            static bool Prefix(SapCollector __instance)
            {
                ZNetView view = View(__instance);
                // A ref, so a root found below is written back into the collector's field.
                ref ResourceRoot root = ref Root(__instance);
                if (__instance.m_mustConnectTo && !root)
                {
                    // Looks for a root within 0.2 units of the collector and takes the first one
                    // found.
                    foreach (Collider hit in Physics.OverlapSphere(__instance.transform.position, 0.2f))
                    {
                        if (hit.GetComponentInParent<ResourceRoot>() is { } found)
                        {
                            root = found;
                            break;
                        }
                    }
                }

                if (view.IsOwner())
                {
                    Produce(__instance, view.GetZDO(), root);
                }

                UpdateEffects(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(ResourceRoot), nameof(ResourceRoot.RPC_Drain))]
        static class Drain
        {
            /// <summary>
            /// Before a drain, the root's owner adds the regeneration earned since its last update,
            /// so the drain works on a current level.
            /// </summary>
            static void Prefix(ResourceRoot __instance)
            {
                if (RootView(__instance).IsOwner())
                {
                    ModifyLevel(__instance, (float)(__instance.m_regenPerSec * RootElapsed(__instance)));
                }
            }
        }

        static void Produce(SapCollector collector, ZDO zdo, ResourceRoot root)
        {
            // A collector that needs a root but has none waits while its area loads. Its timestamp
            // is left alone, so the waiting time still counts later.
            if (collector.m_mustConnectTo && !root && !ZNetScene.instance.IsAreaReady(collector.transform.position))
            {
                return;
            }

            // When another peer owns the root, the collector's ZDO is handed to that owner and
            // pushed to it, so collector and root are changed by the same peer. An unowned root is
            // claimed first, and the hand-over waits for a later tick.
            if (root && !RootView(root).IsOwner())
            {
                ZNetView owner = RootView(root);
                if (!owner.IsValid())
                {
                    return;
                }

                long ownerId = owner.GetZDO().GetOwner();
                if (ownerId == 0)
                {
                    owner.ClaimOwnership();
                    return;
                }

                zdo.SetOwner(ownerId);
                ZDOMan.instance.ForceSendZDO(ownerId, zdo.m_uid);
                return;
            }

            DateTime now = ZNet.instance.GetTime();
            // The first tick defaults the last time to now, giving 0; a clock that moves backwards
            // is clamped to 0.
            double elapsed = Math.Max(0, (now - new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks))).TotalSeconds);
            // The timestamp advances even when nothing is produced, so time spent full or without
            // a root is not saved up.
            zdo.Set(ZDOVars.s_lastTime, now.Ticks);
            int level = zdo.GetInt(ZDOVars.s_level, 0);
            // An estimate of the root's level that includes regeneration not yet applied; the root
            // itself is not changed.
            float supply = root ? Supply(root, now) : 0f;
            // A supply of 1 or less stops production, leaving the root at least one unit.
            if (level >= collector.m_maxLevel || !root || supply <= 1f)
            {
                return;
            }

            float progress = zdo.GetFloat(ZDOVars.s_product, 0f) + (float)elapsed;
            if (progress > collector.m_secPerUnit)
            {
                // The smallest of whole units earned, free capacity, and supply rounded up minus
                // one. For example, secPerUnit 60 and progress 150 give 2, level 9 of 10 gives 1,
                // and supply 3.4 gives 3, so 1 is requested.
                int requested = Math.Min(Math.Min((int)(progress / collector.m_secPerUnit),
                    collector.m_maxLevel - level), (int)Math.Ceiling(supply) - 1);
                if (requested > 0)
                {
                    // Regeneration is applied before checking, and units are taken only if the
                    // root's level is strictly above the request.
                    ModifyLevel(root, (float)(root.m_regenPerSec * RootElapsed(root)));
                    if (root.GetLevel() > requested)
                    {
                        ModifyLevel(root, -requested);
                        zdo.Set(ZDOVars.s_level, level + requested);
                    }
                }

                // Progress resets whenever a unit's time has passed, even if nothing was taken, so
                // any leftover time is discarded.
                progress = 0f;
            }

            zdo.Set(ZDOVars.s_product, progress);
        }

        /// <summary>
        /// Uses the root's own timestamp and caps the result between 0 and the root's maximum
        /// level.
        /// </summary>
        static float Supply(ResourceRoot root, DateTime now)
        {
            ZDO zdo = RootView(root).GetZDO();
            double elapsed = Math.Max(0, (now - new DateTime(zdo.GetLong(ZDOVars.s_lastTime, now.Ticks))).TotalSeconds);
            return Mathf.Clamp(root.GetLevel() + (float)(root.m_regenPerSec * elapsed), 0f, root.m_maxLevel);
        }
    }

    internal static class SealColors
    {
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the colour object that was returned is not
        /// changed.
        /// </summary>
        static readonly MethodInfo Copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        static PropertyInfo hue;
        static PropertyInfo saturation;

        /// <summary>
        /// Does nothing when the level-system plugin is absent. Throws if its colour result no
        /// longer has float Hue and Saturation properties.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!StarLevelSystem.Installed)
            {
                return;
            }

            MethodInfo source = AccessTools.Method(StarLevelSystem.Assembly.GetType("StarLevelSystem.modules.Colorization"),
                "DetermineCharacterColorization", new[] { typeof(Character), typeof(int) });
            hue = AccessTools.Property(source?.ReturnType, "Hue");
            saturation = AccessTools.Property(source?.ReturnType, "Saturation");
            if (hue?.PropertyType != typeof(float) || saturation?.PropertyType != typeof(float))
            {
                throw new InvalidOperationException("StarLevelSystem's creature color selection changed.");
            }

            harmony.Patch(source, postfix: new HarmonyMethod(typeof(SealColors), nameof(KeepNaturalSkin)));
        }

        /// <summary>
        /// A postfix on the colour choice: for seal and seal pup prefabs, the result is swapped for
        /// a copy with hue and saturation set to 0. All other characters, and null inputs or
        /// results, pass through.
        /// </summary>
        static void KeepNaturalSkin(Character __0, ref object __result)
        {
            if (__0 == null || __result == null)
            {
                return;
            }

            string prefab = Utils.GetPrefabName(__0.gameObject);
            if (prefab != "Seal" && prefab != "Seal_Pup")
            {
                return;
            }

            object copy = Copy.Invoke(__result, null);
            hue.SetValue(copy, 0f);
            saturation.SetValue(copy, 0f);
            __result = copy;
        }
    }

    /// <summary>
    /// Clears the stored server password before the start screen wakes up. Prepare applies the
    /// patch only when the plugin named there is loaded, and HarmonyAfter orders this prefix after
    /// that plugin's patches.
    /// </summary>
    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Awake))]
    internal static class ServerPasswordReset
    {
        /// <summary>
        /// Bound to the property's setter, so it works whatever the setter's visibility.
        /// </summary>
        static readonly Action<string> SetPassword = AccessTools.MethodDelegate<Action<string>>(
            AccessTools.PropertySetter(typeof(FejdStartup), nameof(FejdStartup.ServerPassword)));

        static bool Prepare() => PluginIds.TryGet("Azumatt.FastLink", out _);

        [HarmonyAfter("Azumatt.FastLink")]
        static void Prefix() => SetPassword(null);
    }

    internal static class ServerCharacterTemplate
    {
        static FieldInfo acquire;

        /// <summary>
        /// False when the server-characters plugin is absent; otherwise reads that plugin's static
        /// flag each time.
        /// </summary>
        internal static bool Fresh => acquire != null && (bool)acquire.GetValue(null);

        internal static void Initialize()
        {
            if (!PluginIds.TryGet("org.bepinex.plugins.servercharacters", out BepInEx.PluginInfo serverCharacters))
            {
                return;
            }

            // A missing ClientSide type throws; a missing field, or one that is not a static bool,
            // throws below.
            acquire = AccessTools.Field(serverCharacters.Instance.GetType().Assembly.GetType(
                    "ServerCharacters.ClientSide", true), "acquireCharacterFromTemplate");
            if (acquire == null || !acquire.IsStatic || acquire.FieldType != typeof(bool))
            {
                throw new MissingFieldException("ServerCharacters character initialization changed.");
            }
        }
    }
}
