// Stand-in for the game (assembly_valheim): plays the game's cinematics.
public static class CinematicsManager
{
    public static bool m_playing;

    public static bool IsPlaying() => m_playing;
}
