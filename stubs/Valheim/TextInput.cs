// Stand-in for the game (assembly_valheim): the text entry window, such as for a sign.
using UnityEngine;

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeSelf;
}
