/*
 * Changes four unrelated behaviours through Harmony. EpicLoot's tempering roll is replaced by one
 * that sets success and critical from two separate draws, and the tempering panel's info text gets
 * an extra line for drop-count effects whose stored value has a fraction. A thrown item with
 * EpicLoot's Throwable effect keeps its original hit's tool tier when the projectile builds a new
 * HitData; that patch is installed only through ThrownWeaponToolTier.Initialize. TorchFogGlow,
 * when given a Fireplace, swaps the glow and flare particle materials of five torch prefabs for
 * cached copies on another shader. The parts share no state.
 */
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
    [HarmonyPatch(typeof(EpicLoot.TemperData), "RollOutcome")]
    internal static class TemperingOutcomes
    {
        /// <summary>
        /// Built once from the success property's setter, so each roll assigns it through a plain
        /// delegate instead of through reflection.
        /// </summary>
        private static readonly System.Action<EpicLoot.TemperData, bool> SetSuccess =
            AccessTools.MethodDelegate<System.Action<EpicLoot.TemperData, bool>>(
                AccessTools.PropertySetter(typeof(EpicLoot.TemperData), nameof(EpicLoot.TemperData.success)));
        /// <summary>
        /// A by-reference accessor for the field named critical, so Critical(instance) = value
        /// writes that field of the given instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<EpicLoot.TemperData, bool> Critical =
            AccessTools.FieldRefAccess<EpicLoot.TemperData, bool>("critical");

        /// <summary>
        /// Zero or a negative chance never succeeds, and a chance of 1 or more always does, which
        /// also covers Random.value returning exactly 1. Example: a chance of 0.25 succeeds on a
        /// draw of 0.2 and fails on a draw of 0.25.
        /// </summary>
        private static bool Succeeds(float draw, float chance) => chance > 0 && (chance >= 1 || draw < chance);

        /// <summary>
        /// Returns false on both paths, so EpicLoot's own RollOutcome never runs and these two
        /// flags are the whole outcome.
        /// </summary>
        private static bool Prefix(EpicLoot.TemperData __instance)
        {
            // Without selected values or an updated item, both flags are cleared rather than left
            // over from an earlier roll.
            if (__instance.selectedValues == null || __instance.GetUpdatedMagicItem() == null)
            {
                SetSuccess(__instance, false);
                Critical(__instance) = false;
                return false;
            }
            SetSuccess(__instance, Succeeds(Random.value, __instance.probability));
            // A second, separate draw, so whether critical is set does not depend on the success
            // draw.
            Critical(__instance) = Succeeds(Random.value, __instance.GetCriticalSuccessChance());
            return false;
        }
    }

    /// <summary>
    /// Appends a stored-value line to the text that the tempering panel shows.
    /// </summary>
    [HarmonyPatch(typeof(EpicLoot.TemperPanel), "UpdateInfo")]
    internal static class TemperingStoredValue
    {
        private static readonly AccessTools.FieldRef<EpicLoot.TemperData, EpicLoot.MagicItemEffect> Effect =
            AccessTools.FieldRefAccess<EpicLoot.TemperData, EpicLoot.MagicItemEffect>("selectedEffect");

        /// <summary>
        /// Called from the patched IL with the text about to be shown and the panel's temperData;
        /// its result replaces that text.
        /// </summary>
        private static string Append(string text, EpicLoot.TemperData data)
        {
            // With no temper data there is nothing to add, so the text passes through unchanged.
            if (data == null) return text;
            EpicLoot.MagicItemEffect effect = Effect(data);
            // Example: a drop-count effect with EffectValue 2.5 differs from its integer part 2,
            // so the line is added; 3.0 equals 3 and the text is left alone. The value is
            // formatted in the player's current culture.
            return AffixDisplayValues.IsDropCount(effect.EffectType) && effect.EffectValue != (int)effect.EffectValue
                ? text + "\nStored value for tempering chance: " + AffixDisplayValues.Format(effect.EffectValue, null,
                    culture: System.Globalization.CultureInfo.CurrentCulture)
                : text;
        }

        /// <summary>
        /// Before each matching SetText call, the text argument sits on top of the stack; the
        /// inserted IL pushes the panel's temperData and calls Append, which takes both and leaves
        /// its string in the text's place. This holds only where the text is the last value pushed
        /// before the call.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int replaced = 0;
            for (int index = 0; index < code.Count; index++)
            {
                // Calls are matched by the method name SetText and a declaring type named
                // TextSizeFitter; every other call is left alone.
                if (!(code[index].operand is System.Reflection.MethodInfo method)
                    || method.Name != nameof(TMPro.TMP_Text.SetText)
                    || method.DeclaringType.Name != "TextSizeFitter") continue;
                CodeInstruction[] inserted =
                {
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(EpicLoot.TemperPanel), "temperData")),
                    new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(TemperingStoredValue), nameof(Append)))
                };
                // Labels move to the first inserted instruction, so branches that jumped to the
                // call now run Append too; if they stayed on the call, those paths would skip it.
                inserted[0].labels.AddRange(code[index].labels);
                code[index].labels.Clear();
                code.InsertRange(index, inserted);
                // Steps onto the call itself, which the loop's increment then passes, so the same
                // call is not matched again.
                index += inserted.Length;
                replaced++;
            }
            // Exactly two calls must be found; any other count throws instead of patching only
            // some of them.
            if (replaced != 2) throw new System.InvalidOperationException("EpicLoot's tempering information display changed.");
            return code;
        }
    }

    /// <summary>
    /// Has no HarmonyPatch attribute, so it takes effect only when Initialize is called.
    /// </summary>
    internal static class ThrownWeaponToolTier
    {
        private static readonly AccessTools.FieldRef<Projectile, HitData> OriginalHit =
            AccessTools.FieldRefAccess<Projectile, HitData>("m_originalHitData");

        internal static void Initialize(IntegrationPatches harmony)
        {
            // One transpiler is applied to both OnHit and DoAOE.
            HarmonyMethod transpiler = new HarmonyMethod(typeof(ThrownWeaponToolTier), nameof(CarryToolTier));
            harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit)), transpiler: transpiler);
            harmony.Patch(AccessTools.Method(typeof(Projectile), "DoAOE"), transpiler: transpiler);
        }

        /// <summary>
        /// Inserting right after the parameterless HitData construction leaves the new hit on the
        /// stack; ldarg.0 pushes the projectile, and WithToolTier returns the same hit, so the
        /// stack is as it was before.
        /// </summary>
        private static IEnumerable<CodeInstruction> CarryToolTier(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            System.Reflection.ConstructorInfo constructor = AccessTools.Constructor(typeof(HitData));
            int[] hits = System.Linq.Enumerable.Range(0, code.Count)
                .Where(index => code[index].opcode == OpCodes.Newobj && object.Equals(code[index].operand, constructor)).ToArray();
            // More or fewer than one such construction throws rather than guessing which one to
            // change.
            if (hits.Length != 1) throw new System.InvalidOperationException("The game's projectile hit construction changed.");
            code.InsertRange(hits[0] + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ThrownWeaponToolTier), nameof(WithToolTier)))
            });
            return code;
        }

        /// <summary>
        /// Copies the original hit's tool tier only for a projectile that respawns a spawn item
        /// with the Throwable effect; in every other case the hit is returned unchanged.
        /// </summary>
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
        /// <summary>
        /// Exact names, compared with the prefab name of the fire's object.
        /// </summary>
        private static readonly HashSet<string> Torches = new()
        {
            "piece_groundtorch", "piece_groundtorch_blue", "piece_groundtorch_green", "piece_groundtorch_wood", "piece_walltorch"
        };
        /// <summary>
        /// One replacement per source material, shared by every torch that uses it; nothing here
        /// ever removes an entry.
        /// </summary>
        private static readonly Dictionary<Material, Material> Materials = new();

        internal static void Apply(Fireplace fire)
        {
            if (!Torches.Contains(Utils.GetPrefabName(fire.gameObject))) return;
            // The true argument includes renderers on inactive children.
            foreach (ParticleSystemRenderer renderer in fire.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Slots are changed in this array and written back to the renderer in one
                // assignment, and only when at least one slot changed.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int index = 0; index < materials.Length; index++)
                {
                    Material material = materials[index];
                    // Only materials on the legacy alpha-blended particle shader are touched.
                    if (!material || material.shader.name != "Legacy Shaders/Particles/Alpha Blended") continue;
                    // A renderer name or a material name containing glow or flare, in any letter
                    // case, marks the slot for replacement.
                    if (renderer.name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || renderer.name.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0
                        || material.name.IndexOf("flare", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (!Materials.TryGetValue(material, out Material replacement))
                        {
                            // Example: a tint of (0.5, 0.4, 0.2, 0.5) doubles to (1, 0.8, 0.4, 1),
                            // alpha included; a material without _TintColor gets white.
                            Color baseColour = material.HasProperty("_TintColor") ? material.GetColor("_TintColor") * 2f : Color.white;
                            // A copy of the source material on Sprites/Default, drawn in render
                            // queue 4000, after the transparent queue.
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
