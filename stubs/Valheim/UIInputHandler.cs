// Stand-in for the game (assembly_valheim): an on-screen element that takes clicks.
using UnityEngine;

public class UIInputHandler : MonoBehaviour
{
}
