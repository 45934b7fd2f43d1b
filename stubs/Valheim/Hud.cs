// Stand-in for the game (assembly_valheim): the player's on-screen status.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    private static bool s_userHidden;
    public GameObject m_rootObject;
    public TMP_Text m_healthText;
    public GuiBar m_healthBarFast;
    public TMP_Text m_hoverName;
    public TMP_Text m_pieceDescription;
    public CanvasGroup m_loadingScreen;
    public GameObject m_sleepingProgress;
    public RectTransform m_statusEffectTemplate;
    public int m_effectsPerRow = 12;
    private List<RectTransform> m_statusEffects = new List<RectTransform>();
    private float m_damageFlashTimer;
    private bool m_radialOpen;

    public void Awake()
    {
        instance = this;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }
        UpdateBlackScreen(player, Time.deltaTime);
        UpdateHealth(player);
        UpdateStatusEffects(player.GetSEMan().GetStatusEffects());
        UpdateCrosshair(player, 0f);
        UpdateShipHud(player, Time.deltaTime);
        m_damageFlashTimer = Mathf.Max(0f, m_damageFlashTimer - Time.deltaTime);
    }

    public static bool IsUserHidden()
    {
        return s_userHidden;
    }

    public static bool InRadial()
    {
        return instance && instance.m_radialOpen;
    }

    public void DamageFlash()
    {
        m_damageFlashTimer = 0.5f;
    }

    public float GetFadeDuration(Player player)
    {
        return player && player.IsDead() ? 9.5f : 1f;
    }

    private void UpdateBlackScreen(Player player, float dt)
    {
        bool black = player.IsDead() || player.IsTeleporting() || player.IsSleeping();
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, black ? 1f : 0f, dt / GetFadeDuration(player));
    }

    private void UpdateHealth(Player player)
    {
        m_healthText.text = Mathf.CeilToInt(player.GetHealth()).ToString();
        m_healthBarFast.SetValue(player.GetHealth() / player.GetMaxHealth());
    }

    private void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        // Only shows or hides one copy per effect, unlike the game's hud, which also fills in each
        // effect's icon, name and time and lays them out in rows.
        while (m_statusEffects.Count < statusEffects.Count)
        {
            m_statusEffects.Add(Instantiate(m_statusEffectTemplate, m_statusEffectTemplate.parent));
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            m_statusEffects[i].gameObject.SetActive(i < statusEffects.Count);
        }
    }

    public void SetupPieceInfo(Piece piece)
    {
        m_pieceDescription.text = piece ? Localization.instance.Localize(piece.m_name) : "";
    }

    public void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // bowDrawPercentage is ignored and the object's name is shown, unlike the game's
        // crosshair, which shows hover text and a bow-draw indicator.
        GameObject hovering = player.GetHoverObject();
        m_hoverName.text = hovering ? hovering.name : "";
    }

    public void UpdateShipHud(Player player, float dt)
    {
        m_rootObject.SetActive(!s_userHidden);
    }
}
