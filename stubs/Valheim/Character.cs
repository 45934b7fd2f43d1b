// Stand-in for the game (assembly_valheim): a creature or player.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        Dverger = 10
    }

    public static int s_groundRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction;
    public bool m_tamed;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public float m_health = 10f;
    public float m_backstabTime = -99999f;
    public bool m_iceShoes;
    public bool m_slipping;
    public bool m_running;
    public bool m_blocking;
    public bool m_attackHold;
    public bool m_secondaryAttackHold;
    public bool m_groundContact;
    public float m_jumpTimer;
    public float m_lastGroundTouch;
    public float m_maxAirAltitude;
    public float m_swimTimer;
    public float m_originalMass;
    public Vector3 m_groundTiltNormal;
    public Vector3 m_lastGroundNormal;
    public Collider m_lastGroundCollider;
    public Rigidbody m_lastGroundBody;
    public Vector3 m_currentVel;
    public Vector3 m_moveDir;
    public Vector3 m_pushForce;
    public Vector3 m_lastPos;
    public Vector3 m_lazyPos;
    public Vector3 m_rootMotion;
    public CapsuleCollider m_collider;
    public Animator m_animator;
    public HitData m_lastHit;
    public HitData.DamageModifiers m_damageModifiers;
    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;
    public Skills m_skills;
    public bool m_dead;
    public bool m_visible = true;
    public float m_maxHealth = 10f;
    public float m_stamina = 100f;
    public float m_eitr;
    public float m_walkSpeed = 2f;
    public float m_acceleration = 1f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    public float m_regenAllHPTime;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public bool m_boss;
    public bool m_dontHideBossHud;
    public bool m_hideHud;
    public bool m_aiSkipTarget;
    public string m_defeatSetGlobalKey = "";
    public ZNetView m_nViewOverride;
    public int m_level = 1;
    public bool m_flying;
    public bool m_onGround = true;
    public float m_liquidLevel = -10000f;
    public float m_extraMass;
    public Vector3 m_lookDir;
    public Character m_rider;
    public GameObject m_visual;
    public EffectList m_deathEffects = new EffectList();

    public virtual void Awake()
    {
        m_collider = GetComponent<CapsuleCollider>();
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this, m_nview);
        s_characters.Add(this);
    }

    public virtual void OnEnable()
    {
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public virtual Skills GetSkills()
    {
        return m_skills;
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        UpdateMotion();
    }

    public void UpdateMotion()
    {
        if (IsSwimming())
        {
            UpdateSwimming(0.02f);
        }
        else
        {
            UpdateWalking(0.02f);
        }
    }

    public void UpdateWalking(float dt)
    {
        float speed = m_running ? m_runSpeed * GetRunSpeedFactor() : m_speed * GetJogSpeedFactor();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 velocity = m_moveDir * speed;
        m_slipping = !m_iceShoes && m_lastGroundNormal.y < 0.9f;
        float acceleration = m_slipping && !m_iceShoes ? m_acceleration * 0.1f : m_acceleration;
        Vector3 change = velocity - m_currentVel;
        // On ice the velocity changes by at most 20 per step.
        if (change.magnitude > 20f && m_slipping)
        {
            change = change.normalized * 20f;
        }
        m_currentVel += change * Mathf.Min(1f, acceleration * dt);
        float turnSpeed = m_running ? m_runTurnSpeed : m_turnSpeed;
        m_seman.ApplyStatusEffectSpeedMods(ref turnSpeed, m_moveDir);
        UpdateRotation(m_slipping && !m_iceShoes ? turnSpeed * 0.5f : turnSpeed, dt);
        if (m_iceShoes || !m_slipping)
        {
            AddPushbackForce(ref m_currentVel);
        }
        ApplySlide(dt, ref m_currentVel, velocity, m_running && !m_iceShoes);
        if (!m_iceShoes)
        {
            ApplySlippery(dt);
        }
    }

    public void UpdateSwimming(float dt)
    {
        float speed = m_swimSpeed;
        ApplyLiquidResistance(ref speed);
        m_currentVel = m_moveDir * speed;
    }

    /// <summary>
    /// Turns nothing and always returns 0 in this stub; in the game it turns the character toward
    /// its look direction and returns the angle turned.
    /// </summary>
    public float UpdateRotation(float turnSpeed, float dt)
    {
        return 0f;
    }

    public void ApplySlide(float dt, ref Vector3 currentVel, Vector3 bodyVel, bool running)
    {
        Vector3 normal = m_groundTiltNormal;
        if (IsOnGround() && normal.y < 0.7f)
        {
            currentVel += new Vector3(normal.x, 0f, normal.z) * (9.81f * dt);
        }
    }

    public void ApplySlippery(float dt)
    {
        if (m_slipping && !m_iceShoes)
        {
            m_currentVel *= 1f - 0.1f * dt;
        }
    }

    public void ApplyLiquidResistance(ref float speed)
    {
        // The deeper the liquid, the closer the top speed comes down to the swimming speed.
        float depth = Mathf.Clamp01((m_liquidLevel - transform.position.y) / m_swimDepth);
        if (depth > 0f)
        {
            speed = Mathf.Min(speed, Mathf.Lerp(m_runSpeed, m_swimSpeed, depth));
        }
    }

    public void ApplyRootMotion(ref Vector3 vel)
    {
        vel = m_rootMotion;
    }

    public void AddRootMotion(Vector3 vel)
    {
        m_rootMotion = vel;
    }

    /// <summary>
    /// Empty in this stub, so the push that ApplyPushback builds up in m_pushForce never reaches
    /// the velocity; the game adds it to the velocity here.
    /// </summary>
    public void AddPushbackForce(ref Vector3 velocity)
    {
    }

    public void OnCollisionStay(Collision collision)
    {
        ContactPoint[] contacts = collision.contacts;
        if (collision.collider == null || collision.collider == m_collider || collision.collider.isTrigger)
        {
            return;
        }
        float height = transform.position.y + m_collider.radius;
        float center = transform.position.y + m_collider.center.y;
        for (int i = 0; i < contacts.Length; i++)
        {
            ContactPoint contact = contacts[i];
            if (contact.point.y < height && contact.point.y < center)
            {
                m_groundContact = true;
                m_lastGroundNormal = contact.normal;
                m_lastGroundCollider = contact.otherCollider;
                m_lastGroundBody = contact.otherCollider != null ? contact.otherCollider.attachedRigidbody : null;
                m_lastGroundTouch = 0f;
            }
        }
    }

    public void ResetGroundContact()
    {
        m_groundContact = false;
    }

    public bool CanMove()
    {
        return !m_dead;
    }

    public bool InLiquidSwimDepth()
    {
        return m_liquidLevel - transform.position.y > m_swimDepth;
    }

    public virtual bool IsSwimming()
    {
        return m_canSwim && InLiquidSwimDepth();
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }

    public virtual bool IsPVPEnabled()
    {
        return false;
    }

    public virtual bool InPlaceMode()
    {
        return false;
    }

    public virtual bool InInterior()
    {
        return InInterior(transform.position);
    }

    public static bool InInterior(Vector3 position)
    {
        // Dungeon interiors lie high above the world.
        return position.y > 3000f;
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    /// <summary>
    /// Gives the character's root position in this stub; the game gives the center of its collider,
    /// so points placed from it, such as drops, sit lower here.
    /// </summary>
    public Vector3 GetCenterPoint()
    {
        return transform.position;
    }

    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = health;
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
    }

    public virtual float GetEquipmentMovementModifier()
    {
        return 0f;
    }

    public virtual float GetJogSpeedFactor()
    {
        return 1f;
    }

    public virtual float GetRunSpeedFactor()
    {
        return 1f;
    }

    public void SetVisible(bool visible)
    {
        m_visible = visible;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true)
    {
    }

    public virtual bool HaveStamina(float amount = 0f)
    {
        return m_stamina >= amount;
    }

    public virtual void UseStamina(float stamina)
    {
        m_stamina -= stamina;
    }

    public virtual void AddStamina(float v)
    {
        m_stamina += v;
    }

    public virtual void AddEitr(float v)
    {
        m_eitr += v;
    }

    public virtual void AddAdrenaline(float v)
    {
    }

    public virtual void UseHealth(float hp)
    {
        m_health -= hp;
        if (this == Player.m_localPlayer && Hud.instance)
        {
            Hud.instance.DamageFlash();
        }
    }

    /// <summary>
    /// The showText argument is ignored in this stub; the game shows the healed amount as floating
    /// text when it is set.
    /// </summary>
    public void Heal(float hp, bool showText = true)
    {
        // Healing only raises health, up to the maximum.
        m_health = System.Math.Max(m_health, System.Math.Min(m_health + hp, GetMaxHealth()));
    }

    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
    }

    public virtual float GetSkillLevel(Skills.SkillType skillType)
    {
        return 0f;
    }

    // Stagger damage builds up; once it passes the share of max health the character staggers and
    // the count starts over.
    public bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (m_staggerDamageFactor <= 0f)
        {
            return false;
        }
        m_staggerDamage += damage;
        if (m_staggerDamage <= GetMaxHealth() * m_staggerDamageFactor)
        {
            return false;
        }
        m_staggerDamage = 0f;
        m_staggering = true;
        return true;
    }

    public void AddPoisonDamage(float damage)
    {
        if (!IsOwner() || damage <= 0f)
        {
            return;
        }
        SE_Poison poison = m_seman.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        if (poison == null)
        {
            poison = m_seman.AddStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
        }
        poison?.AddDamage(damage);
    }

    public void AddFireDamage(float damage)
    {
        if (!IsOwner() || damage <= 0f)
        {
            return;
        }
        SE_Burning burning = m_seman.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        if (burning == null)
        {
            burning = m_seman.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
        }
        burning?.AddFireDamage(damage);
    }

    public virtual void Jump(bool force = false)
    {
        if (!CanMove() || !IsOnGround() && !force || !HaveStamina(m_jumpStaminaUsage))
        {
            return;
        }
        float cost = m_jumpStaminaUsage - m_jumpStaminaUsage * GetEquipmentMovementModifier();
        m_seman.ModifyJumpStaminaUsage(cost, ref cost);
        if (!HaveStamina(cost))
        {
            return;
        }
        m_jumpTimer = 0f;
        OnJump();
        ForceJump(Vector3.up * m_jumpForce);
    }

    // Runs as a jump starts; the player pays the jump's stamina in its override.
    public virtual void OnJump()
    {
    }

    /// <summary>
    /// The effects argument is ignored in this stub; the game plays the character's jump effects
    /// when it is set.
    /// </summary>
    public void ForceJump(Vector3 velocity, bool effects = true)
    {
        m_currentVel += velocity;
    }

    public virtual void AttachStop()
    {
    }

    public void UpdatePheromones(float dt)
    {
        foreach (StatusEffect effect in m_seman.GetStatusEffects())
        {
            if (effect.m_category == "pheromones")
            {
                return;
            }
        }
    }

    /// <summary>
    /// Always null in this stub, so every hit uses the character's own damage modifiers; the game
    /// looks the index up among the character's weak spots.
    /// </summary>
    public WeakSpot GetWeakSpot(short index)
    {
        return null;
    }

    public virtual bool BlockAttack(HitData hit, Character attacker)
    {
        return false;
    }

    public void Damage(HitData hit)
    {
        // Runs RPC_Damage at once on this instance in this stub; the game sends it as a network
        // call to the character's owner.
        RPC_Damage(ZNet.GetUID(), hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (!IsOwner() || GetHealth() <= 0f || IsDead() || IsTeleporting())
        {
            return;
        }
        Character attacker = hit.GetAttacker();
        BaseAI ai = GetBaseAI();
        if (ai != null && !ai.IsAlerted() && hit.m_backstabBonus > 1f && Time.time - m_backstabTime > 300f)
        {
            m_backstabTime = Time.time;
            hit.m_damage.Modify(hit.m_backstabBonus);
        }
        BlockAttack(hit, attacker);
        m_seman.OnDamaged(hit, attacker);
        hit.ApplyResistance(GetDamageModifiers(GetWeakSpot(hit.m_weakSpot)), out HitData.DamageModifier mod);
        if (this is Player player)
        {
            hit.ApplyArmor(player.GetBodyArmor());
            player.DamageArmorDurability(hit);
        }
        else if (Game.m_worldLevel > 0)
        {
            hit.ApplyArmor(Game.m_worldLevel * 5f);
        }
        if (hit.m_statusEffectHash != 0)
        {
            StatusEffect effect = m_seman.GetStatusEffect(hit.m_statusEffectHash);
            if (effect == null)
            {
                effect = m_seman.AddStatusEffect(hit.m_statusEffectHash, false, hit.m_itemLevel, hit.m_skillLevel);
            }
            else
            {
                effect.ResetTime();
                effect.SetLevel(hit.m_itemLevel, hit.m_skillLevel);
            }
            if (effect != null && attacker != null)
            {
                effect.SetAttacker(attacker);
            }
        }
        ApplyPushback(hit);
        ApplyDamage(hit, true, true, mod);
        // The hit's poison and fire go on as damage over time.
        AddPoisonDamage(hit.m_damage.m_poison);
        AddFireDamage(hit.m_damage.m_fire);
    }

    // A hit's push builds up as a force the next motion updates spend.
    private void ApplyPushback(HitData hit)
    {
        if (hit.m_pushForce > 0f)
        {
            m_pushForce += hit.m_dir * hit.m_pushForce;
        }
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        if (IsDebugFlying() || IsDead() || IsTeleporting())
        {
            return;
        }
        if (showDamageText && DamageText.instance)
        {
            DamageText.TextType type = mod == HitData.DamageModifier.Immune ? DamageText.TextType.Immune : DamageText.TextType.Normal;
            DamageText.instance.ShowText(type, hit.m_point, hit.GetTotalDamage(), IsPlayer());
        }
        m_lastHit = hit;
        SetHealth(GetHealth() - hit.GetTotalDamage());
    }

    // The owner finds a character whose health ran out on its next fixed update, as the game does.
    private void FixedUpdate()
    {
        if (IsOwner())
        {
            CheckDeath();
        }
    }

    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    public virtual void OnDeath()
    {
        m_dead = true;
        if (IsPlayer() || m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        if (ZNet.instance && Game.instance)
        {
            // Every player in the list is credited with the kill.
            ZDO zdo = m_nview.GetZDO();
            KillModifiers modifiers = (KillModifiers)zdo.GetInt(ZDOVars.s_modifiers);
            int attackers = zdo.GetInt(ZDOVars.s_attackers);
            bool cheated = m_lastHit != null && m_lastHit.GetAttacker() is Character killer && killer.IsDebugFlying();
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                Game.instance.RegisterKill(player.m_characterID.UserID, m_name, BossOrder(), modifiers, attackers, cheated);
            }
        }
        if (!m_nview.IsOwner())
        {
            return;
        }
        // The owner hands the drops to the corpse that the death effects make, which turns the
        // creature's own drops off, or drops them at once; then the creature leaves the world.
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject effect in m_deathEffects.Create(transform.position, transform.rotation))
        {
            Ragdoll ragdoll = effect.GetComponent<Ragdoll>();
            if (ragdoll)
            {
                ragdoll.Setup(m_currentVel, 0f, 0f, 0f, drop);
                if (drop) drop.m_dropsEnabled = false;
            }
        }
        if (drop)
        {
            drop.OnDeath();
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    public bool IsPlayer()
    {
        return this is Player;
    }

    public bool IsOwner()
    {
        return m_nview == null || m_nview.IsOwner();
    }

    public bool IsBoss()
    {
        return m_boss;
    }

    public int BossOrder()
    {
        return m_boss ? 1 : 0;
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    public string GetHoverName()
    {
        return m_name;
    }

    public float GetHoverOffset()
    {
        return 1f;
    }

    public float GetHealthPercentage()
    {
        return m_health / m_maxHealth;
    }

    public Vector3 GetTopPoint()
    {
        return transform.position + Vector3.up * 2f;
    }

    /// <summary>
    /// A fixed 1.6 above the root in this stub; the game reads the position of the character's eye
    /// transform.
    /// </summary>
    public Vector3 GetEyePoint()
    {
        return transform.position + Vector3.up * 1.6f;
    }

    public float GetRadius()
    {
        return m_collider != null ? m_collider.radius : 0.5f;
    }

    public Vector3 GetVelocity()
    {
        return m_currentVel;
    }

    public float GetLiquidLevel()
    {
        return m_liquidLevel;
    }

    public GameObject GetVisual()
    {
        return m_visual;
    }

    public BaseAI GetBaseAI()
    {
        return GetComponent<BaseAI>();
    }

    public Ship GetStandingOnShip()
    {
        return IsOnGround() && m_lastGroundBody != null ? m_lastGroundBody.GetComponent<Ship>() : null;
    }

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        return weakspot != null ? weakspot.m_damageModifiers : m_damageModifiers;
    }

    public virtual float GetSkillFactor(Skills.SkillType skill)
    {
        return 0f;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    public virtual bool IsAttached()
    {
        return false;
    }

    public virtual bool IsDebugFlying()
    {
        return false;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool IsBlocking()
    {
        return m_blocking;
    }

    // The game reads the animator's stagger state; the stand-in holds it here.
    public bool m_staggering;
    public float m_staggerDamage;
    public float m_staggerDamageFactor = 0.4f;

    public virtual bool IsStaggering()
    {
        return m_staggering;
    }

    public bool InWater()
    {
        return m_liquidLevel > transform.position.y;
    }

    public bool IsOnGround()
    {
        return m_onGround || m_lastGroundTouch < 0.2f;
    }

    public bool IsFlying()
    {
        return m_flying;
    }

    public bool HaveRider()
    {
        return m_rider != null;
    }

    public bool IsRiding()
    {
        return false;
    }

    public bool IsRunning()
    {
        return m_running;
    }

    /// <summary>
    /// Always false in this stub; the game reports whether the character moves in walk mode.
    /// </summary>
    public bool IsWalking()
    {
        return false;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    /// <summary>
    /// The transition time is ignored in this stub, which sets the direction at once; the game
    /// blends toward it over that time.
    /// </summary>
    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        m_lookDir = dir;
    }

    public void SetRun(bool run)
    {
        m_running = run;
    }

    public void SetExtraMass(float mass)
    {
        m_extraMass = mass;
    }

    public DestructibleType GetDestructibleType()
    {
        // Gives None in this stub; the game gives the character type.
        return DestructibleType.None;
    }

    public CapsuleCollider GetCollider()
    {
        return m_collider;
    }
}
