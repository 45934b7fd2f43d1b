/*
 * Shows a frame-rate label in the HUD's top-left corner when the player turns it on in the
 * graphics settings. The HUD patch creates the hidden label and a single counter component. The
 * settings patches add a Show FPS checkbox and, when OK is pressed, write its state into Shown.
 * Shown persists the preference and re-enables the counter. While Shown is false the counter
 * switches itself off; otherwise it refreshes the label about twice a second.
 */
namespace EpicLootProgressionFix;

using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

// Adds an opt-in FPS readout to the HUD, toggled from the graphics settings.
internal sealed class FpsCounter : MonoBehaviour
{
	const string Preference = "ProgressionFixShowFps";
	const string ToggleName = "ProgressionFixShowFps";
	/// <summary>
	/// Cached preference. It is null until first read, then loaded once from PlatformPrefs, where 0
	/// means hidden.
	/// </summary>
	static bool? shown;
	static FpsCounter instance;
	TextMeshProUGUI label;
	int frames;
	float elapsed;

	internal static bool Shown
	{
		get => shown ??= PlatformPrefs.GetInt(Preference, 0) == 1;
		private set
		{
			shown = value;
			PlatformPrefs.SetInt(Preference, value ? 1 : 0);
			PlatformPrefs.Save();
			// Only turning the counter on wakes the component. Turning it off is left to Update,
			// which hides the label and disables itself.
			if (value && instance)
				instance.enabled = true;
		}
	}

	void Update()
	{
		if (!Shown)
		{
			// Resets the counts on hide, so a later show starts a fresh half-second sample.
			if (label.enabled)
			{
				label.enabled = false;
				frames = 0;
				elapsed = 0;
			}
			enabled = false;
			return;
		}
		frames++;
		elapsed += Time.unscaledDeltaTime;
		// Averages over at least half a second of unscaled time, so time scaling does not skew it.
		// For example, 31 frames in 0.52 s shows 60 FPS.
		if (elapsed < 0.5f)
			return;
		label.SetText("{0} FPS", Mathf.RoundToInt(frames / elapsed));
		label.enabled = true;
		frames = 0;
		elapsed = 0;
	}

	[HarmonyPatch(typeof(Hud), nameof(Hud.Awake))]
	static class Create
	{
		static void Postfix(Hud __instance)
		{
			// No label is made when there is no graphics device or on a dedicated server.
			if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
				|| ZNet.instance != null && ZNet.instance.IsDedicated())
				return;
			var parent = __instance.m_rootObject.transform;
			var text = new GameObject("ProgressionFixFps", typeof(RectTransform));
			var rect = (RectTransform)text.transform;
			rect.SetParent(parent, false);
			// Anchor and pivot sit at the top-left, so the (6, -2) offset places the label just
			// inside that corner.
			rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0, 1);
			rect.anchoredPosition = new Vector2(6, -2);
			rect.sizeDelta = new Vector2(160, 24);
			var label = text.AddComponent<TextMeshProUGUI>();
			label.font = __instance.m_healthText.font;
			label.fontSize = 18;
			label.color = Color.white;
			label.alignment = TextAlignmentOptions.TopLeft;
			label.textWrappingMode = TextWrappingModes.NoWrap;
			label.raycastTarget = false;
			label.outlineWidth = 0.25f;
			label.outlineColor = Color.black;
			// Starts hidden; Update enables it after the first full sample.
			label.enabled = false;
			instance = text.AddComponent<FpsCounter>();
			instance.label = label;
		}
	}

	[HarmonyPatch(typeof(GraphicsSettings), nameof(GraphicsSettings.Initialize))]
	static class Checkbox
	{
		static void Postfix(GraphicsSettings __instance, GameObject ___m_qualityTogglePrefab,
			System.Collections.Generic.List<Toggle> ___m_dynamicQualityToggles,
			RectTransform ___m_listRoot,
			VerticalLayoutGroup ___m_verticalLayoutGroup)
		{
			// The toggle is looked up by name, so running Initialize again does not add a second
			// row.
			if (__instance.transform.Find(ToggleName)
				|| ___m_dynamicQualityToggles.Exists(toggle => toggle && toggle.name == ToggleName))
				return;
			var row = Object.Instantiate(___m_qualityTogglePrefab,
				___m_qualityTogglePrefab.transform.parent);
			// Clones the quality-toggle template and puts the copy at the template's index, just
			// ahead of it.
			row.transform.SetSiblingIndex(___m_qualityTogglePrefab.transform.GetSiblingIndex());
			var toggle = row.GetComponentInChildren<Toggle>(true);
			toggle.name = ToggleName;
			toggle.transform.Find("Label").GetComponent<TMP_Text>().text = "Show FPS";
			// Drops the template's listeners, so clicking changes nothing right away; the value is
			// read only when OK is pressed.
			toggle.onValueChanged.RemoveAllListeners();
			toggle.SetIsOnWithoutNotify(Shown);
			row.SetActive(true);
			// Registering it among the dynamic toggles lets the OK prefix find it by name.
			___m_dynamicQualityToggles.Add(toggle);
			LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)row.transform.parent);
			// Resizes the list root to the sum of active row heights plus spacing, so the new row
			// fits. For example, three 30-unit rows with spacing 4 give 102.
			var height = 0f;
			for (var index = 0; index < ___m_listRoot.childCount; index++)
			{
				var child = (RectTransform)___m_listRoot.GetChild(index);
				if (child.gameObject.activeSelf)
					height += child.rect.height + ___m_verticalLayoutGroup.spacing;
			}
			___m_listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
		}
	}

	[HarmonyPatch(typeof(GraphicsSettings), nameof(GraphicsSettings.OnOkAsync))]
	static class Save
	{
		static void Prefix(System.Collections.Generic.List<Toggle> ___m_dynamicQualityToggles)
		{
			var toggle = ___m_dynamicQualityToggles.Find(value =>
				value && value.name == ToggleName);
			// Writes only when the box differs from the stored value, so a plain OK does not save
			// the prefs.
			if (toggle && toggle.isOn != Shown)
				Shown = toggle.isOn;
		}
	}
}
