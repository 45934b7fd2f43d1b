namespace EpicLootProgressionFix;

using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

internal static class CombatStatsDps {
	// The dps text each detail row was given, by row.
	private static readonly ConditionalWeakTable<object, TMP_Text> DpsColumns = new();
	private static AccessTools.FieldRef<object, TMP_Text> nameOf;
	private static AccessTools.FieldRef<object, TMP_Text> valueOf;
	private static AccessTools.FieldRef<object, TMP_Text> shareOf;
	private static AccessTools.FieldRef<object, TMP_Text> summaryOf;
	private static AccessTools.FieldRef<object, TMP_Text> kindNameOf;
	private static AccessTools.FieldRef<object, TMP_Text> kindAmountOf;
	private static AccessTools.FieldRef<object, RectTransform> panelOf;
	private static MethodInfo windowSecondsOf;
	private static MethodInfo windowTotalOf;
	private static MethodInfo rowTotalOf;
	private static MethodInfo fontColor;
	private static MethodInfo addColumn;
	private static Func<float, string> format;
	private static string dim;
	private static object drawn;

	// How far the detail row's content steps left to make room for the dps column.
	private const float DetailShift = 52f;
	// How far the compact row's name and value give way to the dps text.
	private const float CompactShift = 60f;

	internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
		if (!Chainloader.PluginInfos.TryGetValue("obsatia.CombatStats", out var info)) {
			return;
		}

		var combatStats = info.Instance.GetType().Assembly;
		var recorder = combatStats.GetType("CombatStats.Stats.StatsRecorder", true);
		var snapshot = combatStats.GetType("CombatStats.Stats.WindowSnapshot", true);
		var counts = combatStats.GetType("CombatStats.Stats.CombatantRow", true);
		var meter = combatStats.GetType("CombatStats.Ui.MeterRow", true);
		var detail = combatStats.GetType("CombatStats.Ui.DetailWindow", true);
		var line = combatStats.GetType("CombatStats.Ui.DetailWindow+KindLine", true);
		var style = combatStats.GetType("CombatStats.Ui.UiStyle", true);
		var whole = AccessTools.Method(recorder, "Snapshot",
			new[] { typeof(double), typeof(int), typeof(Func<long, string>) });
		var draw = AccessTools.Method(meter, "Build", new[] { typeof(RectTransform), typeof(bool) });
		var fill = AccessTools.Method(meter, "Apply", new[] { counts, typeof(float), typeof(float),
			typeof(bool), typeof(bool), typeof(bool), typeof(string) });
		var open = AccessTools.Method(detail, "Build", Type.EmptyTypes);
		var layout = AccessTools.Method(detail, "Layout", Type.EmptyTypes);
		var created = AccessTools.Method(line, "Create", new[] { typeof(RectTransform) });
		var figure = AccessTools.Method(meter, "Format", new[] { typeof(float) });
		var emphasis = AccessTools.Field(style, "Dim");
		addColumn = AccessTools.Method(detail, "Column", new[] { typeof(string), typeof(float), typeof(float) });
		windowSecondsOf = AccessTools.PropertyGetter(snapshot, "WindowSeconds");
		windowTotalOf = AccessTools.PropertyGetter(snapshot, "Total");
		rowTotalOf = AccessTools.PropertyGetter(counts, "Total");
		fontColor = AccessTools.PropertyGetter(style, "FontColor");
		if (whole == null || draw == null || fill == null || open == null || layout == null
			|| created == null || figure == null || emphasis == null || addColumn == null
			|| windowSecondsOf == null || windowTotalOf == null || rowTotalOf == null || fontColor == null) {
			throw new MissingMemberException("CombatStats' meter changed.");
		}

		nameOf = AccessTools.FieldRefAccess<TMP_Text>(meter, "_name");
		valueOf = AccessTools.FieldRefAccess<TMP_Text>(meter, "_value");
		shareOf = AccessTools.FieldRefAccess<TMP_Text>(meter, "_share");
		panelOf = AccessTools.FieldRefAccess<RectTransform>(detail, "_panel");
		summaryOf = AccessTools.FieldRefAccess<TMP_Text>(detail, "_summary");
		kindNameOf = AccessTools.FieldRefAccess<TMP_Text>(line, "_name");
		kindAmountOf = AccessTools.FieldRefAccess<TMP_Text>(line, "_amount");
		format = AccessTools.MethodDelegate<Func<float, string>>(figure);
		dim = ColorUtility.ToHtmlStringRGB((Color)emphasis.GetValue(null));

