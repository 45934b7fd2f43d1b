/*
 * Draws an overhead health bar and name above a boss character, copied from EnemyHud's base hud.
 * Each LateUpdate, the bar is hidden while the boss is hidden, waiting, dead, out of show range or
 * behind the camera. Otherwise the bar is placed at the boss's top point and its name and health
 * are refreshed. The copy is built on first show and reused afterwards.
 */
using EpicLoot.Adventure;
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix
{
    sealed class BountyHealthBar : MonoBehaviour
    {
        Character character;
        GameObject display;
        GuiBar healthFast, healthSlow;
        TextMeshProUGUI label;

        void Awake()
        {
            this.character = GetComponent<Character>();
        }

        void LateUpdate()
        {
            EnemyHud hud = EnemyHud.instance;
            Player player = Player.m_localPlayer;
            Camera camera = Utils.GetMainCamera();
            // Distances are compared squared: with a show distance of 30, a boss 31 units away
            // gives 961 ≥ 900, so the bar is hidden.
            if (!character || !character.m_boss || character.m_hideHud ||
                FreshCreatureSpawns.Waiting(character) || character.IsDead() ||
                !hud || !player || !camera ||
                (character.transform.position - player.transform.position).sqrMagnitude >=
                    hud.m_maxShowDistance * hud.m_maxShowDistance)
            {
                if (display) display.SetActive(false);
                return;
            }

            Vector3 screenPoint = Utils.WorldToScreenPointScaled(camera, character.GetTopPoint());
            // A z at or below zero means the point lies behind the camera.
            if (screenPoint.z <= 0f) { if (display) display.SetActive(false); return; }

            // Only the Health and Name children stay active in the copy, and the friendly health
            // bar is switched off.
            if (!display)
            {
                display = UnityEngine.Object.Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
                display.name = "Bounty overhead health";
                foreach (Transform child in display.transform)
                    child.gameObject.SetActive(child.name == "Health" || child.name == "Name");
                healthFast = display.transform.Find("Health/health_fast").GetComponent<GuiBar>();
                healthSlow = display.transform.Find("Health/health_slow").GetComponent<GuiBar>();
                Transform friendlyBar = display.transform.Find("Health/health_fast_friendly");
                if (friendlyBar) friendlyBar.gameObject.SetActive(false);
                label = display.transform.Find("Name").GetComponent<TextMeshProUGUI>();
            }

            display.SetActive(true);
            display.transform.position = screenPoint;
            label.text = Localization.instance.Localize(character.m_name);
            float value = character.GetHealthPercentage();
            healthFast.SetValue(value);
            healthSlow.SetValue(value);
        }

        /// <summary>
        /// The copy is parented to the hud root, not to this object, so it has to be destroyed
        /// here.
        /// </summary>
        void OnDestroy() { if (display) UnityEngine.Object.Destroy(display); }
        void OnDisable() { if (display) display.SetActive(false); }
    }
}
