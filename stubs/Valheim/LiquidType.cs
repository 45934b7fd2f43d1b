// Stand-in for the game (assembly_valheim): the kinds of liquid.
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
