// Stand-in for the game (assembly_valheim): the kinds of destructible objects.
[System.Flags]
public enum DestructibleType
{
    None = 0,
    Tree = 4
}
