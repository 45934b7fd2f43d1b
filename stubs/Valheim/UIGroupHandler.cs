// Stand-in for the game (assembly_valheim): a group of UI elements that has the input focus while
// it is active.
using UnityEngine;

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive => isActiveAndEnabled;
}
