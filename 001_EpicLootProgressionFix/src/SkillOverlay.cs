/*
 * Redirects top-left skill notices and skill progress messages away from the shared pickup slot
 * into a separate queued row drawn beneath it. Initialize rewrites the single message call in the
 * game's raise-skill code, the loot extension's inspiration postfix and, when present, two other
 * mods, sending it to Notice or Progress. Those fall back to the original call when a message does
 * not qualify, and otherwise hand localized text to a SkillMessageRow on the HUD, which shows one
 * entry per second and places itself under the pickup text each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>Separates skill notices and progress from pickup notices.</summary>
static class SkillNotifications
{
  static Action<MessageHud, string> addLog;

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
  {
    // The log method is bound once as a delegate so Add can write to the HUD log; a missing
    // overload aborts initialization.
    addLog = AccessTools.MethodDelegate<Action<MessageHud, string>>(AccessTools.Method(typeof(MessageHud), nameof(MessageHud.AddLog), new[] { typeof(string) })
      ?? throw new InvalidOperationException("The game's message log changed."));
    var route = new HarmonyMethod(typeof(SkillNotifications), nameof(RouteNotices));
    harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill)), transpiler: route);
    harmony.Patch(
        AccessTools.Method(AccessTools.Inner(typeof(EpicLoot.MagicItemEffects.Shards.Inspiration), "RaiseSkill_Patch"), "Postfix"),
        transpiler: route);

    if (PluginIds.TryGet(PluginIds.FortifySkills, out var fortify))
      harmony.Patch(
          AccessTools.Method(fortify.Instance.GetType().Assembly.GetType("FortifySkillsReborn.Patches.SkillPatch"), "LevelUpFortifySkill"),
          transpiler: route);

    if (PluginIds.TryGet("MK_BetterUI", out var betterUI))
    {
      var show = AccessTools.Method(betterUI.Instance.GetType().Assembly.GetType("BetterUI.Patches.XPNotification"), "Show", new[] { typeof(Skills.Skill), typeof(float) })
        ?? throw new InvalidOperationException("BetterUI's skill notifications changed.");
      harmony.Patch(show, transpiler: new HarmonyMethod(typeof(SkillNotifications), nameof(RouteProgress)));
    }

    log.LogInfo("Skill notifications have their own row under pickups.");
  }

  static IEnumerable<CodeInstruction> RouteNotices(IEnumerable<CodeInstruction> instructions, MethodBase original)
  {
    var result = instructions.ToList();
    var message = AccessTools.Method(typeof(Character), nameof(Character.Message));
    var calls = result.Where(instruction => instruction.Calls(message)).ToList();
    // Each patched method must hold exactly one message call; Notice takes the same arguments with
    // the character first, so only the call target changes.
    if (calls.Count != 1) throw new InvalidOperationException($"{original.DeclaringType!.FullName}.{original.Name} changed; expected one message.");
    calls[0].opcode = OpCodes.Call;
    calls[0].operand = AccessTools.Method(typeof(SkillNotifications), nameof(Notice));
    return result;
  }

  static IEnumerable<CodeInstruction> RouteProgress(IEnumerable<CodeInstruction> instructions)
  {
    var result = instructions.ToList();
    var show = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage), new[]
    {
      typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool), typeof(bool)
    });
    var calls = result.Where(instruction => instruction.Calls(show)).ToList();
    if (calls.Count != 1) throw new InvalidOperationException("BetterUI's XP notification changed; expected one HUD message.");
    var index = result.IndexOf(calls[0]);
    // Pass the skill along and replace the message call.
    var source = new CodeInstruction(OpCodes.Ldarg_0);
    // Branches that jumped to the message call must now land on the inserted load, so its labels
    // move onto it; otherwise those paths would skip the extra argument.
    source.labels.AddRange(result[index].labels);
    result[index].labels.Clear();
    result.Insert(index, source);
    // The original call is now one past the inserted load; Progress takes the HUD, the six message
    // arguments and that extra argument, so the stack matches.
    result[index + 1].opcode = OpCodes.Call;
    result[index + 1].operand = AccessTools.Method(typeof(SkillNotifications), nameof(Progress));
    return result;
  }

  static void Notice(Character character, MessageHud.MessageType type, string text, int amount, Sprite icon, bool log)
  {
    var hud = MessageHud.instance;
    // Other message types, and messages for anyone but the local player, go through the original
    // call unchanged.
    if (type != MessageHud.MessageType.TopLeft || hud == null || character == null ||
        character != Player.m_localPlayer)
    {
      character.Message(type, text, amount, icon, log);
      return;
    }

    Add(hud, text, icon, log, null);
  }

  static void Progress(
      MessageHud hud,
      MessageHud.MessageType type,
      string text,
      int amount,
      Sprite icon,
      bool showDespiteHiddenHUD,
      bool log,
      Skills.Skill skill)
  {
    // Forced-visible and non-top-left messages keep the original HUD behaviour; progress passes
    // its skill type so later gains for that skill can replace a waiting entry.
    if (type != MessageHud.MessageType.TopLeft || showDespiteHiddenHUD)
    {
      hud.ShowMessage(type, text, amount, icon, showDespiteHiddenHUD, log);
      return;
    }

    Add(hud, text, icon, log, skill.m_info.m_skill);
  }

  static void Add(MessageHud hud, string text, Sprite icon, bool log, Skills.SkillType? skill)
  {
    if (Hud.IsUserHidden()) return;
    var message = Localization.instance.Localize(text);
    var row = hud.GetComponent<SkillMessageRow>() ?? hud.gameObject.AddComponent<SkillMessageRow>();
    row.Add(message, icon, skill);
    if (log) addLog(hud, message);
  }
}

sealed class SkillMessageRow : MonoBehaviour
{
  const float Gap = 10;
  /// <summary>
  /// Pending entries in display order: skill-less notices first in arrival order, then at most one
  /// waiting entry per skill.
  /// </summary>
  readonly List<Entry> queue = new();
  MessageHud hud;
  TMP_Text text;
  Image icon;
  Player player;
  /// <summary>
  /// Starts at one so the first queued entry appears on the next frame without waiting.
  /// </summary>
  float timer = 1;

  void Awake()
  {
    hud = GetComponent<MessageHud>();
    // Clone Valheim's text and icon so the row shares their look and placement.
    text = Instantiate(hud.m_messageText, hud.m_messageText.transform.parent);
    text.name = "valheim.epiclootprogressionfix.skill-message";
    text.text = "";
    icon = Instantiate(hud.m_messageIcon, hud.m_messageIcon.transform.parent);
    icon.name = "valheim.epiclootprogressionfix.skill-icon";
    Hide();
    player = Player.m_localPlayer;
  }

  void OnDestroy()
  {
    if (text != null) Destroy(text.gameObject);
    if (icon != null) Destroy(icon.gameObject);
  }

  internal void Add(string message, Sprite sprite, Skills.SkillType? skill)
  {
    Forget();
    if (skill.HasValue)
    {
      // Only entries still waiting are merged; shown entries leave the queue, so a later gain for
      // the same skill makes a new entry.
      var existing = queue.FirstOrDefault(entry => entry.Skill == skill);
      if (existing != null)
      {
        // Coalesce before display. Changing an on-screen row feels like another notification.
        existing.Text = message;
        existing.Icon = sprite;
        return;
      }
    }

    var entry = new Entry { Text = message, Icon = sprite, Skill = skill };
    if (skill.HasValue) queue.Add(entry);
    else
    {
      // Keep notices ahead of queued progress, in the order they came.
      var firstSkill = queue.FindIndex(other => other.Skill.HasValue);
      queue.Insert(firstSkill < 0 ? queue.Count : firstSkill, entry);
    }
  }

  void Forget()
  {
    // Whenever the local player differs from the one recorded, including when none is set, queued
    // messages belonged to the previous one and are discarded.
    if (player == Player.m_localPlayer) return;
    player = Player.m_localPlayer;
    queue.Clear();
    Hide();
  }

  void Hide()
  {
    text.CrossFadeAlpha(0, 0, true);
    icon.canvasRenderer.SetAlpha(0);
    icon.CrossFadeAlpha(0, 0, true);
  }

  void Update()
  {
    Forget();
    if (Hud.IsUserHidden())
    {
      Hide();
      return;
    }

    // Do not let a long frame consume the queue head instantly.
    if (Time.deltaTime > 0.5f) return;
    timer += Time.deltaTime;
    Place();
    // Entries show at least one second apart; the timer keeps counting while idle, so an entry
    // arriving after a quiet gap shows at once.
    if (queue.Count == 0 || timer < 1) return;
    var next = queue[0];
    queue.RemoveAt(0);

    text.text = next.Text;
    text.canvasRenderer.SetAlpha(1);
    text.CrossFadeAlpha(0, 4, true);
    if (next.Icon != null)
    {
      icon.sprite = next.Icon;
      icon.canvasRenderer.SetAlpha(1);
      icon.CrossFadeAlpha(0, 4, true);
    }
    else icon.canvasRenderer.SetAlpha(0);

    timer = 0;
    Place();
  }

  void Place()
  {
    var message = hud.m_messageText.rectTransform;
    var iconRect = hud.m_messageIcon.rectTransform;
    // This is below every line of the message and below its icon.
    var top = Mathf.Min(Bottom(message), Bottom(iconRect));
    // Multi-line pickup text can extend below its rect, so the bottom of the rendered text bounds
    // also counts.
    if (hud.m_messageText.text.Length > 0) top = Mathf.Min(top, message.anchoredPosition.y + hud.m_messageText.textBounds.min.y);
    var height = Mathf.Max(message.rect.height, text.text.Length > 0 ? text.preferredHeight : 0);
    var rect = text.rectTransform;
    rect.sizeDelta = new Vector2(message.sizeDelta.x, height);
    var textTop = top - Gap;
    // Converts the wanted top edge into a pivot-relative position: with height 40 and pivot 0.5, a
    // top of -100 gives y = -120.
    rect.anchoredPosition = new Vector2(message.anchoredPosition.x, textTop - height * (1 - rect.pivot.y));

    // The icon keeps the same vertical offset from the row's bottom that the pickup icon's top has
    // from the pickup text's bottom.
    var iconTop = textTop - height - (Bottom(message) - Top(iconRect));
    var iconTransform = icon.rectTransform;
    iconTransform.anchoredPosition =
      new Vector2(iconRect.anchoredPosition.x, iconTop - iconRect.rect.height * (1 - iconTransform.pivot.y));
  }

  static float Bottom(RectTransform rect) => rect.anchoredPosition.y - rect.rect.height * rect.pivot.y;
  static float Top(RectTransform rect) => rect.anchoredPosition.y + rect.rect.height * (1 - rect.pivot.y);

  sealed class Entry
  {
    internal string Text;
    internal Sprite Icon;
    internal Skills.SkillType? Skill;
  }
}
