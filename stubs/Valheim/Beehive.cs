// Stand-in for the game (assembly_valheim): a beehive that makes honey over time.
using UnityEngine;

public class Beehive : MonoBehaviour, Interactable
{
    public string m_name = "$piece_beehive";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() == null)
        {
            return;
        }
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating("UpdateBees", 0f, 10f);
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || GetHoneyLevel() <= 0)
        {
            return false;
        }
        Extract();
        return true;
    }

    private void Extract()
    {
        m_nview.InvokeRPC("RPC_Extract");
    }

    private void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0)
        {
            return;
        }
        Transform point = m_spawnPoint ? m_spawnPoint : transform;
        ItemDrop honey = Instantiate(m_honeyItem, point.position, Quaternion.identity);
        honey.m_itemData.m_stack = level;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }

    private bool CheckBiome()
    {
        return (Heightmap.FindBiome(transform.position) & m_biome) != 0;
    }

    /// <summary>
    /// Always true in this stub, unlike the game, which checks the cover over the hive.
    /// </summary>
    public bool HaveFreeSpace()
    {
        return true;
    }

    public int GetHoneyLevel()
    {
        return m_nview.GetZDO().GetInt(ZDOVars.s_level);
    }

    public void UpdateBees()
    {
        bool biomeAndSpace = CheckBiome() && HaveFreeSpace();
        if (m_nview.IsOwner())
        {
            if (!biomeAndSpace)
            {
                return;
            }
            long now = ZNet.instance.GetTime().Ticks;
            long last = m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, now);
            float seconds = (float)System.TimeSpan.FromTicks(now - last).TotalSeconds;
            m_nview.GetZDO().Set(ZDOVars.s_lastTime, now);
            float product = m_nview.GetZDO().GetFloat(ZDOVars.s_product) + seconds;
            if (product > m_secPerUnit)
            {
                m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Min(GetHoneyLevel() + (int)(product / m_secPerUnit), m_maxHoney));
                product = 0f;
            }
            m_nview.GetZDO().Set(ZDOVars.s_product, product);
        }
    }
}
