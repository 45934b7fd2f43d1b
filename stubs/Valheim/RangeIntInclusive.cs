// Stand-in for the game (assembly_valheim): a whole-number range that includes both ends.
public struct RangeIntInclusive
{
    public int m_min;
    public int m_max;

    public RangeIntInclusive(int min, int max)
    {
        m_min = min;
        m_max = max;
    }
}
