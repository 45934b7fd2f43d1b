/*
 * Checks that skill messages go onto their own row. A level-up notice is queued first, then a
 * single progress entry for Swords that holds the latest percentage. Both XPNotification calls
 * come after the level-up, so the one entry must be updated in place instead of being added twice.
 * The queue is read through reflection, on the SkillMessageRow component sitting on the
 * MessageHud's object. MessageHud.instance and Player.m_localPlayer are restored in finally.
 */
using System.Collections;
using System.Linq;
using BetterUI.Patches;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SkillNotificationsTests
    {
        [Fact]
        public void SkillMessagesQueueOnTheirOwnRowWithOneEntryPerSkill()
        {
            _ = StartedPlugin.Plugin;
            (MessageHud previous, Player local) = (MessageHud.instance, Player.m_localPlayer);
            GameObject world = new GameObject("SkillRowWorld");
            try
            {
                MessageHud hud = MessageHud.instance = world.AddComponent<MessageHud>();
                hud.m_messageText = Ui.Child<TextMeshProUGUI>(world, "Message");
                hud.m_messageIcon = Ui.Child<Image>(world, "MessageIcon");
                Player player = Player.m_localPlayer = Ui.Child<Player>(world, "Learner");
                Skills skills = player.gameObject.AddComponent<Skills>();
                skills.m_player = player;
                // A step of 1 lets a single RaiseSkill call take Swords to level 1, which produces
                // the level-up message.
                skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Swords, m_increseStep = 1f });
                skills.RaiseSkill(Skills.SkillType.Swords);
                Skills.Skill swords = skills.GetSkill(Skills.SkillType.Swords);
                XPNotification.Show(swords, 40f);
                // Two progress reports for the same skill, 40 then 60; only the later one should
                // remain.
                XPNotification.Show(swords, 60f);
                // The level-up notice, then one progress entry for swords holding the latest gain.
                System.Type row = AccessTools.TypeByName("EpicLootProgressionFix.SkillMessageRow");
                // Finds the row component by type name, takes its private queue list and reads
                // each entry's Text, in queue order.
                string[] queued = ((IList)AccessTools.Field(row, "queue").GetValue(hud.GetComponent(row))).Cast<object>().Select(entry => Traverse.Create(entry).Field<string>("Text").Value).ToArray();
                Assert.Equal(2, queued.Length);
                Assert.Contains("Swords: 1", queued[0]);
                // The second entry holds 60%, not 40%, so the later report replaced the earlier
                // one.
                Assert.Contains("60%", queued[1]);
            }
            finally
            {
                Object.Destroy(world);
                (MessageHud.instance, Player.m_localPlayer) = (previous, local);
            }
        }
    }
}
