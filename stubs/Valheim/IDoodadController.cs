// Stand-in for the game (assembly_valheim): a controllable object.
using UnityEngine;

public interface IDoodadController
{
}
