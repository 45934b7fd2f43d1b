/*
 * Keeps a side record of the highest extraction power for each MagicItemEffect in weak tables
 * keyed by the effect object, so the record lives exactly as long as that object and needs no
 * field on the game type. JSON converters for MagicItem and MagicItemEffect write the record as
 * HighestRuneExtractionPower. They also keep any JSON properties the game types don't declare,
 * storing them in parallel tables on read and merging them back on write. Copy, Extract and
 * CopyEffect move the record and extras between effects, the Legacy helpers give unmarked effects
 * a 110% default, and Serialize and Deserialize are the entry points that use these converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace EpicLootProgressionFix {
    /// <summary>
    /// Tracks the highest extraction quality ever applied while preserving payloads from other mods.
    /// </summary>
    static class RuneExtractionPower {
        /// <summary>
        /// Effects skip this name in Extras, so the power is never stored a second time as an
        /// unknown property.
        /// </summary>
        internal const string SavedField = "HighestRuneExtractionPower";
        /// <summary>
        /// Fallback for RuneHistory and EnsureRuneHistory; Highest falls back to 1 instead.
        /// </summary>
        internal const float LegacyRunePower = 1.1f;
        /// <summary>
        /// Keys compare by object identity, so two effects with equal contents never share a
        /// record; Add throws on an existing key, which is why Copy and Remember call Remove first.
        /// </summary>
        static readonly ConditionalWeakTable<MagicItemEffect, AppliedPower> Applied = new();
        static readonly ConditionalWeakTable<MagicItemEffect, JObject> EffectExtras = new();
        static readonly ConditionalWeakTable<MagicItem, JObject> MagicExtras = new();
        /// <summary>
        /// One shared instance so the MagicItem converter's inner serializer can add it.
        /// </summary>
        static readonly EffectConverter Effects = new();
        static readonly JsonConverter[] Converters = [new MagicConverter(), Effects];
        /// <summary>
        /// Property names Json.NET maps for each type, matched case-insensitively; every other JSON
        /// property counts as an extra.
        /// </summary>
        static readonly HashSet<string> EffectFields = Fields(typeof(MagicItemEffect));
        static readonly HashSet<string> MagicFields = Fields(typeof(MagicItem));

        /// <summary>
        /// A reference box lets Set change the value without replacing the table entry.
        /// </summary>
        class AppliedPower {
            internal float Highest;
        }

        // Retain unknown MagicItem fields through serialization.
        class MagicConverter : JsonConverter {
            public override bool CanConvert(Type type) => type == typeof(MagicItem);

            /// <summary>
            /// MagicConverter is left out of this serializer, so FromObject and ToObject on the
            /// item don't re-enter it, while effects nested in Effects and Sockets still pass
            /// through EffectConverter.
            /// </summary>
            static JsonSerializer Serializer() {
                var serializer = JsonSerializer.CreateDefault();
                serializer.Converters.Add(Effects);
                return serializer;
            }

            public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) {
                if (value == null) writer.WriteNull();
                else {
                    var item = (MagicItem)value;
                    var data = JObject.FromObject(item, Serializer());
                    // Merged extras fill only names missing from the fresh JSON, so current item
                    // data always wins.
                    if (MagicExtras.TryGetValue(item, out var extras)) PreserveExtras(data, extras);
                    data.WriteTo(writer);
                }
            }

            public override object? ReadJson(JsonReader reader, Type type, object? existingValue, JsonSerializer serializer) {
                if (reader.TokenType == JsonToken.Null) return null;
                var data = JObject.Load(reader);
                var item = data.ToObject<MagicItem>(Serializer())!;
                var extras = Extras(data, MagicFields);
                // Empty extras are not stored, so items without unknown data add no entry.
                if (extras.Count > 0) MagicExtras.Add(item, extras);
                return item;
            }
        }

        // Other mods may persist additional magic-item data
        class EffectConverter : JsonConverter {
            public override bool CanConvert(Type type) => type == typeof(MagicItemEffect);

            public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) {
                if (value == null) writer.WriteNull();
                else {
                    var effect = (MagicItemEffect)value;
                    // A serializer without converters writes the game's own shape; the power and
                    // extras are then added to that object.
                    var data = JObject.FromObject(effect, JsonSerializer.CreateDefault());
                    // Written only when a record exists; an effect without one loads back without
                    // one.
                    if (Applied.TryGetValue(effect, out var power)) data[SavedField] = power.Highest;
                    if (EffectExtras.TryGetValue(effect, out var extras)) PreserveExtras(data, extras);
                    data.WriteTo(writer);
                }
            }

            public override object? ReadJson(JsonReader reader, Type type, object? existingValue, JsonSerializer serializer) {
                if (reader.TokenType == JsonToken.Null) return null;
                var data = JObject.Load(reader);
                var effect = data.ToObject<MagicItemEffect>(JsonSerializer.CreateDefault())!;
                // A non-finite or out-of-range saved power fails the whole load instead of being
                // clamped: 0.5 or 1000 throws.
                if (data.TryGetValue(SavedField, out var power)) {
                    var value = power.Value<float>();
                    if (!ValidPower(value)) throw new JsonSerializationException($"Invalid saved {SavedField}: {power}");
                    Set(effect, value);
                }
                var unknown = Extras(data, EffectFields);
                if (unknown.Count > 0) EffectExtras.Add(effect, unknown);
                return effect;
            }
        }

        /// <summary>
        /// Used for scaling: with no record it returns 1, so multiplying by it leaves values
        /// unchanged.
        /// </summary>
        internal static float Highest(MagicItemEffect effect)
            => Applied.TryGetValue(effect, out var power) ? power.Highest : 1f;

        internal static float RuneHistory(MagicItemEffect effect)
            // An unmarked legacy rune was created at 110%.
            => Applied.TryGetValue(effect, out var power) ? power.Highest : LegacyRunePower;

        /// <summary>
        /// Range is 1 inclusive to 999 exclusive: 1.0 passes, 999 fails.
        /// </summary>
        internal static bool ValidPower(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && value >= 1f && value < 999f;

        /// <summary>
        /// Overwrites and doesn't take a maximum; Extract computes the maximum before calling.
        /// </summary>
        internal static void Set(MagicItemEffect effect, float power)
            => Applied.GetValue(effect, _ => new AppliedPower()).Highest = power;

        /// <summary>
        /// Each part copies only if the source has it, so a target keeps its own record or extras
        /// otherwise. Target extras are replaced by a deep clone, so later edits to one effect's
        /// extras don't show in the other.
        /// </summary>
        internal static void Copy(MagicItemEffect? source, MagicItemEffect? target) {
            if (source != null && target != null && Applied.TryGetValue(source, out var power)) Set(target, power.Highest);
            if (source != null && target != null && EffectExtras.TryGetValue(source, out var extras)) {
                EffectExtras.Remove(target);
                EffectExtras.Add(target, (JObject)extras.DeepClone());
            }
        }

        /// <summary>
        /// Names come from the serializer's contract, so renamed or ignored members match what
        /// Json.NET actually writes.
        /// </summary>
        static HashSet<string> Fields(Type type) => new(
            ((JsonObjectContract)JsonSerializer.CreateDefault().ContractResolver.ResolveContract(type))
                .Properties.Where(property => !property.Ignored).Select(property => property.PropertyName),
            StringComparer.OrdinalIgnoreCase
        );

        /// <summary>
        /// Values are deep-cloned so stored extras don't stay attached to the parsed document; the
        /// SavedField exclusion applies only with the effect field set.
        /// </summary>
        static JObject Extras(JObject data, HashSet<string> fields) => new(
            data.Properties()
            .Where(property => !fields.Contains(property.Name) && (fields != EffectFields || property.Name != SavedField))
            .Select(property => new JProperty(property.Name, property.Value.DeepClone()))
        );

        static void PreserveExtras(JObject data, JObject extras) {
            foreach (var unknown in extras.Properties()) {
                if (data.Property(unknown.Name) == null) data.Add(unknown.Name, unknown.Value.DeepClone());
            }
        }

        // Shard, rune, and set effects use one registry.
        /// <summary>
        /// Preserves a legacy effect created before this fix existed.
        /// </summary>
        internal static void EnsureRuneHistory(MagicItemEffect? effect) {
            // With no record present, RuneHistory returns 1.1 here, so an unmarked effect is
            // pinned at 110% and later calls do nothing; effects for which IsValuelessEffect is
            // true stay unmarked.
            if (effect != null && !Applied.TryGetValue(effect, out _) && !MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType)) Set(effect, RuneHistory(effect));
        }

        internal static void LegacyRune(ItemDrop.ItemData? item) {
            if (!RuneStacks.IsRune(item)) return;
            var magic = item!.GetMagicItem();
            if (magic == null) return;
            foreach (var effect in magic.Effects) EnsureRuneHistory(effect);
        }

        internal static void LegacySockets(MagicItem? magic) {
            if (magic == null) return;
            foreach (var socket in magic.Sockets) LegacySocket(socket);
        }

        internal static void LegacySocket(SocketedEffect? socket) {
            // Requires ShardType Etched_Rune_Stone and a SourcePrefab starting with
            // "EtchedRunestone" under ordinal, case-sensitive comparison; a null prefab fails the
            // check.
            if (socket?.Effect != null && socket.ShardType == ShardType.Etched_Rune_Stone && socket.SourcePrefab?.StartsWith("EtchedRunestone", StringComparison.Ordinal) == true) EnsureRuneHistory(socket.Effect);
        }

        /// <summary>
        /// Example: source value 10 without a record (highest 1) and power 1.5 gives a rune value
        /// of 15 and a record of 1.5. Extracting that rune's source again at 2 gives 15 × 2 / 1.5 =
        /// 20 with record 2; at 1.2 the value stays 15 and the record stays 1.5.
        /// </summary>
        internal static void Extract(MagicItemEffect source, MagicItemEffect rune, float power) {
            Copy(source, rune);
            if (MagicItemEffectDefinitions.IsValuelessEffect(source.EffectType)) return;
            float highest = Highest(source);
            rune.EffectValue = source.EffectValue;
            if (!float.IsNaN(power) && power > 0f && power < 999f && power > highest) {
                rune.EffectValue *= power / highest;
                highest = power;
            }
            // Written even when unchanged, so every valued rune leaves with a record.
            Set(rune, highest);
        }

        /// <summary>
        /// Same construction as the game's new MagicItemEffect(type, value) plus Copy from the
        /// source; RunePowerCopies swaps it in at each copy.
        /// </summary>
        internal static MagicItemEffect CopyEffect(string effectType, float value, MagicItemEffect source) {
            var effect = new MagicItemEffect(effectType, value);
            Copy(source, effect);
            return effect;
        }

        /// <summary>
        /// These overloads take the same parameters as JsonConvert.SerializeObject(object) and
        /// (object, Formatting), so the transpiler can pick one by parameter types.
        /// </summary>
        internal static string Serialize(object? value) => JsonConvert.SerializeObject(value, Formatting.None, Converters);

        internal static string Serialize(object? value, Formatting formatting) => JsonConvert.SerializeObject(value, formatting, Converters);

        /// <summary>
        /// Fast path returns the parsed item when no item, effect or socket effect got extras.
        /// Otherwise the payload is read again through RuneStacks.ReadPayload and all extras are
        /// rebuilt from that JSON, replacing the ones the converters stored.
        /// </summary>
        internal static MagicItem? Deserialize(string value) {
            var magic = JsonConvert.DeserializeObject<MagicItem>(value, Converters);
            if (magic == null) return null;
            if (!MagicExtras.TryGetValue(magic, out _) &&
                !magic.Effects.Any(effect => effect != null && EffectExtras.TryGetValue(effect, out _)) &&
                !magic.Sockets.Any(socket => socket?.Effect != null && EffectExtras.TryGetValue(socket.Effect, out _))) return magic;

            void Remember(MagicItemEffect? effect, JObject? raw) {
                if (effect == null || raw == null) return;
                EffectExtras.Remove(effect);
                EffectExtras.Add(effect, Extras(raw, EffectFields));
            }

            var full = RuneStacks.ReadPayload(value, false);
            MagicExtras.Remove(magic);
            MagicExtras.Add(magic, Extras(full, MagicFields));
            // Effects and socket effects are matched to the JSON arrays by position; a null effect
            // or a non-object entry leaves that effect's extras as they were.
            for (int i = 0; i < magic.Effects.Count; i++) Remember(magic.Effects[i], full["Effects"]?[i] as JObject);
            for (int i = 0; i < magic.Sockets.Count; i++) Remember(magic.Sockets[i]?.Effect, (full["Sockets"]?[i] as JObject)?["Effect"] as JObject);
            return magic;
        }
    }
}
