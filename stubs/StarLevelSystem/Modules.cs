// Stand-in for the StarLevelSystem plug-in: its modules (level selection, damage, health, speed,
// sizes, colours, creature setup and stat overrides, loot, eggs and the API relay).
using System.Collections;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using StarLevelSystem.common;
using StarLevelSystem.Data;
using UnityEngine;
using static StarLevelSystem.common.DataObjects;

namespace StarLevelSystem.modules.LevelSystem
{
    public static class LevelSelection
    {
        public static float NightLevelUpBonus = 1.5f;

        /// <summary>The configured level settings of each biome.</summary>
        public static Dictionary<Heightmap.Biome, BiomeSpecificSetting> BiomeSettings = new();

        /// <summary>Each further level is won while the roll stays under that level's chance.</summary>
        public static int DetermineLevelRollResult(float roll, int maxLevel, SortedDictionary<int, float> levelUpChances, SortedDictionary<int, float> distanceBonus, float levelUpMultiplier, float nightBonus, float distanceInfluence)
        {
            int level = 1;
            while (level < maxLevel && levelUpChances != null && levelUpChances.TryGetValue(level, out float chance))
            {
                float bonus = distanceBonus != null && distanceBonus.TryGetValue(level, out float distance) ? distance * distanceInfluence : 0f;
                if (roll * 100f >= chance * levelUpMultiplier * nightBonus + bonus) break;
                level++;
            }
            return level;
        }

        public static int DetermineLevel(Character character, ZDO cZDO, CreatureSpecificSetting creature_settings, BiomeSpecificSetting biome_settings, Heightmap.Biome biome, int leveloverride = 0, bool setupNew = true)
        {
            if (leveloverride > 0) return leveloverride;
            int max = GetMaxCreatureLevel(character, creature_settings, biome_settings, biome, null);
            return DetermineLevelRollResult(Random.value, max, biome_settings?.CustomCreatureLevelUpChance, null, WorldRates.LevelUpRate, NightLevelUpBonus, 1f);
        }

        public static int GetMaxCreatureLevel(Character character, CreatureSpecificSetting creature_settings = null, BiomeSpecificSetting biome_settings = null, Heightmap.Biome biome = Heightmap.Biome.None, bool? bossOverride = null)
            => Mathf.Min(creature_settings?.CreatureMaxLevel ?? 6, biome_settings?.BiomeMaxLevel ?? 6);

        public static void SelectCreatureBiomeSettings(GameObject creature, out string creatureName, out CreatureSpecificSetting creature_settings, out BiomeSpecificSetting biome_settings, out Heightmap.Biome creature_biome)
        {
            creatureName = creature ? Utils.GetPrefabName(creature) : "";
            creature_settings = new CreatureSpecificSetting();
            creature_biome = creature && WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(creature.transform.position) : Heightmap.Biome.None;
            biome_settings = BiomeSettings.TryGetValue(creature_biome, out BiomeSpecificSetting configured) ? configured : new BiomeSpecificSetting();
        }
    }

    public static class LevelPatches
    {
        public static class EggHatchSpawnPatch
        {
            /// <summary>True lets the game hatch the egg.</summary>
            public static bool Prefix(EggHatch __instance) => __instance;
        }

        public static class SetChildLevel
        {
            /// <summary>A laid egg carries its parent's level as its quality.</summary>
            public static void SetupEggItem(ItemDrop egg, Procreation procreation)
            {
                Character parent = procreation ? procreation.GetComponent<Character>() : null;
                if (egg && parent) egg.m_itemData.m_quality = parent.GetLevel();
            }

            /// <summary>A hatched creature takes the egg's quality as its level.</summary>
            public static void ControlEggSpawnLevelInheritance(Character character, EggGrow egg)
            {
                ItemDrop item = egg ? egg.GetComponent<ItemDrop>() : null;
                if (character && item && ValConfig.EggLevelDeterminedByItemQuality.Value) character.SetLevel(item.m_itemData.m_quality);
            }
        }
    }
}

