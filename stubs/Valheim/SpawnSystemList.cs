// Stand-in for the game (assembly_valheim): a list of natural spawn entries.
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}
