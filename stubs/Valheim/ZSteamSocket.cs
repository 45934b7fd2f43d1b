// Stand-in for the game (assembly_valheim): a connection over the platform network.
using Steamworks;

public class ZSteamSocket : ISocket
{
    private HSteamNetConnection m_con;
    private string m_hostName;
    public int m_sendQueueSize;

    public ZSteamSocket(string hostName) => m_hostName = hostName;

    private static void RegisterGlobalCallbacks()
    {
    }

    public bool IsConnected() => true;

    public void Flush()
    {
    }

    public string GetHostName() => m_hostName;

    public int GetSendQueueSize() => m_sendQueueSize;
}
