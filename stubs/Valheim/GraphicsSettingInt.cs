// Stand-in for the game (assembly_valheim): the graphics settings that take a whole number.
public enum GraphicsSettingInt
{
    SimulationDistance
}
