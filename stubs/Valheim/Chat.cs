// Stand-in for the game (assembly_valheim): the chat window.
using System.Collections.Generic;
using Splatform;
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
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        // A shout goes out to every player and into the chat window, under its sender's platform
        // user (the player's id on Steam); a normal line is heard only near the speaker, over its head.
        if (type == Talker.Type.Shout)
        {
            AddString(new PlatformUserID("Steam", player.GetPlayerID().ToString()), text, type);
        }
        AddInworldText(player.gameObject, player.GetPlayerID(), player.transform.position, type, new UserInfo(), text);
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
