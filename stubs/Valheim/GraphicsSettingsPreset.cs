// Stand-in for the game (assembly_valheim): a graphics quality preset.
public enum GraphicsSettingsPreset
{
    Low,
    High
}
