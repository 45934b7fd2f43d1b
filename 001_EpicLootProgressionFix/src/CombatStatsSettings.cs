namespace EpicLootProgressionFix;

using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// The meter's settings the player changes in game are kept in a file of their own under BepInEx,
// outside the config folder the mod manager writes over, and applied over the pack's at every start.
static class CombatStatsSettings {
	private static string path;

	// Every setting the player changed, by section and key.
	private static readonly SortedDictionary<string, SortedDictionary<string, string>> Personal =
		new(StringComparer.Ordinal);

	internal static void Initialize(ManualLogSource log) {
		if (!Chainloader.PluginInfos.TryGetValue("obsatia.CombatStats", out var info)) {
			return;
		}

		var meter = info.Instance;
		var config = meter.Config;
		config.SaveOnConfigSet = false;

		var folder = Path.Combine(Paths.BepInExRootPath, "combat-stats-state");
		Directory.CreateDirectory(folder);
		path = Path.Combine(folder, "settings.dat");
		var applied = 0;
		if (File.Exists(path)) {
			// key=value lines under [section] headers, matched against the settings the meter declares.
			string section = null;
			foreach (var entry in File.ReadAllLines(path)) {
				var line = entry.Trim();
				if (line.Length is 0 || line.StartsWith("#")) {
					continue;
				}

				if (line.StartsWith("[") && line.EndsWith("]")) {
					section = line.Substring(1, line.Length - 2);
					continue;
				}

				var split = line.Split(new[] { '=' }, 2);
				var key = section == null || split.Length != 2 ? null : new ConfigDefinition(section, split[0].Trim());
				if (key == null || !config.ContainsKey(key)) {
					log.LogWarning("CombatStats has no setting for '" + line
						+ "' in BepInEx/combat-stats-state/settings.dat; it is dropped.");
					continue;
				}

				config[key].SetSerializedValue(split[1].Trim());
				Remember(key, split[1].Trim());
				applied++;
			}
		}

		// Every later change is remembered as its serialized value and written out.
		config.SettingChanged += (_, changed) => {
			Remember(changed.ChangedSetting.Definition, changed.ChangedSetting.GetSerializedValue());
			Save();
		};
		log.LogInfo("CombatStats applied " + applied
			+ " personal settings from BepInEx/combat-stats-state/settings.dat, outside Gale-managed config.");
	}

	private static void Remember(ConfigDefinition definition, string value) {
		if (!Personal.TryGetValue(definition.Section, out var section)) {
			Personal[definition.Section] = section = new SortedDictionary<string, string>(StringComparer.Ordinal);
		}
		section[definition.Key] = value;
	}

	// Writes the remembered settings under their sections, after a header for the player.
	private static void Save() {
		var text = new StringBuilder("## CombatStats settings this player changed in game. "
			+ "EpicLoot Progression Fix applies them over\n## BepInEx/config/obsatia.CombatStats.cfg at "
			+ "every start; delete a line to go back to the pack's value.\n");
		foreach (var section in Personal) {
			text.Append("\n[").Append(section.Key).Append("]\n");
			foreach (var entry in section.Value) {
				text.Append(entry.Key).Append(" = ").Append(entry.Value).Append('\n');
			}
		}

		WholeFile.Replace(path, Encoding.UTF8.GetBytes(text.ToString()));
	}
}
