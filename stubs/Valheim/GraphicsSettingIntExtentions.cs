// Stand-in for the game (assembly_valheim): the allowed range of each whole-number graphics setting.
public static class GraphicsSettingIntExtentions
{
    public static RangeIntInclusive GetRange(this GraphicsSettingInt obj) => new RangeIntInclusive(1, 5);
}
