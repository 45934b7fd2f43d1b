// Stand-in for the game (assembly_valheim): a dungeon entrance or exit.
using UnityEngine;

public class Teleport : MonoBehaviour
{
    public Teleport m_targetPoint;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !m_targetPoint)
        {
            return false;
        }
        // The traveler comes out one unit in front of the other door and one unit below its origin.
        Transform exit = m_targetPoint.transform;
        Vector3 point = exit.position + exit.forward - exit.up;
        if (character is Player player)
        {
            return player.TeleportTo(point, exit.rotation, false);
        }
        character.transform.position = point;
        return true;
    }
}
