/*
 * Shares pheromone potion effects between clients and feeds them into spawning and creature
 * levels. Once a second, the local player publishes a comma-separated list of its pheromone effect
 * name hashes on its ZDO. EffectsOf returns those published effects for players this client does
 * not own, and Valheim's pheromone checks are rewritten to call EffectsOf instead of
 * SEMan.GetStatusEffects. Before a spawn list update, PheromoneSpawns raises cloned entries
 * targeted by attracting effects and records the raising effect; PheromoneSpawnLevel holds it for
 * the spawn in progress. With StarLevelSystem installed, PheromoneLevels stores it on the
 * creature's ZDO and uses it for the level roll. The static Raised, Potion and rolling values live
 * only for one patched call, and finalizers clear them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Gives every client the pheromone effects of every loaded player. The
    /// owner of a player reads its status effects directly; other clients
    /// read the list of effect name hashes the player publishes on its ZDO.
    /// </summary>
    internal static class PheromonePotions
    {
        /// <summary>
        /// Name hash of the troll pheromone potion, which uses its own
        /// configured spawn chance, interval and star settings.
        /// </summary>
        private static readonly int LovePotionEffect =
            "Potion_TrollPheromones".GetStableHashCode();
        /// <summary>
        /// ZDO key under which each player publishes its pheromone hashes; the writer in
        /// PheromoneEffectsPublished and the reader in PublishedEffects must use this same key.
        /// </summary>
        internal static readonly int EffectsKey =
            "epicloot_progression_pheromones".GetStableHashCode();
        /// <summary>
        /// Caches one parsed effect list per distinct published string, so players publishing the
        /// same string share one list and each string is parsed only once per ObjectDB.
        /// </summary>
        private static readonly Dictionary<string, List<StatusEffect>> published =
            new Dictionary<string, List<StatusEffect>>();
        /// <summary>
        /// Shared empty result for players with nothing published; every caller only reads it,
        /// which keeps one instance enough.
        /// </summary>
        private static readonly List<StatusEffect> none = new List<StatusEffect>();
        /// <summary>
        /// The ObjectDB the cache was built from; when ObjectDB.instance becomes a different
        /// object, the cache is cleared because its effect objects came from the old one.
        /// </summary>
        private static ObjectDB publishedFrom;

        internal static bool IsLovePotion(SE_Stats effect) =>
            effect != null && effect.NameHash() == LovePotionEffect;

        /// <summary>
        /// The status effects of the character behind an SEMan. For a player
        /// this client does not own, the published effects are returned.
        /// </summary>
        internal static List<StatusEffect> EffectsOf(SEMan seman)
        {
            // Non-player characters give a null player and a null view, so they fall through to
            // their own SEMan.
            Player player = GameFields.StatusCharacter.Invoke(seman) as Player;
            ZNetView view = player != null ? GameFields.CharacterView.Invoke(player) : null;
            // Only a valid view owned by another client switches to the published list; on the
            // owning client the SEMan already holds the live effects.
            if (view != null && view.IsValid() && !view.IsOwner())
                return PublishedEffects(view.GetZDO());
            return seman.GetStatusEffects();
        }

        private static List<StatusEffect> PublishedEffects(ZDO zdo)
        {
            // Example: a player with two pheromone effects publishes a string like "123,-456"; an
            // empty string means none.
            string hashes = zdo.GetString(EffectsKey, "");
            // Without an ObjectDB the hashes cannot be resolved to effects, so the empty list is
            // returned and nothing is cached.
            if (hashes.Length == 0 || ObjectDB.instance == null) return none;
            if (publishedFrom != ObjectDB.instance)
            {
                published.Clear();
                publishedFrom = ObjectDB.instance;
            }
            if (!published.TryGetValue(hashes, out List<StatusEffect> effects))
            {
                // Hashes that ObjectDB does not know resolve to null and are dropped. A part that
                // is not an integer makes int.Parse throw.
                published[hashes] = effects = hashes.Split(',')
                    .Select(hash => ObjectDB.instance.GetStatusEffect(
                        int.Parse(hash, CultureInfo.InvariantCulture)))
                    .Where(effect => effect != null).ToList();
            }
            return effects;
        }

        /// <summary>
        /// Whether the creature has the same name as the pheromone's target.
        /// </summary>
        internal static bool Targets(SE_Stats effect, UnityEngine.GameObject creature)
        {
            // Matching compares the Character m_name of the target prefab with the creature's, so
            // any creature sharing that name counts. A missing prefab or a missing Character gives
            // false.
            Character target = effect.m_pheromoneTarget != null
                ? effect.m_pheromoneTarget.GetComponent<Character>() : null;
            Character candidate = creature != null
                ? creature.GetComponent<Character>() : null;
            return target != null && candidate != null && target.m_name == candidate.m_name;
        }

    }

    /// <summary>
    /// Once a second the local player writes the name hashes of its active
    /// pheromone effects to its ZDO, only when they have changed.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class PheromoneEffectsPublished
    {
        /// <summary>
        /// A single static timer serves all Player instances; only the local player gets past the
        /// first test, so it throttles just that player.
        /// </summary>
        private static float nextCheck;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer ||
                Time.time < nextCheck) return;
            // The next check is scheduled before the view test, so even an invalid view waits a
            // full second before the next try.
            nextCheck = Time.time + 1f;
            ZNetView view = GameFields.CharacterView.Invoke(__instance);
            if (view == null || !view.IsValid()) return;

            // Both attracting and fleeing pheromones are published, in the SEMan's order; with no
            // pheromone effect the string is empty, which readers treat as none.
            string hashes = string.Join(",", __instance.GetSEMan()
                .GetStatusEffects().OfType<SE_Stats>()
                .Where(effect => effect.m_pheromoneTarget != null)
                .Select(effect => effect.NameHash()
                    .ToString(CultureInfo.InvariantCulture)));
            ZDO zdo = view.GetZDO();
            // Comparing first means the ZDO is written only when the list of hashes actually
            // changes, not once a second.
            if (zdo.GetString(PheromonePotions.EffectsKey, "") != hashes)
                zdo.Set(PheromonePotions.EffectsKey, hashes);
        }
    }

    /// <summary>
    /// Makes Valheim's pheromone checks read a player's effects through
    /// PheromonePotions.EffectsOf.
    /// </summary>
    [HarmonyPatch]
    internal static class PheromoneChecks
    {
        /// <summary>
        /// Character.UpdatePheromones and MonsterAI.PheromoneFleeCheck; fails
        /// when either of them is missing.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both methods must be found; the null check turns a missing method into a clear error
            // instead of handing Harmony a null target.
            System.Reflection.MethodInfo[] methods =
            {
                AccessTools.Method(typeof(Character), nameof(Character.UpdatePheromones)),
                AccessTools.Method(typeof(MonsterAI), "PheromoneFleeCheck")
            };
            if (Array.IndexOf(methods, null) >= 0)
                throw new InvalidOperationException("Valheim's pheromone checks changed.");
            return methods;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            List<CodeInstruction> result = instructions.ToList();
            System.Reflection.MethodInfo effects =
                AccessTools.Method(typeof(SEMan), nameof(SEMan.GetStatusEffects));
            // Exactly one call to SEMan.GetStatusEffects is required. None, or a second call
            // elsewhere, means the method body no longer matches what this rewrite assumes, so
            // patching stops.
            int index = result.FindIndex(x => x.Calls(effects));
            if (index < 0 || result.FindLastIndex(x => x.Calls(effects)) != index)
                throw new InvalidOperationException("Valheim's " + original.Name +
                    " changed; expected one read of a player's status effects.");
            // The instance call becomes a static call to EffectsOf(SEMan). The SEMan already on
            // the stack becomes its argument and the return type is the same list type, so the
            // rest of the method runs unchanged. Call replaces callvirt because EffectsOf is
            // static.
            result[index].opcode = System.Reflection.Emit.OpCodes.Call;
            result[index].operand = AccessTools.Method(typeof(PheromonePotions),
                nameof(PheromonePotions.EffectsOf));
            return result;
        }
    }

    /// <summary>
    /// Raises the spawn entries targeted by an attracting pheromone of a player
    /// in the zone, on copies of the entries, and remembers which pheromone
    /// raised each copy.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawnList")]
    internal static class PheromoneSpawns
    {
        /// <summary>
        /// Holds the spawner's static list object itself, read once when the class loads; Prefix
        /// walks its current contents at each call. If the field is missing or of another type,
        /// loading this class throws.
        /// </summary>
        private static readonly List<Player> PlayersInZone =
            AccessTools.Field(typeof(SpawnSystem), "m_tempNearPlayers")?
                .GetValue(null) as List<Player> ??
            throw new InvalidOperationException("Valheim's spawner changed; expected its list of the players in a zone.");
        /// <summary>
        /// Maps each cloned entry to the effect that raised it; PheromoneSpawnLevel looks entries
        /// up here during Spawn. Cleared at the start of every update and by the finalizer.
        /// </summary>
        internal static readonly Dictionary<SpawnSystem.SpawnData, SE_Stats> Raised =
            new Dictionary<SpawnSystem.SpawnData, SE_Stats>();

        /// <summary>
        /// Raise each matching entry's chance and instance limit and, for the
        /// troll potion, shorten its interval — never lower a value that is
        /// already higher. Event spawners are left alone.
        /// </summary>
        private static void Prefix(ref List<SpawnSystem.SpawnData> spawners, bool eventSpawners)
        {
            // Clearing first means a call that returns early, or one for event spawners, leaves no
            // entries from an earlier update.
            Raised.Clear();
            if (eventSpawners) return;
            List<SE_Stats> effects = null;
            foreach (Player player in PlayersInZone)
            {
                foreach (StatusEffect status in PheromonePotions.EffectsOf(player.GetSEMan()))
                {
                    SE_Stats effect = status as SE_Stats;
                    // Only attracting pheromones raise spawns; fleeing ones are left to
                    // MonsterAI's flee check.
                    if (effect != null && effect.m_pheromoneTarget != null && !effect.m_pheromoneFlee)
                        (effects ?? (effects = new List<SE_Stats>())).Add(effect);
                }
            }
            // With no attracting effect near any player, the spawner keeps its original list.
            if (effects == null) return;
            // The list and every changed entry are copies, so the spawner's configured entries are
            // never modified and each raise lasts for this one update only.
            List<SpawnSystem.SpawnData> raised = new List<SpawnSystem.SpawnData>(spawners);
            for (int i = 0; i < raised.Count; i++)
            {
                // When several effects target the same creature, the first found wins, in order of
                // the players in the zone and then their effects.
                SE_Stats effect = effects.FirstOrDefault(e =>
                    PheromonePotions.Targets(e, raised[i].m_prefab));
                if (effect == null) continue;
                SpawnSystem.SpawnData data = raised[i].Clone();
                bool lovePotion = PheromonePotions.IsLovePotion(effect);
                // Example: an entry with chance 10 and an override of 50 becomes 50; an entry
                // already at 80 stays 80. The troll potion uses the configured chance instead of
                // the effect's override.
                data.m_spawnChance = Mathf.Max(data.m_spawnChance,
                    lovePotion ? Plugin.LovePotionTrollSpawnChance.Value
                        : effect.m_pheromoneSpawnChanceOverride);
                if (lovePotion)
                    data.m_spawnInterval = Mathf.Min(data.m_spawnInterval,
                        Plugin.LovePotionZoneRecheckSeconds.Value);
                // Entries whose m_maxSpawned is 0 or below keep that value; only positive limits
                // are raised to the effect's override.
                if (data.m_maxSpawned > 0)
                    data.m_maxSpawned = Mathf.Max(data.m_maxSpawned,
                        effect.m_pheromoneMaxInstanceOverride);
                Raised[data] = effect;
                raised[i] = data;
            }
            // Replacing the ref argument makes the original method work through the list that
            // holds the raised copies.
            spawners = raised;
        }

        /// <summary>
        /// Runs after the original even when it throws, so Spawn calls made during this update can
        /// find their entry and none survive into a later update.
        /// </summary>
        private static void Finalizer() => Raised.Clear();
    }

    /// <summary>
    /// While a raised entry spawns, holds the pheromone that raised it, unless
    /// the spawn point lies within the entry's level-up center distance; the
    /// troll potion ignores that distance.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class PheromoneSpawnLevel
    {
        /// <summary>
        /// Set by the Spawn prefix and read by PheromoneLevels.Mark while the spawned creature's
        /// level is chosen within that call; null outside Spawn.
        /// </summary>
        internal static SE_Stats Potion;

        private static void Prefix(SpawnSystem.SpawnData __0, Vector3 __1)
        {
            // __1.magnitude is the spawn point's distance from the world origin. Example: with
            // m_levelUpMinCenterDistance 3000, a non-troll effect at 2000 gives null and at 3500
            // gives the effect. A distance setting of 0 or below always lets the effect through.
            Potion = PheromoneSpawns.Raised.TryGetValue(__0, out SE_Stats effect) &&
                (PheromonePotions.IsLovePotion(effect) ||
                 __0.m_levelUpMinCenterDistance <= 0f ||
                 __1.magnitude > __0.m_levelUpMinCenterDistance) ? effect : null;
        }

        private static void Finalizer() => Potion = null;
    }

    /// <summary>
    /// With StarLevelSystem installed, marks a creature spawned by a pheromone
    /// on its ZDO and, while its level is chosen, applies the potion's level-up
    /// multiplier and minimum level, never above the maximum creature level.
    /// </summary>
    internal static class PheromoneLevels
    {
        /// <summary>
        /// ZDO key holding the name hash of the pheromone that spawned a creature, so later level
        /// selections for that creature still find it.
        /// </summary>
        private static readonly int PotionKey =
            "epicloot_progression_pheromone_potion".GetStableHashCode();
        private static System.Reflection.MethodInfo maxLevel;
        /// <summary>
        /// The effect in force for the DetermineLevel call under way; Mark sets it, RaiseChances
        /// and AtLeastMinimum read it, and Done clears it.
        /// </summary>
        private static SE_Stats rolling;

        internal static void Initialize(IntegrationPatches harmony)
        {
            // Without StarLevelSystem nothing is patched, and rolling stays null.
            if (!StarLevelSystem.Installed) return;

            Type level = StarLevelSystem.Assembly.GetType(
                "StarLevelSystem.modules.LevelSystem.LevelSelection");
            Type data = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects");
            Type creatureSettings = data?.GetNestedType("CreatureSpecificSetting");
            Type biomeSettings = data?.GetNestedType("BiomeSpecificSetting");
            // The exact parameter lists pick the intended overloads; a missing type leaves
            // determine or maxLevel null, and the check below turns that into an error.
            System.Reflection.MethodInfo determine = creatureSettings == null ||
                biomeSettings == null ? null : AccessTools.Method(level, "DetermineLevel",
                new[] { typeof(Character), typeof(ZDO), creatureSettings,
                    biomeSettings, typeof(Heightmap.Biome), typeof(int), typeof(bool) });
            maxLevel = creatureSettings == null || biomeSettings == null ? null :
                AccessTools.Method(level, "GetMaxCreatureLevel",
                    new[] { typeof(Character), creatureSettings, biomeSettings,
                        typeof(Heightmap.Biome), typeof(Nullable<bool>) });
            if (determine?.ReturnType != typeof(int) || maxLevel?.ReturnType != typeof(int))
                throw new InvalidOperationException(
                    "StarLevelSystem's level selection changed.");

            Type patches = typeof(PheromoneLevels);
            // Mark is the prefix, AtLeastMinimum the postfix and Done the finalizer, so rolling is
            // cleared even when level selection throws.
            harmony.Patch(determine,
                new HarmonyMethod(patches, nameof(Mark)),
                new HarmonyMethod(patches, nameof(AtLeastMinimum)),
                null,
                new HarmonyMethod(patches, nameof(Done)));
            // Priority 200 is below Harmony's normal 400, so RaiseChances runs after
            // default-priority prefixes on StarLevelSystem's level roll.
            harmony.Patch(StarLevelSystem.LevelRoll,
                new HarmonyMethod(patches, nameof(RaiseChances)) { priority = 200 });
        }

        /// <summary>
        /// rolling is reset first, so an early return leaves no effect from an earlier creature;
        /// only when DetermineLevel's bool argument is true is a mark written or read.
        /// </summary>
        private static void Mark(Character __0, ZDO __1, bool __6)
        {
            rolling = null;
            if (__0 == null || __1 == null || !__6) return;
            SE_Stats potion = PheromoneSpawnLevel.Potion;
            // The mark is written only when the held potion targets this creature and differs from
            // the stored hash, so another creature created during the same Spawn call is not
            // marked.
            if (potion != null && PheromonePotions.Targets(potion, __0.gameObject) &&
                __1.GetInt(PotionKey, 0) != potion.NameHash())
                __1.Set(PotionKey, potion.NameHash());
            // Reading back from the ZDO covers both a mark just written and one stored at an
            // earlier spawn; 0 means the creature is unmarked.
            int id = __1.GetInt(PotionKey, 0);
            rolling = id != 0 && ObjectDB.instance != null ?
                ObjectDB.instance.GetStatusEffect(id) as SE_Stats : null;
        }

        private static void RaiseChances(ref float nightBonus)
        {
            // The bonus is scaled, not replaced: a bonus of 1.5 with a multiplier of 2 gives the
            // roll 3.
            if (rolling != null)
                nightBonus *= PheromonePotions.IsLovePotion(rolling) ?
                    Plugin.LovePotionStarChanceMultiplier.Value :
                    rolling.m_pheromoneLevelUpMultiplier;
        }

        private static void AtLeastMinimum(Character __0, object __2, object __3,
            Heightmap.Biome __4, ref int __result)
        {
            if (rolling == null) return;
            // The troll setting counts stars, which are one below levels, so a setting of 2 stars
            // needs level 3.
            int minimum = PheromonePotions.IsLovePotion(rolling) ?
                Plugin.LovePotionMinimumTrollStars.Value + 1 :
                rolling.m_pheromoneSpawnMinLevel;
            if (__result >= minimum) return;
            // The minimum is capped by StarLevelSystem's maximum for this creature, with null for
            // its optional flag, and the result is never lowered. Example: result 1, minimum 4,
            // cap 3 gives 3.
            int cap = (int)maxLevel.Invoke(null, new object[] { __0, __2, __3, __4, null });
            __result = Math.Max(__result, Math.Min(minimum, cap));
        }

        private static void Done() => rolling = null;
    }
}
