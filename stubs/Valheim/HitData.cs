// Stand-in for the game (assembly_valheim): a hit and its damage.
using UnityEngine;

public class HitData
{
    public enum HitType : byte
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Water,
        Smoke,
        EdgeOfWorld,
        Impact,
        Cart,
        Tree,
        Self,
        Structural,
        Turret,
        Boat,
        Stalagtite,
        Catapult,
        CinderFire,
        AshlandsOcean,
        Unknown = Undefined,
        Poison = Poisoned,
        Stalactite = Stalagtite,
        Cinder = CinderFire,
        ASHSea = AshlandsOcean,
        AshlandsLava,
        ASHLava = AshlandsLava,
        Incinerator,
        Drawbridge
    }

    /// <summary>
    /// Lacks the game's Damage = 1, Chop = 16 and Pickaxe = 32, so GetModifier has no case for chop
    /// or pickaxe and falls to default.
    /// </summary>
    [System.Flags]
    public enum DamageType
    {
        Blunt = 2,
        Slash = 4,
        Pierce = 8,
        Fire = 64,
        Frost = 128,
        Lightning = 256,
        Poison = 512,
        Spirit = 1024
    }

    /// <summary>
    /// Only Immune and Ignore are named; the game's enum starts at Normal = 0, so the default that
    /// GetModifier falls back to is Normal there and unnamed here.
    /// </summary>
    public enum DamageModifier
    {
        Immune = 3,
        Ignore = 4
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;
        public float m_nonPlayer;

        public DamageTypes Clone()
        {
            return this;
        }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier;
            m_blunt += other.m_blunt * multiplier;
            m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier;
            m_chop += other.m_chop * multiplier;
            m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier;
            m_frost += other.m_frost * multiplier;
            m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier;
            m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public float GetTotalBlockableDamage()
        {
            return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }

        public void ApplyArmor(float ac)
        {
            float total = GetTotalDamage();
            if (total > 0f && ac > 0f)
            {
                Modify(System.Math.Max(total - ac, total / 2f) / total);
            }
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
        public DamageModifier m_nonPlayer;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return default;
            }
        }
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_skillRaiseAmount = 1f;
    public short m_toolTier;
    public short m_itemLevel;
    public byte m_itemWorldLevel;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_radius;
    public bool m_ranged;
    public bool m_blockable = true;
    public short m_weakSpot = -1;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public bool m_dodgeable;
    public int m_statusEffectHash;

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public void Serialize(ref ZPackage pkg)
    {
        // Sends only the summed damage, which Deserialize puts in m_damage.m_damage, so a hit of
        // 10 fire arrives as 10 untyped damage; the game writes each damage type and more fields.
        pkg.Write(m_damage.GetTotalDamage());
        pkg.Write((int)m_hitType);
        pkg.Write((int)m_skill);
        pkg.Write(m_attacker);
        pkg.Write(m_ranged);
    }

    public void Deserialize(ref ZPackage pkg)
    {
        m_damage.m_damage = pkg.ReadSingle();
        m_hitType = (HitType)pkg.ReadInt();
        m_skill = (Skills.SkillType)pkg.ReadInt();
        m_attacker = pkg.ReadZDOID();
        m_ranged = pkg.ReadBool();
    }

    public bool CheckToolTier(int minToolTier, bool alwaysAllowTierZero = false)
    {
        return m_toolTier >= minToolTier || (alwaysAllowTierZero && minToolTier == 0);
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public float GetTotalBlockableDamage()
    {
        return m_damage.GetTotalBlockableDamage();
    }

    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total > 0f)
        {
            m_damage.Modify(System.Math.Max(total - damage, 0f) / total);
        }
    }

    public void ApplyArmor(float ac)
    {
        m_damage.ApplyArmor(ac);
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        // Looks only at poison and zeroes it when Immune; the game applies each type's modifier
        // and reports the most significant one.
        significantModifier = modifiers.m_poison;
        if (significantModifier == DamageModifier.Immune)
        {
            m_damage.m_poison = 0f;
        }
    }

    public Character GetAttacker()
    {
        return m_attackerCharacter;
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    private Character m_attackerCharacter;
}