namespace StarLevelSystem.modules.Damage
{
    public static class DamagePatches
    {
        public static class ModifyDamagePerLevel
        {
            /// <summary>Base damage, raised per level above one and by any SoulEater gains.</summary>
            public static float DetermineDamageFactor(Character character)
            {
                CharacterCacheEntry entry = CompositeLazyCache.GetCacheEntry(character) ?? CompositeLazyCache.GetAndSetLocalCache(character);
                if (entry == null) return 1f;
                float baseDamage = entry.CreatureBaseValueModifiers.TryGetValue(CreatureBaseAttribute.BaseDamage, out float value) ? value : 1f;
                float perLevel = entry.CreaturePerLevelValueModifiers.TryGetValue(CreaturePerLevelAttribute.DamagePerLevel, out float step) ? step : 0f;
                float gained = character.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(SLS_DAMAGE_MODIFIER, 1f) ?? 1f;
                return baseDamage * (1f + perLevel * (character.GetLevel() - 1)) * gained;
            }
        }
    }

    public static class DamageModifications
    {
        /// <summary>Adds to the creature's saved damage multiplier.</summary>
        public static void ForceUpdateDamageMod(Character character, float increase)
        {
            ZDO zdo = character ? character.GetComponent<ZNetView>()?.GetZDO() : null;
            if (zdo == null) return;
            zdo.Set(SLS_DAMAGE_MODIFIER, zdo.GetFloat(SLS_DAMAGE_MODIFIER, 1f) + increase);
            zdo.Set(SLS_SOULEATER, zdo.GetInt(SLS_SOULEATER, 0) + 1);
        }
    }
}

namespace StarLevelSystem.modules.Health
{
    public static class HealthModifications
    {
        public static bool ForceUpdateHealth;

        /// <summary>Sets the creature's maximum health from its base and per-level health.</summary>
        public static void ApplyHealthModifications(Character character, CharacterCacheEntry entry)
        {
            if (!character || entry == null) return;
            float baseHealth = entry.CreatureBaseValueModifiers.TryGetValue(CreatureBaseAttribute.BaseHealth, out float value) ? value : 1f;
            float perLevel = entry.CreaturePerLevelValueModifiers.TryGetValue(CreaturePerLevelAttribute.HealthPerLevel, out float step) ? step : 1f;
            float max = character.m_health * baseHealth * (1f + perLevel * (character.GetLevel() - 1));
            if (!ForceUpdateHealth && Mathf.Approximately(character.GetMaxHealth(), max)) return;
            character.SetMaxHealth(max);
            character.SetHealth(max);
        }
    }
}

namespace StarLevelSystem.modules.AnimationAndSpeed
{
    public static class SpeedModifications
    {
        /// <summary>Raises the creature's speeds by its speed per level.</summary>
        public static void ApplySpeedModifications(Character creature, CharacterCacheEntry entry = null)
        {
            if (!creature) return;
            float factor = 1f + 0.05f * (creature.GetLevel() - 1);
            creature.m_walkSpeed *= factor;
            creature.m_runSpeed *= factor;
            creature.m_speed *= factor;
        }
    }
}

namespace StarLevelSystem.modules.Sizes
{
    public static class SizeModifications
    {
        public static float MaxScaleMultiplier(CharacterCacheEntry entry) => (entry?.CreatureSettings?.MaxSizeScale ?? 3f) * WorldRates.CreatureSizeFactor();
    }

    public static class MountScaling
    {
        public static Vector3 Aim;

        /// <summary>Aims the saddle hover at the creature's body.</summary>
        public static void AimAtSaddle(Character creature)
        {
            if (creature) Aim = creature.transform.position + Vector3.up;
        }

        public static bool FirstHoverHit(Ray ray, ref RaycastHit hit) => Physics.Raycast(ray, out hit, 50f);
    }
}

namespace StarLevelSystem.modules
{
    public class ColorDef
    {
        public float Hue { get; set; }
        public float Saturation { get; set; }
        public float Value { get; set; }
    }

    public static class Colorization
    {
        /// <summary>Higher levels shift the creature's hue and saturation.</summary>
        public static ColorDef DetermineCharacterColorization(Character character, int level)
            => level <= 1 ? new ColorDef() : new ColorDef { Hue = 0.05f * (level - 1), Saturation = 0.1f * (level - 1), Value = 0f };

        public static void ApplyLevelVisual(Character charc)
        {
            if (charc) DetermineCharacterColorization(charc, charc.GetLevel());
        }
    }

    public static class Spawnrate
    {
        public static float SpawnMultiplier = 1f;

