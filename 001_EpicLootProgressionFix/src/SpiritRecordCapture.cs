/*
 * Keeps a loot add-on's companion capture working, gives summoned creatures' extra parts their
 * main material, and puts long stack counts on two lines. SpiritRecordCapture.Initialize checks
 * whether the add-on's record Capture still calls the list-based ZDOExtraData.GetData. Only then
 * does it resolve the record's members by reflection and route Capture to a local rebuild that
 * reads the game's current GetData. SpiritSummonParts runs after scene setup to recolor prefab
 * parts. StackLabels patches label formatting in the inventory grid, and in MultiUserChest when
 * that plugin is loaded.
 */
using Mono.Cecil;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EpicLootProgressionFix
{
    internal static class SpiritRecordCapture
    {
        /// <summary>
        /// Broken is set only after the add-on's Capture is found to use the old call; Applied is
        /// set or cleared by the callbacks passed to IntegrationChanges.Defer.
        /// </summary>
        internal static bool Broken;
        internal static bool Applied;
        /// <summary>
        /// Nested type path in Cecil's slash notation, used to find the record inside the add-on
        /// assembly.
        /// </summary>
        const string Record = "EpicLoot.MagicItemEffects.SpiritAnimal/SpiritRecord";

        /// <summary>
        /// Reflection handles that Initialize fills; Capture and Copy assume Initialize has already
        /// run and succeeded.
        /// </summary>
        static Type recordType;
        static System.Reflection.MethodInfo copy;
        static System.Reflection.MethodInfo blocked;
        static System.Reflection.FieldInfo floats;
        static System.Reflection.FieldInfo vectors;
        static System.Reflection.FieldInfo rotations;
        static System.Reflection.FieldInfo integers;
        static System.Reflection.FieldInfo longs;
        static System.Reflection.FieldInfo texts;
        static System.Reflection.FieldInfo arrays;
        /// <summary>
        /// Accessors for private game fields: the session-only key set and the three animation hash
        /// arrays.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<HashSet<int>> SessionOnly = HarmonyLib.AccessTools.StaticFieldRefAccess<HashSet<int>>(HarmonyLib.AccessTools.Field(typeof(ZDOExtraData), "s_sessionOnly"));
        static readonly HarmonyLib.AccessTools.FieldRef<ZSyncAnimation, int[]> BoolHashes = HarmonyLib.AccessTools.FieldRefAccess<ZSyncAnimation, int[]>("m_boolHashes");
        static readonly HarmonyLib.AccessTools.FieldRef<ZSyncAnimation, int[]> FloatHashes = HarmonyLib.AccessTools.FieldRefAccess<ZSyncAnimation, int[]>("m_floatHashes");
        static readonly HarmonyLib.AccessTools.FieldRef<ZSyncAnimation, int[]> IntHashes = HarmonyLib.AccessTools.FieldRefAccess<ZSyncAnimation, int[]>("m_intHashes");

        internal static void Initialize(IntegrationPatches patches)
        {
            // Both flags are reset so that a repeated Initialize starts from a clean state.
            Broken = Applied = false;
            // Looks for a ZDOExtraData.GetData whose second parameter is a by-ref List;
            // GetElementType strips the ref. If no such call is found, the add-on is left
            // unpatched.
            if (!RemovedGameCalls.Calls(typeof(EpicLoot.MagicItemEffects.SpiritAnimal).Assembly, Record, "Capture", call =>
                call.Name == "GetData" && call.DeclaringType.FullName == "ZDOExtraData" && call.Parameters.Count > 1 && call.Parameters[1].ParameterType.GetElementType().Name == "List`1"))
                return;

            Broken = true;
            recordType = HarmonyLib.AccessTools.Inner(typeof(EpicLoot.MagicItemEffects.SpiritAnimal), "SpiritRecord");
            copy = HarmonyLib.AccessTools.Method(recordType, "Copy");
            blocked = HarmonyLib.AccessTools.PropertyGetter(recordType, "Blocked");
            floats = HarmonyLib.AccessTools.Field(recordType, "_floats");
            vectors = HarmonyLib.AccessTools.Field(recordType, "_vec3s");
            rotations = HarmonyLib.AccessTools.Field(recordType, "_quats");
            integers = HarmonyLib.AccessTools.Field(recordType, "_ints");
            longs = HarmonyLib.AccessTools.Field(recordType, "_longs");
            texts = HarmonyLib.AccessTools.Field(recordType, "_strings");
            arrays = HarmonyLib.AccessTools.Field(recordType, "_bytes");
            // If any member is missing, this throws instead of patching a record that is only
            // partly resolved.
            if (copy is null || blocked is null || new System.Reflection.FieldInfo[] { floats, vectors, rotations, integers, longs, texts, arrays }.Any(field => field is null))
                throw new InvalidOperationException("EpicLoot's spirit animal record changed.");

            // Routes the record's Capture(Character) to the local Capture below.
            RemovedGameCalls.Replace(patches, HarmonyLib.AccessTools.Method(recordType, "Capture", new[] { typeof(Character) }),
                HarmonyLib.AccessTools.Method(typeof(SpiritRecordCapture), nameof(Capture)));
            IntegrationChanges.Defer(() => Applied = true, () => Applied = false);
        }

        static object Capture(Character character)
        {
            ZDO zdo = GameFields.CharacterView(character).GetZDO();
            // Passing true permits a non-public parameterless constructor.
            object record = Activator.CreateInstance(recordType, true);
            HarmonyLib.AccessTools.Field(recordType, "PrefabHash").SetValue(record, zdo.GetPrefab());
            HarmonyLib.AccessTools.Field(recordType, "PrefabName").SetValue(record, Utils.GetPrefabName(character.gameObject));
            // Level is clamped, so a reported 0 or a negative value is stored as 1.
            HarmonyLib.AccessTools.Field(recordType, "Level").SetValue(record, Math.Max(1, character.GetLevel()));
            HarmonyLib.AccessTools.Field(recordType, "NameToken").SetValue(record, character.m_name ?? "");
            HarmonyLib.AccessTools.Field(recordType, "TamedName").SetValue(record, zdo.GetString(ZDOVars.s_tamedName, ""));

            // The add-on's Blocked set is copied first, so adding session-only and animation keys
            // never changes the add-on's own set.
            HashSet<int> skipped = new HashSet<int>((HashSet<int>)blocked.Invoke(null, null));
            skipped.UnionWith(SessionOnly());
            ZSyncAnimation animation = character.GetComponent<ZSyncAnimation>();
            // Each animation hash is offset by 438569 before it is skipped, so hash 10 excludes
            // key 438579. Null hash arrays are ignored.
            if (animation != null)
                foreach (int[] hashes in new[] { BoolHashes(animation), FloatHashes(animation), IntHashes(animation) })
                    if (hashes is not null)
                        foreach (int hash in hashes)
                            skipped.Add(438569 + hash);

            // Empty structs that GetData fills by ref; their order must match the game's
            // signature.
            FastIterableKeyValues<int, float> values = default;
            FastIterableKeyValues<int, UnityEngine.Vector3> vectorValues = default;
            FastIterableKeyValues<int, UnityEngine.Quaternion> rotationValues = default;
            FastIterableKeyValues<int, int> integerValues = default;
            FastIterableKeyValues<int, long> longValues = default;
            FastIterableKeyValues<int, string> textValues = default;
            FastIterableKeyValues<int, byte[]> bytes = default;
            ZDOConnection connection = default;
            ZDOExtraData.GetData(zdo.m_uid, ref values, ref vectorValues,
                ref rotationValues, ref integerValues,
                ref longValues, ref textValues,
                ref bytes, ref connection);
            // Each typed table goes to the record field of the same value type, and every table is
            // filtered by the same skipped set.
            Copy(values, floats, record, skipped);
            Copy(vectorValues, vectors, record, skipped);
            Copy(rotationValues, rotations, record, skipped);
            Copy(integerValues, integers, record, skipped);
            Copy(longValues, longs, record, skipped);
            Copy(textValues, texts, record, skipped);
            Copy(bytes, arrays, record, skipped);
            return record;
        }

        /// <summary>
        /// Copies the entries by index into a List, then calls the record's static generic Copy
        /// with that list, the record's current field value and the skip set.
        /// </summary>
        static void Copy<T>(FastIterableKeyValues<int, T> values, System.Reflection.FieldInfo field, object record, HashSet<int> skipped)
        {
            List<KeyValuePair<int, T>> copied = new List<KeyValuePair<int, T>>(values.Count);
            for (int index = 0; index < values.Count; index++)
                copied.Add(values[index]);
            copy.MakeGenericMethod(typeof(T)).Invoke(null, new[] { copied, field.GetValue(record), skipped });
        }
    }

    /// <summary>
    /// Runs once ZNetScene.Awake has registered the prefabs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class SpiritSummonParts
    {
        static void Postfix(ZNetScene __instance)
        {
            // Only prefabs whose names end in "_spiritcaller" under an ordinal match are handled;
            // destroyed or null prefabs fail Unity's bool check and are skipped.
            foreach (UnityEngine.GameObject prefab in __instance.m_prefabs.Where(prefab => prefab && prefab.name.EndsWith("_spiritcaller", StringComparison.Ordinal)))
                foreach (LevelEffects levels in prefab.GetComponentsInChildren<LevelEffects>(true).Where(levels => levels.m_mainRender))
                {
                    // Every renderer under each level setup's enabled object gets every material
                    // slot set to the main renderer's material, and its slot count is kept, so a
                    // renderer with 3 slots gets 3 copies.
                    UnityEngine.Material material = levels.m_mainRender.sharedMaterial;
                    foreach (UnityEngine.Renderer renderer in levels.m_levelSetups.Where(setup => setup.m_enableObject).SelectMany(setup => setup.m_enableObject.GetComponentsInChildren<UnityEngine.Renderer>(true)))
                        renderer.sharedMaterials = Enumerable.Repeat(material, renderer.sharedMaterials.Length).ToArray();
                }
        }
    }

    internal static class StackLabels
    {
        /// <summary>
        /// Minimum label length, counting the slash, before a label is split.
        /// </summary>
        const int WrapLength = 9;

        internal static void Initialize(IntegrationPatches harmony)
        {
            HarmonyLib.HarmonyMethod transpiler = new HarmonyLib.HarmonyMethod(typeof(StackLabels), nameof(WrapFormatted));
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui)), transpiler: transpiler);

            // The second patch is made only when MultiUserChest is loaded; GetType with true
            // throws if the patch class is gone.
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo plugin))
                return;
            System.Reflection.MethodInfo showItem = HarmonyLib.AccessTools.Method(
                plugin.Instance.GetType().Assembly.GetType("MultiUserChest.Patches.InventoryGuiPatch", true)!, "ShowItem")!;
            if (showItem is null)
                throw new InvalidOperationException("MultiUserChest's pending-change labels moved.");
            harmony.Patch(showItem, transpiler: transpiler);
        }

        /// <summary>
        /// Inserts a newline after the first slash. "1234/5000" (9 chars) becomes "1234/\n5000",
        /// while "12/50" and labels without a slash come back unchanged.
        /// </summary>
        static string Wrap(string label)
        {
            int slash = label.IndexOf('/');
            return label.Length >= WrapLength && slash >= 0 ? label.Insert(slash + 1, "\n") : label;
        }

        /// <summary>
        /// Finds the first ldstr "{0}/{1}", then the first string.Format(string, object, object)
        /// call from that point on. It inserts a Wrap call right after the Format call, so the
        /// formatted label passes through Wrap before it is used. Only the first occurrence is
        /// changed, and a missing match throws.
        /// </summary>
        static IEnumerable<HarmonyLib.CodeInstruction> WrapFormatted(IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            System.Reflection.MethodInfo format = HarmonyLib.AccessTools.Method(typeof(string), nameof(string.Format), new[] { typeof(string), typeof(object), typeof(object) });
            List<HarmonyLib.CodeInstruction> code = instructions.ToList();
            int dual = code.FindIndex(code => code.opcode == System.Reflection.Emit.OpCodes.Ldstr && code.operand as string == "{0}/{1}");
            int please = dual < 0 ? -1 : code.FindIndex(dual, code => code.Calls(format));
            if (please < 0)
                throw new InvalidOperationException(original.DeclaringType.Name + "." + original.Name + " no longer formats a stack label.");
            code.Insert(please + 1, HarmonyLib.CodeInstruction.Call(typeof(StackLabels), nameof(Wrap)));
            return code;
        }
    }
}
