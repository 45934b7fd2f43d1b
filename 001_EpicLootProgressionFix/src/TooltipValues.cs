/*
 * Two postfixes on ItemData.GetTooltip that run last and splice extra rows into the finished text.
 * For items with chop or pickaxe damage, rows for chop and mining damage and their skill range go
 * after the last damage line, in that line's colors. For items with a parry bonus above one, a
 * parry armor row goes after the parry bonus line, plus a parry force row when parrying changes
 * that value. Both postfixes compute values as if the item were equipped through
 * WeaponTooltip.AsIfEquipped and restore the previous hand state in a finally block.
 */
using System.Text.RegularExpressions;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
  [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class ToolDamageTooltip
{
  /// <summary>
  /// Matches each damage line of the tooltip text still in token form, together with its leading
  /// line break. The last match marks where the new rows go.
  /// </summary>
  private static readonly Regex DamageLines = new(
    "\\r?\\n\\$inventory_(damage|blunt|slash|pierce|fire|frost|lightning|poison|spirit):[^\\r\\n]*",
    RegexOptions.Compiled);

  /// <summary>
  /// Captures a color tag's value. In a damage line the first tag gives the value color and the
  /// second the range color.
  /// </summary>
  private static readonly Regex Colors = new("<color=([^>]+)>", RegexOptions.Compiled);

  [HarmonyPriority(Priority.Last)]
  private static void Postfix(ItemDrop.ItemData item, int qualityLevel,
    float worldLevel, ref string __result)
  {
    Player player = Player.m_localPlayer;
    if (!player || item == null || item.IsUnidentified() ||
      string.IsNullOrEmpty(__result))
    {
      return;
    }

    // Base plus per-level damage must be positive for chop or for pickaxe; items with neither get
    // no extra rows.
    if (item.m_shared.m_damages.m_chop + item.m_shared.m_damagesPerLevel.m_chop <= 0f &&
      item.m_shared.m_damages.m_pickaxe + item.m_shared.m_damagesPerLevel.m_pickaxe <= 0f)
    {
      return;
    }

    Match last = null;
    // All matches are walked to keep only the last, so the new rows follow the final damage line
    // whatever its type.
    for (Match match = DamageLines.Match(__result); match.Success; match = match.NextMatch())
    {
      last = match;
    }
    if (last == null)
    {
      return;
    }

    // AsIfEquipped returns the hand state to restore, and the finally block puts it back even if a
    // damage or skill call throws.
    HandOverride.Hands hands = WeaponTooltip.AsIfEquipped(item);
    try
    {
      HitData.DamageTypes damage = item.GetDamage(qualityLevel, worldLevel);
      Skills.SkillType skill = item.m_shared.m_attack.m_specialHitSkill;
      // The low and high factors come from the special hit skill when one is set, otherwise from
      // the item's own skill.
      player.GetSkills().GetRandomSkillRange(out float low, out float high,
        skill != Skills.SkillType.None ? skill : item.m_shared.m_skillType);
      MatchCollection colors = Colors.Matches(last.Value);
      // These are the fallbacks when the damage line has fewer than two color tags.
      string color = colors.Count > 0 ? colors[0].Groups[1].Value : "orange";
      string rangeColor = colors.Count > 1 ? colors[1].Groups[1].Value : "yellow";

      // Returns an empty string for zero or negative values. With 40 chop and factors of 0.5 and
      // 0.8, the row shows 40 with a range of (20-32).
      string Row(string label, float value)
      {
        if (value <= 0f)
        {
          return "";
        }

        return $"\n{label}: <color={color}>{Mathf.RoundToInt(value)}</color> " +
          $"<color={rangeColor}>({Mathf.RoundToInt(value * low)}-{Mathf.RoundToInt(value * high)}) </color>";
      }

      // Inserting right after the matched text places the rows before whatever line followed it.
      __result = __result.Insert(last.Index + last.Length,
        Row("Chop damage", damage.m_chop) + Row("Mining damage", damage.m_pickaxe));
    }
    finally
    {
      HandOverride.Active = hands;
    }
  }
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
  [typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)])]
internal static class TooltipParryValues
{
  private static readonly Regex ParryLine = new("\\r?\\n\\$item_parrybonus:[^\\r\\n]*",
    RegexOptions.Compiled);

  [HarmonyPriority(Priority.Last)]
  private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
  {
    Player player = Player.m_localPlayer;
    // A timed block bonus of 1 or less means parrying adds nothing, so no rows are added.
    if (!player || item == null || item.IsUnidentified() ||
      item.m_shared.m_timedBlockBonus <= 1f || string.IsNullOrEmpty(__result))
    {
      return;
    }

    Match line = ParryLine.Match(__result);
    if (!line.Success)
    {
      return;
    }

    // The return value is the state to restore, while HandOverride.Active is the state that
    // AsIfEquipped set up.
    HandOverride.Hands previous = WeaponTooltip.AsIfEquipped(item);
    HandOverride.Hands hands = HandOverride.Active;
    if (hands == null)
    {
      return;
    }

    // The current parry flag is saved, even when it is null, and the finally block restores it
    // along with the previous hand state.
    bool? parry = hands.Parry;
    try
    {
      // Deflection force is computed with parry off and then on; the force row appears only when
      // the two values differ.
      hands.Parry = false;
      float plain = item.GetDeflectionForce(qualityLevel);
      hands.Parry = true;
      // Parry armor is block power at the player's blocking skill times the timed block bonus,
      // then adjusted by status effects. Block power 50 with a bonus of 2 gives 100 before those
      // adjustments.
      float armor = item.GetBlockPower(qualityLevel,
        player.GetSkillFactor(Skills.SkillType.Blocking)) * item.m_shared.m_timedBlockBonus;
      player.GetSEMan().ModifyTimedBlockBonus(ref armor);
      float force = item.GetDeflectionForce(qualityLevel);
      // Magic items use their own color string, and other items use orange.
      string color = item.GetMagicItem()?.GetColorString() ?? "orange";
      // At most one decimal is shown, so 100 stays 100 and 37.24 shows as 37.2.
      string rows = "\nParry armor: <color=" + color + ">" + armor.ToString("0.#") + "</color>";
      if (!Mathf.Approximately(plain, force))
      {
        rows += "\nParry force: <color=" + color + ">" + force.ToString("0.#") + "</color>";
      }

      __result = __result.Insert(line.Index + line.Length, rows);
    }
    finally
    {
      hands.Parry = parry;
      HandOverride.Active = previous;
    }
  }
}
