// Stand-in for the game (assembly_valheim): a small cache of looked-up values.
using System.Collections.Generic;

public class LRUCache<T>
{
    private readonly Dictionary<string, T> m_entries = new();

    public void EvictAll() => m_entries.Clear();
}
