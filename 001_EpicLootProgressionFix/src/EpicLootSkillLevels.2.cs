/*
 * Rewrites the skill-level calls inside chosen methods: the item and MagicTooltip tooltip builders
 * and, when SkilledCarryWeight is loaded, its carry-weight method. One shared transpiler redirects
 * each GetSkillLevel call to a replacement picked by which method is being patched, with the
 * expected call count taken from Reads. Carry-weight bonuses for the local player are cached per
 * skill and dropped after a second, or whenever EpicLoot resets its equipment effect cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using static ItemDrop;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Skill levels read while a tooltip is built are read as if the tooltip's item were the
    // one in hand, and SkilledCarryWeight's skill reads include EpicLoot's skill bonuses.
    internal static class EpicLootSkillLevels
    {
        /// <summary>
        /// Gets the Player that owns a Skills object, read from its m_player field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Player> PlayerOf =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");
        private static readonly MethodInfo CharacterLevel = AccessTools.Method(typeof(Character), nameof(Character.GetSkillLevel));
        private static readonly MethodInfo SkillsLevel = AccessTools.Method(typeof(Skills), nameof(Skills.GetSkillLevel));
        /// <summary>
        /// Maps each method to patch to the number of skill reads its transpiler expects, and
        /// Initialize patches exactly these keys.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> Reads = new();
        /// <summary>
        /// This is null when SkilledCarryWeight is absent, and then every patched method takes the
        /// tooltip path.
        /// </summary>
        private static MethodBase carryWeightReader;
        private static readonly Dictionary<Skills.SkillType, int> CarryBonuses = new();
        /// <summary>
        /// This is the Time.time at which CarryBonuses expires, and a value of 0 forces a refresh
        /// on the next read.
        /// </summary>
        private static float carryBonusesUntil;

        internal static void Initialize(Harmony harmony)
        {
            Add(AccessTools.Method(typeof(ItemData), nameof(ItemData.GetTooltip),
                [typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)]), 1);
            Add(AccessTools.Constructor(typeof(EpicLoot.MagicTooltip),
                [typeof(ItemData), typeof(EpicLoot.MagicItem), typeof(int)]), 1);
            // The plugin's patch class is looked up through the plugin instance's own assembly.
            if (PluginIds.TryGet("Searica.Valheim.SkilledCarryWeight", out PluginInfo skilledCarryWeight))
            {
                carryWeightReader = AccessTools.Method(((object)skilledCarryWeight.Instance).GetType().Assembly
                    .GetType("SkilledCarryWeight.Patches.PlayerPatch"), "GetMaxCarryWeight");
                Add(carryWeightReader, 1);
                // The reset hook is added only when SkilledCarryWeight is present, since only its
                // reads use the cached bonuses.
                harmony.Patch(AccessTools.Method(typeof(EpicLoot.EquipmentEffectCache), nameof(EpicLoot.EquipmentEffectCache.Reset)),
                    postfix: new HarmonyMethod(typeof(EpicLootSkillLevels), nameof(ForgetCarryBonuses)));
            }
            foreach (MethodBase source in Reads.Keys)
            {
                harmony.Patch(source, transpiler: new HarmonyMethod(typeof(EpicLootSkillLevels), nameof(Transpiler)));
            }
        }

        private static void Add(MethodBase method, int reads)
        {
            if (method == null)
            {
                // Throwing here during Initialize stops setup when a method can't be found,
                // instead of leaving that method unpatched.
                throw new InvalidOperationException("A skill level reader for EpicLoot's skill bonuses changed.");
            }
            Reads.Add(method, reads);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            // The carry-weight method reads through Skills.GetSkillLevel and the tooltip methods
            // through Character.GetSkillLevel. Each gets a replacement with matching parameters,
            // whose first parameter receives the call's instance.
            bool carryWeight = __originalMethod.Equals(carryWeightReader);
            MethodInfo read = carryWeight ? SkillsLevel : CharacterLevel;
            MethodInfo replacement = AccessTools.Method(typeof(EpicLootSkillLevels),
                carryWeight ? nameof(InCarryWeight) : nameof(InTooltip));
            return Transpilers.CallInstead(
                instructions,
                instruction => instruction.Calls(read),
                replacement,
                Reads[__originalMethod],
                "Skill level reads changed: " + __originalMethod.DeclaringType + "." + __originalMethod.Name);
        }

        private static float OfSkills(Skills skills, Skills.SkillType skill)
        {
            // The owning player may be null, and Bonus then adds 0.
            return skills.GetSkillLevel(skill) + Bonus(PlayerOf.Invoke(skills), skill);
        }

        // Reads the level as if the tooltip's item were equipped, then puts the previous
        // hand override back.
        private static float InTooltip(Character character, Skills.SkillType skill)
        {
            HandOverride.Hands recorded = WeaponTooltip.AsIfEquipped(WeaponTooltipRange.Item);
            try
            {
                // The finally block puts HandOverride.Active back even if this read throws.
                return character.GetSkillLevel(skill);
            }
            finally
            {
                HandOverride.Active = recorded;
            }
        }

        // The local player's skill bonuses are held for a second, or until EpicLoot resets its
        // effect cache, so frequent carry-weight reads don't work them out every time.
        // Other players, and reads under a hand override, get the bonus directly.
        private static float InCarryWeight(Skills skills, Skills.SkillType skill)
        {
            Player player = PlayerOf.Invoke(skills);
            // The !player test uses Unity's check, so a destroyed player also counts as missing.
            if (!player || player != Player.m_localPlayer || HandOverride.Active != null)
            {
                return OfSkills(skills, skill);
            }
            // For example, a read at Time.time 10.2 clears the cache and keeps bonuses until 11.2.
            // A read at 10.9 reuses them, and a read at 11.2 starts over.
            if (Time.time >= carryBonusesUntil)
            {
                CarryBonuses.Clear();
                carryBonusesUntil = Time.time + 1f;
            }
            if (!CarryBonuses.TryGetValue(skill, out int found))
            {
                CarryBonuses[skill] = found = Bonus(player, skill);
            }
            // Only the bonus is cached, and the base level is read fresh on every call.
            return skills.GetSkillLevel(skill) + found;
        }

        private static void ForgetCarryBonuses()
        {
            // Zero is never later than Time.time, so the next carry-weight read clears the cache.
            carryBonusesUntil = 0;
        }

        private static int Bonus(Player player, Skills.SkillType skill)
        {
            // Any player other than the local one gets a bonus of 0.
            return player && player == Player.m_localPlayer
                ? EpicLoot.MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, skill)
                : 0;
        }
    }
}
