// Stand-in for the game (assembly_valheim): taming of a creature.
using System.Collections.Generic;
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public string m_maxSummonReached = "$hud_maxsummonsreached";
    public Character m_character;
    public ZNetView m_nview;
    public bool m_saddled;
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    public float m_unsummonDistance;
    public bool m_startsTamed;
    public bool m_dropSaddleOnDeath = true;
    public Skills.SkillType m_levelUpOwnerSkill;
    public float m_levelUpFactor = 1f;
    public EffectList m_unSummonEffect = new EffectList();
    public Sadle m_saddle;
    public ItemDrop m_saddleItem;

    public void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        InvokeRepeating("TamingUpdate", 3f, 3f);
    }

    public void Update()
    {
        UpdateSummon();
    }

    /// <summary>
    /// Empty in this stub, so feeding never advances taming, whereas in the game a fed creature's
    /// taming time runs down until it becomes tame.
    /// </summary>
    public void TamingUpdate()
    {
    }

    /// <summary>
    /// Empty in this stub, whereas the game unsummons a summoned creature that strays too far from
    /// its owner.
    /// </summary>
    public void UpdateSummon()
    {
    }

    public void UnSummon()
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Destroy();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    public void UnsummonMaxInstances(int maxInstances)
    {
        if (m_character == null)
        {
            return;
        }
        List<Character> summons = new List<Character>();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character.m_name == m_character.m_name && character.IsTamed())
            {
                summons.Add(character);
            }
        }
        ZLog.DevLog(string.Format("Summon Name: {0} Count: {1} Limit: {2}", m_character.m_name, summons.Count, maxInstances));
        if (summons.Count <= maxInstances)
        {
            return;
        }
        Tameable oldest = summons[0].GetComponent<Tameable>();
        if (oldest != null)
        {
            oldest.UnSummon();
        }
        m_character.Message(MessageHud.MessageType.Center, m_maxSummonReached);
    }

    public int GetTameness()
    {
        ZNetView view = GetComponent<ZNetView>();
        float left = view && view.IsValid() ? view.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;
        return (int)((1f - Mathf.Clamp01(left / m_tamingTime)) * 100f);
    }

    public bool HaveSaddle()
    {
        return m_saddled;
    }

    /// <summary>
    /// The game also drops the saddle item near userPoint, but this stub only clears the flag.
    /// </summary>
    public bool DropSaddle(Vector3 userPoint)
    {
        bool had = m_saddled;
        m_saddled = false;
        return had;
    }

    public string GetStatusString()
    {
        // An alerted animal is frightened; otherwise a tame one is happy and one being tamed (its
        // taming time started running down) shows taming in progress. A wild one has no status.
        BaseAI ai = m_character.GetBaseAI();
        if (ai && ai.IsAlerted()) return "$hud_tamefrightened";
        if (m_character.IsTamed()) return "$hud_tamehappy";
        bool taming = m_nview && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) < m_tamingTime;
        return taming ? "$hud_tameinprogress" : "";
    }

    public string GetHoverText()
    {
        // A tame animal is marked so; one not yet tamed shows its tameness once that is above zero.
        int tameness = GetTameness();
        string state = m_character.IsTamed() ? "$hud_tame, " : tameness > 0 ? "$hud_tameness  " + tameness + "%, " : "";
        return m_character.m_name + " ( " + state + GetStatusString() + " )";
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && m_character.IsTamed();
    }

    public string GetName()
    {
        return m_character.m_name;
    }

    public bool IsTamed()
    {
        return m_character.IsTamed();
    }
}
