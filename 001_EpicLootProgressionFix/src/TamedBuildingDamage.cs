using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot.Crafting;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class TamedBuildingDamage
    {
        private sealed class Origin
        {
            internal readonly ZDOID Creature;
            internal Origin(ZDOID creature) { Creature = creature; }
        }

        private const string OriginKey = "valheim.epiclootprogressionfix.tame-origin";
        private static readonly ConditionalWeakTable<Component, Origin> Origins = new();
        private static Origin current;
        private static ZNetView EffectView(Component effect)
        {
            ZNetView view = effect is Aoe area ? GameFields.AoeView(area) : effect.GetComponent<ZNetView>();
            return view && !view.GetComponent<Character>() ? view : null;
        }

        private static Origin Capture(Character owner)
        {
            if (!owner) return current;
            ZNetView view = GameFields.CharacterView(owner);
            return owner.IsPlayer() || !view || !view.IsValid() || !owner.IsTamed()
                ? null
                : new Origin(view.GetZDO().m_uid);
        }

        private static void Remember(Component effect, Origin origin)
        {
            Origins.Remove(effect);
            if (origin != null) Origins.Add(effect, origin);
            ZNetView view = EffectView(effect);
            if (view && view.IsValid() && view.IsOwner())
                view.GetZDO().Set(OriginKey, origin != null ? origin.Creature : ZDOID.None);
        }

        private static Origin Read(Component effect)
        {
            if (Origins.TryGetValue(effect, out Origin origin)) return origin;
            ZNetView view = EffectView(effect);
            ZDOID creature = view && view.IsValid() ? view.GetZDO().GetZDOID(OriginKey) : ZDOID.None;
            return creature == ZDOID.None ? null : new Origin(creature);
        }

        internal static void Remember(GameObject effect, Character owner)
        {
            if (!effect) return;
            Origin origin = Capture(owner);
            foreach (Aoe aoe in effect.GetComponentsInChildren<Aoe>(true)) Remember(aoe, origin);
            foreach (Projectile projectile in effect.GetComponentsInChildren<Projectile>(true)) Remember(projectile, origin);
        }

        private static bool FromTame(HitData hit)
        {
            if (hit.m_attacker == ZDOID.None) return current != null;
            if (current != null && hit.m_attacker == current.Creature) return true;
            Character attacker = hit.GetAttacker();
            if (attacker) return !attacker.IsPlayer() && attacker.IsTamed();
            ZDOMan manager = ZDOMan.instance;
            return manager != null && (manager.GetZDO(hit.m_attacker)?.GetBool(ZDOVars.s_tamed) ?? false);
        }

        [HarmonyPatch]
        private static class BuildingHits
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (System.Type type in new[] { typeof(WearNTear), typeof(Destructible) })
                {
                    yield return AccessTools.Method(type, "Damage", new[] { typeof(HitData) });
                    yield return AccessTools.Method(type, "RPC_Damage", new[] { typeof(long), typeof(HitData) });
                }
            }

            private static bool Prefix(Component __instance, HitData hit)
            {
                Piece piece = __instance.GetComponent<Piece>();
                if (!piece || piece.GetCreator() == 0) return true;
                if (__instance is Destructible crop && (__instance.GetComponent<Plant>() || __instance.GetComponent<Pickable>()
                    || (crop.GetDestructibleType() & DestructibleType.Tree) != 0)) return true;
                return !FromTame(hit);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class ProjectileSetup
        {
            private static void Postfix(Projectile __instance, Character owner) => Remember(__instance, Capture(owner));
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static class AreaSetup
        {
            private static void Postfix(Aoe __instance, Character owner) => Remember(__instance, Capture(owner));
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Awake))]
        private static class AreaAwake
        {
            private static void Postfix(Aoe __instance)
            {
                if (current != null) Remember(__instance, current);
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class ProjectileImpact
        {
            private static void Prefix(Projectile __instance, out Origin __state)
            {
                __state = current;
                current = Read(__instance) ?? Capture(GameFields.ProjectileOwner(__instance));
            }

            private static void Finalizer(Origin __state) => current = __state;
        }

        [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
        private static class AreaImpact
        {
            private static void Prefix(Aoe __instance, out Origin __state)
            {
                __state = current;
                Character owner = GameFields.AoeOwner(__instance);
                current = Read(__instance) ?? Capture(owner ? owner : __instance.GetComponentInParent<Character>());
            }

            private static void Finalizer(Origin __state) => current = __state;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class DeathEffects
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, out Origin __state)
            {
                __state = current;
                current = Capture(__instance);
            }

            private static void Finalizer(Origin __state) => current = __state;
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        private static class AreaAttack
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Attack __instance, out Origin __state)
            {
                __state = current;
                current = Capture(GameFields.AttackCharacter(__instance));
            }

            private static void Finalizer(Origin __state) => current = __state;
        }
    }

    [HarmonyPatch(typeof(EpicLoot.TemperData), "RollOutcome")]
    internal static class TemperingOutcomes
    {
        private static readonly System.Action<EpicLoot.TemperData, bool> SetSuccess =
            AccessTools.MethodDelegate<System.Action<EpicLoot.TemperData, bool>>(
                AccessTools.PropertySetter(typeof(EpicLoot.TemperData), nameof(EpicLoot.TemperData.success)));
        private static readonly AccessTools.FieldRef<EpicLoot.TemperData, bool> Critical =
            AccessTools.FieldRefAccess<EpicLoot.TemperData, bool>("critical");

        private static bool Succeeds(float draw, float chance) => chance > 0 && (chance >= 1 || draw < chance);

        private static bool Prefix(EpicLoot.TemperData __instance)
        {
            if (__instance.selectedValues == null || __instance.GetUpdatedMagicItem() == null)
            {
                SetSuccess(__instance, false);
                Critical(__instance) = false;
                return false;
            }
            SetSuccess(__instance, Succeeds(Random.value, __instance.probability));
            Critical(__instance) = Succeeds(Random.value, __instance.GetCriticalSuccessChance());
            return false;
        }
    }

    [HarmonyPatch(typeof(EpicLoot.TemperPanel), "UpdateInfo")]
    internal static class TemperingStoredValue
    {
        private static readonly AccessTools.FieldRef<EpicLoot.TemperData, EpicLoot.MagicItemEffect> Effect =
            AccessTools.FieldRefAccess<EpicLoot.TemperData, EpicLoot.MagicItemEffect>("selectedEffect");

        private static string Append(string text, EpicLoot.TemperData data)
        {
            if (data == null) return text;
            EpicLoot.MagicItemEffect effect = Effect(data);
            return AffixDisplayValues.IsDropCount(effect.EffectType) && effect.EffectValue != (int)effect.EffectValue
                ? text + "\nStored value for tempering chance: " + AffixDisplayValues.Format(effect.EffectValue, null,
                    culture: System.Globalization.CultureInfo.CurrentCulture)
                : text;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int replaced = 0;
            for (int index = 0; index < code.Count; index++)
            {
                if (!(code[index].operand is System.Reflection.MethodInfo method)
                    || method.Name != nameof(TMPro.TMP_Text.SetText)
                    || method.DeclaringType.Name != "TextSizeFitter") continue;
                CodeInstruction[] inserted =
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(EpicLoot.TemperPanel), "temperData")),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TemperingStoredValue), nameof(Append)))
                };
                inserted[0].labels.AddRange(code[index].labels);
                code[index].labels.Clear();
                code.InsertRange(index, inserted);
                index += inserted.Length;
                replaced++;
            }
            if (replaced != 2) throw new System.InvalidOperationException("EpicLoot's tempering information display changed.");
            return code;
        }
    }

    internal static class ThrownWeaponToolTier
    {
        private static readonly AccessTools.FieldRef<Projectile, HitData> OriginalHit =
            AccessTools.FieldRefAccess<Projectile, HitData>("m_originalHitData");

        internal static void Initialize(Harmony harmony)
        {
            HarmonyMethod transpiler = new HarmonyMethod(typeof(ThrownWeaponToolTier), nameof(CarryToolTier));
            harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit)), transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(Projectile), "DoAOE"), transpiler: transpiler);
        }

        private static IEnumerable<CodeInstruction> CarryToolTier(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            System.Reflection.ConstructorInfo constructor = AccessTools.Constructor(typeof(HitData));
            int[] hits = System.Linq.Enumerable.Range(0, code.Count)
                .Where(index => code[index].opcode == OpCodes.Newobj && object.Equals(code[index].operand, constructor)).ToArray();
            if (hits.Length != 1) throw new System.InvalidOperationException("The game's projectile hit construction changed.");
            code.InsertRange(hits[0] + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ThrownWeaponToolTier), nameof(WithToolTier)))
            });
            return code;
        }

        private static HitData WithToolTier(HitData hit, Projectile projectile)
        {
            HitData original = OriginalHit(projectile);
            if (original != null && projectile.m_respawnItemOnHit && projectile.m_spawnItem != null
                && projectile.m_spawnItem.HasMagicEffect(EpicLoot.MagicEffectType.Throwable))
                hit.m_toolTier = original.m_toolTier;
            return hit;
        }
    }

    internal static class TorchFogGlow
    {
        private static readonly HashSet<string> Torches = new()
        {
            "piece_groundtorch", "piece_groundtorch_blue", "piece_groundtorch_green", "piece_groundtorch_wood", "piece_walltorch"
        };
        private static readonly Dictionary<Material, Material> Materials = new();

        internal static void Apply(Fireplace fire)
        {
            if (!Torches.Contains(Utils.GetPrefabName(fire.gameObject))) return;
            foreach (ParticleSystemRenderer renderer in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    if (!material || material.shader.name != "Legacy Shaders/Particles/Alpha Blended") continue;
                    if (renderer.name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || renderer.name.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!Materials.TryGetValue(material, out Material replacement))
                        {
                            Color baseColour = material.HasProperty("_TintColor") ? material.GetColor("_TintColor") * 2f : Color.white;
                            replacement = new Material(material)
                            {
                                name = material.name + " torch glow", shader = Shader.Find("Sprites/Default"), renderQueue = 4000
                            };
                            replacement.SetColor("_Color", baseColour);
                            Materials.Add(material, replacement);
                        }
                        materials[index] = replacement;
                        changed = true;
                    }
                }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
    }
}
