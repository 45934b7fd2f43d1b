// Stand-in for the game (assembly_valheim): installed downloadable content.
using System.Collections.Generic;
using UnityEngine;

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;

    public HashSet<string> m_installed = new HashSet<string>();

    public bool IsDLCInstalled(string name)
    {
        return name.Length == 0 || m_installed.Contains(name);
    }
}
