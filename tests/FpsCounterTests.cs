/*
 * Checks the Show FPS setting. Once the Hud wakes, its root holds a label named ProgressionFixFps
 * that starts disabled. GraphicsSettings gains a toggle named ProgressionFixShowFps with the text
 * Show FPS. Confirming the settings turns the label on or off to match the toggle, and when on,
 * its text ends in " FPS". The toggle ends at its first state, and Hud.instance is restored.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FpsCounterTests
    {
        [Fact]
        public void TheShowFpsSettingTurnsTheHudFrameRateOnAndOff()
        {
            _ = StartedPlugin.Plugin;
            Hud previous = Hud.instance;
            GameObject hudObject = new GameObject("FpsHud"), menu = new GameObject("FpsMenu");
            // Both objects start inactive so the Hud and GraphicsSettings fields can be filled in
            // before Awake runs; making the hud object active triggers it.
            hudObject.SetActive(false);
            menu.SetActive(false);
            try
            {
                Hud hud = hudObject.AddComponent<Hud>();
                hud.m_rootObject = new GameObject("FpsHudRoot");
                hud.m_rootObject.transform.SetParent(hudObject.transform);
                hud.m_healthText = new GameObject("FpsHealth").AddComponent<TextMeshProUGUI>();
                hud.m_healthText.transform.SetParent(hudObject.transform);
                hudObject.SetActive(true);
                // Find returns null if no label was added, so a missing label fails here with an
                // exception rather than an assertion.
                TMP_Text label = hud.m_rootObject.transform.Find("ProgressionFixFps").GetComponent<TMP_Text>();
                Assert.False(label.enabled);

                // The graphics settings list, with its quality toggle row as the template.
                GraphicsSettings settings = menu.AddComponent<GraphicsSettings>();
                settings.m_listRoot = new GameObject("FpsList", typeof(RectTransform)).GetComponent<RectTransform>();
                settings.m_listRoot.SetParent(menu.transform);
                settings.m_verticalLayoutGroup = settings.m_listRoot.gameObject.AddComponent<VerticalLayoutGroup>();
                // The template row holds a Toggle with a Label text child, the same layout the new
                // row's Label lookup below relies on.
                GameObject row = settings.m_qualityTogglePrefab = new GameObject("FpsRow", typeof(RectTransform));
                row.transform.SetParent(settings.m_listRoot);
                row.SetActive(false);
                GameObject toggleObject = new GameObject("Toggle", typeof(RectTransform));
                toggleObject.transform.SetParent(row.transform);
                toggleObject.AddComponent<Toggle>();
                new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>().transform.SetParent(toggleObject.transform);
                settings.Initialize();
                Toggle show = null;
                foreach (Toggle toggle in settings.m_listRoot.GetComponentsInChildren<Toggle>(true))
                    if (toggle.name == "ProgressionFixShowFps") show = toggle;
                Assert.Equal("Show FPS", show.transform.Find("Label").GetComponent<TMP_Text>().text);
                bool before = show.isOn;
                // Runs on, off, then the starting value, so the last pass leaves the setting as it
                // was found.
                foreach (bool on in new[] { true, false, before })
                {
                    show.isOn = on;
                    settings.OnOkAsync();
                    // The two 0.3 second frames give the confirm and the label update time to run
                    // before the check.
                    Frames.Step(0.3f);
                    Frames.Step(0.3f);
                    Assert.Equal(on, label.enabled);
                    // The text is only checked while the label is shown.
                    if (on) Assert.EndsWith(" FPS", label.text);
                }
            }
            finally
            {
                Object.Destroy(hudObject);
                Object.Destroy(menu);
                Hud.instance = previous;
            }
        }
    }
}
