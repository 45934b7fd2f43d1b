// Stand-in for the game (assembly_valheim): the in-game command console.
public class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    public static bool IsVisible() => instance && instance.m_visible;
}
