// Stand-in for the game (assembly_valheim): the graphics settings in use and their presets.
public class GraphicsSettingsManager
{
    public static GraphicsSettingsManager Instance;
    private GraphicsSettingsState m_currentPlayerSettings = new GraphicsSettingsState { m_simulationDistance = 4 };

    public GraphicsSettingsState ActiveSettings => m_currentPlayerSettings;

    public GraphicsSettingsState CurrentPlayerSettingsRaw => m_currentPlayerSettings;

    public void LoadGraphicsSettingsFromPlayerPrefs() => m_currentPlayerSettings.m_simulationDistance = PlatformPrefs.GetInt("SimulationDistance", 4);

    public void SetGraphicsSettingsFromPreset(GraphicsModeConfiguration config, ref GraphicsSettingsState state, GraphicsSettingsPreset preset, bool isApplied)
    {
        // Sets only two fields here; the game's presets fill in every graphics setting.
        state.m_antiAliasing = preset != GraphicsSettingsPreset.Low;
        state.m_simulationDistance = preset == GraphicsSettingsPreset.Low ? 2 : 4;
    }
}
