// Stand-in for the game (assembly_valheim): the compendium screen.
using System.Collections.Generic;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();

    public void UpdateTextsList()
    {
        m_texts.Clear();
        // The game's own page of the local player's active effects comes first.
        if (Player.m_localPlayer != null)
        {
            m_texts.Add(new TextInfo(Localization.instance.Localize("$inventory_activeeffects"), ""));
        }
    }
}
