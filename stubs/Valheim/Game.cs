// Stand-in for the game (assembly_valheim): the running game.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the local game loop running: each frame it advances the autosave timer and, on a server,
/// starts or stops sleep around the local player being in bed.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_enemyDamageRate = 1f;
    public static float m_skillGainRate = 1f;
    public static float m_staminaRate = 1f;
    public static float m_moveStaminaRate = 1f;
    public static float m_eitrRate = 1f;
    public static float m_carryWeightRate = 1f;
    public static float m_durabilityRate = 1f;
    public float m_ashDamage = 2f;
    public float m_saveTimer;
    public float m_saveInterval = 1800f;
    public PlayerProfile m_playerProfile = new PlayerProfile();
    public GameObject m_playerPrefab;
    private bool m_shuttingDown;
    private bool m_sleeping;
    private bool m_waitingForRespawn;

    private void Awake() => instance = this;

    private void Update()
    {
        UpdateSaving(Time.deltaTime);
        UpdateSleeping();
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>
    /// Both flags are ignored in this stub, so no logout point is recorded, unlike Valheim, which
    /// saves one when setLogoutPoint is true.
    /// </summary>
    public void SavePlayerProfile(bool setLogoutPoint, bool saveOtherPlayerProfiles = false)
    {
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    public bool IsShuttingDown() => m_shuttingDown;

    public bool WaitingForRespawn() => m_waitingForRespawn;

    /// <summary>
    /// Always 1 in this stub, unlike Valheim, which raises the scale with the number of nearby
    /// players.
    /// </summary>
    public float GetDifficultyDamageScalePlayer(Vector3 pos) => 1f;

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        m_waitingForRespawn = false;
        if (Player.m_localPlayer || m_playerPrefab == null) return Player.m_localPlayer;
        return Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
    }

    public void Shutdown()
    {
        m_shuttingDown = true;
        if (Player.m_localPlayer) SavePlayerProfile(true);
    }

    public void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        // The warning is shown once, when the autosave is 30 seconds away.
        int left = Mathf.CeilToInt(m_saveInterval - m_saveTimer);
        if (m_saveTimer > m_saveInterval - 30f && m_saveTimer - dt <= m_saveInterval - 30f && MessageHud.instance)
            MessageHud.instance.MessageAll(MessageHud.MessageType.TopLeft, "$msg_worldsavewarning " + left);
        if (m_saveTimer < m_saveInterval) return;
        m_saveTimer = 0f;
        SavePlayerProfile(false);
        if (ZNet.instance) ZNet.instance.Save(false);
    }

    public void UpdateSleeping()
    {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        if (m_sleeping)
        {
            if (!EnvMan.instance.IsTimeSkipping())
            {
                m_sleeping = false;
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStop");
            }
        }
        else if (EnvMan.CanSleep() && Player.m_localPlayer && Player.m_localPlayer.InBed())
        {
            EnvMan.instance.SkipToMorning();
            m_sleeping = true;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "SleepStart");
        }
    }

    public void SleepStart(long sender)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.SetSleeping(true);
    }

    public void SleepStop(long sender)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        player.SetSleeping(false);
        player.AttachStop();
    }

    public void IncrementPlayerStat(PlayerStatType type, float amount = 1f) => m_playerProfile.m_playerStats[0][type] += amount;

    // Only this peer's own profile can be reached here.
    public void RegisterKill(long playerID, string enemy, int bossOrder, KillModifiers modifiers, int attackers, bool cheated)
    {
        if (playerID == ZNet.GetUID())
        {
            RPC_RegisterKill(playerID, enemy, bossOrder, (int)modifiers, attackers, cheated);
        }
    }

    public void RPC_RegisterKill(long sender, string enemy, int boss, int modifiers, int attackers, bool cheated)
    {
        if (cheated)
        {
            return;
        }
        Dictionary<string, float> kills = m_playerProfile.m_playerStats[0].m_enemyStats[0];
        kills.TryGetValue(enemy, out float count);
        kills[enemy] = count + 1f;
    }
}
