// Stand-in for the game (assembly_valheim): a dungeon entrance or exit.
using UnityEngine;

public class Teleport : MonoBehaviour
{
    public Transform m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint)
        {
            return false;
        }
        character.transform.position = m_targetPoint.position;
        return true;
    }
}
