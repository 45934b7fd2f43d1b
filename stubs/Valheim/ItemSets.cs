// Stand-in for the game (assembly_valheim): the named sets of items that a command can give.
using UnityEngine;

public class ItemSets : MonoBehaviour
{
}
