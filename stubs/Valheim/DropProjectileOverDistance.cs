// Stand-in for the game (assembly_valheim): drops projectiles as an object travels.
using UnityEngine;

public class DropProjectileOverDistance : MonoBehaviour
{
    public void FixedUpdate()
    {
    }

    public void SpawnProjectile()
    {
    }
}
