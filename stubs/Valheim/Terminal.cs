// Stand-in for the game (assembly_valheim): a text console, the base of the chat window.
using System.Collections.Generic;
using Splatform;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    protected List<string> m_chatBuffer = new();

    public void AddString(string text) => m_chatBuffer.Add(text);

    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        // Shouts are shown in capitals.
        if (type == Talker.Type.Shout) text = text.ToUpper();
        AddString(user + ": " + text);
    }
}
