/*
 * Fills in missing upgrade-level fields on saved enchanting table ZDOs, storing each feature's
 * default level plus one. LoadWorld runs once after the server loads the world. It walks every
 * stored ZDO through ZDOMan's private object map and fills those whose prefab hash matches the
 * table. TakeOver runs after each table Update and fills a table's ZDO the first time this client
 * owns it. Both paths share Fill, so neither ever overwrites a field that is already set.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// The upgrade levels of a table live in ZDO fields. Fill whatever fields an existing table lacks
/// while the world loads, and again once whenever this client becomes the owner of a table.
/// </summary>
[HarmonyPatch]
internal static class EnchantingTableFeatures
{
    static readonly int TablePrefab = "piece_enchantingtable".GetStableHashCode();
    static ManualLogSource log;

    internal static void Initialize(ManualLogSource logger) => log = logger;

    /// <summary>
    /// Returns how many fields it wrote, which LoadWorld uses to count changed tables. A missing
    /// field reads as -1 through the GetInt default and gets filled. A stored 0 counts as present,
    /// and a feature whose default level is 0 is written as 1.
    /// </summary>
    internal static int Fill(ZDO table)
    {
        var filled = 0;
        foreach (var feature in Features)
        {
            var level = EnchantingTable.GetDefaultFeatureLevel(feature);
            var key = "el.et.v1." + feature;
            // -2 is a disabled upgrade; a present field is an explicit choice and is never changed.
            if (level == -2 || table.GetInt(key, -1) >= 0) continue;
            table.Set(key, level + 1);
            filled++;
        }
        return filled;
    }

    static readonly EnchantingFeature[] Features =
        (EnchantingFeature[])Enum.GetValues(typeof(EnchantingFeature));
    /// <summary>
    /// Reads ZDOMan's private m_objectsByID dictionary by field name, so LoadWorld can visit every
    /// stored ZDO.
    /// </summary>
    static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld)), HarmonyPostfix]
    static void LoadWorld()
    {
        var tables = 0;
        var filled = 0;
        var changed = 0;
        foreach (var zdo in Objects(ZDOMan.instance).Values)
        {
            if (zdo.GetPrefab() != TablePrefab) continue;
            tables++;
            var count = Fill(zdo);
            filled += count;
            if (count > 0) changed++;
        }
        log.LogInfo($"Enchanting tables: filled {filled} missing upgrade fields on {changed} of {tables} saved tables.");
    }

    /// <summary>
    /// Keys are held weakly, so destroyed tables drop out without cleanup; the value is only the
    /// Filled marker.
    /// </summary>
    static readonly ConditionalWeakTable<EnchantingTable, object> Owned = new();
    static readonly object Filled = new();
    static readonly AccessTools.FieldRef<EnchantingTable, ZNetView> View = AccessTools.FieldRefAccess<EnchantingTable, ZNetView>("_nview");

    [HarmonyPatch(typeof(EnchantingTable), nameof(EnchantingTable.Update)), HarmonyPostfix]
    static void TakeOver(EnchantingTable __instance)
    {
        var view = View(__instance);
        if (view == null || !view.IsValid()) return;
        if (!view.IsOwner())
        {
            // Forgetting the table when ownership is lost means it is filled once more if this
            // client takes it over again.
            Owned.Remove(__instance);
            return;
        }
        if (Owned.TryGetValue(__instance, out _)) return;
        Owned.Add(__instance, Filled);
        Fill(view.GetZDO());
    }
}
