// Stand-in for the game (assembly_valheim): the in-game menu.
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public GameObject m_root;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance && instance.m_root && instance.m_root.activeSelf;
    }
}
