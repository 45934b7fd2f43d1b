// Stand-in for the game (assembly_valheim): a target that does not move.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
