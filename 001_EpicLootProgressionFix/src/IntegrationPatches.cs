/*
 * Gathers Harmony patch and unpatch requests so that a group of integration patches is installed
 * completely or not at all. In queued mode, Patch, Unpatch and AddClass only record Edit entries.
 * Apply then snapshots each target's current patch lists, builds the merged method in memory to
 * prove it compiles, makes the real Harmony calls and runs the Changes actions. Rollback writes
 * the snapshots back and runs the Undo actions in reverse. An instance converted implicitly from a
 * Harmony skips the queue and patches at once, so code that takes this type can also be given a
 * plain Harmony.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using MonoMod.Cil;
using MonoMod.Utils;

namespace EpicLootProgressionFix;

/// <summary>
/// Transactional integration patches. Every original target is snapshotted
/// before any change, and registered undo actions restore integration state.
/// Startup aborts if any patch, action, or rollback operation fails.
/// </summary>
internal sealed class IntegrationPatches
{
    private readonly Harmony harmony;
    /// <summary>
    /// True only for instances made from a Harmony by the implicit conversion; Patch and Unpatch
    /// then act at once and nothing reaches edits.
    /// </summary>
    private readonly bool immediate;
    /// <summary>
    /// Set by Apply before the real patching starts, so Rollback restores snapshots even after a
    /// partial install; it stays false when there were no edits.
    /// </summary>
    private bool installed;
    private readonly List<Edit> edits = [];
    /// <summary>
    /// Keyed by target, so a second Apply that touches a target already recorded throws from
    /// Dictionary.Add.
    /// </summary>
    private readonly Dictionary<MethodBase, PatchInfo> previous = [];

    /// <summary>
    /// Run by Apply in list order, after every patch is in place.
    /// </summary>
    internal readonly List<Action> Changes = [];
    /// <summary>
    /// Run by Rollback in reverse order of registration; a failure is collected and does not stop
    /// the remaining actions.
    /// </summary>
    internal readonly List<Action> Undo = [];
    internal readonly List<Action> Cleanup = [];

    internal IntegrationPatches(string id) => harmony = new Harmony(id);
    private IntegrationPatches(Harmony instance)
    {
        harmony = instance;
        immediate = true;
    }
    public static implicit operator IntegrationPatches(Harmony instance) => new(instance);

    internal string Id => harmony.Id;

    internal void Patch(MethodBase original,
        HarmonyMethod prefix = null, HarmonyMethod postfix = null,
        HarmonyMethod transpiler = null, HarmonyMethod finalizer = null,
        HarmonyMethod ilmanipulator = null)
    {
        // These checks run in both modes, so a missing target or handler fails as soon as it is
        // requested, before Apply touches anything.
        if (original == null)
            throw new MissingMethodException("Integration patch target was not found.");
        foreach (var method in new[] { prefix, postfix, transpiler, finalizer, ilmanipulator })
            if (method != null && method.method == null)
                throw new MissingMethodException("Integration patch handler was not found.");

        if (immediate)
            harmony.Patch(original, prefix, postfix, transpiler, finalizer, ilmanipulator);
        else
            edits.Add(new Edit {
                Original = original, Prefix = prefix, Postfix = postfix,
                Transpiler = transpiler, Finalizer = finalizer,
                ILManipulator = ilmanipulator
            });
    }

    internal void Unpatch(MethodBase original, MethodInfo patch)
    {
        if (original == null || patch == null)
            throw new MissingMethodException(
                "Integration patch removal target was not found.");

        if (immediate)
            harmony.Unpatch(original, patch);
        else
            edits.Add(new Edit { Original = original, Remove = patch });
    }

    // Collects a patch class's targets and handlers with Harmony's class
    // processor, then applies every result through this transaction rather
    // than Harmony's immediate ClassProcessor.
    internal void AddClass(Type type)
    {
        // A declared parameterless Prepare that returns false skips the whole class; only that
        // overload is looked up.
        var prepare = AccessTools.DeclaredMethod(type, "Prepare", Type.EmptyTypes);
        if (prepare != null && !(bool)prepare.Invoke(null, null)) return;

        var parent = harmony.CreateClassProcessor(type);
        // GetBulkMethods and patchMethods are private to Harmony's PatchClassProcessor and are
        // read by reflection.
        var bulk = (List<MethodBase>)AccessTools.Method(
                typeof(PatchClassProcessor), "GetBulkMethods"
            ).Invoke(parent, null);
        var patches = (IEnumerable)AccessTools.Field(
                typeof(PatchClassProcessor), "patchMethods"
            ).GetValue(parent);

        // A class that declares its own target method lookup but yields no target raises an error
        // and is not silently skipped.
        if (bulk.Count == 0 &&
            (AccessTools.DeclaredMethod(type, "TargetMethods") != null ||
             AccessTools.DeclaredMethod(type, "TargetMethod") != null))
            throw new MissingMethodException(type.FullName + " found no method to patch.");

        var getOriginal = AccessTools.Method(
            typeof(Harmony).Assembly.GetType("HarmonyLib.PatchTools", true),
            "GetOriginalMethod");

        foreach (var item in patches)
        {
            var info = (HarmonyMethod)AccessTools.Field(
                item.GetType(), "info").GetValue(item);
            var kind = (HarmonyPatchType)AccessTools.Field(
                item.GetType(), "type").GetValue(item);
            // Without bulk targets, each handler's own attribute info names its original, which
            // Harmony's internal PatchTools.GetOriginalMethod resolves.
            var originals = bulk.Count > 0
                ? bulk
                : [(MethodBase)getOriginal.Invoke(null, [info])];

            foreach (var original in originals)
            {
                // Each handler is queued against every target, in its own slot of Patch's
                // parameter list.
                switch (kind)
                {
                    case HarmonyPatchType.Prefix: Patch(original, info); break;
                    case HarmonyPatchType.Postfix: Patch(original, null, info); break;
                    case HarmonyPatchType.Transpiler: Patch(original, null, null, info); break;
                    case HarmonyPatchType.Finalizer: Patch(original, null, null, null, info); break;
                    default:
                        throw new NotSupportedException(
                            "Unsupported optional integration patch kind: " +
                            kind.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Arrays are copied so later changes to the merged info never alter the snapshot; a target
    /// with no patches yet is snapshotted as empty lists.
    /// </summary>
    private static PatchInfo Copy(PatchInfo source) => source == null
        ? new PatchInfo()
        : new PatchInfo {
            prefixes = source.prefixes.ToArray(),
            postfixes = source.postfixes.ToArray(),
            transpilers = source.transpilers.ToArray(),
            finalizers = source.finalizers.ToArray(),
            ilmanipulators = source.ilmanipulators.ToArray()
        };

    /// <summary>
    /// The new patch takes the next index and this instance's owner id: with two existing prefixes,
    /// for example, it gets index 2.
    /// </summary>
    private Patch[] Append(Patch[] current, HarmonyMethod method) =>
        method == null ? current : [..current, new Patch(method, current.Length, Id)];

    internal void Apply()
    {
        // Distinct keeps one entry per target even when several edits name it.
        var targets = edits.Select(edit => edit.Original).Distinct().ToArray();
        // Snapshot and test-build every target before mutating any of them.
        for (var index = 0; index < targets.Length; index++)
        {
            var target = targets[index];
            var snapshot = Copy(PatchManager.GetPatchInfo(target));
            previous.Add(target, snapshot);
            var merged = Copy(snapshot);

            // Edits merge in the order they were queued, so a removal affects only patches present
            // at that point, including ones added by earlier edits.
            foreach (var edit in edits.Where(edit => edit.Original == target))
            {
                if (edit.Remove != null)
                {
                    merged.prefixes = merged.prefixes
                        .Where(patch => patch.PatchMethod != edit.Remove).ToArray();
                    merged.postfixes = merged.postfixes
                        .Where(patch => patch.PatchMethod != edit.Remove).ToArray();
                    merged.transpilers = merged.transpilers
                        .Where(patch => patch.PatchMethod != edit.Remove).ToArray();
                    merged.finalizers = merged.finalizers
                        .Where(patch => patch.PatchMethod != edit.Remove).ToArray();
                    merged.ilmanipulators = merged.ilmanipulators
                        .Where(patch => patch.PatchMethod != edit.Remove).ToArray();
                    continue;
                }
                merged.prefixes = Append(merged.prefixes, edit.Prefix);
                merged.postfixes = Append(merged.postfixes, edit.Postfix);
                merged.transpilers = Append(merged.transpilers, edit.Transpiler);
                merged.finalizers = Append(merged.finalizers, edit.Finalizer);
                merged.ilmanipulators = Append(merged.ilmanipulators, edit.ILManipulator);
            }

            using var definition = new DynamicMethodDefinition(target);
            using var context = new ILContext(definition.Definition);
            // Build the merged method once so a failure surfaces before any patching.
            HarmonyManipulator.Manipulate(target, merged, context);
            definition.Generate();
        }

        installed = edits.Count > 0;
        // Patch the real targets only after every merged method has been
        // generated successfully.
        foreach (var edit in edits)
            if (edit.Remove != null)
                harmony.Unpatch(edit.Original, edit.Remove);
            else
                harmony.Patch(edit.Original, edit.Prefix, edit.Postfix,
                    edit.Transpiler, edit.Finalizer, edit.ILManipulator);
        // An exception from one change stops the rest and leaves the patches installed for
        // Rollback to undo.
        foreach (var change in Changes)
            change();
    }

    internal void Rollback()
    {
        var failures = new List<Exception>();
        // Targets are restored in reverse of their snapshot order; with installed false nothing
        // was patched, so only the Undo actions run.
        foreach (var kvp in installed ? previous.Reverse() : [])
            try
            {
                // Restore the recorded patch lists and rebuild the method from them.
                var restore = PatchManager.ToPatchInfo(kvp.Key);
                restore.prefixes = kvp.Value.prefixes;
                restore.postfixes = kvp.Value.postfixes;
                restore.transpilers = kvp.Value.transpilers;
                restore.finalizers = kvp.Value.finalizers;
                restore.ilmanipulators = kvp.Value.ilmanipulators;
                // With no handlers to add, this call makes Harmony regenerate the target from its
                // stored patch info.
                harmony.Patch(kvp.Key, null, null);
            }
            catch (Exception problem)
            {
                failures.Add(problem);
            }
        foreach (var action in Undo.AsEnumerable().Reverse())
            try { action(); }
            catch (Exception problem) { failures.Add(problem); }

        // Every step is attempted first, and all failures are then reported together.
        if (failures.Count != 0)
            throw new AggregateException(
                "An integration could not restore its original state; " +
                "startup cannot safely continue.",
                failures);
    }

    /// <summary>
    /// One queued request: when Remove is set the handler is unpatched; otherwise the non-null
    /// handler slots are added.
    /// </summary>
    private sealed class Edit
    {
        internal MethodBase Original;
        internal HarmonyMethod Prefix;
        internal HarmonyMethod Postfix;
        internal HarmonyMethod Transpiler;
        internal HarmonyMethod Finalizer;
        internal HarmonyMethod ILManipulator;
        internal MethodInfo Remove;
    }
}
