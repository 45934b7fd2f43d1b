// Stand-in for the game (assembly_valheim): an item lying in the world that is picked, such as a stone.
using UnityEngine;

public class PickableItem : MonoBehaviour, Interactable
{
}
