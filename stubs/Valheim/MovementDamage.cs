// Stand-in for the game (assembly_valheim): the damage a creature deals by running into things.
using UnityEngine;

public class MovementDamage : MonoBehaviour
{
    public GameObject m_runDamageObject;
}
