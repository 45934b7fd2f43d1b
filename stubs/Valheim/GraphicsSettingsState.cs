// Stand-in for the game (assembly_valheim): one set of graphics settings.
public struct GraphicsSettingsState
{
    public int m_simulationDistance;
    public bool m_antiAliasing;
}
