// Stand-in for the game (assembly_valheim): a read-only view of one object's values of one type.
using System;
using System.Collections.Generic;

public struct FastIterableKeyValues<TKey, TValue> where TKey : IComparable<TKey>
{
    private readonly BinarySearchDictionary<TKey, TValue> m_values;

    public FastIterableKeyValues(BinarySearchDictionary<TKey, TValue> values) => m_values = values;

    public int Count => m_values?.Count ?? 0;

    public KeyValuePair<TKey, TValue> this[int index] => m_values.At(index);
}
