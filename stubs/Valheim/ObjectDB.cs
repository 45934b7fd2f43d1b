// Stand-in for the game (assembly_valheim): the database of items and recipes.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return GetItemPrefab(name.GetStableHashCode());
    }

    public GameObject GetItemPrefab(int hash)
    {
        return TryGetItemPrefab(hash, out GameObject prefab) ? prefab : null;
    }

    public bool TryGetItemPrefab(int hash, out GameObject prefab)
    {
        return m_itemByHash.TryGetValue(hash, out prefab);
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(effect => effect.NameHash() == nameHash);
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(recipe => recipe.m_item && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}
