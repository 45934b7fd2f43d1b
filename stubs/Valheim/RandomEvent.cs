// Stand-in for the game (assembly_valheim): a raid or other random event.
using System.Collections.Generic;

public class RandomEvent
{
    public string m_name = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
}
