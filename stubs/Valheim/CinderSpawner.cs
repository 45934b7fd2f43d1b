// Stand-in for the game (assembly_valheim): spawns cinders from a fire.
using UnityEngine;

public class CinderSpawner : MonoBehaviour
{
    public void SpawnCinder()
    {
    }
}
