// Stand-in for the game (assembly_valheim): a zone's terrain edits.
using UnityEngine;

public class TerrainComp : MonoBehaviour
{
}
