// Stand-in for the game (assembly_valheim): a bed.
using UnityEngine;

public class Bed : MonoBehaviour
{
}
