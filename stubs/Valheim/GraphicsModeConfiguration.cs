// Stand-in for the game (assembly_valheim): a graphics mode.
using UnityEngine;

public class GraphicsModeConfiguration
{
}
