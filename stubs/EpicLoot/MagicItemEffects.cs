// Stand-in for the EpicLoot plug-in: the magic effects' patches on the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EpicLoot.Config;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyWithLowHealth
    {
        public const float LowHealthDefaultThreshold = 0.3f;

        public static string EffectNameWithLowHealth(string effectType) => effectType + "LowHealth";

        public static bool MayRoll(string effectType) => effectType != null;

        public static float GetLowHealthPercentage(Player player) => LowHealthDefaultThreshold;

        public static bool PlayerHasLowHealth(Player player) => player.GetHealthPercentage() <= GetLowHealthPercentage(player);

        public static void Apply(Player player, string effectType, System.Action<string> apply)
        {
            apply(effectType);
            if (PlayerHasLowHealth(player))
            {
                apply(EffectNameWithLowHealth(effectType));
            }
        }
    }

    public static class ModifyDamage
    {
        // The weapon's damage raised by the ModifyDamage effects of the local player's equipment.
        public static HitData.DamageTypes GetDamageWithMagicEffects(HitData.DamageTypes damage, ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null) return damage;
            damage.Modify(1 + MagicEffectsHelper.GetTotalActiveMagicEffectValueForWeapon(player, item, MagicEffectType.ModifyDamage, 0.01f));
            return damage;
        }
    }

    [HarmonyPatch]
    public static class MultiShot
    {
        public static bool IsTripleShotActive;
        public static int ShotProjectiles = 1;
        // The triple shot's settings: the spread of its projectiles, and, where set, the "Damage" each one deals.
        public static Dictionary<string, float> TripleShotConfiguration = new() { ["Spread"] = 5f };
        public static float TripleShotDamage = 0.5f;
        private static Attack _shooting;
        private static float _multiplierBefore;

        // A player with the triple shot rolls it when the attack triggers...
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger)), HarmonyPrefix]
        public static void Attack_OnAttackTrigger_Prefix(Attack __instance)
        {
            IsTripleShotActive = __instance.m_character is Player player && player.HasActiveMagicEffect(MagicEffectType.TripleBowShot);
            if (IsTripleShotActive) ShotProjectiles = 3;
        }

        // ...and its burst fires that many projectiles, shaped by the shot's settings for that burst only.
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst)), HarmonyPrefix]
        public static void Attack_FireProjectileBurst_Prefix(Attack __instance)
        {
            if (!IsTripleShotActive) return;
            __instance.m_projectiles = ShotProjectiles;
            (_shooting, _multiplierBefore) = (__instance, __instance.m_damageMultiplier);
            ModifyShot(TripleShotConfiguration, TripleShotDamage);
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst)), HarmonyPostfix]
        public static void Attack_FireProjectileBurst_Postfix(Attack __instance)
        {
            if (_shooting != __instance) return;
            __instance.m_damageMultiplier = _multiplierBefore;
            _shooting = null;
        }

        // Each projectile deals the given share of the attack's damage, and the configured share on top.
        public static void ModifyShot(Dictionary<string, float> configuration, float damage)
        {
            if (_shooting == null) return;
            if (configuration.TryGetValue("Spread", out float spread)) _shooting.m_projectileAccuracy = spread;
            if (configuration.TryGetValue("Damage", out float share)) damage *= share;
            _shooting.m_damageMultiplier *= damage;
        }
    }

    public static class ModifyBlock
    {
        public static float GetMultiplier(Player player, string effectType, ItemDrop.ItemData item) => player.GetTotalActiveMagicEffectValue(effectType, 0.01f);

        public static float GetBlockPowerValue(Player player, ItemDrop.ItemData item, float originalValue, bool didParry) => originalValue * (1 + GetMultiplier(player, MagicEffectType.ModifyBlockPower, item));

        public static float GetDuelistBlockBonus(Player player, ItemDrop.ItemData item) => player.m_leftItem == null ? player.GetTotalActiveMagicEffectValue(MagicEffectType.Duelist, 0.01f) : 0;

        public static float GetDuelistDeflectionBonus(Player player, ItemDrop.ItemData item) => player.m_leftItem == null ? player.GetTotalActiveMagicEffectValue(MagicEffectType.Duelist, 0.01f) : 0;
    }

    // While a player blocks, the blocker's power takes the magic block bonuses.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    public static class ModifyBlockPower_Humanoid_BlockAttack_Patch
    {
        [ThreadStatic] public static Player Blocker;
        [ThreadStatic] public static bool DidParry;

        public static void Prefix(Humanoid __instance, out Player __state)
        {
            __state = Blocker;
            Blocker = __instance as Player;
            DidParry = ModifyParryWindow.IsParry(__instance);
        }

        public static void Finalizer(Player __state) => Blocker = __state;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), typeof(int), typeof(float))]
    public static class ModifyBlockPower_ItemData_GetBlockPower_Patch
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            Player player = ModifyBlockPower_Humanoid_BlockAttack_Patch.Blocker;
            if (player != null)
            {
                __result = ModifyBlock.GetBlockPowerValue(player, __instance, __result, ModifyBlockPower_Humanoid_BlockAttack_Patch.DidParry);
            }
        }
    }

    // The deflection force of an item a player holds takes that player's magic block force bonus,
    // and the parry bonus while the player parries.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDeflectionForce), typeof(int))]
    public static class ModifyBlockForce_ItemData_GetDeflectionForce_Patch
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            Player player = __instance.GetPlayerWithEquippedItem();
            if (player == null) return;
            float multiplier = ModifyBlock.GetMultiplier(player, MagicEffectType.ModifyBlockForce, __instance);
            if (ModifyParryWindow.IsParry(player)) multiplier += ModifyBlock.GetMultiplier(player, MagicEffectType.ModifyParry, __instance);
            __result *= 1f + multiplier;
        }
    }

    public static class Indestructible
    {
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, ItemDrop.ItemData.SharedData> originalShared = new();

        public static bool OriginallyUsesDurability(ItemDrop.ItemData item) => (originalShared.TryGetValue(item, out var shared) ? shared : item.m_shared).m_useDurability;

        public static void Sync(ItemDrop.ItemData item)
        {
            if (item.HasMagicEffect(MagicEffectType.Indestructible) && !originalShared.TryGetValue(item, out _))
            {
                originalShared.Add(item, item.m_shared);
                item.m_shared = Clone(item.m_shared);
                item.m_shared.m_useDurability = false;
            }
        }

        public static void Revert(ItemDrop.ItemData item)
        {
            if (originalShared.TryGetValue(item, out var shared))
            {
                originalShared.Remove(item);
                item.m_shared = shared;
            }
        }

        public static ItemDrop.ItemData.SharedData Clone(ItemDrop.ItemData.SharedData shared) => (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(shared, null);
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillFactor))]
    public static class AddSkillLevel_Skills_GetSkillFactor_Patch
    {
        private static bool _inSkillsAsSkills;

        public static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            if (__instance.m_player != null)
            {
                __result += SkillIncrease(__instance.m_player, skillType) / 100f;
            }
        }

        public static int SkillIncrease(Player player, Skills.SkillType skillType) => (int)player.GetTotalActiveMagicEffectValue("Add" + skillType + "Skill");
    }

    public static class SpiritAnimal
    {
        public class SpiritRecord
        {
            public ZDOID Spirit;
            public Vector3 Position;

            public void WriteTo(ZDO zdo) => zdo.Set("EL_SpiritPosition", Position);

            public bool TryGetVec3(int hash, out Vector3 value)
            {
                value = Position;
                return Spirit != ZDOID.None;
            }

            public int PrefabHash;
            public string PrefabName;
            public int Level;
            public string NameToken;
            public string TamedName;
            private readonly List<KeyValuePair<int, float>> _floats = new();
            private readonly List<KeyValuePair<int, Vector3>> _vec3s = new();
            private readonly List<KeyValuePair<int, Quaternion>> _quats = new();
            private readonly List<KeyValuePair<int, int>> _ints = new();
            private readonly List<KeyValuePair<int, long>> _longs = new();
            private readonly List<KeyValuePair<int, string>> _strings = new();
            private readonly List<KeyValuePair<int, byte[]>> _bytes = new();

            // Values that belong to the bound creature alone and are never carried to its spirit.
            private static HashSet<int> Blocked { get; } = new() { ZDOVars.s_tamedName, ZDOVars.s_health };

            public int Count => _floats.Count + _vec3s.Count + _quats.Count + _ints.Count + _longs.Count + _strings.Count + _bytes.Count;

            // Built against the game's older list-based value read.
            public static SpiritRecord Capture(Character character)
            {
                ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
                SpiritRecord record = new SpiritRecord { PrefabHash = zdo.GetPrefab(), PrefabName = Utils.GetPrefabName(character.gameObject), Level = character.GetLevel(), NameToken = character.m_name, TamedName = zdo.GetString(ZDOVars.s_tamedName, "") };
                List<KeyValuePair<int, float>> floats = null;
                List<KeyValuePair<int, Vector3>> vec3s = null;
                List<KeyValuePair<int, Quaternion>> quats = null;
                List<KeyValuePair<int, int>> ints = null;
                List<KeyValuePair<int, long>> longs = null;
                List<KeyValuePair<int, string>> strings = null;
                List<KeyValuePair<int, byte[]>> bytes = null;
                ZDOConnection connection = null;
                ZDOExtraData.GetData(zdo.m_uid, ref floats, ref vec3s, ref quats, ref ints, ref longs, ref strings, ref bytes, ref connection);
                Copy(floats, record._floats, Blocked);
                Copy(vec3s, record._vec3s, Blocked);
                Copy(quats, record._quats, Blocked);
                Copy(ints, record._ints, Blocked);
                Copy(longs, record._longs, Blocked);
                Copy(strings, record._strings, Blocked);
                Copy(bytes, record._bytes, Blocked);
                return record;
            }

            private static void Copy<T>(List<KeyValuePair<int, T>> source, List<KeyValuePair<int, T>> target, HashSet<int> skipped)
            {
                foreach (KeyValuePair<int, T> pair in source)
                    if (!skipped.Contains(pair.Key))
                        target.Add(pair);
            }
        }

        private enum SpiritState
        {
            None,
            Active,
            Returning
        }

        private const string RecordKey = "EpicLoot_SpiritAnimal";
        private static SpiritState _state;
        private static Character _spirit;
        private static SpiritRecord _record;
        private static float _expireAt;
        private static float _returnAt;

        public static float LeashDistance { get; } = 30;

        private static float ReturnDelay { get; } = 30;

        private static string KeyLabel() => ELConfig.SpiritAnimalKey?.Value.ToString() ?? "";

        private static bool CanUseBindKey(Player player) => player != null && !player.IsDead();

        private static Character GetHoveredCreature(Player player) => player.GetHoverCreature();

        private static StatusEffect GetReturnIndicator() => null;

        private static void ShowIndicator(Player player, StatusEffect indicator, float time)
        {
        }

        private static bool CanSummon(Player player) => _state != SpiritState.Returning && player.HasActiveMagicEffect(MagicEffectType.SpiritAnimal);

        private static void HandleBindKey(Player player)
        {
            if (CanUseBindKey(player))
            {
                Bind(player, GetHoveredCreature(player));
            }
        }

        private static void Bind(Player player, Character creature)
        {
            if (creature != null)
            {
                _record = SpiritRecord.Capture(creature);
                player.m_customData[RecordKey] = creature.name;
            }
        }

        // The bind key binds the creature the local player looks at.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Player_Update_Patch
        {
            private static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer && ELConfig.SpiritAnimalKey != null && ZInput.GetKeyDown(ELConfig.SpiritAnimalKey.Value))
                {
                    HandleBindKey(__instance);
                }
            }
        }

        private static bool TryFindSpawnPoint(Player player, out Vector3 point)
        {
            point = player.transform.position;
            return true;
        }

        private static void Tick(Player player)
        {
            if (_spirit != null && Time.time >= _expireAt)
            {
                OnSpiritKilled(_spirit);
            }
            if (_state == SpiritState.Returning && Time.time >= _returnAt)
            {
                _state = SpiritState.None;
            }
        }

        private static void OnSpiritKilled(Character spirit)
        {
            _spirit = null;
            _state = SpiritState.Returning;
            _returnAt = Time.time + ReturnDelay;
        }
    }

    public static class OffSetAttack
    {
        private static AudioClip _sound;

        private static void ReduceIncomingHit(Player player, HitData hit)
        {
            float chance = player.GetTotalActiveMagicEffectValue(MagicEffectType.OffSetAttack, 0.01f);
            if (chance > 0 && UnityEngine.Random.value < chance)
            {
                hit.m_damage.Modify(0.5f);
                AudioSource.PlayClipAtPoint(_sound, player.transform.position);
            }
        }
    }

    public static class ModifyResistance
    {
        /// <summary>
        /// The body is empty in this stub, so an incoming hit keeps its full damage. In EpicLoot,
        /// this lowers the hit's damage by the player's resistance effects.
        /// </summary>
        public static void ModifyIncoming(Player player, HitData hit)
        {
        }

        private static float GetCappedResistanceValue(Player player, string effectType, float cap) =>
            Mathf.Min(cap, player.GetTotalActiveMagicEffectValue(effectType, 0.01f));
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
    public static class UseAmmoTranspilerPatch
    {
        // The ammunition is taken through CustomRemoveItem, where conservation can keep it.
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var remove = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem), new[] { typeof(ItemDrop.ItemData), typeof(int) });
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(remove))
                {
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(UseAmmoTranspilerPatch), nameof(CustomRemoveItem));
                }
                yield return instruction;
            }
        }

        public static bool CustomRemoveItem(Inventory inventory, ItemDrop.ItemData item, int amount) => inventory.RemoveItem(item, amount);
    }

    [HarmonyPatch(typeof(Skills), nameof(Skills.GetRandomSkillRange))]
    public static class Skills_GetRandomSkillRange_Patch
    {
        public static bool Prefix(Skills __instance, ref float min, ref float max, Skills.SkillType skillType)
        {
            float center = Mathf.LerpUnclamped(0.25f, 1, __instance.GetSkillFactor(skillType));
            min = Mathf.Max(0, center - 0.15f);
            max = Mathf.Min(1, center + 0.15f);
            return false;
        }
    }

    public static class SetAbilityKeys
    {
        public static readonly Dictionary<string, (Func<ConfigEntry<KeyCode>> Primary, Func<ConfigEntry<KeyCode>> Secondary)> Hotkeys = new();

        public static bool GamepadButtonDown(Player player, KeyCode button) => ZInput.GetKeyDown(button);

        public static bool GamepadButtonHeld(Player player, KeyCode button) => ZInput.GetKey(button);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
    public static class Quickdraw_Player_GetWeaponLoadingTime
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var player = Player.m_localPlayer;
            if (player != null)
            {
                __result *= 1 - player.GetTotalActiveMagicEffectValue(MagicEffectType.QuickDraw, 0.01f);
            }
        }
    }

    public static class ModifyPlayerRegen
    {
        public static float GetModifyRegenValue(Player player, string effectType) => player.GetTotalActiveMagicEffectValue(effectType, 0.01f);
    }

    public static class ModifyParryWindow
    {
        public static bool IsParry(Humanoid humanoid) => humanoid.m_blockTimer != -1 && humanoid.m_blockTimer < 0.25f;
    }

    public static class ModifyMovementSpeed
    {
        public static float GetModifyMovementSpeedAmount(Player player) => player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyMovementSpeed, 0.01f);
    }

    // A player's movement speed bonus counts in the equipment movement modifier.
    [HarmonyPatch(typeof(Character), nameof(Character.GetEquipmentMovementModifier))]
    public static class ModifyMovementSpeed_Character_GetEquipmentMovementModifier_Patch
    {
        public static void Postfix(Character __instance, ref float __result)
        {
            if (__instance is Player player) __result += ModifyMovementSpeed.GetModifyMovementSpeedAmount(player);
        }
    }

    public class IncreaseDrop
    {
        // One extra item a whole point of the effect, dropped at the given position.
        protected void TryDropExtraItems(Player player, string effectType, Vector3 objPosition)
        {
            int count = Mathf.FloorToInt(player.GetTotalActiveMagicEffectValue(effectType));
            for (int i = 0; i < count; i++)
            {
                GameObject drop = new GameObject(effectType);
                drop.transform.position = objPosition;
                drop.AddComponent<ItemDrop>();
            }
        }
    }

    public static class EitrBarrier
    {
        // Eitr soaks up the hit's damage while it lasts; true when the whole hit was absorbed.
        public static bool Absorb(Player player, HitData hit)
        {
            float damage = hit.GetTotalDamage();
            if (damage <= 0 || !player.HasActiveMagicEffect("EitrBarrier"))
            {
                return false;
            }
            float absorbed = Mathf.Min(damage, player.m_eitr);
            player.m_eitr -= absorbed;
            player.m_eitrRegenTimer = player.m_eitrRegenDelay;
            hit.m_damage.Modify((damage - absorbed) / damage);
            return absorbed >= damage;
        }
    }

    public static class DoubleJump
    {
        public static int MultiJumpCombo;

        public static bool MultiJump(Character character, float baseCost)
        {
            if (!(character is Player player) || MultiJumpCombo >= player.GetTotalActiveMagicEffectValue(MagicEffectType.DoubleJump) || !HaveJumpStamina(player, baseCost))
            {
                return false;
            }
            MultiJumpCombo++;
            player.ForceJump(Vector3.up * player.m_jumpForce, true);
            return true;
        }

        private static bool HaveJumpStamina(Player player, float cost) => player.HaveStamina(cost - cost * player.GetEquipmentMovementModifier());
    }

    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    public static class DisplayExtraSkillLevels_SkillsDialog_Setup_Patch
    {
        /// <summary>
        /// The body is empty in this stub, so the skills dialog shows no bonus. In EpicLoot, this
        /// postfix adds the skill levels that magic effects grant to the dialog's entries.
        /// </summary>
        public static void Postfix(SkillsDialog __instance, Player player)
        {
        }
    }

    public class CoiledVenom : MonoBehaviour
    {
        public bool Armed;
    }

    public static class ChainLightning
    {
        public static void TriggerChainLightningEffect(Character target, Player player)
        {
        }

        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player && !target.IsDead())
            {
                TriggerChainLightningEffect(target, player);
            }
        }
    }

    public static class BulkupEffect
    {
        public static class Player_GetTotalFoodValue_Patch
        {
            public static void Postfix(ref float hp) => hp = GetAdditionalHealthWithBulkUp(hp);
        }

        public static class Player_GetBaseFoodHP_Patch
        {
            public static void Postfix(ref float __result) => __result = GetAdditionalHealthWithBulkUp(__result);
        }

        public static float GetHealthRegenWithBulkUp(float regen) => regen;

        public static float GetAdditionalHealthWithBulkUp(float health) => health;
    }

    public static class AvoidDamageTaken_Character_RPC_Damage_Patch
    {
        private static bool ShouldTakeDamage(Character character, HitData hit) =>
            !(character is Player player) || UnityEngine.Random.value >= player.GetTotalActiveMagicEffectValue(MagicEffectType.AvoidDamageTaken, 0.01f);
    }

    public static class OverwhelmingLaunch
    {
        private static readonly HashSet<KeyCode> Consumed = new();

        public static void ConsumeKey(KeyCode key, bool held) => Consumed.Add(key);

        private static void DoSlam(Player player, float radius) => DamageInRadius.DamageEnemiesInRadius(player, player.transform.position, radius, new HitData.DamageTypes());
    }

    public static class ModifyMagicFireRate
    {
        private static double ModifyFireAnimationSpeed(Character character, double speed) =>
            character is Player player ? speed * (1 + player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyMagicFireRate, 0.01f)) : speed;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
    public static class ModifyArmor_ItemData_GetArmor_Patch
    {
        public static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            __result *= 1 + (__instance.GetMagicItem()?.GetTotalEffectValue(MagicEffectType.ModifyArmor, 0.01f) ?? 0f);
        }
    }

    [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    public class IncreaseMiningDrop : IncreaseDrop
    {
        private static void Postfix(MineRock __instance, HitData hit)
        {
            if (hit.GetAttacker() is Player player)
            {
                new IncreaseMiningDrop().TryDropExtraItems(player, MagicEffectType.IncreaseMiningDrop, __instance.transform.position);
            }
        }
    }

    public static class HelsHarvest
    {
        // Each player's character answers the raise request sent to it.
        [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
        private static class Player_Awake_Patch
        {
            private static void Postfix(Player __instance)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    view.Register<Vector3, float, int>("el-helraise", (sender, position, heading, level) => Raise(position));
                }
            }
        }

        // Raises a thrall where the creature fell.
        private static void Raise(Vector3 position)
        {
            GameObject thrall = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("EL_HelThrall") : null;
            if (thrall != null)
            {
                UnityEngine.Object.Instantiate(thrall, position, Quaternion.identity);
            }
        }
    }

    public static class DeepWell
    {
        private static class SEMan_ModifyEitrRegen_Patch
        {
            private static void Postfix(SEMan __instance, ref float eitrMultiplier)
            {
            }
        }
    }

    public static class ConjuredArrows
    {
        public static bool TryGetShotCost(ItemDrop.ItemData weapon, out float cost)
        {
            cost = 0;
            return weapon.HasMagicEffect(MagicEffectType.ConjuredArrows);
        }

        private static float GetFrostDamage() => frostDamage;
        private static float frostDamage;
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class Riches_CharacterDrop_GenerateDropList_Patch
    {
        public static Dictionary<GameObject, int> RichesTable = new();
        public static KeyValuePair<GameObject, int> LowestCostEntry;

        public static void UpdateRichesOnEffectSetup()
        {
        }

        /// <summary>
        /// The body is empty in this stub, so a creature's drop list is left as the game built it.
        /// In EpicLoot, this adds extra valuables to the drops according to the Riches effect.
        /// </summary>
        public static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
        }
    }

    public static class CoinHoarder
    {
        /// <summary>
        /// This stub returns the effect value unchanged and ignores the player's coins. In
        /// EpicLoot, the Coin Hoarder bonus depends on how many coins the player carries.
        /// </summary>
        public static float GetCoinHoarderValue(Player player, float effectValue) => effectValue;
    }

    public static class ApplySlow_Character_Damage_Patch
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
        }
    }

    public static class StaggerOnDamageTaken_Character_Damage_Patch
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
        }
    }

    public static class Paralyze
    {
        private static void OnDamaged(Character target, HitData hit)
        {
        }
    }

    public static class StaminaOnKill
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
        }
    }

    public static class Conduit
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player)
            {
                player.AddEitr(player.GetTotalActiveMagicEffectValue(MagicEffectType.Conduit));
            }
        }
    }

    public static class LifeGainOnHit
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player)
            {
                player.Heal(hit.GetTotalDamage() * player.GetTotalActiveMagicEffectValue(MagicEffectType.LifeGainOnHit, 0.01f), true);
            }
        }
    }

    public static class LifeAfterKill
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player && target.IsDead())
            {
                player.Heal(player.GetTotalActiveMagicEffectValue(MagicEffectType.LifeAfterKill), true);
            }
        }
    }

    public static class GainOnBlockResource
    {
        public static void GainOnBlock(Player player)
        {
            player.Heal(player.GetTotalActiveMagicEffectValue(MagicEffectType.LifeGainOnBlock), true);
            player.AddStamina(player.GetTotalActiveMagicEffectValue(MagicEffectType.StaminaGainOnBlock));
            player.AddEitr(player.GetTotalActiveMagicEffectValue(MagicEffectType.EitrGainOnBlock));
        }
    }

    public static class HealthOnEitrUse
    {
        [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
        private static class UseEitr_Patch
        {
            private static void Postfix(Player __instance, float v) => __instance.Heal(v * __instance.GetTotalActiveMagicEffectValue(MagicEffectType.HealthOnEitrUse, 0.01f), true);
        }
    }

    public static class Kindling
    {
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class ApplyDamage_Patch
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                if (hit.GetAttacker() is Player player && hit.m_damage.m_fire > 0)
                {
                    player.AddStamina(player.GetTotalActiveMagicEffectValue(MagicEffectType.Kindling));
                }
            }
        }
    }

    public static class IncreasePlayerBaseStats
    {
        public static class Player_GetTotalFoodValue_Patch
        {
            public static void Postfix(Player __instance, ref float stamina, ref float eitr)
            {
                stamina += __instance.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseStamina);
                eitr += __instance.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseEitr);
            }

            public static void PostfixPercentOfPool(Player __instance, ref float hp) => hp *= 1 + __instance.GetTotalActiveMagicEffectValue(MagicEffectType.PercentHealth, 0.01f);
        }

        public static class IncreaseHealth_Player_GetBaseFoodHP_Patch
        {
            public static void Postfix(Player __instance, ref float __result) => __result += __instance.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseHealth);
        }
    }

    public static class BloodDrinker
    {
        public static class Player_GetTotalFoodValue_Patch
        {
            public static void Postfix(Player __instance, ref float hp) => ApplyMaxHealthReduction(__instance, ref hp);
        }

        public static class Player_GetBaseFoodHP_Patch
        {
            public static void Postfix(Player __instance, ref float __result) => ApplyMaxHealthReduction(__instance, ref __result);
        }

        public static void ApplyMaxHealthReduction(Player player, ref float health) =>
            health *= 1 - Mathf.Clamp01(player.GetTotalActiveMagicEffectValue(MagicEffectType.BloodDrinker, 0.01f));
    }

    public static class EveryXPointsOfEitrIncreasesStamina
    {
        public static class GetTotalFoodValue_Patch
        {
            public static void Postfix(Player __instance, ref float stamina, ref float eitr) =>
                stamina += eitr * __instance.GetTotalActiveMagicEffectValue(MagicEffectType.EveryXPointsOfEitrIncreasesStamina, 0.01f);
        }
    }

    public static class DartingThoughts
    {
        public static class ModifyMaxEitr
        {
            public static void Postfix(Player __instance, ref float eitr) =>
                eitr *= Mathf.Max(0, 1 - __instance.GetTotalActiveMagicEffectValue(MagicEffectType.DartingThoughts, 0.005f));
        }
    }

    public static class PenaltyScaling
    {
        private static int _penaltyFrame = -1;
        private static float _penalty;

        public static float MovementPenaltyFactor(Player player)
        {
            if (_penaltyFrame != Time.frameCount)
            {
                _penaltyFrame = Time.frameCount;
                _penalty = Mathf.Max(0, -player.GetEquipmentMovementModifier());
            }
            return _penalty;
        }
    }

    public static class TravelLight
    {
        public static void ModifyMaxCarryWeight(Player player, ref float carryWeight) =>
            carryWeight += player.GetTotalActiveMagicEffectValue(MagicEffectType.TravelLight);
    }

    public static class NightCarryWeight
    {
        public static void ModifyMaxCarryWeight(Player player, float baseCarryWeight, ref float carryWeight)
        {
            if (EnvMan.IsNight())
            {
                carryWeight += baseCarryWeight * player.GetTotalActiveMagicEffectValue(MagicEffectType.NightCarryWeight, 0.01f);
            }
        }
    }

    public static class CarryWeightForMovementPenalty
    {
        public static void ModifyMaxCarryWeight(Player player, float baseCarryWeight, ref float carryWeight) =>
            carryWeight += baseCarryWeight * PenaltyScaling.MovementPenaltyFactor(player) * player.GetTotalActiveMagicEffectValue(MagicEffectType.CarryWeightForMovementPenalty, 0.01f);
    }

    public static class GainMaxCarryWeightFromRested
    {
        public static SE_Rested RestedEffect;
        public static int RestedComfort;

        public static void ModifyMaxCarryWeight(Player player, SEMan seMan, ref float carryWeight) =>
            carryWeight += RestedComfort * player.GetTotalActiveMagicEffectValue(MagicEffectType.GainMaxCarryWeightFromRested);

        // A rested effect that starts is the one tracked, with the comfort it started at.
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
        public static class SE_Rested_Setup_Patch
        {
            public static void Postfix(SE_Rested __instance, Character character)
            {
                RestedEffect = __instance;
                RestedComfort = SE_Rested.CalculateComfortLevel(character as Player);
            }
        }
    }

    public static class QuickLearner_Skills_RaiseSkill_Patch
    {
        public static void Prefix(Skills __instance, ref float factor) => factor += __instance.m_player.GetTotalActiveMagicEffectValue(MagicEffectType.QuickLearner, 0.01f);
    }

    public static class IncreaseXPGainFromMovementPenalty
    {
        public static class RaiseSkill_Patch
        {
            public static void Prefix(Skills __instance, ref float factor) =>
                factor += PenaltyScaling.MovementPenaltyFactor(__instance.m_player) * __instance.m_player.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseXPGainFromMovementPenalty, 0.01f);
        }
    }

    public static class IncreaseHarvestXPGain
    {
        public static class RaiseSkill_Patch
        {
            public static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                if (skillType is Skills.SkillType.Pickaxes or Skills.SkillType.WoodCutting)
                {
                    factor += __instance.m_player.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseHarvestXPGain, 0.01f);
                }
            }
        }
    }

    public static class DayNightBlockXP_Patch
    {
        public static void GainDayNightXPOnBlock(Skills.SkillType skillType, ref float factor)
        {
            if (skillType == Skills.SkillType.Blocking && Player.m_localPlayer != null)
            {
                factor += Player.m_localPlayer.GetTotalActiveMagicEffectValue(EnvMan.IsDay() ? MagicEffectType.DayBlocker : MagicEffectType.NightBlocker, 0.01f);
            }
        }
    }

    public static class Earthshaker
    {
        public static void StartDive(Player player, float strength)
        {
        }
    }

    public static class Frostwalker
    {
        public static void PauseEitrRegen(Player player)
        {
            player.m_eitrRegenTimer = player.m_eitrRegenDelay;
        }

        public static void Tick(Player player)
        {
            if (player.InWater())
            {
                PauseEitrRegen(player);
            }
        }
    }

    public static class GreenThumb
    {
        public static void AttachVfx(Plant plant)
        {
        }
    }

    public static class KineticQuake
    {
        public static bool HitCharacter(Player player, Collider collider) => collider.GetComponent<Character>() != null;
    }

    public static class ModifyStaggerDuration
    {
        private static readonly Dictionary<Character, float> Tagged = new();

        private static void TagTarget(Character target) => RPC_TagStaggerDuration(target, 0, 1);

        private static void RPC_TagStaggerDuration(Character target, long sender, float duration) => Tagged[target] = duration;
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
    public static class ModifyStaggerDuration_CharacterAnimEvent_FixedUpdate_Patch
    {
        public static void Prefix(Character ___m_character, ref Animator ___m_animator) { }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
    public static class ModifySummonHealth
    {
        // A tamed summon of the local caster gets the caster's summon health bonus.
        public static void Prefix(Character __instance, ref float health)
        {
            if (__instance.IsTamed() && __instance.GetComponent<Tameable>() && Player.m_localPlayer
                && Player.m_localPlayer.HasActiveMagicEffect(MagicEffectType.ModifySummonHealth, out float bonus, 0.01f))
                health *= 1 + bonus;
        }
    }

    public static class QuarryMark
    {
        // The marked hunter's hits deal more, by the effect's percent.
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Character_RPC_Damage_Patch
        {
            private static void Prefix(Character __instance, HitData hit) => OnDamageDealt(__instance, hit);
        }

        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player && player.HasActiveMagicEffect(MagicEffectType.QuarryMark, out float value, 1f))
            {
                hit.m_damage.Modify(1 + value * 0.01f);
            }
        }
    }

    public static class RPC_WeaponRecall_Player_Awake_Patch
    {
        public static void Postfix(Player __instance)
        {
        }
    }

    public static class RecallWeapon_Projectile_SpawnOnHit_Patch
    {
        private static void IssueItemRecall(ItemDrop item, Projectile projectile)
        {
        }
    }

    public static class ShieldThrow
    {
        public static bool HitCharacter(Player player, Collider collider) => collider.GetComponent<Character>() != null;
    }

    public static class Spellsword
    {
        public static bool IsSpellswordWeapon(ItemDrop.ItemData weapon) => weapon != null && weapon.m_shared.m_skillType == Skills.SkillType.Swords;
    }

    public static class EitrWeaving
    {
        public static class PatchParry_EitrWeave
        {
            public static void Postfix(Humanoid __instance)
            {
                if (__instance.m_blockTimer < 0.25f && __instance is Player player)
                {
                    player.AddEitr(player.GetTotalActiveMagicEffectValue(MagicEffectType.EitrWeave));
                }
            }
        }
    }

    public static class ElementalArchery
    {
        public static bool IsDrawnBow(ItemDrop.ItemData item) => item?.m_shared.m_attack != null && item.m_shared.m_attack.m_bowDraw;
    }

    public static class BowAmmoDamage
    {
        public static HitData.DamageTypes Preview(ItemDrop.ItemData weapon, ItemDrop.ItemData ammo) => ammo.GetDamage();
    }

    public static class ModifyAttackCosts
    {
        public static float GetModifyAttackValue(Player player, ItemDrop.ItemData weapon, string effectType) =>
            1 + MagicEffectsHelper.GetTotalActiveMagicEffectValueForWeapon(player, weapon, effectType, 0.01f);
    }

    public static class FireRate
    {
        public static string EffectFor(ItemDrop.ItemData weapon) =>
            weapon.m_shared.m_skillType is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic ? MagicEffectType.ModifyMagicFireRate : MagicEffectType.ModifyFireRate;
    }

    public static class EitrInfusion
    {
        public static bool IsInfused;
    }

    public static class ConvertHealthToEitr
    {
        public static void Apply(Player player, ref float health, ref float eitr)
        {
            float converted = health * player.GetTotalActiveMagicEffectValue(nameof(ConvertHealthToEitr), 0.01f);
            health -= converted;
            eitr += converted;
        }
    }

    public static class GiantsBlood
    {
        public static void ModifyMaxCarryWeight(Player player, float baseCarryWeight, ref float carryWeight) =>
            carryWeight += baseCarryWeight * player.GetTotalActiveMagicEffectValue(nameof(GiantsBlood), 0.01f);
    }

    public static class AddCarryWeight
    {
        public static void ModifyMaxCarryWeight(Player player, ref float carryWeight) =>
            carryWeight += player.GetTotalActiveMagicEffectValue(MagicEffectType.AddCarryWeight);
    }

    public static class Bloodlust
    {
        public static bool HasBloodlust(Player player, ItemDrop.ItemData weapon, Attack attack) =>
            weapon != null && weapon.HasMagicEffect(MagicEffectType.Bloodlust) && player.HasActiveMagicEffect(MagicEffectType.Bloodlust);
    }

    public class FrostAOEDamageController : MonoBehaviour
    {
        public readonly List<Character> Colliders = new();
        private Player _player;

        public void OnTriggerEnter(Collider other)
        {
            var character = other.GetComponent<Character>();
            if (character != null && character != _player)
            {
                Colliders.Add(character);
            }
        }
    }
}

