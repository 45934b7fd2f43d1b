// Stand-in for the game (assembly_valheim): the skills screen.
using System.Collections.Generic;
using UnityEngine;

public class SkillsDialog : MonoBehaviour
{
    public RectTransform m_listRoot;
    public GameObject m_elementPrefab;
    private List<GameObject> m_elements = new List<GameObject>();

    // One row for each skill the player has, in the order of the player's skill list.
    public void Setup(Player player)
    {
        foreach (GameObject element in m_elements)
        {
            Destroy(element);
        }
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            m_elements.Add(Instantiate(m_elementPrefab, m_listRoot));
        }
    }
}
