/*
 * Replaces the inventory's active-effects text page with a live summary of the local player's
 * status effects, foods, Forsaken power, derived stats and magic effects. A Harmony postfix on the
 * texts dialog swaps in the single Page instance; its Build calls Rows, which asks Build for one
 * rich-text string per line, and Fill adds them to the magic pages list and Arrange moves them
 * into two columns. While that page is shown, the Update postfix rebuilds the rows every half
 * second and rewrites only changed lines, or refills the whole list when the row count changes.
 * The shared static fields shownOn, shownRows, columns and nextRefresh tie these steps together,
 * and the Reset postfix clears them and destroys the column container. Section helpers compute
 * each stat by feeding base values through the game's status-effect and equipment modifiers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using EpicLoot;
using EpicLoot.Compendium;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Holds the patches on TextsDialog and MagicPages and all the row-building helpers; its state
    /// is static, so only one page is tracked at a time.
    /// </summary>
    [HarmonyPatch]
    internal static class ActiveEffectsPage
    {
        /// <summary>
        /// Text page entry whose content is built on demand. Because it derives from MagicTextInfo,
        /// ReplacePages' removal of non-MagicTextInfo pages with the native topic never removes it.
        /// </summary>
        private sealed class Page : MagicTextInfo
        {
            /// <summary>
            /// Uses the same localized topic as the native active-effects page, so it takes that
            /// page's place in the list.
            /// </summary>
            internal Page() : base(Localization.instance.Localize("$inventory_activeeffects"), true) { }

            /// <summary>
            /// Called when the page is opened. It registers this MagicPages as the one showing the
            /// page and clears shownRows, so Refresh stays idle until Fill has rendered the rows.
            /// </summary>
            public override void Build(MagicPages pages)
            {
                // The Reset and Update postfixes compare against this instance and ignore every
                // other MagicPages.
                shownOn = pages;
                shownRows = null;
                pages.TitleElement.SetFontSize(TitleFontSize);
                pages.TitleElement.SetSize(pages.MinWidth, TitleHeight);
                // With no local player nothing is filled and shownRows stays null, so Refresh does
                // nothing.
                if (Player.m_localPlayer == null) return;
                Fill(pages, Rows(Player.m_localPlayer));
            }
        }

        /// <summary>
        /// Build uses the value order of this enum as the order of the sections on the page, and
        /// each value's integer is its index into SectionNames, so both must change together.
        /// </summary>
        private enum Section
        {
            Resources, Defense, Movement, Attacks, Skills, Utility, Other
        }

        /// <summary>
        /// Seconds of unscaled time between refreshes, so the interval is independent of the game's
        /// time scale.
        /// </summary>
        private const float RefreshSeconds = 0.5f;
        /// <summary>
        /// Rich-text hex colors: values are orange, conditional or absent entries are grey, and
        /// section headings are a lighter orange.
        /// </summary>
        private const string ValueColor = "#ffa500";
        private const string MutedColor = "#9a9a9a";
        private const string HeadingColor = "#ffa626";
        private const int TitleFontSize = 30;
        /// <summary>
        /// Also serves as the heading marker: Title opens with a size tag built from this value,
        /// and IsHeading detects headings by that exact prefix.
        /// </summary>
        private const int HeadingFontSize = 20;
        private const int RowFontSize = 16;
        /// <summary>
        /// Heading rows get this as a minimum layout height in Arrange; the title height applies to
        /// the page title element.
        /// </summary>
        private const float TitleHeight = 50f;
        private const float HeadingHeight = 34f;
        private const float RowSpacing = 2f;
        private const float ColumnSpacing = 24f;

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in every number on the page,
        /// whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Numbers = CultureInfo.InvariantCulture;
        /// <summary>
        /// Accessors into private fields of game and mod types: the dialog's page list, the
        /// player's skill dictionary, the humanoid block timer, the text list's layout group and a
        /// text element's GameObject.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> Texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
        /// <summary>
        /// Delegates to non-public instance methods, so the stat rows can call the game's own cost
        /// and speed calculations directly.
        /// </summary>
        private static readonly Func<Attack, float> AttackStamina = AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(typeof(Attack), "GetAttackStamina"));
        private static readonly Func<Attack, float> AttackHealth = AccessTools.MethodDelegate<Func<Attack, float>>(AccessTools.Method(typeof(Attack), "GetAttackHealth"));
        private static readonly Func<Player, float> DodgeStamina = AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetDodgeStaminaUse"));
        private static readonly Func<Character, float> JogFactor = AccessTools.MethodDelegate<Func<Character, float>>(AccessTools.Method(typeof(Character), "GetJogSpeedFactor"));
        private static readonly Func<Character, float> RunFactor = AccessTools.MethodDelegate<Func<Character, float>>(AccessTools.Method(typeof(Character), "GetRunSpeedFactor"));
        /// <summary>
        /// Sets a text element's content in place; Refresh uses it to update changed rows without
        /// rebuilding the list.
        /// </summary>
        private static readonly Action<MagicTextElement, string> SetText = AccessTools.MethodDelegate<Action<MagicTextElement, string>>(AccessTools.Method(typeof(MagicTextElement), "Set"));
        private static readonly AccessTools.FieldRef<MagicTextList, VerticalLayoutGroup> ListLayout = AccessTools.FieldRefAccess<MagicTextList, VerticalLayoutGroup>("_layout");
        private static readonly AccessTools.FieldRef<MagicTextElement, GameObject> ElementObject = AccessTools.FieldRefAccess<MagicTextElement, GameObject>("_obj");

        /// <summary>
        /// The eight damage types that DefenseRows tests and AttackRows reports, in display order.
        /// The order decides both row order and which name leads a grouped label.
        /// </summary>
        private static readonly (HitData.DamageType, string)[] DamageTypes =
        {
            (HitData.DamageType.Blunt, "Blunt"),
            (HitData.DamageType.Slash, "Slash"),
            (HitData.DamageType.Pierce, "Pierce"),
            (HitData.DamageType.Fire, "Fire"),
            (HitData.DamageType.Frost, "Frost"),
            (HitData.DamageType.Lightning, "Lightning"),
            (HitData.DamageType.Poison, "Poison"),
            (HitData.DamageType.Spirit, "Spirit")
        };

        /// <summary>
        /// Heading text for each Section, indexed by the enum's integer value.
        /// </summary>
        private static readonly string[] SectionNames =
        {
            "Health and resources", "Defense", "Movement", "Attacks", "Skills", "Utility", "Other effects"
        };

        /// <summary>
        /// Build skips any magic effect type in this set, so these effects get no text row of their
        /// own in the effect listing.
        /// </summary>
        private static readonly HashSet<string> Included = new HashSet<string>
        {
            MagicEffectType.IncreaseHealth, MagicEffectType.IncreaseStamina, MagicEffectType.IncreaseEitr,
            MagicEffectType.PercentHealth, MagicEffectType.PercentStamina, MagicEffectType.PercentEitr,
            MagicEffectType.BulkUp, MagicEffectType.EnergeticEitr, MagicEffectType.HeartyEitr,
            MagicEffectType.EveryXPointsOfEitrIncreasesStamina, MagicEffectType.GainMaxStaminaBasedOnPlayerMaxHealth,
            MagicEffectType.StaminaIncreaseForMovementPenalty, MagicEffectType.DartingThoughts,
            MagicEffectType.ModifyHealthRegen, MagicEffectType.AddHealthRegen, MagicEffectType.ModifyStaminaRegen,
            MagicEffectType.ModifyEitrRegen, MagicEffectType.StaminaRegenBonusFromPlayerWeight,
            MagicEffectType.BloodMagicLevelIncreasesHealthRegen, MagicEffectType.ModifyLowHealth,
            MagicEffectType.ModifyArmor, MagicEffectType.ArmorFromMovementPenalty,
            MagicEffectType.ReduceArmorIncreaseDamage, MagicEffectType.AddFireResistancePercentage,
            MagicEffectType.AddFrostResistancePercentage, MagicEffectType.AddLightningResistancePercentage,
            MagicEffectType.AddPoisonResistancePercentage, MagicEffectType.AddSpiritResistancePercentage,
            MagicEffectType.AddElementalResistancePercentage, MagicEffectType.AddBluntResistancePercentage,
            MagicEffectType.AddSlashingResistancePercentage, MagicEffectType.AddPiercingResistancePercentage,
            MagicEffectType.AddChoppingResistancePercentage, MagicEffectType.AddPhysicalResistancePercentage,
            MagicEffectType.PhysToFire, MagicEffectType.PhysToFrost, MagicEffectType.PhysToPoison,
            MagicEffectType.PhysToLightning, MagicEffectType.ModifyBlockPower, MagicEffectType.ModifyParry,
            MagicEffectType.ModifyBlockForce, MagicEffectType.ModifyParryWindow, MagicEffectType.BurdenedBlock,
            MagicEffectType.AnchoredBlock, MagicEffectType.Duelist, MagicEffectType.ModifyBlockStaminaUse,
            MagicEffectType.ModifyMovementSpeed, MagicEffectType.RemoveSpeedPenalty, MagicEffectType.TravelLight,
            MagicEffectType.ModifySprintStaminaUse, MagicEffectType.ModifyJumpStaminaUse,
            MagicEffectType.ModifyDodgeStaminaUse, MagicEffectType.DecreaseDodgeCost, MagicEffectType.ModifyNoise,
            MagicEffectType.AddCarryWeight, MagicEffectType.Megingjord, MagicEffectType.CarryWeightForMovementPenalty,
            MagicEffectType.ReduceWeight, MagicEffectType.Weightless, MagicEffectType.IncreaseHeatResistance,
            MagicEffectType.ModifyDamage, MagicEffectType.ModifyPhysicalDamage, MagicEffectType.ModifyElementalDamage,
            MagicEffectType.AddBluntDamage, MagicEffectType.AddSlashingDamage, MagicEffectType.AddPiercingDamage,
            MagicEffectType.AddFireDamage, MagicEffectType.AddFrostDamage, MagicEffectType.AddLightningDamage,
            MagicEffectType.AddPoisonDamage, MagicEffectType.AddSpiritDamage, MagicEffectType.CoinHoarder,
            MagicEffectType.ConvertPhysicalDamageToLightning, MagicEffectType.IcyWeight,
            MagicEffectType.DamageBonusFromPlayerWeight, MagicEffectType.DamageIncreaseFromMovementPenalty,
            MagicEffectType.NecroticFire, MagicEffectType.ModifyAttackStaminaUse, MagicEffectType.ModifyAttackEitrUse,
            MagicEffectType.ModifyAttackHealthUse, MagicEffectType.AddSwordsSkill, MagicEffectType.AddKnivesSkill,
            MagicEffectType.AddClubsSkill, MagicEffectType.AddPolearmsSkill, MagicEffectType.AddSpearsSkill,
            MagicEffectType.AddBlockingSkill, MagicEffectType.AddAxesSkill, MagicEffectType.AddBowsSkill,
            MagicEffectType.AddCrossbowsSkill, MagicEffectType.AddUnarmedSkill, MagicEffectType.AddPickaxesSkill,
            MagicEffectType.AddFishingSkill, MagicEffectType.AddElementalMagicSkill, MagicEffectType.AddBloodMagicSkill,
            MagicEffectType.AddMovementSkills, MagicEffectType.AddCrafterSkills, MagicEffectType.IncreaseMeleeSkills,
            MagicEffectType.BlockAsDodgeAsBlock, MagicEffectType.BlockAsWoodCuttingAndPickaxes,
            MagicEffectType.Comfortable, MagicEffectType.FeatherFall, MagicEffectType.ModifyDurability,
            MagicEffectType.Indestructible, MagicEffectType.SailingSpeed, MagicEffectType.DaySailingSpeed
        };

        /// <summary>
        /// Maps an effect type to the section its text row appears under; types missing from the
        /// map go to Other.
        /// </summary>
        private static readonly Dictionary<string, Section> Sections = new Dictionary<string, Section>();
        /// <summary>
        /// Effects tied to the low-health state. Condition marks their rows as active or not now,
        /// and ResourceRows shows the critical health threshold when any of them is active.
        /// </summary>
        private static readonly string[] CriticalHealth = new[]
        {
            MagicEffectType.ModifyArmorLowHealth, MagicEffectType.ModifyDamageLowHealth,
            MagicEffectType.ModifyBlockPowerLowHealth, MagicEffectType.ModifyParryLowHealth,
            MagicEffectType.ModifyMovementSpeedLowHealth, MagicEffectType.ModifyHealthRegenLowHealth,
            MagicEffectType.ModifyStaminaRegenLowHealth, MagicEffectType.ModifyEitrRegenLowHealth,
            MagicEffectType.ModifyAttackSpeedLowHealth, MagicEffectType.AvoidDamageTakenLowHealth,
            MagicEffectType.LifeStealLowHealth
        };

        /// <summary>
        /// Condition marks effects in these lists by whether it is currently day, night, or the
        /// player has the rested status effect.
        /// </summary>
        private static readonly string[] Daytime =
        {
            MagicEffectType.DayArmor, MagicEffectType.DayHealthRegen, MagicEffectType.DayStaminaRegen,
            MagicEffectType.IncreaseDamageDuringDaytime, MagicEffectType.DayDiscovery, MagicEffectType.DayBlocker
        };

        private static readonly string[] Nighttime =
        {
            MagicEffectType.DamageReductionAtNight, MagicEffectType.NightStaminaRegenIncrease,
            MagicEffectType.IncreaseDamageDuringNighttime, MagicEffectType.NightCarryWeight,
            MagicEffectType.NightBlocker
        };

        private static readonly string[] WhileRested =
        {
            MagicEffectType.RestingHealthRegen, MagicEffectType.GainMaxCarryWeightFromRested
        };

        /// <summary>
        /// Fills Sections once. Put uses the dictionary indexer, so when a type appears in more
        /// than one call, the later call decides its section.
        /// </summary>
        static ActiveEffectsPage()
        {
            void Put(Section section, string[] types)
            {
                foreach (var type in types) Sections[type] = section;
            }

            // Of the low-health effects, only those whose string value contains "Regen" are placed
            // here; the rest are assigned to their own sections below.
            Put(Section.Resources, CriticalHealth.Where(type => type.Contains("Regen")).ToArray());
            Put(Section.Resources, new[]
            {
                MagicEffectType.DayHealthRegen, MagicEffectType.DayStaminaRegen,
                MagicEffectType.NightStaminaRegenIncrease, MagicEffectType.RestingHealthRegen,
                MagicEffectType.LifeSteal, MagicEffectType.LifeStealLowHealth, MagicEffectType.EitrLeech,
                MagicEffectType.BloodDrinker, MagicEffectType.Bloodlust, MagicEffectType.LifeGainOnHit,
                MagicEffectType.HealthGainPerXDamageDone, MagicEffectType.HealthOnEitrUse,
                MagicEffectType.StaminaOnKill, MagicEffectType.StaminaReturnFromEitr,
                MagicEffectType.RunningOnEmpty, MagicEffectType.ConsumeEitrFirstForBloodCosts,
                MagicEffectType.ConvertEitrCostToStaminaCost, MagicEffectType.ReduceEitrCost,
                MagicEffectType.KillsReduceNextBloodCost, MagicEffectType.GainEitrWhenSacrificingHealth,
                MagicEffectType.Conduit, MagicEffectType.Kindling, MagicEffectType.PerfectDodge,
                MagicEffectType.PerfectDodgeGivesHealth, MagicEffectType.PerfectDodgeGivesStamina,
                MagicEffectType.PerfectDodgeGivesEitr, MagicEffectType.AdrenalineCharge,
                MagicEffectType.AdrenalineFrostWave, MagicEffectType.AdrenalineIncreasesHealthRegen,
                MagicEffectType.BurningAdrenaline, MagicEffectType.DamageTakenGivesAdrenaline,
                MagicEffectType.EitrUseGivesAdrenaline, MagicEffectType.GainAdrenalineFromHarvesting,
                MagicEffectType.GainAdrenalineWhenApplyingPoison, MagicEffectType.GainAdrenalineWhenSacrificingHealth,
                MagicEffectType.SummonBatWhenActivatingAdrenaline, MagicEffectType.UseAdrenalineAsStamina,
                MagicEffectType.StormFury, MagicEffectType.Everflow, MagicEffectType.AutoMead,
                MagicEffectType.InstantMead, MagicEffectType.DecreaseMeadCooldown, MagicEffectType.PotionEfficacy,
                MagicEffectType.DecreaseForsakenCooldown
            });
            Put(Section.Defense, new[]
            {
                MagicEffectType.ModifyArmorLowHealth, MagicEffectType.DayArmor, MagicEffectType.DamageReductionAtNight,
                MagicEffectType.ModifyBlockPowerLowHealth, MagicEffectType.ModifyParryLowHealth,
                MagicEffectType.AvoidDamageTaken, MagicEffectType.AvoidDamageTakenLowHealth,
                MagicEffectType.ReflectDamage, MagicEffectType.EitrShield, MagicEffectType.Warding,
                MagicEffectType.ElementalWarding, MagicEffectType.Coinplated, MagicEffectType.Immovable,
                MagicEffectType.BloodStaggerBlock, MagicEffectType.BloodBaseBlock, MagicEffectType.LifeGainOnBlock,
                MagicEffectType.StaminaGainOnBlock, MagicEffectType.EitrGainOnBlock, MagicEffectType.LuckyBlock,
                MagicEffectType.StaggerOnBlock, MagicEffectType.PhysToFireOnBlock, MagicEffectType.PhysToFrostOnBlock,
                MagicEffectType.PhysToPoisonOnBlock, MagicEffectType.PhysToLightningOnBlock,
                MagicEffectType.EitrWeave, MagicEffectType.OffSetAttack, MagicEffectType.Bulwark,
                MagicEffectType.Undying, MagicEffectType.ReduceFallDamage, MagicEffectType.RollCleanse,
                MagicEffectType.ForestsAid, MagicEffectType.IcyRetribution, MagicEffectType.Waterproof,
                MagicEffectType.Warmth, MagicEffectType.Paralyze
            });
            Put(Section.Movement, new[]
            {
                MagicEffectType.ModifyMovementSpeedLowHealth, MagicEffectType.NightCarryWeight,
                MagicEffectType.GainMaxCarryWeightFromRested, MagicEffectType.DoubleJump,
                MagicEffectType.StormRider, MagicEffectType.BurningSpeed, MagicEffectType.PerfectDodgeGivesSpeed,
                MagicEffectType.Trailblazer
            });
            Put(Section.Attacks, new[]
            {
                MagicEffectType.ModifyDamageLowHealth, MagicEffectType.IncreaseDamageDuringDaytime,
                MagicEffectType.IncreaseDamageDuringNighttime, MagicEffectType.ModifyAttackSpeed,
                MagicEffectType.ModifyAttackSpeedLowHealth, MagicEffectType.ModifyBackstab,
                MagicEffectType.ModifyStaggerDamage, MagicEffectType.ModifyStaggerDuration,
                MagicEffectType.StaggerOnDamageTaken, MagicEffectType.ChanceDoubleDamage,
                MagicEffectType.ChanceToCritOnHit, MagicEffectType.Executioner, MagicEffectType.Opportunist,
                MagicEffectType.Slow, MagicEffectType.ExplosiveArrows, MagicEffectType.QuickDraw,
                MagicEffectType.ModifyDrawStaminaUse, MagicEffectType.ModifyProjectileSpeed,
                MagicEffectType.ModifyMagicFireRate, MagicEffectType.ModifyFireRate,
                MagicEffectType.AmmoConservation, MagicEffectType.TripleBowShot, MagicEffectType.DoubleMagicShot,
                MagicEffectType.ChainLightning, MagicEffectType.FrostDamageAOE,
                MagicEffectType.StrikeCausesLightning, MagicEffectType.ShockingCharge,
                MagicEffectType.MeteorSummoner, MagicEffectType.CorpseRot, MagicEffectType.PoisonToTrueDamage,
                MagicEffectType.IncreaseAllPoisonDamageDone, MagicEffectType.EitrImbueAttack,
                MagicEffectType.Throwable, MagicEffectType.RecallWeapon, MagicEffectType.Apportation,
                MagicEffectType.HeadHunter, MagicEffectType.DodgeBuff, MagicEffectType.Bloodrage,
                MagicEffectType.SpellSword, MagicEffectType.ModifySummonDamage, MagicEffectType.ModifySummonHealth,
                MagicEffectType.BatteringRam
            });
            Put(Section.Skills, new[]
            {
                MagicEffectType.QuickLearner, MagicEffectType.Inspiration,
                MagicEffectType.IncreaseXPGainFromMovementPenalty, MagicEffectType.IncreaseHarvestXPGain,
                MagicEffectType.IncreaseRangedSkills, MagicEffectType.DayBlocker, MagicEffectType.NightBlocker
            });
            Put(Section.Utility, new[]
            {
                MagicEffectType.Luck, MagicEffectType.LuckyLoot, MagicEffectType.LuckyCraft,
                MagicEffectType.LuckWhileFishing, MagicEffectType.Riches, MagicEffectType.IncreaseMiningDrop,
                MagicEffectType.IncreaseTreeDrop, MagicEffectType.IncreaseHarvestDamage,
                MagicEffectType.BountifulHarvest, MagicEffectType.Mercenary, MagicEffectType.Wager,
                MagicEffectType.ModifyPickupRange, MagicEffectType.ModifyBuildDistance,
                MagicEffectType.ModifyDiscoveryRadius, MagicEffectType.DayDiscovery, MagicEffectType.ModifyWispRange,
                MagicEffectType.FreeBuild, MagicEffectType.Glowing, MagicEffectType.DvergerCirclet,
                MagicEffectType.Wishbone, MagicEffectType.Andvaranaut, MagicEffectType.ReduceFishingStaminaCost
            });
        }

        /// <summary>
        /// Created lazily in ReplacePages and reused from then on, so the list always gets the same
        /// instance.
        /// </summary>
        private static Page page;
        /// <summary>
        /// The MagicPages currently showing this page, or null when it is hidden.
        /// </summary>
        private static MagicPages shownOn;
        /// <summary>
        /// The rows last rendered, in element order. Null means nothing is rendered, and Refresh
        /// stays idle until Fill sets it.
        /// </summary>
        private static List<string> shownRows;
        /// <summary>
        /// The two-column container under the list layout; Arrange creates it once, and Hidden
        /// destroys it.
        /// </summary>
        private static GameObject columns;
        /// <summary>
        /// Unscaled time before which Refresh does nothing.
        /// </summary>
        private static float nextRefresh;

        /// <summary>
        /// Runs after EpicLoot's own postfix on the same method, so the page EpicLoot added is
        /// already in the list when this removes it.
        /// </summary>
        [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
        [HarmonyPostfix]
        [HarmonyAfter("randyknapp.mods.epicloot")]
        private static void ReplacePages(TextsDialog __instance)
        {
            // Both a local player and the magic pages instance are needed: the removal below reads
            // MagicPages.instance.
            if (Player.m_localPlayer == null || MagicPages.instance == null) return;
            var texts = Texts(__instance);
            var native = Localization.instance.Localize("$inventory_activeeffects");
            // Removes EpicLoot's magic effects page and any non-MagicTextInfo page with the native
            // active-effects topic. This page survives because it is a MagicTextInfo and is not
            // EpicLoot's page.
            texts.RemoveAll(text => text == MagicPages.instance.MagicEffectsPage ||
                (!(text is MagicTextInfo) && text.m_topic == native));
            // Puts the page first in the list.
            texts.Insert(0, page ??= new Page());
        }

        /// <summary>
        /// When the pages that showed this page reset, drops all tracking state and destroys the
        /// column container. Arrange would otherwise keep reusing a container that holds the old
        /// elements.
        /// </summary>
        [HarmonyPatch(typeof(MagicPages), nameof(MagicPages.Reset))]
        [HarmonyPostfix]
        private static void Hidden(MagicPages __instance)
        {
            // Resets of any other MagicPages instance are ignored.
            if (shownOn != __instance) return;
            shownOn = null;
            shownRows = null;
            if (columns != null) Object.Destroy(columns);
            columns = null;
        }

        /// <summary>
        /// Every frame while this page is shown, rebuilds the rows once the interval has passed and
        /// brings the displayed list up to date.
        /// </summary>
        [HarmonyPatch(typeof(MagicPages), nameof(MagicPages.Update))]
        [HarmonyPostfix]
        private static void Refresh(MagicPages __instance)
        {
            if (shownOn != __instance || shownRows == null ||
                Time.unscaledTime < nextRefresh || Player.m_localPlayer == null) return;
            var rows = Rows(Player.m_localPlayer);
            var elements = __instance.MagicPagesTextArea.Elements;
            // The fast path needs the new rows, the previous rows and the actual elements to line
            // up one to one. Any count mismatch falls through to a full rebuild.
            if (rows.Count == shownRows.Count && elements.Count == rows.Count)
            {
                for (var row = 0; row < rows.Count; row++)
                {
                    // Only rows whose text changed are rewritten. For example, a food timer moving
                    // from 4:10 to 4:09 rewrites that single element.
                    if (rows[row] != shownRows[row]) SetText(elements[row].Title, Shown(rows[row]));
                }

                shownRows = rows;
                nextRefresh = Time.unscaledTime + RefreshSeconds;
            }
            else
            {
                // The row count changed, so the list is cleared and filled again; Fill rearranges
                // the columns and records the new rows.
                __instance.MagicPagesTextArea.Clear();
                Fill(__instance, rows);
            }

            // Resizes the overlay and re-applies the current search text, so changed or new
            // elements follow the active filter.
            __instance.MagicPagesTextArea.ResizeOverlay();
            __instance.OnSearch(__instance.Search.Input.text);
        }

        /// <summary>
        /// Adds one list element per row with no detail lines, moves them into columns, and starts
        /// the refresh timer. shownRows is set last, which switches on Refresh.
        /// </summary>
        private static void Fill(MagicPages pages, List<string> rows)
        {
            foreach (var row in rows) pages.MagicPagesTextArea.Add(Shown(row), Array.Empty<string>());
            Arrange(pages, rows);
            shownRows = rows;
            nextRefresh = Time.unscaledTime + RefreshSeconds;
        }

        /// <summary>
        /// Places the list's elements into two columns, choosing a split point at a heading so that
        /// both columns are as even as possible.
        /// </summary>
        private static void Arrange(MagicPages pages, List<string> rows)
        {
            // The container is built only once per showing and sits inside the list's own vertical
            // layout.
            if (columns == null)
            {
                columns = new GameObject("Active effects columns", typeof(RectTransform));
                columns.transform.SetParent(ListLayout(pages.MagicPagesTextArea).transform, false);
                var group = columns.AddComponent<HorizontalLayoutGroup>();
                group.spacing = ColumnSpacing;
                group.childForceExpandWidth = group.childControlHeight = group.childControlWidth = true;
                group.childForceExpandHeight = false;
                columns.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                // Both columns get zero minimum and preferred width with a flexible width of 1, so
                // the horizontal group gives them equal shares whatever their text length.
                for (var index = 0; index < 2; index++)
                {
                    var column = new GameObject("Column", typeof(RectTransform));
                    column.transform.SetParent(columns.transform, false);
                    var layout = column.AddComponent<LayoutElement>();
                    layout.minWidth = layout.preferredWidth = 0f;
                    layout.flexibleWidth = 1f;
                    var vertical = column.AddComponent<VerticalLayoutGroup>();
                    vertical.spacing = RowSpacing;
                    vertical.childAlignment = TextAnchor.UpperLeft;
                    vertical.childForceExpandWidth = vertical.childControlHeight = vertical.childControlWidth = true;
                    vertical.childForceExpandHeight = false;
                }
            }

            // Keeps the container after any other children of the list layout.
            columns.transform.SetAsLastSibling();
            // The split is the heading index that minimizes the longer side. Example: 10 rows with
            // headings at 0, 4 and 7 give max(4,6)=6 at 4 and max(7,3)=7 at 7, so rows 0 to 3 go
            // left and rows 4 to 9 go right. If no heading appears after row 0, the split stays at
            // the row count and every row goes left.
            var split = rows.Count;
            for (var row = 1; row < rows.Count; row++)
            {
                if (IsHeading(rows[row]) &&
                    Math.Max(row, rows.Count - row) < Math.Max(split, rows.Count - split)) split = row;
            }

            // This relies on the elements matching rows by index, which holds because Fill adds
            // exactly one element per row just before calling this.
            var elements = pages.MagicPagesTextArea.Elements;
            for (var index = 0; index < elements.Count; index++)
            {
                var title = elements[index].Title;
                title.SetFontSize(RowFontSize);
                // Elements before the split go in the first column and the rest in the second.
                title.SetParent(columns.transform.GetChild(index >= split ? 1 : 0));
                if (!IsHeading(rows[index])) continue;
                title.SetAlignment(TextAnchor.MiddleLeft);
                // Headings are left-aligned and vertically centered, and given a taller minimum
                // height to set them apart from the rows.
                ElementObject(title).AddComponent<LayoutElement>().minHeight = HeadingHeight;
            }
        }

        /// <summary>
        /// Non-heading rows get a hanging indent: the first line starts flush and wrapped lines are
        /// indented by 1em.
        /// </summary>
        private static string Shown(string row)
        {
            return IsHeading(row) ? row : "<indent=1em><line-indent=-1em>" + row;
        }

        /// <summary>
        /// A row counts as a heading only when it begins with Title's exact size tag, compared
        /// ordinally.
        /// </summary>
        private static bool IsHeading(string row)
        {
            return row.StartsWith($"<size={HeadingFontSize}>", StringComparison.Ordinal);
        }

        /// <summary>
        /// Builds the rows and then restores the key set of the player's skill dictionary. Any
        /// skill entry that appears during Build is removed in finally, even if Build throws, so
        /// the player's skill data keeps only the keys it had before.
        /// </summary>
        internal static List<string> Rows(Player player)
        {
            var skillData = SkillData(player.GetSkills());
            var known = new HashSet<Skills.SkillType>(skillData.Keys);
            try { return Build(player, known); }
            finally
            {
                // ToList copies the extra keys first, because removing entries while iterating the
                // dictionary's keys would throw.
                foreach (var skill in skillData.Keys.Where(skill => !known.Contains(skill)).ToList())
                {
                    skillData.Remove(skill);
                }
            }
        }

        /// <summary>
        /// Produces the full row list. A Status effects heading always comes first, followed by
        /// each Section in enum order. Each section lists its computed stat rows first and then the
        /// text of its magic effects; a section with no rows is left out.
        /// </summary>
        private static List<string> Build(Player player, HashSet<Skills.SkillType> known)
        {
            var rows = new List<string>();
            var pages = new Dictionary<Section, List<string>>();
            // Groups the active effects by type, so each type yields one row built from its total
            // value; ordinal ordering by type keeps rows in a stable order between refreshes.
            foreach (var group in player.GetAllActiveMagicEffects().GroupBy(effect => effect.EffectType)
                .OrderBy(group => group.Key, StringComparer.Ordinal))
            {
                // Types in Included, and types without an effect definition, get no row here.
                if (Included.Contains(group.Key) || !MagicItemEffectDefinitions.TryGet(group.Key, out var definition)) continue;
                var row = Localization.instance.Localize(MagicItem.GetEffectText(definition,
                    player.GetTotalActiveMagicEffectValue(group.Key)));
                // A conditional effect whose condition holds gets a grey "(active now)" note; one
                // whose condition fails is greyed out entirely with "(not now)"; an unconditional
                // effect is left plain.
                var condition = Condition(player, group.Key);
                if (condition == true) row += Muted(" (active now)");
                else if (condition == false) row = Muted(row + " (not now)");
                var section = Sections.TryGetValue(group.Key, out var mapped) ? mapped : Section.Other;
                if (!pages.TryGetValue(section, out var list)) pages[section] = list = new List<string>();
                list.Add(row);
            }

            rows.Add(Title("Status effects"));
            var statusStart = rows.Count;
            StatusRows(player, rows);
            if (rows.Count == statusStart) rows.Add(Muted("None"));
            // The Other section has no computed rows, so it appears only when some effect type
            // maps to it.
            foreach (Section section in Enum.GetValues(typeof(Section)))
            {
                var sectionRows = new List<string>();
                switch (section)
                {
                    case Section.Resources: ResourceRows(player, sectionRows); break;
                    case Section.Defense: DefenseRows(player, sectionRows); break;
                    case Section.Movement: MovementRows(player, sectionRows); break;
                    case Section.Attacks: AttackRows(player, sectionRows); break;
                    case Section.Skills: SkillRows(player, known, sectionRows); break;
                    case Section.Utility: UtilityRows(player, sectionRows); break;
                }

                // Magic effect rows are added after the section's computed stat rows.
                if (pages.TryGetValue(section, out var custom)) sectionRows.AddRange(custom);
                if (sectionRows.Count == 0) continue;
                rows.Add(Title(SectionNames[(int)section]));
                rows.AddRange(sectionRows);
            }

            return rows;
        }

        /// <summary>
        /// Adds one row per HUD status effect, one per eaten food with its remaining time, and one
        /// for the Forsaken power when the player has one.
        /// </summary>
        private static void StatusRows(Player player, List<string> rows)
        {
            var hud = new List<StatusEffect>();
            player.GetSEMan().GetHUDStatusEffects(hud);
            foreach (var effect in hud)
            {
                var name = Localization.instance.Localize(effect.m_name);
                // Status effects whose localized name is blank are skipped; a status effect
                // without timer text shows as just its name.
                if (string.IsNullOrWhiteSpace(name)) continue;
                var timer = effect.GetIconText();
                rows.Add(string.IsNullOrEmpty(timer) ? name : Row(name, timer));
            }

            foreach (var food in player.GetFoods())
            {
                rows.Add(Row(Localization.instance.Localize(food.m_item.m_shared.m_name), Duration(food.m_time)));
            }

            // The cooldown comes from the same call that returns the power; a positive cooldown is
            // shown as time left, otherwise the power is shown as ready.
            player.GetGuardianPowerHUD(out var power, out var cooldown);
            if (power != null)
            {
                rows.Add(Row("Forsaken power: " + Localization.instance.Localize(power.m_name),
                    cooldown > 0f ? "ready in " + Duration(cooldown) : "ready"));
            }
        }

        /// <summary>
        /// Reports current and maximum health, stamina, eitr and adrenaline, plus regeneration
        /// modifiers and the critical health threshold. Eitr and adrenaline appear only when their
        /// maximum is above zero.
        /// </summary>
        private static void ResourceRows(Player player, List<string> rows)
        {
            rows.Add(Row("Health", Number(player.GetHealth(), "0") + " / " + Number(player.GetMaxHealth(), "0")));
            var se = player.GetSEMan();
            var regenMod = 1f;
            se.ModifyHealthRegen(ref regenMod);
            var food = player.GetFoods().Sum(entry => entry.m_item.m_shared.m_foodRegen);
            // Regeneration is the summed food regen plus the flat AddHealthRegen value, scaled by
            // the status modifier. Example: foods with 2 and 3 regen, AddHealthRegen 1 and a
            // modifier of 1.2 give (5+1)*1.2 = 7.2, shown as "7.2 every 10 s (+20%)". With no food
            // regen the row reads "none without food".
            var regen = food <= 0f ? 0f : (food + player.GetTotalActiveMagicEffectValue(MagicEffectType.AddHealthRegen)) * regenMod;
            rows.Add(Row("Health regeneration",
                food <= 0f ? "none without food" : Number(regen, "0.#") + " every 10 s (" + Change(regenMod) + ")"));
            var low = EpicLoot.MagicItemEffects.ModifyWithLowHealth.GetLowHealthPercentage(player);
            // The threshold row appears only when the threshold differs from the default or some
            // low-health effect is active. The percentage is capped at 100.
            if (!Mathf.Approximately(low, EpicLoot.MagicItemEffects.ModifyWithLowHealth.LowHealthDefaultThreshold) ||
                CriticalHealth.Any(type => player.HasActiveMagicEffect(type)))
            {
                rows.Add(Row("Critical health", "at " + Number(Mathf.Min(low, 1f) * 100f, "0.#") + "% or less" +
                    (EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerHasLowHealth(player) ? " (now)" : "")));
            }

            rows.Add(Row("Stamina", Number(player.GetStamina(), "0") + " / " + Number(player.GetMaxStamina(), "0")));
            var staminaMod = 1f;
            se.ModifyStaminaRegen(ref staminaMod);
            rows.Add(Row("Stamina regeneration", Change(staminaMod)));
            rows.Add(Row("Stamina regeneration delay",
                Number(StaminaRegenDelay.EffectiveDelay(player.m_staminaRegenDelay, player), "0.##") + " s"));
            var eitrMod = 1f;
            se.ModifyEitrRegen(ref eitrMod);
            // The equipment eitr regen modifier is added to the status multiplier: 1.0 plus 0.25
            // shows as "+25%".
            eitrMod += player.GetEquipmentEitrRegenModifier();
            if (player.GetMaxEitr() > 0f)
            {
                rows.Add(Row("Eitr", Number(player.GetEitr(), "0") + " / " + Number(player.GetMaxEitr(), "0")));
                rows.Add(Row("Eitr regeneration", Change(eitrMod)));
            }

            if (player.GetMaxAdrenaline() > 0f)
            {
                rows.Add(Row("Adrenaline", Number(player.GetAdrenaline(), "0") + " / " +
                    Number(player.GetMaxAdrenaline(), "0")));
            }
        }

        /// <summary>
        /// Reports armor, the share of each damage type that would be taken, block and parry values
        /// for the current blocker, and stagger limits.
        /// </summary>
        private static void DefenseRows(Player player, List<string> rows)
        {
            rows.Add(Row("Armor", Number(player.GetBodyArmor(), "0.#")));
            var damageModifiers = player.GetDamageModifiers();
            var groups = new List<(float factor, List<string> names)>();
            // Each damage type is tested with 100 units run through EpicLoot's incoming
            // conversion, resistance and night reduction hooks and then the player's damage
            // modifiers. The total left divided by 100 is the fraction taken, so a result of 75
            // total gives 0.75, shown as "-25%". Converted damage still counts toward the total.
            foreach (var (type, name) in DamageTypes)
            {
                var hit = new HitData();
                AddDamage(ref hit.m_damage, type, 100f);
                EpicLoot.MagicItemEffects.Shards.IncomingPhysicalConversion.ModifyIncoming(player, hit);
                EpicLoot.MagicItemEffects.ModifyResistance.ModifyIncoming(player, hit);
                EpicLoot.MagicItemEffects.Shards.DamageReductionAtNight.ModifyIncoming(player, hit);
                hit.ApplyResistance(damageModifiers, out _);
                var taken = hit.GetTotalDamage() / 100f;
                // Types whose fractions differ by less than 0.0005 share a row; the first name
                // keeps its capital and later names are lowercased, giving labels such as "Blunt,
                // slash and pierce damage taken".
                var group = groups.FindIndex(entry => Mathf.Abs(entry.factor - taken) < 0.0005f);
                if (group < 0) groups.Add((taken, new List<string> { name }));
                else groups[group].names.Add(name.ToLowerInvariant());
            }

            foreach (var (factor, names) in groups)
            {
                var label = names.Count == 1 ? names[0] :
                    string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
                // A fraction of zero or less is shown as immunity rather than as a percentage.
                rows.Add(Row(label + " damage taken", factor <= 0f ? "none (immune)" : Change(factor)));
            }

            var blocker = BlockedHits.CurrentBlocker(player);
            if (blocker != null)
            {
                var skill = player.GetSkillFactor(Skills.SkillType.Blocking);
                var name = Localization.instance.Localize(blocker.m_shared.m_name);
                rows.Add(Row("Block armor", Number(blocker.GetBlockPower(skill), "0.#") + " (" + name + ")"));
                rows.Add(Row("Block force", Number(blocker.GetDeflectionForce(), "0.#")));
                // Parry rows appear only for blockers with a timed block bonus above 1. Otherwise
                // a single row says that this shield or item cannot parry.
                if (blocker.m_shared.m_timedBlockBonus > 1f)
                {
                    float armor, force;
                    // The player's private block timer is set to 0 while parry armor and force are
                    // read, and restored in finally, so the stored timer is unchanged even if a
                    // call throws.
                    var timer = BlockTimer(player);
                    try
                    {
                        BlockTimer(player) = 0f;
                        armor = blocker.GetBlockPower(skill) * blocker.m_shared.m_timedBlockBonus;
                        player.GetSEMan().ModifyTimedBlockBonus(ref armor);
                        force = blocker.GetDeflectionForce();
                    }
                    finally { BlockTimer(player) = timer; }
                    rows.Add(Row("Parry armor", Number(armor, "0.#")));
                    // Parry force is shown only when it differs from the normal block force.
                    if (!Mathf.Approximately(force, blocker.GetDeflectionForce()))
                        rows.Add(Row("Parry force", Number(force, "0.#")));
                    // The parry window adds the ModifyParryWindow total divided by 1000 to the
                    // base seconds, so a value of 250 adds 0.25 s.
                    rows.Add(Row("Parry window", Number(ParryWindow.Seconds(player) +
                        player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyParryWindow) / 1000f, "0.###") + " s"));
                    var stamina = BlockStamina(player, player.m_perfectBlockStaminaDrain);
                    if (stamina != 0f) rows.Add(Row("Parry stamina", Number(stamina, "0.#")));
                }
                else
                {
                    rows.Add(Row("Parry", "not with this " + (blocker.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? "shield" : "item")));
                }

                rows.Add(Row("Block stamina", "up to " + Number(BlockStamina(player, player.m_blockStaminaDrain), "0.#") + " per hit"));
            }

            // Stagger limit is max health times the stagger damage factor: 200 health with a
            // factor of 0.4 shows as "80 (40% of max health)".
            rows.Add(Row("Stagger limit", Number(player.GetMaxHealth() * player.m_staggerDamageFactor, "0") +
                " (" + Number(player.m_staggerDamageFactor * 100f, "0.#") + "% of max health)"));
            var stagger = 1f;
            player.GetSEMan().ModifyStagger(1f, ref stagger);
            // Stagger taken, like noise and stealth below, is listed only when status effects
            // change it from 1.
            if (!Mathf.Approximately(stagger, 1f)) rows.Add(Row("Stagger taken", Change(stagger)));
        }

        /// <summary>
        /// Reports speeds as percentage changes from the player's base values, carried weight
        /// against the maximum, and per-action stamina costs built from base values, skill factors,
        /// equipment modifiers and status effects.
        /// </summary>
        private static void MovementRows(Player player, List<string> rows)
        {
            var se = player.GetSEMan();
            // Speeds are passed through the status speed modifiers with a zero velocity vector and
            // then divided by the base speed, so 4.4 against a base of 4 shows as "+10%".
            var speed = player.m_speed * JogFactor(player);
            se.ApplyStatusEffectSpeedMods(ref speed, Vector3.zero);
            rows.Add(Row("Movement speed", Change(speed / player.m_speed)));
            var run = player.m_runSpeed * RunFactor(player);
            se.ApplyStatusEffectSpeedMods(ref run, Vector3.zero);
            rows.Add(Row("Running speed", Change(run / player.m_runSpeed)));
            var jump = new Vector3(0f, player.m_jumpForce, 0f);
            se.ApplyStatusEffectJumpMods(ref jump);
            if (!Mathf.Approximately(jump.y, player.m_jumpForce)) rows.Add(Row("Jump height", Change(jump.y / player.m_jumpForce)));
            rows.Add(Row("Carried weight", Number(player.GetInventory().GetTotalWeight(), "0.#") +
                " / " + Number(MaxCarryWeight(player), "0.#")));
            var skills = player.GetSkills();
            var move = player.GetEquipmentMovementModifier();
            // The running drain falls linearly from the full base to half as the Run skill factor
            // goes from 0 to 1. The equipment movement modifier then reduces it and the run
            // stamina modifier raises it, one after the other. Example: base 10, skill factor 0.5,
            // movement modifier 0.1 and run modifier 0.2 give 7.5, then 6.75, then 8.1 before
            // status effects.
            var run2 = player.m_runStaminaDrain * Mathf.Lerp(1f, .5f, skills.GetSkillFactor(Skills.SkillType.Run));
            run2 -= run2 * move;
            run2 += run2 * player.GetEquipmentRunStaminaModifier();
            se.ModifyRunStaminaDrain(run2, ref run2, Vector3.zero);
            rows.Add(Row("Running stamina", Number(run2, "0.#") + " per second"));
            // Jump cost applies both equipment modifiers to the base at once: base 10, movement
            // 0.1 and jump modifier 0.2 give 10 - 1 + 2 = 11.
            var jump2 = player.m_jumpStaminaUsage - player.m_jumpStaminaUsage * move +
                player.m_jumpStaminaUsage * player.GetEquipmentJumpStaminaModifier();
            se.ModifyJumpStaminaUsage(jump2, ref jump2);
            rows.Add(Row("Jump stamina", Number(jump2, "0.#")));
            rows.Add(Row("Dodge stamina", Number(DodgeStamina(player), "0.#")));
            var swim = Mathf.Lerp(player.m_swimStaminaDrainMinSkill, player.m_swimStaminaDrainMaxSkill,
                skills.GetSkillFactor(Skills.SkillType.Swim));
            swim += swim * player.GetEquipmentSwimStaminaModifier();
            se.ModifySwimStaminaUsage(swim, ref swim);
            rows.Add(Row("Swimming stamina", Number(swim, "0.#") + " per second"));
            // The sneak drain scales from the full base down to a quarter by the square root of
            // the Sneak skill factor: a factor of 0.25 gives a root of 0.5 and a multiplier of
            // 0.625.
            var sneak = player.m_sneakStaminaDrain * Mathf.Lerp(1f, .25f, Mathf.Pow(skills.GetSkillFactor(Skills.SkillType.Sneak), .5f));
            sneak += sneak * player.GetEquipmentSneakStaminaModifier();
            se.ModifySneakStaminaUsage(sneak, ref sneak);
            rows.Add(Row("Sneaking stamina", Number(sneak, "0.#") + " per second"));
            var noise = 1f;
            se.ModifyNoise(1f, ref noise);
            if (!Mathf.Approximately(noise, 1f)) rows.Add(Row("Noise", Change(noise)));
            var stealth = 1f;
            se.ModifyStealth(1f, ref stealth);
            if (!Mathf.Approximately(stealth, 1f)) rows.Add(Row("Stealth", Change(stealth)));
            var heat = player.GetEquipmentHeatResistanceModifier();
            // A heat resistance modifier of 0.15 shows as "+15%"; zero shows no row.
            if (heat != 0f) rows.Add(Row("Heat resistance", Change(1f + heat)));
        }

        /// <summary>
        /// Reports the current weapon's damage range per type, its attack costs, its draw stamina
        /// and its reload time; with no weapon the section gets no computed rows.
        /// </summary>
        private static void AttackRows(Player player, List<string> rows)
        {
            var weapon = player.GetCurrentWeapon();
            if (weapon == null) return;
            var skill = weapon.m_shared.m_skillType;
            var hit = new HitData { m_damage = weapon.GetDamage() };
            // Ammo damage is added only for weapons that name an ammo type and only when the
            // player has matching ammo.
            var ammo = string.IsNullOrEmpty(weapon.m_shared.m_ammoType) ? null : player.GetAmmoItem();
            if (ammo != null) hit.m_damage.Add(ammo.GetDamage());
            hit.m_damage.Modify(weapon.m_shared.m_attack.m_damageMultiplier);
            player.GetSEMan().ModifyAttack(skill, ref hit);
            // Each damage type is shown as a range scaled by the skill's random range bounds.
            // Slash 50 with bounds 0.8 and 1.0 shows as "40-50 slash"; nobr keeps each range on
            // one line.
            player.GetSkills().GetRandomSkillRange(out var min, out var max, skill);
            var parts = new List<string>();
            foreach (var (type, name) in DamageTypes)
            {
                var amount = Damage(hit.m_damage, type);
                if (amount > 0f) parts.Add("<nobr>" + Number(amount * min, "0") + "-" + Number(amount * max, "0") + " " + name.ToLowerInvariant() + "</nobr>");
            }

            var used = Localization.instance.Localize(weapon.m_shared.m_name) +
                (ammo != null ? " with " + Localization.instance.Localize(ammo.m_shared.m_name) : "");
            rows.Add(Row("Hit damage", (parts.Count > 0 ? string.Join(", ", parts) : "none") + " (" + used + ")"));
            // Costs are read from a clone of the weapon's attack with this player and weapon
            // assigned, which leaves the shared attack on the item untouched.
            var attack = weapon.m_shared.m_attack.Clone();
            GameFields.AttackCharacter(attack) = player;
            GameFields.AttackWeapon(attack) = weapon;
            var costs = new List<string>();
            var stamina = AttackStamina(attack);
            if (stamina > 0f) costs.Add(Number(stamina, "0.#") + " stamina");
            var eitr = attack.GetAttackEitr(player, weapon);
            if (eitr > 0f) costs.Add(Number(eitr, "0.#") + " eitr");
            var health = AttackHealth(attack);
            if (health > 0f) costs.Add(Number(health, "0.#") + " health");
            // Costs of zero or less are left out, and the cost row is shown only if at least one
            // remains.
            if (costs.Count > 0) rows.Add(Row("Attack cost", string.Join(", ", costs)));
            var draw = weapon.GetDrawStaminaDrain();
            if (draw > 0f) rows.Add(Row("Draw stamina", Number(draw, "0.#") + " per second"));
            if (weapon.m_shared.m_attack.m_requiresReload)
                rows.Add(Row("Reload time", Number(weapon.GetWeaponLoadingTime(), "0.##") + " s"));
        }

        /// <summary>
        /// Lists only the skills whose effective value differs from the player's raw level, showing
        /// the effective value and the signed bonus.
        /// </summary>
        private static void SkillRows(Player player, HashSet<Skills.SkillType> known, List<string> rows)
        {
            var skills = player.GetSkills();
            var data = SkillData(skills);
            var entries = new List<(string label, string value)>();
            // Covers every defined skill plus every skill the player already has data for; a skill
            // the player has no data for counts as level 0.
            foreach (var skill in skills.m_skills.Select(definition => definition.m_skill).Union(known).Distinct())
            {
                var level = known.Contains(skill) ? data[skill].m_level : 0f;
                var value = skills.GetSkillFactor(skill) * 100f;
                // The bonus compares the effective value with the whole-number level capped at
                // 100. Level 35.7 with a factor of 0.45 gives 45 - 35 = 10, shown as "45 (+10)".
                // Bonuses under half a point are skipped.
                var bonus = value - Mathf.Min(Mathf.Floor(level), 100f);
                if (Mathf.Abs(bonus) < .5f) continue;
                entries.Add((Localization.instance.Localize("$skill_" + skill.ToString().ToLowerInvariant()),
                    Number(value, "0") + " (" + (bonus > 0f ? "+" : "") + Number(bonus, "0") + ")"));
            }

            // Rows are sorted by localized skill name using the current culture.
            foreach (var entry in entries.OrderBy(entry => entry.label, StringComparer.CurrentCulture))
                rows.Add(Row(entry.label, entry.value));
        }

        /// <summary>
        /// Reports the comfort level, and the sailing speed from gems when either sailing effect is
        /// present.
        /// </summary>
        private static void UtilityRows(Player player, List<string> rows)
        {
            rows.Add(Row("Comfort", player.GetComfortLevel().ToString(Numbers)));
            void SailingRow(string label, float forcePercent, bool active)
            {
                var value = "+" + EffectTooltips.SailingSpeedText(forcePercent) + "%";
                rows.Add(active ? Row(label, value) + Muted(" (active now)") : Muted(label + " " + value + " (not now)"));
            }
            var sailing = player.GetTotalActiveMagicEffectValue(MagicEffectType.SailingSpeed);
            var daySailing = player.GetTotalActiveMagicEffectValue(MagicEffectType.DaySailingSpeed);
            // The day value compounds both effects: 10 and 20 give (1.1 * 1.2 - 1) * 100 = 32. The
            // night value uses only the plain sailing effect. The row for the current time is
            // marked active and the other is greyed out.
            if (sailing > 0f || daySailing > 0f) {
                var day = EnvMan.IsDay();
                SailingRow("Sailing speed from gems, daytime:",
                    ((1f + sailing * .01f) * (1f + daySailing * .01f) - 1f) * 100f, day);
                SailingRow("Sailing speed from gems, nighttime:", sailing, !day);
                rows.Add(Muted("Only one onboard player’s gems apply."));
            }
        }

        /// <summary>
        /// Adds the equipment block stamina modifier to the drain and then applies status effects.
        /// A drain of 10 with a modifier of -0.2 becomes 8 before status effects.
        /// </summary>
        private static float BlockStamina(Player player, float drain)
        {
            drain += drain * player.GetEquipmentBlockStaminaModifier();
            player.GetSEMan().ModifyBlockStaminaUsage(drain, ref drain, false);
            return drain;
        }

        /// <summary>
        /// Reads the maximum with the global carry weight rate set to 1, and restores the previous
        /// rate in finally even if the call throws.
        /// </summary>
        private static float MaxCarryWeight(Player player)
        {
            var original = Game.m_carryWeightRate;
            Game.m_carryWeightRate = 1f;
            try { return player.GetMaxCarryWeight(); }
            finally { Game.m_carryWeightRate = original; }
        }

        /// <summary>
        /// Returns null for effects with no condition. For conditional effects it returns whether
        /// the condition holds now: low health, day, night, or the rested status effect. Lists are
        /// checked in that order, so a type in several lists uses the first match.
        /// </summary>
        private static bool? Condition(Player player, string type)
        {
            if (CriticalHealth.Contains(type)) return EpicLoot.MagicItemEffects.ModifyWithLowHealth.PlayerHasLowHealth(player);
            if (Daytime.Contains(type)) return EnvMan.IsDay();
            if (Nighttime.Contains(type)) return EnvMan.IsNight();
            return WhileRested.Contains(type) ? player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested) : null;
        }

        /// <summary>
        /// Adds an amount to the field for the given type; types other than the eight listed leave
        /// the damage unchanged.
        /// </summary>
        private static void AddDamage(ref HitData.DamageTypes damage, HitData.DamageType type, float amount)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: damage.m_blunt += amount; break;
                case HitData.DamageType.Slash: damage.m_slash += amount; break;
                case HitData.DamageType.Pierce: damage.m_pierce += amount; break;
                case HitData.DamageType.Fire: damage.m_fire += amount; break;
                case HitData.DamageType.Frost: damage.m_frost += amount; break;
                case HitData.DamageType.Lightning: damage.m_lightning += amount; break;
                case HitData.DamageType.Poison: damage.m_poison += amount; break;
                case HitData.DamageType.Spirit: damage.m_spirit += amount; break;
            }
        }

        /// <summary>
        /// Reads the field for the given type; any other type yields 0, which AttackRows treats as
        /// no damage.
        /// </summary>
        private static float Damage(HitData.DamageTypes damage, HitData.DamageType type)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: return damage.m_blunt;
                case HitData.DamageType.Slash: return damage.m_slash;
                case HitData.DamageType.Pierce: return damage.m_pierce;
                case HitData.DamageType.Fire: return damage.m_fire;
                case HitData.DamageType.Frost: return damage.m_frost;
                case HitData.DamageType.Lightning: return damage.m_lightning;
                case HitData.DamageType.Poison: return damage.m_poison;
                case HitData.DamageType.Spirit: return damage.m_spirit;
                default: return 0f;
            }
        }

        /// <summary>
        /// Formatting helpers. Title's opening size tag is what IsHeading looks for, so changing it
        /// also changes heading detection.
        /// </summary>
        private static string Title(string text) => $"<size={HeadingFontSize}><color={HeadingColor}>{text}</color></size>";
        private static string Row(string label, string value) => $"{label} <color={ValueColor}>{value}</color>";
        private static string Muted(string text) => $"<color={MutedColor}>{text}</color>";
        private static string Number(float value, string format = "0.#") => value.ToString(format, Numbers);

        /// <summary>
        /// Turns a multiplier into a signed percentage change: 1.25 gives "+25%" and 0.8 gives
        /// "-20%". Anything within 0.05% of 1 reads "normal".
        /// </summary>
        private static string Change(float multiplier)
        {
            var percent = (multiplier - 1f) * 100f;
            if (Mathf.Abs(percent) < .05f) return "normal";
            return (percent > 0f ? "+" : "") + Number(percent, "0.#") + "%";
        }

        /// <summary>
        /// Rounds up to whole seconds, treats negative input as zero, and uses h:mm:ss from one
        /// hour on and m:ss below that. 3725 s gives "1:02:05", and 59.2 s rounds up to 60 and
        /// gives "1:00".
        /// </summary>
        private static string Duration(float seconds)
        {
            var span = TimeSpan.FromSeconds(Mathf.CeilToInt(Mathf.Max(seconds, 0f)));
            return span.TotalHours >= 1
                ? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Minutes}:{span.Seconds:00}";
        }
    }
}
