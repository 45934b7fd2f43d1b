/*
 * Two pieces work together here. EnchantSlotStarLabel draws an effect's tier on an inventory slot;
 * it builds its label lazily and hides it in any frame without a Want call. The label text comes
 * from MagicEffectRarity.Decorate with its markup stripped. EnchantStarTiers replaces
 * MagicEffectRarity.GetTier with a fixed lookup table, so every tier the game asks for comes from
 * that table.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// Shows the tier stars of an enchant effect just above the durability bar of an inventory slot,
/// for as long as Want is called every frame. The label is render-only.
/// </summary>
internal sealed class EnchantSlotStarLabel : MonoBehaviour
{
    public EnchantSlotStarLabel() { }
    static readonly Color Violet = new Color32(199, 155, 255, 255);
    const float Size = 10, Left = 1, AboveBar = 1;
    /// <summary>
    /// Records the frame of the last Want call. If LateUpdate sees a different frame number, the
    /// tier counts as 0 and the label hides.
    /// </summary>
    int frame = -1;
    TMP_Text label;
    /// <summary>
    /// wanted is the tier asked for in this frame; shown is the tier last written to the label.
    /// Comparing the two avoids rewriting the text every frame.
    /// </summary>
    int wanted, shown;

    internal void Want(int tier)
    {
        wanted = tier;
        frame = Time.frameCount;
    }

    void LateUpdate()
    {
        var tier = frame == Time.frameCount ? wanted : 0;
        if (tier == shown) return;
        shown = tier;
        // Decorate's output is reduced to its plain characters by removing every tag, then
        // trimmed.
        var text = tier > 0
            ? Regex.Replace(MagicEffectRarity.Decorate(tier, "", false), "<[^>]*>", "").Trim()
            : "";
        if (label == null)
        {
            // No label object is made while there is nothing to show, so slots that never get a
            // tier carry nothing extra.
            if (text.Length == 0) return;
            label = Create();
        }
        label.text = text;
        label.gameObject.SetActive(text.Length > 0);
    }

    TMP_Text Create()
    {
        var element = GetComponent<InventoryElement>();
        // Cloning the slot's amount text keeps its font and material. The settings below then
        // override size, colour, alignment and layout.
        var obj = Instantiate(element.m_amount, transform);
        obj.name = "valheim.epiclootprogressionfix.enchant-stars";
        obj.raycastTarget = false;
        obj.enabled = true;
        obj.enableAutoSizing = false;
        obj.fontSize = Size;
        obj.characterSpacing = -4;
        obj.color = Violet;
        obj.alignment = TextAlignmentOptions.BottomLeft;
        obj.textWrappingMode = TextWrappingModes.NoWrap;
        obj.overflowMode = TextOverflowModes.Overflow;
        obj.margin = Vector4.zero;
        var text = obj.rectTransform;
        text.localScale = Vector3.one;
        // With anchors and pivot at the bottom-left corner, anchoredPosition becomes a plain
        // offset from that corner.
        text.anchorMin = text.anchorMax = text.pivot = Vector2.zero;
        // Start just above the top of the durability bar.
        text.anchoredPosition = new(Left, BarTop(element) + AboveBar);
        text.sizeDelta = new(40, 14);
        return obj;
    }

    /// <summary>
    /// Returns how far the durability bar's top sits above the slot's bottom edge, in slot-local
    /// units, or 0 when there is no bar. It takes the highest top-left corner over all bar
    /// children, inactive ones included. For example, a slot yMin of -32 and a bar top at -26 give
    /// 6.
    /// </summary>
    static float BarTop(InventoryElement element)
    {
        var rect = (RectTransform)element.transform;
        if (!element.m_durability) return 0;
        var top = rect.rect.yMin;
        var corners = new Vector3[4];
        foreach (var child in element.m_durability.GetComponentsInChildren<RectTransform>(true))
        {
            child.GetWorldCorners(corners);
            top = Mathf.Max(top, rect.InverseTransformPoint(corners[1]).y);
        }
        return top - rect.rect.yMin;
    }
}

/// <summary>
/// Gives each effect type a fixed star tier; effects not listed have none.
/// </summary>
[HarmonyPatch(typeof(MagicEffectRarity), "GetTier")]
internal static class EnchantStarTiers
{
    static readonly Dictionary<string, int> Tiers = new()
    {
        ["FreeBuild"] = 3,
        ["Apportation"] = 3,
        ["AddElementalResistancePercentage"] = 3,
        ["DoubleJump"] = 2,
        ["FeatherFall"] = 2,
        ["Duelist"] = 1,
        ["AddPhysicalResistancePercentage"] = 1,
        ["Warmth"] = 1,
        ["Waterproof"] = 1,
        ["Executioner"] = 1,
        ["Indestructible"] = 1,
        ["Comfortable"] = 1,
        ["DecreaseForsakenCooldown"] = 1,
        ["ModifyAttackHealthUse"] = 1,
        ["ModifyDodgeStaminaUse"] = 1,
        ["IncreaseHeatResistance"] = 1,
        ["SpellSword"] = 1,
        ["LifeAfterKill"] = 1,
        ["EitrWeave"] = 1,
        ["AddBluntResistancePercentage"] = 1,
        ["AddPiercingResistancePercentage"] = 1,
        ["AddSlashingResistancePercentage"] = 1,
        ["ModifyDamage"] = 1,
        ["ChainLightning"] = 1,
        ["LifeSteal"] = 1,
    };

    /// <summary>
    /// A null or unlisted effect type gets tier 0.
    /// </summary>
    internal static int Get(string effectType) =>
        effectType != null && Tiers.TryGetValue(effectType, out var tier) ? tier : 0;

    /// <summary>
    /// Returning false skips the original GetTier, so this table alone decides the tier.
    /// </summary>
    static bool Prefix(MagicItemEffectDefinition effectDef, ref int __result)
    {
        __result = Get(effectDef?.Type);
        return false;
    }
}
