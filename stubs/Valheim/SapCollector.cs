// Stand-in for the game (assembly_valheim): a tap that draws sap from a root over time.
using UnityEngine;

public class SapCollector : MonoBehaviour, Interactable
{
    public string m_name = "$piece_sapcollector";
    public ZNetView m_mustConnectTo;
    public float m_secPerUnit = 10f;
    public int m_maxLevel = 4;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;
    public GameObject m_workingEffect;
    private ZNetView m_nview;
    private ResourceRoot m_root;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateTick", 0f, 5f);
    }

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + " ( " + GetLevel() + " / " + m_maxLevel + " )");
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetLevel() <= 0)
        {
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    private int GetLevel()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_level);
    }

    private void RPC_Extract(long caller)
    {
        int level = GetLevel();
        if (level <= 0)
        {
            return;
        }
        Transform point = m_spawnPoint ? m_spawnPoint : transform;
        ItemDrop sap = Instantiate(m_spawnItem, point.position, Quaternion.identity);
        sap.m_itemData.m_stack = level;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        UpdateEffects();
    }

    public void UpdateTick()
    {
        if (m_mustConnectTo && !m_root)
        {
            m_root = GetComponentInParent<ResourceRoot>();
        }
        if (m_nview.IsOwner() && m_root && GetLevel() < m_maxLevel)
        {
            // Each tick adds a fixed five seconds in this stub, matching the repeat rate, while
            // the game adds the world time that has passed since the last update.
            float product = m_nview.GetZDO().GetFloat(ZDOVars.s_product) + 5f;
            if (product > m_secPerUnit && m_root.GetLevel() > 1f)
            {
                m_root.RPC_Drain(ZNet.GetUID(), 1f);
                m_nview.GetZDO().Set(ZDOVars.s_level, GetLevel() + 1);
                product = 0f;
            }
            m_nview.GetZDO().Set(ZDOVars.s_product, product);
        }
        UpdateEffects();
    }

    private void UpdateEffects()
    {
        if (m_workingEffect)
        {
            m_workingEffect.SetActive(m_root && GetLevel() < m_maxLevel);
        }
    }
}
