// Stand-in for the game (assembly_valheim): the health bars over creatures.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The stub only creates a bar showing the creature's name and removes it again; unlike the game,
/// it never places the bar over the creature or shows health or level, and the sadle argument is
/// ignored.
/// </summary>
public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;
    public GameObject m_hudRoot;
    public GameObject m_baseHud;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;
    public float m_hoverShowDuration = 60f;
    private Vector3 m_refPoint;
    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
    }

    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player)
        {
            UpdateHuds(player, null, Time.deltaTime);
        }
    }

    public void UpdateHuds(Player player, Sadle sadle, float dt)
    {
        m_refPoint = player.transform.position;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character != player && !m_huds.ContainsKey(character) && TestShow(character, true))
            {
                HudData hud = new HudData { m_character = character, m_gui = Instantiate(m_baseHud, m_hudRoot.transform) };
                hud.m_name = hud.m_gui.GetComponentInChildren<TextMeshProUGUI>();
                if (hud.m_name) hud.m_name.text = character.GetHoverName();
                m_huds.Add(character, hud);
            }
        }
        foreach (Character character in new List<Character>(m_huds.Keys))
        {
            HudData hud = m_huds[character];
            hud.m_hoverTimer += dt;
            if (!character || !TestShow(character, true))
            {
                Destroy(hud.m_gui);
                m_huds.Remove(character);
            }
        }
    }

    public bool TestShow(Character c, bool isVisible)
    {
        float distance = Vector3.Distance(c.transform.position, m_refPoint);
        // A boss shows its bar at the top of the screen instead, unless told not to hide it.
        return !(c.IsBoss() && !c.m_dontHideBossHud) && !c.m_hideHud && !c.IsDead() && isVisible && distance < (c.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance);
    }
}
