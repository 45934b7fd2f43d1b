// Stand-in for the game (assembly_valheim): the skills screen.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();

    public void Setup(Player player)
    {
        m_elements.Clear();
    }
}
