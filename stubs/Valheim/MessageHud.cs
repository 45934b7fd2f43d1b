// Stand-in for the game (assembly_valheim): the messages on screen.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center,
        Text
    }

    public static MessageHud instance;
    public GameObject m_biomeFoundStinger;
    public TMP_Text m_messageText;
    public Image m_messageIcon;
    private List<string> m_messageLog = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showAmount = false, bool priority = false)
    {
        // Unlike the game, nothing is drawn on screen and the type, icon and amount are ignored;
        // the text is only logged.
        AddLog(text);
    }

    public void MessageAll(MessageType type, string text)
    {
        // The game sends this message to every player over the network; this stub only shows it
        // locally.
        ShowMessage(type, text);
    }

    public void AddLog(string logText)
    {
        m_messageLog.Add(logText);
    }
}
