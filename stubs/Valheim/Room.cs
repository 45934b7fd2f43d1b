// Stand-in for the game (assembly_valheim): a dungeon room.
using System;
using UnityEngine;

public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0,
        Crypt = 1
    }

    public Vector3Int m_size = new Vector3Int(8, 4, 8);

    public void Awake()
    {
    }
}
