// Stand-in for the game (assembly_valheim): breeding of tamed creatures.
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public float m_partnerCheckRange = 3f;
    public float m_totalCheckRange = 10f;
    public Character m_character;
    public int m_minOffspringLevel;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public void Procreate()
    {
        if (m_character == null || !m_character.IsTamed() || m_partnerCheckRange <= 0f || m_totalCheckRange <= 0f)
        {
            return;
        }
        int population = 0;
        int partners = 0;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || other.m_name != m_character.m_name)
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= m_totalCheckRange)
            {
                population++;
            }
            if (distance <= m_partnerCheckRange && other.IsTamed())
            {
                partners++;
            }
        }
        // A partner nearby and fewer than four of its kind around: one offspring.
        if (partners > 0 && population < 4)
        {
            // This stub copies the whole creature at once, unlike the game, which makes it
            // pregnant and later spawns its offspring prefab.
            Object.Instantiate(gameObject, transform.position, transform.rotation);
        }
    }
}