namespace EpicLoot.MagicItemEffects.Shards
{
    public static class MeteorSummoner
    {
        public static int MaxChargeCount = 3;
        public const string MeteorPrefabName = "EL_Meteor";
        public static float SpawnHeight = 15f;
        public static float FallSpeed = 30f;
        private static int _charges;

        internal static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player && _charges > 0)
            {
                SummonMeteor(player, target, hit.GetTotalDamage());
            }
        }

        private static void SummonMeteor(Player player, Character target, float damage)
        {
            _charges--;
            ShowIndicator(player);
            // A meteor falls from high above the target onto its center and deals the hit's damage as fire.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(MeteorPrefabName) : null;
            if (prefab == null || target == null) return;
            Vector3 center = target.GetCenterPoint();
            Vector3 start = center + Vector3.up * SpawnHeight;
            GameObject meteor = UnityEngine.Object.Instantiate(prefab, start, Quaternion.identity);
            HitData hit = new HitData();
            hit.m_damage.m_fire = damage;
            hit.SetAttacker(player);
            meteor.GetComponent<Projectile>().Setup(player, (center - start).normalized * FallSpeed, -1f, hit, null, null);
        }

        private static void ShowIndicator(Player player)
        {
        }
    }

    public static class Wager
    {
        private static HitData stakedHit;
        private static int stakedCoins;

        // A player with the effect stakes its value in coins from the purse on the hit.
        public static void ModifyOutgoingHit(Character target, HitData hit, Character attacker)
        {
            if (!(attacker is Player player) || !player.HasActiveMagicEffect(MagicEffectType.Wager, out float stake)) return;
            if (!global::EpicLoot.General.CoinPurse.Spend(player, (int)stake)) return;
            stakedHit = hit;
            stakedCoins = (int)stake;
        }

        public static void OnDamageDealt(Character target, HitData hit)
        {
            stakedHit = null;
            stakedCoins = 0;
        }
    }

    public static class IncomingPhysicalConversion
    {
        public static void ModifyIncoming(Player player, HitData hit, bool IsBlocked = false)
        {
        }
    }

    public static class EikthyrShockingCharge
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player)
            {
                DamageEnemiesInCone(player, player.transform.position, player.transform.forward, 5, hit.m_damage);
            }
        }

        private static void DamageEnemiesInCone(Player player, Vector3 origin, Vector3 direction, float range, HitData.DamageTypes damage)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character != player && Vector3.Distance(origin, character.transform.position) <= range)
                {
                    character.Damage(new HitData { m_damage = damage });
                }
            }
        }
    }

    public static class Inspiration
    {
        public static int GetMaxLevelUpsPerProc() => 1;

        // Points past the skill's cap go to the weapon skill in use.
        private static void Grant(Skills skills, Skills.Skill skill, float points)
        {
            float amount = points * Game.m_skillGainRate;
            if (skill.m_level < 100)
            {
                skills.RaiseSkill(skill.m_info.m_skill, amount);
            }
            else
            {
                skills.RaiseSkill(skills.m_player.GetCurrentWeapon()?.m_shared.m_skillType ?? Skills.SkillType.Unarmed, amount);
            }
        }

        private static class RaiseSkill_Patch
        {
            private static void Postfix(Skills __instance, Skills.SkillType skill)
            {
                var player = Player.m_localPlayer;
                if (player != null && player.HasActiveMagicEffect(MagicEffectType.Inspiration))
                {
                    player.Message(MessageHud.MessageType.TopLeft, "$mod_epicloot_inspiration " + skill);
                }
            }
        }
    }

    public static class ChanceToCritOnHit
    {
        // A player's crit chance rolls once a hit; a crit deals half again as much.
        public static void ModifyOutgoingHit(Character target, HitData hit, Character attacker)
        {
            if (attacker is Player player && UnityEngine.Random.value < player.GetTotalActiveMagicEffectValue(MagicEffectType.ChanceToCritOnHit, 0.01f))
            {
                hit.m_damage.Modify(1.5f);
            }
        }
    }

    public static class ChanceDoubleDamage
    {
        public static void ModifyOutgoingHit(Character target, HitData hit, Character attacker)
        {
            if (attacker is Player player && UnityEngine.Random.value < player.GetTotalActiveMagicEffectValue(MagicEffectType.ChanceDoubleDamage, 0.01f))
            {
                hit.m_damage.Modify(2f);
            }
        }
    }

    public static class SummonBatWhenActivatingAdrenaline
    {
        public static void SummonBats(Player player)
        {
        }
    }

    public static class LuckyCraft
    {
        private static class Player_ConsumeResources_Patch
        {
            private static void Prefix(Player __instance, ref Piece.Requirement[] requirements)
            {
            }
        }
    }

    public static class DamageReductionAtNight
    {
        public static void ModifyIncoming(Player player, HitData hit)
        {
        }
    }

    public static class LuckyLoot
    {
        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public static class LuckyLoot_CharacterDrop_GenerateDropList_Patch
        {
            public static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) => MultiplyDropList(__instance, __result, Multiplier(BestNearbyValue(__instance.transform.position)));
        }

        public static float BestNearbyValue(Vector3 position)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(position, 100f, players);
            float best = 0;
            foreach (var player in players)
            {
                best = Mathf.Max(best, player.GetTotalActiveMagicEffectValue(MagicEffectType.LuckyLoot));
            }
            return best;
        }

        public static int Multiplier(float value) => 1 + (int)value;

        public static bool IsProtected(GameObject prefab) => prefab == null;

        private static int GetMaxAddedUnitsPerDeath() => 10;

        public static void MultiplyDropList(CharacterDrop characterDrop, List<KeyValuePair<GameObject, int>> drops, int multiplier)
        {
            for (int i = 0; i < drops.Count; i++)
            {
                var drop = drops[i];
                if (!IsProtected(drop.Key))
                {
                    drops[i] = new KeyValuePair<GameObject, int>(drop.Key, Mathf.Min(drop.Value * multiplier, drop.Value + GetMaxAddedUnitsPerDeath()));
                }
            }
        }
    }

    public static class PoisonToTrueDamage
    {
        public static void ModifyOutgoingHit(Character target, HitData hit, Character attacker)
        {
            float poison = hit.m_damage.m_poison;
            if (!(attacker is Player player) || poison <= 0 || !player.HasActiveMagicEffect(MagicEffectType.PoisonToTrueDamage))
            {
                return;
            }
            hit.m_damage.m_poison = 0;
            AddToLeastResisted(ref hit.m_damage, target.GetDamageModifiers(), poison);
        }

        private static void AddToLeastResisted(ref HitData.DamageTypes damage, HitData.DamageModifiers resistances, float amount) => damage.m_blunt += amount;

        private static float Effectiveness(HitData.DamageModifier modifier) => modifier == HitData.DamageModifier.Immune || modifier == HitData.DamageModifier.Ignore ? 0 : 1;
    }

    public static class StrikeCausesLightning
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
            if (hit.GetAttacker() is Player player && player.HasActiveMagicEffect(MagicEffectType.StrikeCausesLightning))
            {
                DamageInRadius.DamageEnemiesInRadius(player, target.GetCenterPoint(), 3, new HitData.DamageTypes { m_lightning = hit.GetTotalDamage() });
            }
        }
    }

    public static class QueenEverflow
    {
        private static void OnDamageDealt(Character target, HitData hit)
        {
        }
    }

    public static class BonemassCorpseRot
    {
        private static class OnDeath_Patch
        {
            private static void Prefix(Character __instance) => SpawnExplosionFx(__instance.transform.position);
        }

        private static void SpawnExplosionFx(Vector3 position)
        {
        }

        private static void ShowCooldown(Player player)
        {
        }
    }

    public static class UndyingAbility
    {
        public static void Trigger(Player player)
        {
        }
    }

    public static class Vanish
    {
        public static void StartHiding(Player player, float seconds, float radius)
        {
        }
    }

    public static class ModerIcyRetribution
    {
        private static ItemRarity GetEffectRarity(Player player) => ItemRarity.Magic;
    }

    public static class EitrImbueAttack
    {
        public static float GetSpiritBonus(MagicItem magicItem, HitData.DamageTypes damage) =>
            magicItem == null ? 0 : damage.GetTotalDamage() * magicItem.GetTotalEffectValue(MagicEffectType.EitrImbueAttack, 0.01f);
    }

    public static class BountifulHarvest
    {
        [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
        public static class Pickable_Interact_Patch
        {
            public static void Postfix(Pickable __instance)
            {
                Player player = Player.m_localPlayer;
                if (player != null && __instance.m_itemPrefab != null
                    && UnityEngine.Random.value < player.GetTotalActiveMagicEffectValue(MagicEffectType.BountifulHarvest, 0.01f))
                    UnityEngine.Object.Instantiate(__instance.m_itemPrefab, __instance.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }
}
