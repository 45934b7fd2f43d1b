// Stand-in for the game (assembly_valheim): the player character.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid
    }

    public class MinorActionData
    {
        public enum ActionType
        {
            Equip,
            Unequip,
            Reload
        }

        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
        public string m_progressText = "";
    }

    public class Food
    {
        public ItemDrop.ItemData m_item;
        public float m_time;
    }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    public static FieldInfo[] s_equipmentModifierSourceFields = new FieldInfo[0];

    public long m_playerID;
    public bool m_isLoading;
    public bool m_sleeping;
    public bool m_pvp;
    public bool m_noPlacementCost;
    public bool m_secondaryAttack;
    public bool m_underRoof;
    public bool m_beenHitWhileDodging;
    public bool m_dodgeInvincible;
    public int m_comfortLevel;
    public int m_interactMask;
    public float m_coverPercentage;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegenDelay = 1f;
    public float m_staminaRegenTimer;
    private float m_lastCombatTimer = 9999f;
    private Collider[] m_colliders = new Collider[128];
    public float m_eitrRegenTimer;
    public float m_teleportCooldown;
    public float m_placeDelay = 0.4f;
    public float m_placePressedTime;
    public float m_lastToolUseTime;
    public float m_queuedAttackTimer;
    public float m_queuedSecondAttackTimer;
    public float m_actionQueuePause;
    public float m_baseHP = 25f;
    public string m_actionAnimation;
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public ItemDrop.ItemData m_weaponLoaded;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public IDoodadController m_doodadController;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public List<SeasonalItemGroup> m_seasonalItemGroups = new List<SeasonalItemGroup>();
    public float m_maxStamina = 100f;
    public float m_maxEitr;
    public float m_adrenaline;
    public float m_maxAdrenaline;
    public float m_blockStaminaDrain = 10f;
    public float m_perfectBlockStaminaDrain;
    public float m_runStaminaDrain = 10f;
    public float m_sneakStaminaDrain = 5f;
    public float m_swimStaminaDrainMinSkill = 5f;
    public float m_swimStaminaDrainMaxSkill = 2f;
    public float m_deepSnowBuildHeight = 1f;
    public float m_bodyArmor;
    public bool m_inBed;
    public bool m_ghostMode;
    public bool m_debugFly;
    public bool m_teleporting;
    public bool m_encumbered;
    public long m_owner;
    public string m_playerName = "";
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public Heightmap.Biome m_currentBiome;
    public Ship m_controlledShip;
    public GameObject m_hovering;
    public SeasonalItemGroup CurrentSeason;
    public List<Food> m_foods = new List<Food>();
    public HashSet<string> m_shownTutorials = new HashSet<string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public CraftingStation m_currentStation;

    public override void Awake()
    {
        base.Awake();
        if (!m_skills)
        {
            m_skills = GetComponent<Skills>();
        }
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        s_players.Remove(this);
        base.OnDestroy();
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public static Player GetPlayer(long playerID)
    {
        return s_players.Find(player => player.GetPlayerID() == playerID);
    }

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        players.AddRange(s_players.FindAll(player => Vector3.Distance(player.transform.position, point) < range));
    }

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        return s_players.Exists(player => Vector3.Distance(player.transform.position, point) < range);
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    /// <summary>
    /// Does nothing here; in the game spawning also starts the valkyrie's arrival when
    /// spawnValkyrie is set.
    /// </summary>
    public void OnSpawned(bool spawnValkyrie)
    {
    }

    public void Update()
    {
        if (IsOwner())
        {
            UpdateTeleport(Time.deltaTime);
        }
        if (TakeInput())
        {
            UpdatePlacement(true, 0.02f);
        }
    }

    public void FixedUpdate()
    {
        if (IsOwner())
        {
            CheckDeath();
        }
        UpdateStats(0.02f);
        AutoPickup(0.02f);
        if (IsOwner())
        {
            UpdateDodge(0.02f);
            UpdateActionQueue(0.02f);
        }
    }

    /// <summary>
    /// Only the local-player test here; the game also refuses input while chat, the console or a
    /// menu has focus.
    /// </summary>
    public bool TakeInput()
    {
        return this == m_localPlayer;
    }

    /// <summary>
    /// Only stamina and eitr regenerate here; the game also updates food, health regeneration,
    /// encumbrance and more in this step.
    /// </summary>
    public void UpdateStats(float dt)
    {
        float staminaRegen = 1f;
        float eitrRegen = 1f + GetEquipmentEitrRegenModifier();
        m_seman.ModifyStaminaRegen(ref staminaRegen);
        m_seman.ModifyEitrRegen(ref eitrRegen);
        // Blocking slows stamina and eitr regeneration to 0.8.
        if (IsBlocking())
        {
            staminaRegen *= 0.8f;
            eitrRegen *= 0.8f;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * staminaRegen * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + 2f * eitrRegen * dt);
        }
    }

    public void AutoPickup(float dt)
    {
        if (IsTeleporting() || m_inventory == null)
        {
            return;
        }
        Vector3 center = transform.position + Vector3.up;
        int count = Physics.OverlapSphereNonAlloc(center, 2f, m_colliders, -1);
        for (int i = 0; i < count; i++)
        {
            ItemDrop item = m_colliders[i].GetComponentInParent<ItemDrop>();
            if (item == null || !item.CanPickup() || !m_inventory.CanAddItem(item.m_itemData))
            {
                continue;
            }
            if (m_inventory.GetTotalWeight() + item.m_itemData.GetWeight() > GetMaxCarryWeight())
            {
                continue;
            }
            if (Vector3.Distance(item.transform.position, center) > 0.5f)
            {
                item.transform.position = Vector3.Lerp(item.transform.position, center, 15f * dt);
                continue;
            }
            item.transform.position = center;
            Pickup(item.gameObject);
        }
    }

    // Character data, version 33: health and stamina, the guardian power, the inventory, what the
    // player knows, the looks, the foods, the skills, the custom data and the last timers.
    public void Save(ZPackage pkg)
    {
        pkg.Write(33);
        pkg.Write(GetMaxHealth());
        pkg.Write(GetHealth());
        pkg.Write(m_maxStamina);
        pkg.Write(m_maxEitr);
        pkg.Write(m_guardianSE ? m_guardianSE.name : "");
        pkg.Write(m_guardianPowerCooldown);
        (m_inventory ?? new Inventory("Inventory", null, 8, 4)).Save(pkg);
        WriteStrings(pkg, m_knownRecipes);
        pkg.Write(m_knownStations.Count);
        foreach (KeyValuePair<string, int> station in m_knownStations)
        {
            pkg.Write(station.Key);
            pkg.Write(station.Value);
        }
        WriteStrings(pkg, m_knownMaterial);
        WriteStrings(pkg, m_shownTutorials);
        for (int list = 0; list < 3; list++)
        {
            pkg.Write(0);
        }
        pkg.Write(0);
        pkg.Write("");
        pkg.Write("");
        pkg.Write(Vector3.one);
        pkg.Write(Vector3.one);
        pkg.Write(0);
        pkg.Write(m_foods.Count);
        foreach (Food food in m_foods)
        {
            pkg.Write(food.m_item.m_dropPrefab ? food.m_item.m_dropPrefab.name : food.m_item.m_shared.m_name);
            pkg.Write(food.m_time);
        }
        pkg.Write(2);
        List<Skills.Skill> skills = m_skills ? m_skills.GetSkillList() : new List<Skills.Skill>();
        pkg.Write(skills.Count);
        foreach (Skills.Skill skill in skills)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> entry in m_customData)
        {
            pkg.Write(entry.Key);
            pkg.Write(entry.Value);
        }
        pkg.Write(GetStamina());
        pkg.Write(m_eitr);
        pkg.Write(m_teleportCooldown);
        pkg.Write(new byte[0]);
    }

    private static void WriteStrings(ZPackage pkg, ICollection<string> strings)
    {
        pkg.Write(strings.Count);
        foreach (string text in strings)
        {
            pkg.Write(text);
        }
    }

    private static void ReadStrings(ZPackage pkg, ICollection<string> strings)
    {
        strings.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            strings.Add(pkg.ReadString());
        }
    }

    // Reads what Save writes; data of another version is left unread.
    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        m_customData.Clear();
        int version = pkg.ReadInt();
        if (version == 33 || version == 34)
        {
            for (int value = 0; value < 4; value++)
            {
                pkg.ReadSingle();
            }
            pkg.ReadString();
            m_guardianPowerCooldown = pkg.ReadSingle();
            (m_inventory ?? new Inventory("Inventory", null, 8, 4)).Load(pkg);
            ReadStrings(pkg, m_knownRecipes);
            m_knownStations.Clear();
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                m_knownStations[pkg.ReadString()] = pkg.ReadInt();
            }
            ReadStrings(pkg, m_knownMaterial);
            ReadStrings(pkg, m_shownTutorials);
            for (int list = 0; list < 3; list++)
            {
                ReadStrings(pkg, new List<string>());
            }
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                pkg.ReadString();
                pkg.ReadString();
            }
            pkg.ReadString();
            pkg.ReadString();
            pkg.ReadVector3();
            pkg.ReadVector3();
            pkg.ReadInt();
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                pkg.ReadString();
                pkg.ReadSingle();
            }
            int skillVersion = pkg.ReadInt();
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                Skills.SkillType type = (Skills.SkillType)pkg.ReadInt();
                float level = pkg.ReadSingle();
                float accumulator = skillVersion >= 2 ? pkg.ReadSingle() : 0f;
                if (m_skills)
                {
                    Skills.Skill skill = m_skills.GetSkill(type);
                    (skill.m_level, skill.m_accumulator) = (level, accumulator);
                }
            }
            for (int count = pkg.ReadInt(); count > 0; count--)
            {
                m_customData[pkg.ReadString()] = pkg.ReadString();
            }
        }
        m_isLoading = false;
    }

    public override bool IsDead()
    {
        return m_dead;
    }

    public override void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.InvokeRPC(ZNetView.Everybody, "OnDeath");
        }
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool log = true)
    {
        if (m_localPlayer == this && MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void ShowTutorial(string name, bool force = false)
    {
        if (force || !HaveSeenTutorial(name))
        {
            m_shownTutorials.Add(name);
        }
    }

    public void SetSleeping(bool sleep)
    {
        if (m_sleeping == sleep)
        {
            return;
        }
        m_sleeping = sleep;
        if (!sleep)
        {
            m_seman.AddStatusEffect(SEMan.s_statusEffectRested, true);
            AttachStop();
        }
    }

    /// <summary>
    /// m_lastCombatTimer starts at 9999 and nothing here lowers it, so this is always true; in the
    /// game combat resets that timer.
    /// </summary>
    public bool CanSwitchPVP()
    {
        // PvP can't be switched within 10 s of combat.
        return m_lastCombatTimer > 10f;
    }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold;
        m_blocking = block;
        m_running = run;
        if (dodge)
        {
            m_queuedDodgeTimer = 0.5f;
        }
        if (jump)
        {
            Jump();
        }
    }

    public bool CheckKeyboardRadialPressed()
    {
        return ZInput.GetButtonDown("OpenRadial");
    }

    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!m_running)
        {
            return false;
        }
        float drain = m_runStaminaDrain - m_runStaminaDrain * GetEquipmentMovementModifier();
        m_seman.ModifyRunStaminaDrain(drain, ref drain, moveDir);
        return HaveStamina(drain * dt);
    }

    public void PlayerAttackInput(float dt)
    {
    }

    /// <summary>
    /// Always false here; the game starts the power when one is set and its cooldown has run out.
    /// </summary>
    public bool StartGuardianPower()
    {
        return false;
    }

    public override void OnJump()
    {
        ClearActionQueue();
        float cost = m_jumpStaminaUsage - m_jumpStaminaUsage * GetEquipmentMovementModifier() + m_jumpStaminaUsage * GetEquipmentJumpStaminaModifier();
        m_seman.ModifyJumpStaminaUsage(cost, ref cost);
        UseStamina(cost * Game.m_moveStaminaRate);
    }

    public float m_queuedDodgeTimer;
    // The game reads the animator's dodge state; the stand-in counts the roll's time down here.
    public float m_dodgeTimer;

    // A pressed dodge waits up to half a second for the player to stand on the ground, out of an
    // attack and with the stamina; the roll then lasts 0.6 s and drops the queued minor actions.
    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        m_dodgeTimer -= dt;
        float stamina = GetDodgeStaminaUse();
        if (m_queuedDodgeTimer <= 0f || InDodge() || InAttack() || !IsOnGround() || !HaveStamina(stamina))
        {
            return;
        }
        m_queuedDodgeTimer = 0f;
        m_dodgeTimer = 0.6f;
        ClearActionQueue();
        UseStamina(stamina);
    }

    public bool IsDodgeInvincible()
    {
        return m_dodgeInvincible;
    }

    public float GetDodgeStaminaUse()
    {
        return 10f - 10f * GetEquipmentMovementModifier();
    }

    public override void ClearActionQueue()
    {
        m_actionQueue.Clear();
    }

    // The head action runs once its duration has passed, then a short pause follows.
    public void UpdateActionQueue(float dt)
    {
        if (m_actionQueuePause > 0f)
        {
            m_actionQueuePause -= dt;
            return;
        }
        if (m_actionQueue.Count == 0)
        {
            return;
        }
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration)
        {
            return;
        }
        m_actionQueue.RemoveAt(0);
        m_actionQueuePause = 0.3f;
        switch (action.m_type)
        {
            case MinorActionData.ActionType.Equip:
                EquipItem(action.m_item);
                break;
            case MinorActionData.ActionType.Unequip:
                UnequipItem(action.m_item);
                break;
            case MinorActionData.ActionType.Reload:
                SetWeaponLoaded(action.m_item);
                break;
        }
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    public void QueueReloadAction()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || weapon.m_shared.m_attack.m_reloadEitrDrain > m_eitr)
        {
            return;
        }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Reload, m_item = weapon });
    }

    // Gear that takes time to put on or off goes through the action queue; the rest changes at once.
    public bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_equipDuration > 0f)
        {
            if (IsItemEquiped(item))
            {
                QueueUnequipAction(item);
            }
            else
            {
                QueueEquipAction(item);
            }
            return true;
        }
        if (IsItemEquiped(item))
        {
            UnequipItem(item);
            return true;
        }
        return EquipItem(item);
    }

    public void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || m_weaponLoaded == weapon
            || m_actionQueue.Exists(action => action.m_type == MinorActionData.ActionType.Reload))
        {
            return;
        }
        if (weapon.m_shared.m_attack.m_reloadEitrDrain <= m_eitr)
        {
            QueueReloadAction();
        }
    }

    public void SetWeaponLoaded(ItemDrop.ItemData weapon)
    {
        m_weaponLoaded = weapon;
    }

    public void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
    }

    public void UseEitr(float v)
    {
        m_eitr = Mathf.Max(0f, m_eitr - v);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }

    public void RPC_UseStamina(long sender, float v)
    {
        m_stamina -= v;
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetMaxCarryWeight()
    {
        return m_maxCarryWeight * Game.m_carryWeightRate;
    }

    public float GetBaseFoodHP()
    {
        return m_baseHP;
    }

    /// <summary>
    /// Fixed base values here, with m_foods left out; the game adds the health, stamina and eitr of
    /// each eaten food to the base.
    /// </summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = 50f;
        eitr = 0f;
    }

    /// <summary>
    /// Always 0 here; the game sums the modifier over the equipped items.
    /// </summary>
    public float GetEquipmentModifier(int index)
    {
        return 0f;
    }

    public float GetEquipmentEitrRegenModifier()
    {
        return 0f;
    }

    public void DamageArmorDurability(HitData hit)
    {
        List<ItemDrop.ItemData> armor = m_inventory != null ? m_inventory.GetAllItems().FindAll(item => item.m_equipped && !item.IsWeapon()) : new List<ItemDrop.ItemData>();
        if (armor.Count == 0)
        {
            return;
        }
        ItemDrop.ItemData damaged = armor[Random.Range(0, armor.Count)];
        damaged.m_durability = Mathf.Max(0f, damaged.m_durability - hit.GetTotalDamage() * 0.1f);
    }

    public bool CanConsumeItem(ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect == null)
        {
            return item.m_shared.m_food > 0f;
        }
        if (m_seman.HaveStatusEffect(effect.NameHash()) || m_seman.HaveStatusEffectCategory(effect.m_category))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        return true;
    }

    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (!CanConsumeItem(item, checkWorldLevel))
        {
            return false;
        }
        StatusEffect effect = item.m_shared.m_consumeStatusEffect;
        if (effect != null)
        {
            m_seman.AddStatusEffect(effect, true, item.m_quality, GetSkillLevel(item.m_shared.m_skillType));
        }
        if (item.m_shared.m_food > 0f)
        {
            m_foods.Add(new Food { m_item = item, m_time = item.m_shared.m_foodRegen });
        }
        inventory?.RemoveOneItem(item);
        return true;
    }

    public bool NoCostCheat()
    {
        return m_noPlacementCost;
    }

    public bool KnowStationLevel(string name, int level)
    {
        return m_knownStations.TryGetValue(name, out int known) && known >= level;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    // The roll of a refinement attempt, from 0 to 1.
    public float GetItemUpgradeChance()
    {
        return Random.value;
    }

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    /// <summary>
    /// Always true here; the game checks that the inventory holds each required item in the amount
    /// needed.
    /// </summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        return true;
    }

    /// <summary>
    /// Finds nothing here; the game returns the first inventory item that meets the recipe's
    /// requirement.
    /// </summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        return null;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement requirement in requirements)
        {
            if (requirement.m_resItem && m_inventory != null)
            {
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
            }
        }
    }

    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe.m_enabled && recipe.m_item != null && m_knownMaterial.Contains(recipe.m_item.m_itemData.m_shared.m_name))
                {
                    m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                }
            }
        }
        if (m_buildPieces != null)
        {
            foreach (GameObject prefab in m_buildPieces.m_pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_enabled)
                {
                    m_knownRecipes.Add(piece.m_name);
                }
            }
        }
    }

    /// <summary>
    /// Empty here; the game passes the known recipes and the player to
    /// m_buildPieces.UpdateAvailable.
    /// </summary>
    public void UpdateAvailablePiecesList()
    {
    }

    public override void OnInventoryChanged()
    {
        if (m_isLoading)
        {
            return;
        }
        UpdateKnownRecipesList();
        UpdateAvailablePiecesList();
    }

    public ItemDrop.ItemData GetBuildTool()
    {
        return GetRightItem();
    }

    public void UpdatePlacement(bool takeInput, float dt)
    {
        UpdatePlacementGhost(false);
        Piece piece = m_placementGhost != null ? m_placementGhost.GetComponent<Piece>() : null;
        if (!takeInput || piece == null || !ZInput.GetButtonDown("Attack"))
        {
            return;
        }
        if (TryPlacePiece(piece) && !NoCostCheat())
        {
            ConsumeResources(piece.m_resources, 0);
        }
    }

    /// <summary>
    /// Empty here, as is UpdatePlacementGhost below, so nothing on the player sets
    /// m_placementGhost; the game makes the ghost of the selected piece and moves it with the
    /// player's look.
    /// </summary>
    public void SetupPlacementGhost()
    {
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
    }

    public bool TryPlacePiece(Piece piece)
    {
        Transform ghost = m_placementGhost != null ? m_placementGhost.transform : null;
        return m_placementStatus == PlacementStatus.Valid && PlacePiece(piece, ghost != null ? ghost.position : default, ghost != null ? ghost.rotation : default, true);
    }

    /// <summary>
    /// No placement checks or effects here, and no creator is recorded; the game also marks the
    /// player as the placed piece's creator.
    /// </summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        if (piece == null)
        {
            return false;
        }
        GameObject placed = Object.Instantiate(piece.gameObject, pos, rot);
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear)
        {
            wear.OnPlaced();
        }
        return true;
    }

    public bool RemovePiece()
    {
        Piece piece = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
        if (piece == null || !piece.m_canBeRemoved)
        {
            return false;
        }
        Object.Destroy(piece.gameObject);
        return true;
    }

    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        // The nearest collider on the interact layers along the player's look.
        Vector3 look = m_lookDir == Vector3.zero ? transform.forward : m_lookDir;
        float nearest = float.PositiveInfinity;
        foreach (RaycastHit hit in Physics.RaycastAll(GetEyePoint(), look, 50f, m_interactMask))
        {
            if (hit.collider.gameObject == gameObject || hit.distance >= nearest)
            {
                continue;
            }
            nearest = hit.distance;
            hover = hit.collider.gameObject;
            hoverCreature = hit.collider.GetComponentInParent<Character>();
        }
    }

    public Character m_hoveringCreature;

    public Character GetHoverCreature()
    {
        return m_hoveringCreature;
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The game refuses a new trip while one is under way or the cooldown has not run out;
        // the player's update then carries the trip out over the next frames.
        if (IsTeleporting() || m_teleportCooldown < 2f)
        {
            return false;
        }
        m_lastPos = pos;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position;
        m_teleportFromRot = transform.rotation;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool m_distantTeleport;
    public float m_teleportTimer;
    public Vector3 m_teleportFromPos, m_teleportTargetPos;
    public Quaternion m_teleportFromRot, m_teleportTargetRot;

    // After two seconds the player stands at the target; the trip ends once the area there is
    // loaded and has a floor, or, for a near trip with no floor, back where it began.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            m_teleportCooldown += dt;
            return;
        }
        m_teleportCooldown = 0f;
        m_teleportTimer += dt;
        if (m_teleportTimer <= 2f)
        {
            return;
        }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_teleportTimer <= 8f && m_distantTeleport)
        {
            return;
        }
        // With no world loaded, nothing holds the arrival.
        if (ZNetScene.instance && ZDOMan.instance != null && !ZNetScene.instance.IsAreaReady(transform.position))
        {
            return;
        }
        if (!ZoneSystem.instance || ZoneSystem.instance.FindFloor(transform.position, out _))
        {
            m_teleportTimer = 0f;
            m_teleporting = false;
        }
        else if (m_teleportTimer > 15f || !m_distantTeleport)
        {
            if (!m_distantTeleport)
            {
                transform.rotation = m_teleportFromRot;
                transform.position = m_teleportFromPos;
            }
            m_teleportTimer = 0f;
            m_teleporting = false;
        }
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public List<Food> GetFoods()
    {
        return m_foods;
    }

    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>
    /// Only reports whether a power is set; the game also applies it to players in range and starts
    /// the cooldown.
    /// </summary>
    public bool ActivateGuardianPower()
    {
        return m_guardianSE != null;
    }

    public float GetStamina()
    {
        return m_stamina;
    }

    public float GetMaxStamina()
    {
        return m_maxStamina;
    }

    public float GetEitr()
    {
        return m_eitr;
    }

    public float GetMaxEitr()
    {
        return m_maxEitr;
    }

    public float GetAdrenaline()
    {
        return m_adrenaline;
    }

    public float GetMaxAdrenaline()
    {
        return m_maxAdrenaline;
    }

    public float GetBodyArmor()
    {
        return m_bodyArmor;
    }

    public int GetComfortLevel()
    {
        return m_comfortLevel;
    }

    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null)
        {
            m_skills.RaiseSkill(skill, value);
        }
    }

    public override float GetSkillFactor(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    }

    public override float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    }

    /// <summary>
    /// No randomness here; the game varies the factor around the skill level.
    /// </summary>
    public float GetRandomSkillFactor(Skills.SkillType skill)
    {
        return GetSkillFactor(skill);
    }

    /// <summary>
    /// These equipment modifiers are all 0 here; the game sums each over the worn gear.
    /// </summary>
    public float GetEquipmentRunStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentJumpStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentSwimStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentSneakStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentBlockStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentAttackStaminaModifier()
    {
        return 0f;
    }

    public float GetEquipmentHomeItemModifier()
    {
        return 0f;
    }

    public float GetEquipmentHeatResistanceModifier()
    {
        return 0f;
    }

    /// <summary>
    /// Always null here; the game returns the equipped ammo.
    /// </summary>
    public ItemDrop.ItemData GetAmmoItem()
    {
        return null;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }

    public GameObject GetHoverObject()
    {
        return m_hovering;
    }

    public override bool InPlaceMode()
    {
        return m_buildPieces != null;
    }

    public IDoodadController GetDoodadController()
    {
        return m_doodadController;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome;
    }

    public bool InDodge()
    {
        return m_dodgeTimer > 0f;
    }

    public bool InMinorAction()
    {
        return m_actionQueue.Count > 0;
    }

    public bool IsEncumbered()
    {
        return m_encumbered;
    }

    public bool IsKnockedBack()
    {
        return false;
    }

    public bool InCutscene()
    {
        return false;
    }

    public bool InGhostMode()
    {
        return m_ghostMode;
    }

    public bool InDebugFlyMode()
    {
        return m_debugFly;
    }

    public bool InBed()
    {
        return m_inBed;
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool HaveSeenTutorial(string name)
    {
        return m_shownTutorials.Contains(name);
    }

    public void Land()
    {
        m_onGround = true;
    }

    public void SetPVP(bool enabled)
    {
        m_pvp = enabled;
    }

    public override bool IsPVPEnabled()
    {
        return m_pvp;
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);
    }

    /// <summary>
    /// Only equips or unequips here; the game first eats consumables and handles other usable items
    /// in their own ways.
    /// </summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        ToggleEquipped(item);
    }
}
