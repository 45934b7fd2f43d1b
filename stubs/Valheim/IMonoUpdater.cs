// Stand-in for the game (assembly_valheim): an object whose updates the game drives itself.
public interface IMonoUpdater
{
}
