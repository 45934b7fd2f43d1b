// Stand-in for the game (assembly_valheim): picks items at random by weight.
using System;
using System.Collections.Generic;

public class WeightedRandomCollection<T>
{
    private readonly List<(T Item, float Weight)> m_items = new();
    private bool m_removeOnSelect;

    public WeightedRandomCollection()
    {
    }

    public WeightedRandomCollection(IEnumerable<T> items, Func<T, float> weightSelector, bool removeOnSelect = false) => Setup(items, weightSelector, removeOnSelect);

    public void Setup(IEnumerable<T> items, Func<T, float> weightSelector, bool removeOnSelect = false)
    {
        m_items.Clear();
        foreach (T item in items) m_items.Add((item, weightSelector(item)));
        m_removeOnSelect = removeOnSelect;
    }

    public T Roll()
    {
        float total = 0f;
        foreach ((T _, float weight) in m_items) total += weight;
        float roll = UnityEngine.Random.Range(0f, total);
        for (int i = 0; i < m_items.Count; i++)
        {
            roll -= m_items[i].Weight;
            if (roll > 0f && i < m_items.Count - 1) continue;
            T item = m_items[i].Item;
            if (m_removeOnSelect) m_items.RemoveAt(i);
            return item;
        }
        return default;
    }
}
