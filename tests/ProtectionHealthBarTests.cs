/*
 * Builds a minimal Hud with a health bar, its bar rect and its health text. It then calls the
 * private UpdateHealth by reflection for a player at 80 of 100 health carrying a 50-point
 * Staff_shield. An extra TMP_Text under the health bar must show the shield's remaining points.
 * That text must be switched off once the damage exceeds the absorb.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionHealthBarTests
    {
        [Fact]
        public void TheHealthBarShowsWhatIsLeftOfAProtectionShield()
        {
            _ = StartedPlugin.Plugin;
            GameObject screen = new GameObject("ProtectionHud", typeof(RectTransform)), body = new GameObject("Shielded");
            try
            {
                // The screen is inactive while the Hud's fields are wired, so its components wake
                // only after they are set.
                screen.SetActive(false);
                Hud hud = screen.AddComponent<Hud>();
                hud.m_healthBarFast = Ui.Child<GuiBar>(screen, "HealthBar");
                hud.m_healthBarFast.m_bar = Ui.Child<RectTransform>(hud.m_healthBarFast.gameObject, "Bar");
                hud.m_healthText = Ui.Child<TextMeshProUGUI>(hud.m_healthBarFast.gameObject, "HealthText");
                hud.m_healthText.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field"));
                screen.SetActive(true);
                Player player = body.AddComponent<Player>();
                player.SetMaxHealth(100f);
                player.SetHealth(80f);
                SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
                shield.name = "Staff_shield";
                shield.m_absorbDamage = 50f;
                shield = (SE_Shield)player.GetSEMan().AddStatusEffect(shield);
                // Returns the first TMP_Text under the bar, inactive ones included, that isn't the
                // health text. Returns null while the health text is the only one.
                Transform Number() => hud.m_healthBarFast.GetComponentsInChildren<TMP_Text>(true).Length > 1
                    ? System.Array.Find(hud.m_healthBarFast.GetComponentsInChildren<TMP_Text>(true), text => text != hud.m_healthText).transform : null;
                void Update() => AccessTools.Method(typeof(Hud), "UpdateHealth").Invoke(hud, new object[] { player });
                // A fresh 50-point shield hit for 20 shows 30 left over the bar.
                shield.m_damage = 20f;
                Update();
                Assert.True(Number().gameObject.activeInHierarchy);
                Assert.Equal("30", Number().GetComponent<TMP_Text>().text);
                // Once broken, the ice and its number are gone.
                shield.m_damage = 60f;
                Update();
                // activeSelf is checked because the number still exists but must be switched off.
                Assert.False(Number().gameObject.activeSelf);
            }
            finally
            {
                Object.Destroy(screen);
                Object.Destroy(body);
            }
        }
    }
}