        /// <summary>Removes an extra creature after a moment.</summary>
        public static IEnumerator DestroyCoroutine(GameObject go, float delay = 1f)
        {
            yield return new WaitForSeconds(delay);
            if (go) ZNetScene.instance?.Destroy(go);
        }

        /// <summary>A spawned creature may bring copies of itself, placed beside it.</summary>
        public static void CheckSetApplySpawnrate(Character character, ZDO zdo, int copies = 0)
        {
            if (!character || copies <= 0 || ZNetScene.instance == null) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(character.gameObject));
            for (int copy = 0; copy < copies && prefab; copy++)
            {
                GameObject spawned = Object.Instantiate(prefab, character.transform.position + Vector3.right * (copy + 1), Quaternion.identity);
                spawned.GetComponent<Character>()?.SetLevel(character.GetLevel());
            }
        }
    }
}

namespace StarLevelSystem.modules.Modifiers
{
    public static class CreatureModifiers
    {
        public static Dictionary<string, ModifierType> SelectModifiersForCreature(Character character, CharacterCacheEntry entry = null)
            => entry?.CreatureModifiers ?? new Dictionary<string, ModifierType>();

        public static bool TryRollEvolutionModifier(Character character, CharacterCacheEntry entry = null) => false;
    }
}

namespace StarLevelSystem.modules.CreatureSetup
{
    public enum StatGroup { Base, PerLevel, DamageRecieved }

    public static class CreatureStatOverrides
    {
        /// <summary>Writes a stat change into the creature's cache entry.</summary>
        public static void SetInEntry(Character character, StatGroup group, int stat, float value)
        {
            CharacterCacheEntry entry = CompositeLazyCache.GetAndSetLocalCache(character);
            if (entry == null) return;
            if (group == StatGroup.Base) entry.CreatureBaseValueModifiers[(CreatureBaseAttribute)stat] = value;
            else if (group == StatGroup.PerLevel) entry.CreaturePerLevelValueModifiers[(CreaturePerLevelAttribute)stat] = value;
            else entry.DamageRecievedModifiers[(DamageType)stat] = value;
        }

        public static void Apply(Character character, CharacterCacheEntry entry = null)
        {
            if (!character) return;
            modules.Health.HealthModifications.ApplyHealthModifications(character, entry ?? CompositeLazyCache.GetCacheEntry(character));
        }

        public static string Validate(StatGroup group, int stat, float value) => value < 0f ? "A stat can't be negative." : null;

        /// <summary>Applies a change received as group, stat, reset, value.</summary>
        public static void Receive(Character character, ZPackage change)
        {
            StatGroup group = (StatGroup)change.ReadInt();
            int stat = change.ReadInt();
            bool reset = change.ReadBool();
            float value = change.ReadSingle();
            SetInEntry(character, group, stat, reset ? 1f : value);
            Apply(character);
        }

        public static void Send(Character character, StatGroup group, int stat, bool reset, float value)
        {
            ZNetView view = character ? character.GetComponent<ZNetView>() : null;
            if (!view || !view.IsValid()) return;
            ZPackage package = new();
            package.Write((int)group);
            package.Write(stat);
            package.Write(reset);
            package.Write(value);
            view.InvokeRPC(ZNetView.Everybody, "SLS_SetStat", package);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        public static class RegisterSetStatRPC
        {
            public static void Postfix(Character __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid()) view.Register<ZPackage>("SLS_SetStat", (sender, package) => Receive(__instance, package));
            }
        }
    }

    public static class CreatureSetupControl
    {
        /// <summary>Sets up a creature's level, stats and look; true once it is done.</summary>
        public static bool RunCharacterSetup(Character character, CharacterCacheEntry entry)
        {
            if (!character || entry == null) return false;
            modules.Health.HealthModifications.ApplyHealthModifications(character, entry);
            Colorization.ApplyLevelVisual(character);
            return true;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        public static class SetupOnAwake
        {
            public static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer()) return;
                // The owner rolls the level of a creature that has none saved or given yet.
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
                if (zdo != null && zdo.IsOwner() && zdo.GetInt(ZDOVars.s_level, 0) <= 0 && __instance.GetLevel() <= 1)
                {
                    modules.LevelSystem.LevelSelection.SelectCreatureBiomeSettings(__instance.gameObject, out _, out CreatureSpecificSetting creature, out BiomeSpecificSetting biome, out Heightmap.Biome area);
                    int level = modules.LevelSystem.LevelSelection.DetermineLevel(__instance, zdo, creature, biome, area, 0, true);
                    if (level != __instance.GetLevel()) __instance.SetLevel(level);
                }
                RunCharacterSetup(__instance, CompositeLazyCache.GetAndSetLocalCache(__instance));
            }
        }
    }

    public static class CreatureSetupQueue
    {
        /// <summary>A creature waits for its owner's setup while it has no level saved.</summary>
        public static bool AwaitsOwnerPass(Character chara, ZDO zdo) => zdo != null && !zdo.IsOwner() && zdo.GetInt(ZDOVars.s_level, 0) == 0;
    }
}

