/*
 * Builds and refreshes the skill-screen tooltip text from the player's live state. A postfix on
 * the dialog's setup binds each supported skill row's tooltip to its player and skill, and swaps
 * in another tooltip prefab. A hover prefix and a late-update postfix then rebuild the text, at
 * most every half second per row. Text assembles level rows, then damage, weapon, movement,
 * crafting, fishing and sailing rows from game fields, reflected private members and optional
 * plugins. Item and prefab scans are cached in a catalog that is rebuilt whenever the object
 * database, scene or their list sizes change.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class SkillTooltips
    {
        /// <summary>
        /// Per-tooltip binding held in Rows, created in Bind and read by Hover and Refresh.
        /// </summary>
        private sealed class Row
        {
            internal Player Player;
            internal Skills.Skill Skill;
            /// <summary>
            /// Unscaled time before which Hover and Refresh reuse the current text; each rebuild
            /// sets it half a second ahead.
            /// </summary>
            internal float RefreshAt;
            /// <summary>
            /// The tooltip's own prefab from before the swap in Bind, put back whenever the row is
            /// bound again so a second setup never captures the swapped prefab.
            /// </summary>
            internal GameObject OriginalPrefab;
        }

        /// <summary>
        /// Snapshot of item and prefab scans, reused while the instances and counts it was built
        /// from still match.
        /// </summary>
        private sealed class Catalog
        {
            internal ObjectDB Items;
            internal ZNetScene Prefabs;
            /// <summary>
            /// The three counts detect entries added to the item, recipe or prefab lists without
            /// the database or scene object itself changing.
            /// </summary>
            internal int ItemCount;
            internal int RecipeCount;
            internal int PrefabCount;
            /// <summary>
            /// Items with a primary attack and a recipe; Weapons filters these by skill type.
            /// </summary>
            internal List<ItemDrop.ItemData> Weapons;
            /// <summary>
            /// One maximum-level bonus chance per farming pickable with a positive bonus yield,
            /// scaled by the skill factor in Effects.
            /// </summary>
            internal float[] BonusHarvestChances;
            internal ItemDrop.ItemData Tray;
            /// <summary>
            /// Each item paired with the first of its primary or secondary attacks that harvests,
            /// used for the farming harvest radius rows.
            /// </summary>
            internal List<(ItemDrop.ItemData, Attack)> Harvesting;
            internal FishingFloat Bobber;
            /// <summary>
            /// Per-skill weapon facts, filled lazily by Weapons and emptied implicitly because each
            /// catalog rebuild creates a new dictionary.
            /// </summary>
            internal readonly Dictionary<Skills.SkillType, WeaponFacts> BySkill = new Dictionary<Skills.SkillType, WeaponFacts>();
        }

        /// <summary>
        /// Skill-independent metadata only; anything that depends on the player's level is computed
        /// fresh in WeaponSkill.
        /// </summary>
        private sealed class WeaponFacts
        {
            /// <summary>
            /// True when any recipe weapon of the skill uses a bow draw.
            /// </summary>
            internal bool Draw;
            internal bool Reload;
            /// <summary>
            /// Weapons whose summon ability or skill-matched shield status effect is not null, each
            /// with both looked up once.
            /// </summary>
            internal List<(ItemDrop.ItemData Item, SpawnAbility Copy, SE_Shield Absorb)> Casts;
        }

        /// <summary>
        /// Keyed weakly by tooltip, so a row entry does not keep a destroyed tooltip reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<UITooltip, Row> Rows =
            new ConditionalWeakTable<UITooltip, Row>();
        /// <summary>
        /// The dialog's row objects, assumed to be in the same order as the player's skill list in
        /// Bind.
        /// </summary>
        private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements =
            AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");
        /// <summary>
        /// The skills dictionary Text snapshots and trims back to its starting keys.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        /// <summary>
        /// Private dodge stamina cost, read as is for the roll stamina row.
        /// </summary>
        private static readonly Func<Player, float> DodgeCost = AccessTools.MethodDelegate<Func<Player, float>>(
            AccessTools.Method(typeof(Player), "GetDodgeStaminaUse"));
        /// <summary>
        /// Private run speed factor, read while the running flag is forced on.
        /// </summary>
        private static readonly Func<Character, float> RunFactor = AccessTools.MethodDelegate<Func<Character, float>>(
            AccessTools.Method(typeof(Character), "GetRunSpeedFactor"));
        /// <summary>
        /// Static reference to the tooltip currently shown; Bind, Hover and Refresh act differently
        /// only for that one.
        /// </summary>
        private static readonly AccessTools.FieldRef<UITooltip> Current =
            AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));
        /// <summary>
        /// Re-renders an open tooltip after Refresh changes its text.
        /// </summary>
        private static readonly Action<UITooltip> UpdateText = AccessTools.MethodDelegate<Action<UITooltip>>(
            AccessTools.Method(typeof(UITooltip), "UpdateTextElements"));
        /// <summary>
        /// Parry timer, zeroed around the parry calculation in Effects.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Draw time field, overwritten briefly by FullDrawTime.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> DrawTime =
            AccessTools.FieldRefAccess<Humanoid, float>("m_attackDrawTime");
        /// <summary>
        /// Swim timer, zeroed around the swim speed modifiers in Effects.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> SwimTimer =
            AccessTools.FieldRefAccess<Character, float>("m_swimTimer");
        /// <summary>
        /// Running flag, forced on briefly to read the run speed factor.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> Running =
            AccessTools.FieldRefAccess<Character, bool>("m_running");
        private static Catalog catalog;

        /// <summary>
        /// Returns the cached catalog or rebuilds it fully; a rebuild also discards every cached
        /// WeaponFacts entry.
        /// </summary>
        private static Catalog Facts()
        {
            ObjectDB items = ObjectDB.instance;
            ZNetScene prefabs = ZNetScene.instance;
            // Any mismatch in instance identity or in one of the three counts forces a rebuild.
            if (catalog != null && catalog.Items == items && catalog.Prefabs == prefabs
                && catalog.ItemCount == items.m_items.Count && catalog.RecipeCount == items.m_recipes.Count
                && catalog.PrefabCount == prefabs.m_prefabs.Count)
            {
                return catalog;
            }

            // Item prefabs without an ItemDrop component, or with a null item data, are dropped
            // here.
            List<ItemDrop.ItemData> all = items.m_items
                .Select(prefab => prefab.GetComponent<ItemDrop>()?.m_itemData)
                .Where(item => item != null)
                .ToList();
            catalog = new Catalog
            {
                Items = items,
                Prefabs = prefabs,
                ItemCount = items.m_items.Count,
                RecipeCount = items.m_recipes.Count,
                PrefabCount = prefabs.m_prefabs.Count,
                Weapons = all.Where(item => item.m_shared.m_attack != null && items.GetRecipe(item) != null).ToList(),
                BonusHarvestChances = prefabs.m_prefabs
                    .Select(prefab => prefab.GetComponent<Pickable>())
                    .Where(pickable => pickable && pickable.m_pickRaiseSkill == Skills.SkillType.Farming
                        && pickable.m_bonusYieldAmount > 0)
                    .Select(pickable => pickable.m_maxLevelBonusChance)
                    .ToArray(),
                Tray = all.FirstOrDefault(ServingTrayStacks.IsTray),
                Harvesting = all.Select(item =>
                    (item, new[] { item.m_shared.m_attack, item.m_shared.m_secondaryAttack }
                        .FirstOrDefault(attack => attack != null && attack.m_harvest)))
                    .Where(entry => entry.Item2 != null)
                    .ToList(),
                Bobber = Bobber(),
            };
            return catalog;
        }

        /// <summary>
        /// Returns cached facts for one skill type, computing them on the first call after each
        /// catalog rebuild.
        /// </summary>
        private static WeaponFacts Weapons(Skills.SkillType skill)
        {
            Catalog facts = Facts();
            if (facts.BySkill.TryGetValue(skill, out WeaponFacts cached))
            {
                return cached;
            }

            // Weapons of this skill type only; these drive the Draw and Reload flags.
            List<ItemDrop.ItemData> weapons = facts.Weapons.Where(item => item.m_shared.m_skillType == skill).ToList();
            cached = new WeaponFacts
            {
                Draw = weapons.Any(item => item.m_shared.m_attack.m_bowDraw),
                Reload = weapons.Any(item => item.m_shared.m_attack.m_requiresReload),
                Casts = facts.Weapons.Select(item => (item, MagicItemTooltips.Summoning(item), Shield(item, skill)))
                    .Where(cast => cast.Item2 != null || cast.Item3 != null)
                    .ToList(),
            };
            facts.BySkill[skill] = cached;
            return cached;
        }

        /// <summary>
        /// Combined move and global stamina rate, applied to per-second or per-action movement
        /// costs.
        /// </summary>
        private static float MoveStamina => Game.m_moveStaminaRate * Game.m_staminaRate;

        /// <summary>
        /// Runs last among setup postfixes, so the prefab and title it sets are the ones that stay
        /// in place.
        /// </summary>
        [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Bind(SkillsDialog __instance, Player player)
        {
            // Element index is paired with list index; elements beyond the skill list are left
            // unbound.
            List<Skills.Skill> skills = player.GetSkills().GetSkillList();
            List<GameObject> elements = Elements(__instance);
            for (int index = 0; index < elements.Count; ++index)
            {
                UITooltip tooltip = elements[index].GetComponentInChildren<UITooltip>(true);
                if (!tooltip)
                {
                    continue;
                }

                // The old binding's prefab is restored before the removal, so an unsupported row
                // goes back to its own tooltip prefab.
                if (Rows.TryGetValue(tooltip, out Row previous))
                {
                    tooltip.m_tooltipPrefab = previous.OriginalPrefab;
                }

                Rows.Remove(tooltip);
                // Removing first and adding again means a rebound row starts with RefreshAt zero,
                // so its next hover rebuilds at once.
                bool supported = index < skills.Count && Supported(skills[index].m_info.m_skill);
                if (supported)
                {
                    Rows.Add(tooltip, new Row
                    {
                        Player = player,
                        Skill = skills[index],
                        OriginalPrefab = tooltip.m_tooltipPrefab,
                    });
                    // Swaps the prefab to the one used by the inventory grid's element tooltip.
                    tooltip.m_tooltipPrefab = InventoryGui.instance.m_playerGrid.m_elementPrefab
                        .GetComponent<UITooltip>().m_tooltipPrefab;
                }

                // Only an open tooltip is handed to TooltipWindows.Replace, after its prefab has
                // been switched.
                if (ReferenceEquals(Current(), tooltip))
                {
                    TooltipWindows.Replace(tooltip);
                }
                if (supported)
                {
                    // The title is the localized skill key built from the enum name in lower case;
                    // the existing text is kept until the next hover or refresh.
                    tooltip.Set(Localization.instance.Localize("$skill_" + skills[index].m_info.m_skill.ToString().ToLowerInvariant()),
                        tooltip.m_text, null, default);
                }
            }
        }

        /// <summary>
        /// Prefix so that m_text is set before the game's hover start uses it.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
        [HarmonyPrefix]
        private static void Hover(UITooltip __instance)
        {
            if (Rows.TryGetValue(__instance, out Row row) && row.Player)
            {
                // A repeated hover start on the tooltip already shown keeps its text until half a
                // second has passed.
                if (ReferenceEquals(Current(), __instance) && Time.unscaledTime < row.RefreshAt)
                {
                    return;
                }
                __instance.m_text = Text(row.Player, row.Skill);
                row.RefreshAt = Time.unscaledTime + 0.5f;
            }
        }

        /// <summary>
        /// Only the shown tooltip refreshes, at most every half second, and it is only re-rendered
        /// when the text actually changed.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
        [HarmonyPostfix]
        private static void Refresh(UITooltip __instance)
        {
            if (!ReferenceEquals(Current(), __instance) || !Rows.TryGetValue(__instance, out Row row) || !row.Player
                || Time.unscaledTime < row.RefreshAt)
            {
                return;
            }
            row.RefreshAt = Time.unscaledTime + 0.5f;
            string text = Text(row.Player, row.Skill);
            if (__instance.m_text != text)
            {
                __instance.m_text = text;
                UpdateText(__instance);
            }
        }

        /// <summary>
        /// Up to two decimals in the current culture with trailing zeros dropped: 1.256 gives
        /// "1.26" and 2 gives "2".
        /// </summary>
        private static string Number(float value)
        {
            return value.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Scales a fraction to percent: 0.335 gives "33.5%".
        /// </summary>
        private static string Percent(float value)
        {
            return Number(value * 100f) + "%";
        }

        private static string Multiplier(float value)
        {
            return Number(value) + "x";
        }

        /// <summary>
        /// Wraps the value in a rich-text orange color tag after the label.
        /// </summary>
        private static string Value(string label, string value)
        {
            return label + ": <color=orange>" + value + "</color>";
        }

        /// <summary>
        /// Skips the row when the value is within 0.005 of omittedAt, for example an effective
        /// level of 20 beside a trained level of 20.
        /// </summary>
        private static void AddRow(List<string> rows, string label, float value, float omittedAt = 0f)
        {
            if (Mathf.Abs(value - omittedAt) >= 0.005f)
            {
                rows.Add(Value(label, Number(value)));
            }
        }

        /// <summary>
        /// Rows for any other skill keep their own prefab and text.
        /// </summary>
        private static bool Supported(Skills.SkillType skill)
        {
            return SkillDamageRange.DamageSkills.Contains(skill) || new[]
            {
                Skills.SkillType.Blocking, Skills.SkillType.Run, Skills.SkillType.Jump,
                Skills.SkillType.Swim, Skills.SkillType.Sneak, Skills.SkillType.Dodge,
                Skills.SkillType.Fishing, Skills.SkillType.Farming, Skills.SkillType.Cooking,
                Skills.SkillType.Crafting, Skills.SkillType.Ride,
            }.Contains(skill) || IsSailing(skill);
        }

        /// <summary>
        /// Builds the whole tooltip as newline-joined rows: description, a blank line, level rows,
        /// a blank line, then skill-specific rows.
        /// </summary>
        internal static string Text(Player player, Skills.Skill skill)
        {
            Skills playerSkills = player.GetSkills();
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(playerSkills);
            // Snapshot of the skill keys present before any level lookups made while the rows are
            // built.
            HashSet<Skills.SkillType> known = new HashSet<Skills.SkillType>(data.Keys);
            try
            {
                Skills.SkillType type = skill.m_info.m_skill;
                float factor = playerSkills.GetSkillFactor(type);
                // The trained level is passed through the status effect manager; the difference is
                // shown as the equipment and status bonus, so trained 20 and modified 25 gives 5.
                float level = skill.m_level;
                player.GetSEMan().ModifySkillLevel(type, ref level);
                float enchanted = MagicItemEffects.AddSkillLevel_Skills_GetSkillFactor_Patch.SkillIncrease(player, type);
                var rows = new List<string>
                {
                    Localization.instance.Localize(skill.m_info.m_description),
                    "",
                    Value("Trained level", Number(skill.m_level))
                };
                AddRow(rows, "Equipment/status level bonus", level - skill.m_level);
                AddRow(rows, "Enchantment level bonus", enchanted);
                // Optional plugin read by reflection; when it is not loaded, or its static
                // dictionary has no entry for this skill, no fortified row appears.
                Type fortify = PluginIds.TryGet(PluginIds.FortifySkills, out BepInEx.PluginInfo plugin)
                    ? plugin.Instance.GetType().Assembly.GetType("FortifySkillsReborn.FortifySkillData") : null;
                if (fortify != null && AccessTools.Field(fortify, "s_FortifySkills")?.GetValue(null) is System.Collections.IDictionary bonuses
                    && bonuses.Contains(type))
                {
                    AddRow(rows, "Fortified level", (float)AccessTools.Field(fortify, "FortifyLevel")
                        .GetValue(bonuses[type]));
                }
                // The trained level is the omission point, so this row appears only when the
                // effective level differs from it.
                AddRow(rows, "Effective level", player.GetSkillLevel(type), skill.m_level);
                rows.Add("");
                if (SkillDamageRange.DamageSkills.Contains(type))
                {
                    // Minimum and maximum come back as fractions of base damage, printed as a
                    // percent range.
                    playerSkills.GetRandomSkillRange(out float minimum, out float maximum, type);
                    rows.Add(Value(type == Skills.SkillType.WoodCutting ? "Chop damage roll"
                        : type == Skills.SkillType.Pickaxes ? "Mining damage roll"
                        : "Skill damage roll", Percent(minimum) + "–" + Percent(maximum) + " of base"));
                    if (type != Skills.SkillType.WoodCutting)
                    {
                        // Woodcutting gets no attack cost row; for the others a skill factor of
                        // 0.5 prints 16.5%.
                        rows.Add(Value("Attack cost reduction from skill", Percent(0.33f * factor)));
                    }
                    WeaponSkill(rows, player, type, factor);
                    Weapon(rows, player, type);
                }
                // Effects runs for every skill, damage skills included, and adds nothing for a
                // skill without a case or sailing match.
                Effects(rows, player, type, factor);
                if (EpicLootSkillLevels.CarryContribution(playerSkills, type, out float capacity))
                {
                    rows.Add(Value("Carry capacity from this skill", Number(capacity) + " kg"));
                }
                return string.Join("\n", rows);
            }
            finally
            {
                // The finally removes every key added during the calls above, so the dictionary
                // ends with the keys it started with even when building fails.
                foreach (Skills.SkillType key in data.Keys.Where(key => !known.Contains(key)).ToArray())
                {
                    data.Remove(key);
                }
            }
        }

        /// <summary>
        /// Adds draw and reload scaling for the skill, then summon damage, follower limit and
        /// shield absorb rows for each cast weapon.
        /// </summary>
        private static void WeaponSkill(List<string> rows, Player player, Skills.SkillType skill, float factor)
        {
            // Several weapons can produce an identical row; each distinct row is added once.
            void AddOnce(string row)
            {
                if (!rows.Contains(row))
                {
                    rows.Add(row);
                }
            }

            // Cache only skill-type-driven metadata; current player and scaled copy/absorb values stay current.
            WeaponFacts weapons = Weapons(skill);
            if (factor > 0f && weapons.Draw)
            {
                // Draw time goes from full at factor 0 to a fifth at factor 1; factor 0.5 prints
                // "60% of base".
                rows.Add(Value("Draw time from skill", Percent(Mathf.Lerp(1f, 0.2f,
                    factor)) + " of base"));
            }
            if (factor > 0f && weapons.Reload)
            {
                // Reload time goes from full to half; factor 0.5 prints "75% of base".
                rows.Add(Value("Reload time from skill", Percent(Mathf.Lerp(1f, 0.5f,
                    factor)) + " of base"));
            }

            float level = player.GetSkillLevel(skill);
            foreach ((ItemDrop.ItemData item, SpawnAbility copy, SE_Shield absorb) in weapons.Casts)
            {
                string name = Localization.instance.Localize(item.m_shared.m_name);
                // Multiplier is one plus level times the copy factor: level 50 with a factor of
                // 0.01 prints "1.5x".
                if (copy && copy.m_copySkill == skill && copy.m_copySkillToRandomFactor > 0f && level > 0f)
                {
                    AddOnce(Value("Summon damage from skill",
                        Multiplier(1f + level * copy.m_copySkillToRandomFactor)));
                }
                string followers = copy ? Followers(player, copy, skill, level) : null;
                if (followers != null)
                {
                    AddOnce(Value(name + " follower limit", followers));
                }
                if (absorb && absorb.m_absorbDamagePerSkillLevel != 0f)
                {
                    // Base absorb plus the per-level amount: 10 plus 2 per level at level 30 gives
                    // 70, with the world-level term added only above world level zero.
                    float value = absorb.m_absorbDamage + absorb.m_absorbDamagePerSkillLevel * level;
                    if (Game.m_worldLevel > 0)
                    {
                        value += absorb.m_absorbDamageWorldLevel * Game.m_worldLevel;
                    }
                    AddOnce(Value(name + " shield absorbs", Number(value) + " damage"));
                }
            }
        }

        /// <summary>
        /// Returns the current follower limit with the next higher limit for this skill, or null
        /// when no level-up setting applies.
        /// </summary>
        private static string Followers(Player player, SpawnAbility spawn, Skills.SkillType skill, float level)
        {
            List<SpawnAbility.LevelUpSettings> settings = spawn.m_levelUpSettings;
            // Only commanded spawns whose limit does not come from the weapon level, that are not
            // the roots case, and that have at least one setting tied to this skill are described.
            if (!spawn.m_commandOnSpawn || spawn.m_setMaxInstancesFromWeaponLevel ||
                StaffQuality.IsRoots(spawn) || settings == null || settings.All(setting => setting.m_skill != skill))
            {
                return null;
            }
            // Searches from the end, so the last listed setting whose own skill requirement is met
            // wins.
            SpawnAbility.LevelUpSettings reached = settings.AsEnumerable().Reverse()
                .FirstOrDefault(setting => player.GetSkillLevel(setting.m_skill) >= setting.m_skillLevel);
            if (reached == null || reached.m_maxSpawns <= 0)
            {
                return null;
            }
            // Next is the lowest-level setting of this skill above the given level that raises the
            // limit: with 1 at 0, 2 at 50 and 3 at 70, level 55 gives "2; 3 at level 70".
            SpawnAbility.LevelUpSettings next = settings.Where(setting => setting.m_skill == skill
                && setting.m_skillLevel > level && setting.m_maxSpawns > reached.m_maxSpawns)
                .OrderBy(setting => setting.m_skillLevel).FirstOrDefault();
            return reached.m_maxSpawns + (next == null ? "" : "; " + next.m_maxSpawns + " at level " + next.m_skillLevel);
        }

        /// <summary>
        /// Looks for a shield status effect applied by the item's primary attack through an area
        /// effect that trains this skill.
        /// </summary>
        private static SE_Shield Shield(ItemDrop.ItemData item, Skills.SkillType skill)
        {
            Attack attack = item.m_shared.m_attack;
            GameObject projectile = attack.m_attackProjectile;
            GameObject spawned = projectile && projectile.TryGetComponent(out Projectile value) ? value.m_spawnOnHit : null;
            // Checks the projectile, the spawn-on-trigger object and the projectile's spawn-on-hit
            // object in that order; a null container is skipped.
            foreach (GameObject container in new[] { projectile, attack.m_spawnOnTrigger, spawned })
            {
                Aoe aoe = container ? container.GetComponentInChildren<Aoe>(true) : null;
                // An area effect that uses attack settings counts under the item's skill type,
                // otherwise under its own skill.
                if (!aoe || (aoe.m_useAttackSettings ? item.m_shared.m_skillType : aoe.m_skill) != skill)
                {
                    continue;
                }
                // The normal status effect is tried before the player-only one; the first that
                // resolves to a shield is returned.
                foreach (string code in new[] { aoe.m_statusEffect, aoe.m_statusEffectIfPlayer })
                {
                    if (!string.IsNullOrEmpty(code) && ObjectDB.instance.GetStatusEffect(code.GetStableHashCode())
                        is SE_Shield shield)
                    {
                        return shield;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Adds a "With" block for the equipped weapon when it belongs to this skill by skill type,
        /// damage skill or woodcutting special hit.
        /// </summary>
        private static void Weapon(List<string> rows, Player player, Skills.SkillType skill)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null)
            {
                return;
            }
            Skills.SkillType damageSkill = WeaponDamagePreview.Skill(player, weapon);
            bool tool = skill == Skills.SkillType.WoodCutting
                && weapon.m_shared.m_attack.m_specialHitSkill == skill;
            if (weapon.m_shared.m_skillType != skill && damageSkill != skill && !tool)
            {
                return;
            }

            var parts = new List<string>();
            // Both statics are saved here and put back in the finally, whatever the preview calls
            // below set them to.
            ItemDrop.ItemData oldTooltipWeapon = WeaponTooltipRange.Item;
            HandOverride.Hands oldHand = HandOverride.Active;
            try
            {
                WeaponTooltipRange.Item = weapon;
                WeaponTooltip.AsIfEquipped(weapon);
                ItemDrop.ItemData ammunition = null;
                bool conjured = false;
                // Tools report chop range; other weapons report full range and fill in the
                // ammunition and conjured flags.
                var range = tool ? WeaponDamagePreview.ToolRange(player, weapon, skill)
                    : WeaponDamagePreview.Range(player, weapon, out ammunition, out conjured);
                string damage = tool ? Number(range.Item1.m_chop) + "–" + Number(range.Item2.m_chop)
                    : skill == Skills.SkillType.Pickaxes ? Number(range.Item1.m_pickaxe) + "–" + Number(range.Item2.m_pickaxe)
                    : WeaponDamagePreview.FormatRange(range.Item1, range.Item2);
                // A damage range that formats as all zero is left out.
                if (damage != "0" && damage != "0–0")
                {
                    parts.Add(Value(tool ? "Current chop damage"
                        : skill == Skills.SkillType.Pickaxes ? "Current mining damage"
                        : "Current hit damage" + WeaponDamagePreview.PerProjectile(player, weapon), damage));
                }
                // Shown when the preview resolves damage to a different skill than the weapon's
                // own type.
                if (damageSkill != weapon.m_shared.m_skillType)
                {
                    parts.Add(Value("Damage skill", Localization.instance.Localize("$skill_" + damageSkill
                        .ToString().ToLowerInvariant())));
                }
                if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
                {
                    // Conjured arrows take precedence over found ammunition; "None" is shown when
                    // neither was found.
                    parts.Add(Value("Ammunition", conjured ? "Conjured arrows"
                        : ammunition != null ? Localization.instance.Localize(ammunition.m_shared.m_name) : "None"));
                }
                if (weapon.m_shared.m_attack.m_bowDraw)
                {
                    float full = FullDrawTime(player);
                    if (full > 0f)
                    {
                        parts.Add(Value("Full draw time", Number(full) + " s"));
                    }
                }
            }
            finally
            {
                WeaponTooltipRange.Item = oldTooltipWeapon;
                HandOverride.Active = oldHand;
            }
            // With no parts the block, header included, is left out.
            if (parts.Count == 0)
            {
                return;
            }
            rows.Add("With " + Localization.instance.Localize(weapon.m_shared.m_name) + ":");
            rows.AddRange(parts);
        }

        /// <summary>
        /// Measures full draw time by setting a tiny elapsed draw time and dividing it by the
        /// reported draw fraction.
        /// </summary>
        private static float FullDrawTime(Player player)
        {
            float original = DrawTime(player);
            try
            {
                DrawTime(player) = 0.001f;
                float percent = player.GetAttackDrawPercentage();
                // A fraction of 0.0005 gives 2 seconds; zero, or a draw already complete, returns
                // 0 and the row is skipped.
                return percent > 0f && percent < 1f ? 0.001f / percent : 0f;
            }
            finally
            {
                DrawTime(player) = original;
            }
        }

        /// <summary>
        /// Adds rows for movement, block, fishing, crafting and riding skills, then sailing rows
        /// when the skill is the sailing plugin's skill.
        /// </summary>
        private static void Effects(List<string> rows, Player player, Skills.SkillType skill, float factor)
        {
            void AddValue(string label, float value, string unit = "")
            {
                rows.Add(Value(label, Number(value) + unit));
            }

            // Scales a crop's maximum-level chance by the skill factor and clamps it into 0 to 1.
            float HarvestChance(float chance)
            {
                return Mathf.Clamp01(chance * factor);
            }

            SEMan effects = player.GetSEMan();
            // Equipment stamina modifier subtracted as a fraction from run and jump costs below.
            float equipment = MovementStamina.Modifier(player);
            Vector3 direction = player.transform.forward;
            switch (skill)
            {
                case Skills.SkillType.Run:
                    // Factor 0.4 prints "1.1x".
                    rows.Add(Value("Run speed from skill", Multiplier(1f + 0.25f * factor)));
                    bool running = Running(player);
                    float speed;
                    try
                    {
                        // The running flag is forced on so the run factor reflects running, then
                        // restored even if the call throws.
                        Running(player) = true;
                        speed = player.m_runSpeed * RunFactor(player);
                    }
                    finally
                    {
                        Running(player) = running;
                    }
                    effects.ApplyStatusEffectSpeedMods(ref speed, direction);
                    AddValue("Current running speed", speed, " m/s");
                    rows.Add(Value("Run drain reduction from skill", Percent(0.5f * Mathf.Clamp01(factor))));
                    // Drain 10 at factor 0.5 gives 7.5; an equipment modifier of 0.1 lowers it to
                    // 6.75 before the run modifier and status effects apply.
                    float run = player.m_runStaminaDrain * Mathf.Lerp(1f, 0.5f, factor);
                    run -= run * equipment;
                    run += run * player.GetEquipmentRunStaminaModifier();
                    effects.ModifyRunStaminaDrain(run, ref run, direction, true);
                    AddValue("Current running stamina", run * (Game.m_moveStaminaRate * Game.m_staminaRate), "/s");
                    break;
                case Skills.SkillType.Jump:
                    rows.Add(Value("Jump strength from skill", Multiplier(1f + 0.4f * factor)));
                    // Upward force scaled by the same skill multiplier, then adjusted by status
                    // effects; the speed row appears only when effect details are enabled.
                    Vector3 jump = Vector3.up * player.m_jumpForce * (1f + 0.4f * factor);
                    effects.ApplyStatusEffectJumpMods(ref jump);
                    if (MagicItem.ShowEffectDetails)
                    {
                        AddValue("Current upward jump speed", jump.y, " m/s");
                    }
                    // Usage times one minus the equipment modifier plus the equipment jump
                    // modifier.
                    float jumpCost = player.m_jumpStaminaUsage - player.m_jumpStaminaUsage * equipment
                        + player.m_jumpStaminaUsage * player.GetEquipmentJumpStaminaModifier();
                    effects.ModifyJumpStaminaUsage(jumpCost, ref jumpCost, true);
                    AddValue("Current jump stamina", jumpCost * MoveStamina, " per jump");
                    AddValue("Fall without damage up to", JumpFallHeight.SafeHeight(player), " m");
                    break;
                case Skills.SkillType.Swim:
                    rows.Add(Value("Swim speed from skill", Multiplier(1f + 0.25f * factor)));
                    float swim = SwimSpeed.WithSkill(player);
                    float timer = SwimTimer(player);
                    try
                    {
                        SwimTimer(player) = 0f; // Avoid ramp-up state in a point estimate.
                        effects.ApplyStatusEffectSpeedMods(ref swim, direction);
                    }
                    finally
                    {
                        SwimTimer(player) = timer;
                    }
                    AddValue("Current swimming speed", swim, " m/s");
                    // Drain moves from the minimum-skill value toward the maximum-skill value as
                    // the factor rises.
                    float drain = Mathf.Lerp(player.m_swimStaminaDrainMinSkill, player.m_swimStaminaDrainMaxSkill,
                        factor);
                    drain += drain * player.GetEquipmentSwimStaminaModifier();
                    effects.ModifySwimStaminaUsage(drain, ref drain, true);
                    AddValue("Current moving swim stamina", drain * MoveStamina, "/s");
                    break;
                case Skills.SkillType.Sneak:
                    // Square root of the factor: factor 0.25 gives 0.5, noise 0.625 and a 37.5%
                    // reduction.
                    float noise = Mathf.Lerp(1f, 0.25f, Mathf.Sqrt(factor));
                    rows.Add(Value("Sneak drain reduction from skill", Percent(1f - noise)));
                    float sneak = player.m_sneakStaminaDrain * noise
                        * (1f + player.GetEquipmentSneakStaminaModifier());
                    effects.ModifySneakStaminaUsage(sneak, ref sneak, true);
                    AddValue("Current moving sneak stamina", sneak * Game.m_staminaRate, "/s");
                    // Detection multipliers fall from 0.5 to 0.2 in darkness and from 1 to 0.6 in
                    // bright light, then status effects adjust them and display clamps them into 0
                    // to 1.
                    float darkVisual = Mathf.Lerp(0.5f, 0.2f, factor);
                    float brightVisual = Mathf.Lerp(1f, 0.6f, factor);
                    effects.ModifyStealth(darkVisual, ref darkVisual);
                    effects.ModifyStealth(brightVisual, ref brightVisual);
                    rows.Add(Value("Visual detection in darkness / bright light",
                        Multiplier(Mathf.Clamp01(darkVisual)) + " / " + Multiplier(Mathf.Clamp01(brightVisual))));
                    break;
                case Skills.SkillType.Dodge:
                    rows.Add(Value("Roll drain reduction from skill", Percent(0.5f * Mathf.Clamp01(factor))));
                    // Uses the player's own dodge cost as is, scaled only by the global stamina
                    // rate.
                    AddValue("Current roll stamina", DodgeCost(player) * Game.m_staminaRate, " per roll");
                    break;
                case Skills.SkillType.Blocking:
                    // Factor 0.5 prints "1.25x".
                    rows.Add(Value("Block armor from skill", Multiplier(1f + 0.5f * factor)));
                    ItemDrop.ItemData shield = BlockedHits.CurrentBlocker(player);
                    if (shield != null)
                    {
                        rows.Add("With " + Localization.instance.Localize(shield.m_shared.m_name) + ":");
                        AddValue("Block armor", shield.GetBlockPower(factor));
                        // Parry armor is shown only for blockers whose timed block bonus exceeds
                        // 1.
                        if (shield.m_shared.m_timedBlockBonus > 1f)
                        {
                            float parryTimer = BlockTimer(player);
                            try
                            {
                                // Tooltip text must not consume a real held parry window.
                                BlockTimer(player) = 0f;
                                float parry = shield.GetBlockPower(factor) * shield.m_shared.m_timedBlockBonus;
                                effects.ModifyTimedBlockBonus(ref parry);
                                AddValue("Parry armor", parry);
                            }
                            finally
                            {
                                BlockTimer(player) = parryTimer;
                            }
                        }
                    }
                    break;
                case Skills.SkillType.Fishing:
                    // Without a bobber in the catalog no fishing rows appear.
                    FishingFloat bobber = Facts().Bobber;
                    if (bobber)
                    {
                        // Global stamina rate reduced by the magic effect as a percentage: an
                        // effect of 20 gives 0.8 times the rate, never below zero.
                        float stamina = Game.m_staminaRate * Mathf.Max(0f, 1f - player.GetTotalActiveMagicEffectValue(
                            MagicEffectType.ReduceFishingStaminaCost, 0.01f));
                        // Reduction is one minus the factor-interpolated multiplier: a 0.5
                        // max-skill multiplier at factor 1 prints 50%.
                        rows.Add(Value("Reeling drain reduction from skill", Percent(1f - Mathf.Lerp(1f,
                            bobber.m_pullStaminaUseMaxSkillMultiplier, factor))));
                        float firstPersonReel = Mathf.Lerp(bobber.m_pullStaminaUse, bobber.m_pullStaminaUse
                            * bobber.m_pullStaminaUseMaxSkillMultiplier, factor) * stamina;
                        if (firstPersonReel > 0f)
                        {
                            AddValue("Base reeling stamina", firstPersonReel, "/s");
                        }
                        AddValue("Stamina while a fish is hooked", Mathf.Lerp(bobber.m_hookedStaminaPerSec,
                            bobber.m_hookedStaminaPerSecMaxSkill, factor) * stamina, "/s");
                        AddValue("Reeling speed", Mathf.Lerp(bobber.m_pullLineSpeed, bobber.m_pullLineSpeedMaxSkill,
                            factor), " m/s");
                    }
                    break;
                case Skills.SkillType.Cooking:
                case Skills.SkillType.Farming:
                case Skills.SkillType.Crafting:
                    if (skill == Skills.SkillType.Farming)
                    {
                        // Chances are scaled, deduplicated and sorted; 0.5 and 1 at factor 0.5
                        // print "25%–50%, depending on crop", and one distinct chance prints
                        // alone.
                        float[] chances = Facts().BonusHarvestChances
                            .Select(HarvestChance)
                            .Distinct().OrderBy(chance => chance).ToArray();
                        if (chances.Length > 0)
                        {
                            rows.Add(Value("Bonus harvest chance", Percent(chances[0]) + (chances.Length > 1
                                ? "–" + Percent(chances[chances.Length - 1]) + ", depending on crop" : "")));
                        }
                    }
                    else
                    {
                        rows.Add(Value("Bonus output chance", Percent(Mathf.Clamp01(
                            InventoryGui.instance.m_craftBonusChance * factor))));
                        rows.Add(Value("Table work time remaining from skill",
                            Percent(1f - InventoryGui.instance.m_craftDurationSkillMaxDecrease * factor)));
                    }
                    // Cooking uses the catalog's tray, which may be null; the others look up the
                    // Cultivator or Hammer prefab by name.
                    ItemDrop.ItemData tool = skill == Skills.SkillType.Cooking ? Facts().Tray
                        : ObjectDB.instance.GetItemPrefab(skill == Skills.SkillType.Farming
                        ? "Cultivator" : "Hammer").GetComponent<ItemDrop>().m_itemData;
                    if (tool != null)
                    {
                        // Shown only when the tool's build pieces train this skill; factor 0.5
                        // leaves 75%.
                        if (tool.m_shared.m_buildPieces && tool.m_shared.m_buildPieces.m_skill == skill)
                        {
                            rows.Add(Value("Work stamina remaining from skill", Percent(1f - 0.5f * factor)));
                        }
                        if (tool.m_shared.m_placementDurabilitySkill == skill)
                        {
                            rows.Add(Value(skill == Skills.SkillType.Cooking ? "Serving tray wear remaining from skill" : "Tool wear remaining from skill",
                                Percent(1f - tool.m_shared.m_placementDurabilityMax * factor)));
                        }
                        ItemDrop.ItemData hammer = player.GetCurrentWeapon();
                        // The held item's own numbers are used only when its build pieces train
                        // this skill.
                        if (hammer != null && hammer.m_shared.m_buildPieces && hammer.m_shared.m_buildPieces.m_skill == skill)
                        {
                            float workHit = hammer.m_shared.m_attack.m_attackStamina
                                * (1f + player.GetEquipmentHomeItemModifier());
                            effects.ModifyHomeItemStaminaUsage(workHit, ref workHit, true);
                            // Stamina is modified by equipment and status effects first, then
                            // halved at most by the skill.
                            workHit *= 1f - 0.5f * factor;
                            AddValue("Current work stamina", workHit * Game.m_staminaRate);
                            // Wear uses the factor of the skill named by the held item's placement
                            // durability, which can differ from the displayed skill.
                            AddValue("Current tool wear per placement", hammer.m_shared.m_useDurabilityDrain
                                * (1f - hammer.m_shared.m_placementDurabilityMax * player.GetSkillFactor(hammer
                                    .m_shared.m_placementDurabilitySkill)) * Game.m_durabilityRate);
                        }
                        if (skill == Skills.SkillType.Farming && tool.m_shared.m_buildPieces)
                        {
                            // One row per harvesting piece, radius interpolated from base to
                            // max-level radius by the factor.
                            foreach (GameObject prefab in tool.m_shared.m_buildPieces.m_pieces)
                            {
                                Piece piece = prefab.GetComponent<Piece>();
                                if (piece && piece.m_harvest)
                                {
                                    AddValue("Harvest radius of " + Localization.instance.Localize(piece.m_name),
                                        Mathf.Lerp(piece.m_harvestRadius, piece.m_harvestRadiusMaxLevel, factor), " m");
                                }
                            }
                        }
                    }
                    if (skill == Skills.SkillType.Farming)
                    {
                        // Items whose primary or secondary attack harvests, each with its own
                        // radius row.
                        foreach ((ItemDrop.ItemData bow, Attack attack) in Facts().Harvesting)
                        {
                            AddValue("Harvest radius with " + Localization.instance.Localize(bow.m_shared.m_name),
                                Mathf.Lerp(attack.m_harvestRadius, attack.m_harvestRadiusMaxLevel, factor), " m");
                        }
                    }
                    if (skill == Skills.SkillType.Crafting)
                    {
                        rows.Add(Value("New cart health when built",
                            Multiplier(CraftingCartHealth.HealthFactor(CraftingCartHealth.BuilderFactor(player)))));
                    }
                    break;
                case Skills.SkillType.Ride:
                    rows.Add(Value("Mount run speed from skill", Multiplier(1f + 0.25f * factor)));
                    rows.Add(Value("Mount stamina drain reduction", Percent(0.5f * Mathf.Clamp01(factor))));
                    break;
            }
            if (IsSailing(skill))
            {
                Sailing(rows, player, skill);
            }
        }

        /// <summary>
        /// Prefers the float attached to the FishingRod prefab's projectile, otherwise the first
        /// scene prefab with one, or null when none exists.
        /// </summary>
        private static FishingFloat Bobber()
        {
            GameObject projectile = ObjectDB.instance.GetItemPrefab("FishingRod")?.GetComponent<ItemDrop>()
                ?.m_itemData.m_shared.m_attack.m_attackProjectile;
            FishingFloat bobber = projectile ? projectile.GetComponent<FishingFloat>() : null;
            return bobber ? bobber : ZNetScene.instance.m_prefabs.Select(prefab => prefab.GetComponent<FishingFloat>())
                .FirstOrDefault(value => value);
        }

        /// <summary>
        /// True only when the sailing plugin is loaded and the skill definition on its static
        /// sailing object has this skill type.
        /// </summary>
        private static bool IsSailing(Skills.SkillType skill)
        {
            if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out BepInEx.PluginInfo plugin))
            {
                return false;
            }
            object sailing = AccessTools.Field(plugin.Instance.GetType(), "sailing")?.GetValue(null);
            return sailing != null
                && (AccessTools.Field(sailing.GetType(), "skillDef")?.GetValue(sailing) as Skills.SkillDef)?.m_skill == skill;
        }

        /// <summary>
        /// Adds sail force, ship health and exploration multipliers from the sailing plugin's float
        /// config entries, read by reflection.
        /// </summary>
        private static void Sailing(List<string> rows, Player player, Skills.SkillType skill)
        {
            if (!PluginIds.TryGet("org.bepinex.plugins.sailing", out BepInEx.PluginInfo plugin))
            {
                return;
            }
            Type type = plugin.Instance.GetType();
            // Reads a static float config entry of the plugin by field name.
            float Setting(string name)
            {
                return ((ConfigEntry<float>)AccessTools.Field(type, name).GetValue(null)).Value;
            }

            object sailing = AccessTools.Field(type, "sailing").GetValue(null);
            // Reproduces Sailing.SkillEffectFactor: global factor times local skill factor.
            float amount = player.GetSkillFactor(skill) * (float)AccessTools.Property(sailing.GetType(), "SkillEffectFactor")
                .GetValue(sailing);
            // One row per configured entry, localized by its key; identical rows are added once.
            foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)AccessTools
                .Field(type, "shipSpeedIncrease").GetValue(null))
            {
                // Multiplier is one plus amount times the configured increase: amount 0.5 with 0.2
                // prints "1.1x".
                string row = Value(Localization.instance.Localize((string)entry.Key) + " sail force",
                    Multiplier(1f + amount * ((ConfigEntry<float>)entry.Value).Value));
                if (!rows.Contains(row))
                {
                    rows.Add(row);
                }
            }
            rows.Add(Value("New ship health when built", Multiplier(1f + amount * Setting("shipHealthIncrease"))));
            rows.Add(Value("Exploration radius while attached to a ship", Multiplier(1f + amount *
                Setting("explorationRadiusIncrease"))));
        }
    }
}
