// Stand-in for the game (assembly_valheim): drops items when an object is destroyed.
using UnityEngine;

public class DropOnDestroyed : MonoBehaviour
{
    public void OnDestroyed()
    {
    }
}
