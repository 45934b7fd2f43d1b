/*
 * Moves skill notices that would appear in the HUD's top-left message area into a separate row
 * beneath it. Initialize rewrites the single Character.Message call in each skill-raising method,
 * and BetterUI's single ShowMessage call, so they reach Notice or Progress. Those two fall back to
 * the original call for other cases. Accepted notices go through Add, which localizes them, may
 * log them, and queues them on a SkillMessageRow created once per MessageHud. The row shows at
 * most one queued entry per second, fades each over four seconds, and repositions itself every
 * frame under the game's own message text and icon.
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

internal static class SkillNotifications
{
    /// <summary>
    /// Bound once in Initialize to the HUD's AddLog(string) so that Add can write to the message
    /// log.
    /// </summary>
    private static Action<MessageHud, string> addLog;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        // Throwing here stops startup when the log method is missing, before any patch is applied.
        addLog = AccessTools.MethodDelegate<Action<MessageHud, string>>(
            AccessTools.Method(typeof(MessageHud), nameof(MessageHud.AddLog), [typeof(string)]) ??
                throw new InvalidOperationException("The game's message log changed."));
        // One transpiler serves every skill-raising method, because each is expected to hold
        // exactly one Character.Message call.
        var route = new HarmonyMethod(typeof(SkillNotifications), nameof(RouteNotices));
        harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill)),
            transpiler: route);
        harmony.Patch(
            AccessTools.Method(AccessTools.Inner(typeof(EpicLoot.MagicItemEffects.Shards.Inspiration), "RaiseSkill_Patch"),
                "Postfix"),
            transpiler: route);
        // Applied only when that plugin is installed, resolving its type through the plugin
        // instance's assembly.
        if (PluginIds.TryGet("dethkube.Valheim.FortifySkillsReborn", out var fortifyInfo))
        {
            harmony.Patch(
                AccessTools.Method(fortifyInfo.Instance.GetType().Assembly.GetType(
                    "FortifySkillsReborn.Patches.SkillPatch"), "LevelUpFortifySkill"),
                transpiler: route);
        }
        if (PluginIds.TryGet("MK_BetterUI", out var betterUIInfo))
        {
            var show = AccessTools.Method(
                betterUIInfo.Instance.GetType().Assembly.GetType("BetterUI.Patches.XPNotification"),
                "Show", [typeof(Skills.Skill), typeof(float)]) ??
                    throw new InvalidOperationException("BetterUI's skill notifications changed.");
            harmony.Patch(show, transpiler: new HarmonyMethod(typeof(SkillNotifications), nameof(RouteProgress)));
        }
        log.LogInfo("Skill notifications have their own row under pickups.");
    }

    /// <summary>
    /// Turns the instance call into a static call. The character already on the stack becomes
    /// Notice's first argument and the rest keep their order. Zero matches or several matches throw
    /// and name the patched method.
    /// </summary>
    private static IEnumerable<CodeInstruction> RouteNotices(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var source = instructions.ToList();
        var message = AccessTools.Method(typeof(Character), nameof(Character.Message));
        var calls = source.Where(instruction => instruction.Calls(message)).ToList();
        if (calls.Count != 1)
        {
            throw new InvalidOperationException($"{original.DeclaringType.FullName}.{original.Name} changed; expected one message.");
        }
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.Method(typeof(SkillNotifications), nameof(Notice));
        return source;
    }

    private static IEnumerable<CodeInstruction> RouteProgress(IEnumerable<CodeInstruction> instructions)
    {
        var source = instructions.ToList();
        var show = AccessTools.Method(typeof(MessageHud), nameof(MessageHud.ShowMessage),
            [typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool), typeof(bool)]);
        var calls = source.Where(instruction => instruction.Calls(show)).ToList();
        if (calls.Count != 1)
            throw new InvalidOperationException("BetterUI's XP notification changed; expected one HUD message.");
        // The inserted load goes just before the call, after the call's own arguments, so Show's
        // first argument lands in Progress's last parameter, skill.
        var index = source.IndexOf(calls[0]);
        var hud = new CodeInstruction(OpCodes.Ldarg_0);
        // The branch labels move to the new load. Without this, a jump straight to the call would
        // skip the load and leave the stack one value short.
        hud.labels.AddRange(source[index].labels);
        source[index].labels.Clear();
        source.Insert(index, hud);
        source[index + 1].opcode = OpCodes.Call;
        source[index + 1].operand = AccessTools.Method(typeof(SkillNotifications), nameof(Progress));
        return source;
    }

    private static void Notice(Character character, MessageHud.MessageType type, string text, int amount, Sprite icon, bool log)
    {
        var hud = MessageHud.instance;
        // Only top-left messages for the local player are captured, and only while a HUD exists.
        // Everything else goes to Character.Message unchanged.
        if (type is not MessageHud.MessageType.TopLeft || hud == null || character == null || character != Player.m_localPlayer)
        {
            character.Message(type, text, amount, icon, log);
            return;
        }
        Add(hud, text, icon, log, null);
    }

    private static void Progress(MessageHud hud, MessageHud.MessageType type, string text, int amount,
        Sprite icon, bool showDespiteHiddenHUD, bool log, Skills.Skill skill)
    {
        // Messages forced to show while the HUD is hidden keep BetterUI's path. The others pass
        // the skill type, so repeated updates for one skill replace each other in the queue.
        if (type is not MessageHud.MessageType.TopLeft || showDespiteHiddenHUD)
        {
            hud.ShowMessage(type, text, amount, icon, showDespiteHiddenHUD, log);
            return;
        }
        Add(hud, text, icon, log, skill.m_info.m_skill);
    }

    private static void Add(MessageHud hud, string text, Sprite icon, bool log, Skills.SkillType? skill)
    {
        // While the player has hidden the HUD, a notice is dropped entirely: it is neither queued
        // nor logged.
        if (Hud.IsUserHidden()) return;
        var localized = Localization.instance.Localize(text);
        // The row lives as a component on the HUD object and is added the first time a notice
        // arrives.
        var row = hud.GetComponent<SkillMessageRow>() ?? hud.gameObject.AddComponent<SkillMessageRow>();
        row.Add(localized, icon, skill);
        if (log) addLog(hud, localized);
    }
}

internal sealed class SkillMessageRow : MonoBehaviour
{
    private const float Gap = 10;
    private readonly List<Entry> queue = new();
    private MessageHud hud;
    private TMP_Text text;
    private Image icon;
    /// <summary>
    /// Starts at one second so that the first queued entry appears on the first eligible frame.
    /// </summary>
    private float timer = 1;
    private Player player;

    private sealed class Entry
    {
        internal string Text;
        internal Sprite Icon;
        internal Skills.SkillType? Skill;
    }

    /// <summary>
    /// Clones the vanilla text and icon under the same parents so they share the canvas and
    /// styling. Both start invisible.
    /// </summary>
    private void Awake()
    {
        hud = GetComponent<MessageHud>();
        text = Instantiate(hud.m_messageText, hud.m_messageText.transform.parent);
        text.name = "valheim.epiclootprogressionfix.skill-message";
        text.text = "";
        icon = Instantiate(hud.m_messageIcon, hud.m_messageIcon.transform.parent);
        icon.name = "valheim.epiclootprogressionfix.skill-icon";
        Hide();
        player = Player.m_localPlayer;
    }

    /// <summary>
    /// The clones sit beside the HUD's own objects rather than under this component, so they are
    /// destroyed explicitly.
    /// </summary>
    private void OnDestroy()
    {
        if (text != null) Destroy(text.gameObject);
        if (icon != null) Destroy(icon.gameObject);
    }

    /// <summary>
    /// Entries for the same skill merge: a queued one takes the new text and icon and keeps its
    /// place. Entries without a skill go ahead of all skill entries but after earlier ones without
    /// a skill; adding B to [A, Woodcutting] gives [A, B, Woodcutting].
    /// </summary>
    internal void Add(string message, Sprite sprite, Skills.SkillType? skill)
    {
        Forget();
        if (skill is { } key && queue.FirstOrDefault(entry => entry.Skill == key) is { } unseen)
        {
            unseen.Text = message;
            unseen.Icon = sprite;
            return;
        }
        var entry = new Entry {Text = message, Icon = sprite, Skill = skill};
        if (skill is not null) queue.Add(entry);
        else
        {
            var firstSkill = queue.FindIndex(other => other.Skill is not null);
            queue.Insert(firstSkill >= 0 ? firstSkill : queue.Count, entry);
        }
    }

    /// <summary>
    /// Clears the queue and hides the row whenever the local player differs from the one last seen,
    /// so notices don't carry over to another character.
    /// </summary>
    private void Forget()
    {
        if (player == Player.m_localPlayer) return;
        player = Player.m_localPlayer;
        queue.Clear();
        Hide();
    }

    private void Hide()
    {
        text.CrossFadeAlpha(0, 0, true);
        icon.canvasRenderer.SetAlpha(0);
        icon.CrossFadeAlpha(0, 0, true);
    }

    private void Update()
    {
        Forget();
        if (Hud.IsUserHidden()) { Hide(); return; }
        // A frame longer than half a second is skipped completely, so a stall neither counts
        // toward the one-second spacing nor moves the row.
        if (Time.deltaTime > 0.5f) return;
        timer += Time.deltaTime;
        Place();
        // Showing an entry resets the timer to 0, and the next entry is taken only once the timer
        // reaches 1.
        if (queue.Count == 0 || timer < 1) return;
        var entry = queue[0];
        queue.RemoveAt(0);
        text.text = entry.Text;
        text.canvasRenderer.SetAlpha(1);
        text.CrossFadeAlpha(0, 4, true);
        if (entry.Icon != null)
        {
            icon.sprite = entry.Icon;
            icon.canvasRenderer.SetAlpha(1);
            icon.CrossFadeAlpha(0, 4, true);
        }
        else
        {
            // Hides an icon left over from an earlier entry.
            icon.canvasRenderer.SetAlpha(0);
        }
        timer = 0;
        Place();
    }

    /// <summary>
    /// Puts the row's top Gap units below the lowest of the vanilla text box, the vanilla icon and,
    /// when present, the rendered vanilla text. With a lowest edge at -100, top is -110, and a
    /// height of 30 with pivot 0.5 places the text at -125.
    /// </summary>
    private void Place()
    {
        var mount = hud.m_messageText.rectTransform;
        var iconMount = hud.m_messageIcon.rectTransform;
        var low = Mathf.Min(Bottom(mount), Bottom(iconMount));
        if (hud.m_messageText.text.Length > 0)
            low = Mathf.Min(low, mount.anchoredPosition.y + hud.m_messageText.textBounds.min.y);
        // Height is at least the vanilla box height and grows to fit multi-line text.
        var height = Mathf.Max(mount.rect.height, text.text.Length > 0 ? text.preferredHeight : 0);
        var textRect = text.rectTransform;
        textRect.sizeDelta = new Vector2(mount.sizeDelta.x, height);
        var top = low - Gap;
        textRect.anchoredPosition = new Vector2(mount.anchoredPosition.x, top - height * (1 - textRect.pivot.y));
        // The icon keeps the same offset below the new text's bottom that the vanilla icon's top
        // has below the vanilla text box's bottom.
        var iconTop = top - height - (Bottom(mount) - Top(iconMount));
        var iconRect = icon.rectTransform;
        iconRect.anchoredPosition = new Vector2(iconMount.anchoredPosition.x,
            iconTop - iconMount.rect.height * (1 - iconRect.pivot.y));
    }

    /// <summary>
    /// Edges in anchored coordinates measured from the pivot: y 0, height 40 and pivot 0.5 give a
    /// bottom of -20 and a top of 20.
    /// </summary>
    private static float Bottom(RectTransform rect) => rect.anchoredPosition.y - rect.rect.height * rect.pivot.y;
    private static float Top(RectTransform rect) => rect.anchoredPosition.y + rect.rect.height * (1 - rect.pivot.y);
}