namespace StarLevelSystem.modules.Loot
{
    public enum LootFactor { PerLevel, Exponential }

    public static class LootStyles
    {
        public static LootFactor SelectedLootFactor = LootFactor.PerLevel;

        public static bool SelectCharacterLootSettings(Character character, ref DistanceLootModifier distance_bonus)
        {
            distance_bonus = new DistanceLootModifier();
            return character;
        }

        /// <summary>Loot grows by the per-level scale for each level above one.</summary>
        public static int MultiplyLootPerLevel(int amount, int level, DistanceLootModifier dmod, float scale, StringBuilder log)
        {
            float bonus = 1f + (dmod?.MinAmountScaleFactorBonus ?? 0f);
            int result = Mathf.RoundToInt(amount * (1f + ValConfig.PerLevelLootScale.Value * scale * (level - 1)) * bonus);
            log?.Append(amount).Append(" -> ").Append(result);
            return result;
        }
    }

    public static class LootPerformanceChanges
    {
        public static void DropItemsImmediate(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
        {
            foreach (KeyValuePair<GameObject, int> drop in drops)
                for (int count = 0; count < drop.Value; count++)
                    Object.Instantiate(drop.Key, centerPos + new Vector3(Random.insideUnitCircle.x, 0f, Random.insideUnitCircle.y) * dropArea, Quaternion.identity);
        }

        public static IEnumerator DropItemsAsync(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
        {
            foreach (KeyValuePair<GameObject, int> drop in drops)
            {
                for (int count = 0; count < drop.Value; count++)
                    Object.Instantiate(drop.Key, centerPos + new Vector3(Random.insideUnitCircle.x, 0f, Random.insideUnitCircle.y) * dropArea, Quaternion.identity);
                yield return null;
            }
        }

        public static int AsyncAbove = 20;

        /// <summary>Large drops spread over frames, small ones drop at once.</summary>
        public static void DropItemsPreferAsync(Vector3 centerPos, List<KeyValuePair<GameObject, int>> drops, float dropArea, MonoBehaviour runner = null)
        {
            int total = 0;
            foreach (KeyValuePair<GameObject, int> drop in drops) total += drop.Value;
            if (runner && total > AsyncAbove) runner.StartCoroutine(DropItemsAsync(drops, centerPos, dropArea));
            else DropItemsImmediate(drops, centerPos, dropArea);
        }

        /// <summary>A rock part broken by a hit drops its items through the dispatcher, at the part.</summary>
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.DamageArea))]
        public static class MineRockDrops
        {
            public static void Prefix(MineRock5 __instance, int hitAreaIndex, out bool __state)
                => __state = hitAreaIndex >= 0 && hitAreaIndex < __instance.m_hitAreas.Count && __instance.m_hitAreas[hitAreaIndex].m_health > 0f;

            public static void Postfix(MineRock5 __instance, int hitAreaIndex, bool __state)
            {
                MineRock5.HitArea area = __state ? __instance.m_hitAreas[hitAreaIndex] : null;
                if (area == null || area.m_health > 0f) return;
                Dictionary<GameObject, int> counts = new();
                foreach (GameObject item in __instance.m_dropItems.GetDropList())
                    counts[item] = counts.TryGetValue(item, out int count) ? count + 1 : 1;
                Vector3 position = area.m_collider ? area.m_collider.transform.position : __instance.transform.position;
                DropItemsPreferAsync(position, new List<KeyValuePair<GameObject, int>>(counts), 0.5f, __instance);
            }
        }
    }
}
