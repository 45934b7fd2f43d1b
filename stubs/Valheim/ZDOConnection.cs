// Stand-in for the game (assembly_valheim): a link from one object to another.
public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;

    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_type = type;
        m_target = target;
    }
}
