// Stand-in for the game (assembly_valheim): the window that shows a text, such as a rune stone.
using UnityEngine;

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public GameObject m_root;

    private void Awake() => instance = this;

    public bool IsVisible() => m_root && m_root.activeSelf;
}
