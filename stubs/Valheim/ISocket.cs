// Stand-in for the game (assembly_valheim): a peer's connection.
public interface ISocket
{
    bool IsConnected();

    void Flush();

    string GetHostName();

    int GetSendQueueSize();

    // Sends a package to the other end of the connection; a socket with no other end returns false,
    // and its rpc hands each call to its own handler, one process playing both ends.
    bool Send(ZPackage pkg) => false;

    // The next package that arrived from the other end, or null.
    ZPackage Recv() => null;
}
