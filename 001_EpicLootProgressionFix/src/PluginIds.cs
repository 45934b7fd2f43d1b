/*
 * Keeps a registry of the companion mods this code knows about and records which are loaded and
 * whether the loaded version is on a tested list. The query methods answer from that record.
 * Inspect must run after the BepInEx chainloader has filled PluginInfos and before any Installed,
 * TryGet or UnavailableReason call, because it rebuilds the four static collections those methods
 * read. Each known mod ends up in one of three states: absent, installed and available, or
 * installed and unavailable with a reason. DisableIntegration can later move an available mod to
 * unavailable, so TryGet reflects both the version check and failures found at patch time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace EpicLootProgressionFix;

using Version = System.Version;

/// <summary>Plugin IDs of known mods and the versions they were tested with.</summary>
internal static class PluginIds
{
	internal const string EpicLoot = "randyknapp.mods.epicloot";
	internal const string EpicLootVersion = "0.15.6";
	internal const string ServerCharacters = "org.bepinex.plugins.servercharacters";
	internal const string QuickStack = "goldenrevolver.quick_stack_store";
	internal const string EquipmentAndQuickSlots = "randyknapp.mods.equipmentandquickslots";
	internal const string DropThat = "asharppen.valheim.drop_that";
	internal const string StarLevelSystem = "MidnightsFX.StarLevelSystem";
	internal const string DiscordBot = "RustyMods.DiscordBot";
	internal const string DiscordConnector = "nwesterhausen.DiscordConnector";
	internal const string FedoHud = "fedo.hud";
	internal const string Jalsalin = "ezomic.valheim.jalsalin";
	internal const string AaaCrafting = "Azumatt.AzuAntiArthriticCrafting";
	internal const string SkilledCarryWeight = "Searica.Valheim.SkilledCarryWeight";
	internal const string QuickCart = "Searica.Valheim.QuickCart";
	internal const string AzuCraftyBoxes = "Azumatt.AzuCraftyBoxes";
	internal const string StoreAndCraft = "com.morda.storeandcraft";
	internal const string ComfortMe = "hardwire99.comfortme";
	internal const string AmmoCount = "aedenthorn.AmmoCount";
	internal const string NoSmokeStayLit = "TastyChickenLegs.NoSmokeStayLit";
	internal const string BetterUi = "MK_BetterUI";
	internal const string PlantEasily = "advize.PlantEasily";
	internal const string PlantEverything = "advize.PlantEverything";
	internal const string ItemStacks = "shudnal.ItemStacksItemWeights";
	internal const string Sailing = "org.bepinex.plugins.sailing";
	internal const string BetterWisps = "digitalroot.betterwisps";
	internal const string MultiUserChest = "com.maxsch.valheim.MultiUserChest";
	internal const string FortifySkills = "dethkube.Valheim.FortifySkillsReborn";
	internal const string LogoutTweaks = "com.orianaventure.mod.LogoutTweaks";
	internal const string TameRiding = "uk.ainzworth.valheim.tameridingoverhaul";
	internal const string NetworkPerformance = "MidnightsFX.NetworkPerformanceSystem";
	internal const string FastLink = "Azumatt.FastLink";
	internal const string ShipStats = "Azumatt.ShipStats";
	internal const string Treadwell = "com.jstack424.treadwell";

	/// <summary>
	/// Returns the same list object that Inspect fills, with one message for each installed mod
	/// that failed to initialize or is not on its tested list.
	/// </summary>
	internal static IReadOnlyList<string> Unsupported => unsupported;

	internal static void Inspect()
	{
		// Clearing all four collections first makes Inspect repeatable: a second call reflects the
		// current chainloader state and adds no duplicate messages.
		installed.Clear(); available.Clear(); unavailable.Clear(); unsupported.Clear();
		foreach (KeyValuePair<string, Version[]> tested in TestedVersions)
		{
			// Only mods that are keys of TestedVersions are ever considered, so a loaded mod
			// missing from that dictionary is in none of the sets.
			if (!Chainloader.PluginInfos.TryGetValue(tested.Key, out PluginInfo plugin))
				continue;
			installed.Add(tested.Key);
			// The version must equal one listed entry exactly. For example, StarLevelSystem 1.33.0
			// passes, but 1.33.1 or 1.36.0 lands in the unavailable branch. A null Instance means
			// the plugin is listed but its object was never created.
			if (plugin.Instance != null && tested.Value.Contains(plugin.Metadata.Version))
				available.Add(tested.Key);
			else
			{
				// For a loaded comfortme 1.2.0, this produces "<Name> 1.2.0 is not in the tested
				// versions: 1.3.1, 1.4.0.".
				string reason = (plugin.Instance == null ?
					plugin.Metadata.Name + " did not initialize." :
					plugin.Metadata.Name + " " + plugin.Metadata.Version + " is not in the tested versions: "
						+ string.Join(", ", tested.Value.Select(version => version.ToString())) + ".");
				unavailable[tested.Key] = reason;
				unsupported.Add("Unsupported mod: " + reason);
			}
		}
	}

	/// <summary>
	/// This is true even for unavailable mods. Use TryGet to decide whether an integration may run.
	/// </summary>
	internal static bool Installed(string id) => installed.Contains(id);
	/// <summary>
	/// Returns null both for available mods and for mods that are not installed.
	/// </summary>
	internal static string UnavailableReason(string id) => unavailable.TryGetValue(id, out string reason) ? reason : null;

	/// <summary>Marks an integration as unavailable with the given reason.</summary>
	internal static void DisableIntegration(string id, string reason)
	{
		// Leaves installed untouched, so Installed stays true while TryGet turns false. A later
		// reason overwrites an earlier one for the same id.
		available.Remove(id);
		unavailable[id] = reason;
	}

	/// <summary>
	/// When the plugin is loaded but unavailable, this returns false yet still sets plugin from
	/// PluginInfos, so callers must check the result before using plugin.
	/// </summary>
	internal static bool TryGet(string id, out PluginInfo plugin) => Chainloader.PluginInfos.TryGetValue(id, out plugin) && available.Contains(id);

	/// <summary>For mods outside the tested list: true only when the plugin initialized at exactly this version.</summary>
	internal static bool TryGetExact(string id, string version, out PluginInfo plugin) => Chainloader.PluginInfos.TryGetValue(id, out plugin) && plugin.Instance != null && plugin.Metadata.Version == new Version(version);

	/// <summary>
	/// Maps each plugin id to every version accepted for it.
	/// </summary>
	private static readonly Dictionary<string, Version[]> TestedVersions = new()
	{
		[EpicLoot] = new[] { new Version(EpicLootVersion) },
		[ServerCharacters] = new[] { new Version("1.4.17") },
		[QuickStack] = new[] { new Version("1.4.16") },
		[EquipmentAndQuickSlots] = new[] { new Version("3.2.1") },
		[DropThat] = new[] { new Version("3.1.7") },
		[StarLevelSystem] = new[] { new Version("1.32.0"), new Version("1.33.0"), new Version("1.34.0"), new Version("1.35.0") },
		[DiscordBot] = new[] { new Version("1.4.11") },
		[DiscordConnector] = new[] { new Version("3.2.0") },
		[FedoHud] = new[] { new Version("1.1.2") },
		[Jalsalin] = new[] { new Version("1.4.2") },
		[AaaCrafting] = new[] { new Version("2.1.12") },
		[SkilledCarryWeight] = new[] { new Version("1.6.1") },
		[QuickCart] = new[] { new Version("1.0.1") },
		[AzuCraftyBoxes] = new[] { new Version("1.8.28") },
		[ComfortMe] = new[] { new Version("1.3.1"), new Version("1.4.0") },
		[AmmoCount] = new[] { new Version("0.5.1") },
		[NoSmokeStayLit] = new[] { new Version("2.4.4") },
		[BetterUi] = new[] { new Version("2.5.14") },
		[PlantEasily] = new[] { new Version("2.3.1") },
		[PlantEverything] = new[] { new Version("1.21.4") },
		[ItemStacks] = new[] { new Version("1.1.1") },
		[Sailing] = new[] { new Version("1.1.12") },
		[BetterWisps] = new[] { new Version("1.0.46") },
		[MultiUserChest] = new[] { new Version("0.6.2") },
		[FortifySkills] = new[] { new Version("1.7.1") },
		[LogoutTweaks] = new[] { new Version("1.0.0") },
		[StoreAndCraft] = new[] { new Version("1.6.0") },
		[TameRiding] = new[] { new Version("0.1.20") },
		[FastLink] = new[] { new Version("1.5.3") },
		[ShipStats] = new[] { new Version("1.0.8") },
		[Treadwell] = new[] { new Version("1.0.1") },
	};
	/// <summary>
	/// Loaded ids from TestedVersions, whether or not they passed the checks.
	/// </summary>
	private static readonly HashSet<string> installed = new();
	private static readonly HashSet<string> available = new();
	/// <summary>
	/// Reason per id, readable through UnavailableReason.
	/// </summary>
	private static readonly Dictionary<string, string> unavailable = new();
	private static readonly List<string> unsupported = new();
}