		harmony.Patch(whole, postfix: Patch(nameof(RememberSnapshot)));
		harmony.Patch(draw, postfix: Patch(nameof(MakeRoom)));
		harmony.Patch(fill, postfix: Patch(nameof(ShowDps)));
		harmony.Patch(open, postfix: Patch(nameof(AddHeading)));
		harmony.Patch(created, postfix: Patch(nameof(MoveKindAmount)));
		harmony.Patch(layout, postfix: Patch(nameof(ShowGroupDps)));
		log.LogInfo("CombatStats shows damage per second over the whole window.");
	}

	private static HarmonyMethod Patch(string name) {
		return new HarmonyMethod(typeof(CombatStatsDps), name);
	}

	// Remember the most recent snapshot, which is the one being drawn.
	private static void RememberSnapshot(object __result) {
		drawn = __result;
	}

	private static string PerSecond(float amount) {
		return format(amount / (int)windowSecondsOf.Invoke(drawn, null));
	}

	private static void MakeRoom(object __result, bool __1) {
		var nameBox = nameOf(__result).rectTransform;
		var valueBox = valueOf(__result).rectTransform;
		if (!__1) {
			// The compact row: the name gives way and the value widens to the left.
			nameBox.offsetMax -= new Vector2(CompactShift, 0);
			valueBox.offsetMin -= new Vector2(CompactShift, 0);
			return;
		}

		// The detail row: a copy of the share text becomes the dps column at the right edge,
		// and the name and value step over.
		var share = shareOf(__result);
		var dps = UnityEngine.Object.Instantiate(share, share.transform.parent);
		dps.name = "Dps";
		dps.rectTransform.offsetMin = new Vector2(valueBox.offsetMax.x - 48f, dps.rectTransform.offsetMin.y);
		dps.rectTransform.offsetMax = new Vector2(valueBox.offsetMax.x, dps.rectTransform.offsetMax.y);
		DpsColumns.Add(__result, dps);
		nameBox.offsetMax -= new Vector2(DetailShift, 0);
		valueBox.offsetMin -= new Vector2(DetailShift, 0);
		valueBox.offsetMax -= new Vector2(DetailShift, 0);
	}

	private static void ShowDps(object __instance, object __0) {
		var amount = (float)rowTotalOf.Invoke(__0, null);
		if (DpsColumns.TryGetValue(__instance, out var dps)) {
			dps.text = PerSecond(amount);
		} else {
			// A compact row has no column of its own, so the dps follows the figure in its value text.
			var value = valueOf(__instance);
			value.text = value.text.Insert(format(amount).Length, "  <color=#" + dim + ">" + PerSecond(amount) + "/s</color>");
		}
	}

	// The damage heading steps over and a dps heading is added beside it.
	private static void AddHeading(object __instance) {
		var panel = panelOf(__instance);
		if (panel == null) {
			return;
		}

		var header = (RectTransform)panel.Find("Columndamage");
		header.offsetMin -= new Vector2(DetailShift, 0);
		header.offsetMax -= new Vector2(DetailShift, 0);
		addColumn.Invoke(__instance, new object[] { "dps", 200f, 152f });
	}

	// Each kind line steps over so it stays under the shifted damage heading.
	private static void MoveKindAmount(object __result) {
		kindNameOf(__result).rectTransform.offsetMax -= new Vector2(DetailShift, 0);
		var amount = kindAmountOf(__result).rectTransform;
		amount.offsetMin -= new Vector2(DetailShift, 0);
		amount.offsetMax -= new Vector2(DetailShift, 0);
	}

	// The summary has no column to put the dps under, so it goes into its words before the hits.
	private static void ShowGroupDps(object __instance) {
		var summary = summaryOf(__instance);
		var spoken = summary == null ? -1 : summary.text.IndexOf("     hits ", StringComparison.Ordinal);
		if (spoken < 0) {
			return;
		}

		var family = ColorUtility.ToHtmlStringRGB((Color)fontColor.Invoke(null, null));
		summary.text = summary.text.Insert(spoken,
			"     dps <color=#" + family + ">" + PerSecond((float)windowTotalOf.Invoke(drawn, null)) + "</color>");
	}
}
