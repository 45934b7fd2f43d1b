// Stand-in for the game (assembly_valheim): the hotkey bar.
using System.Collections.Generic;
using UnityEngine;

public class HotkeyBar : MonoBehaviour
{
    private class ElementData
    {
        public GameObject m_go;
    }

    private List<ElementData> m_elements = new List<ElementData>();
}
