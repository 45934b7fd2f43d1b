// Stand-in for the game (assembly_valheim): the layout versions of saved data.
public static class Version
{
    public enum Item
    {
        Initial = 1,
        Current = 109
    }
}
