// Stand-in for the game (assembly_valheim): the chat window.
using System.Collections.Generic;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;
    private readonly List<string> m_worldTexts = new List<string>();

    public bool HasFocus()
    {
        return m_focused;
    }

    public void SendText(Talker.Type type, string text)
    {
    }

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        // Shouts are shown in capitals.
        if (type == Talker.Type.Shout)
        {
            text = text.ToUpper();
        }
        m_worldTexts.Add(text);
    }
}
