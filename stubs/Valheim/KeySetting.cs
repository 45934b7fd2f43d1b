// Stand-in for the game (assembly_valheim): a key binding row.
using UnityEngine;

public class KeySetting
{
    public string m_keyName;
    public RectTransform m_keyTransform;
    public KeyCode[] m_blockedButtons;
}
