// Stand-in for the game (assembly_valheim): a peer's connection.
public interface ISocket
{
    bool IsConnected();

    void Flush();

    string GetHostName();

    int GetSendQueueSize();
}
