// Stand-in for the game (assembly_valheim): a doorway where two dungeon rooms meet.
using UnityEngine;

public class RoomConnection : MonoBehaviour
{
}
