// Stand-in for the game (assembly_valheim): a row of tab buttons.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class TabHandler : MonoBehaviour
{
    public class Tab
    {
        public Button m_button;
    }

    public List<Tab> m_tabs = new List<Tab>();
}
