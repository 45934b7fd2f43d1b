// Stand-in for the game (assembly_valheim): a small map kept in two sorted parallel arrays.
using System;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
{
    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int index = 0; index < m_length; index++)
            yield return new KeyValuePair<TKey, TValue>(m_keys[index], m_values[index]);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private TKey[] m_keys = new TKey[4];
    private TValue[] m_values = new TValue[4];
    private ushort m_length;

    public int Count => m_length;

    private int Find(TKey key) => Array.BinarySearch(m_keys, 0, m_length, key);

    public bool TryGetValue(TKey key, out TValue value)
    {
        int index = Find(key);
        value = index >= 0 ? m_values[index] : default;
        return index >= 0;
    }

    public bool Set(TKey key, TValue value)
    {
        int index = Find(key);
        if (index >= 0)
        {
            bool changed = !EqualityComparer<TValue>.Default.Equals(m_values[index], value);
            m_values[index] = value;
            return changed;
        }
        index = ~index;
        if (m_length == m_keys.Length)
        {
            Array.Resize(ref m_keys, m_length * 2);
            Array.Resize(ref m_values, m_length * 2);
        }
        Array.Copy(m_keys, index, m_keys, index + 1, m_length - index);
        Array.Copy(m_values, index, m_values, index + 1, m_length - index);
        m_keys[index] = key;
        m_values[index] = value;
        m_length++;
        return true;
    }

    public bool Remove(TKey key)
    {
        int index = Find(key);
        if (index < 0) return false;
        m_length--;
        Array.Copy(m_keys, index + 1, m_keys, index, m_length - index);
        Array.Copy(m_values, index + 1, m_values, index, m_length - index);
        return true;
    }

    public KeyValuePair<TKey, TValue> At(int index) => new KeyValuePair<TKey, TValue>(m_keys[index], m_values[index]);
}
