// Stand-in for HarmonyX (BepInEx's Harmony): the members it adds to Harmony, done through Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MonoMod.Cil;

namespace HarmonyLib.Public.Patching
{
    public static class PatchManager
    {
        // Patch infos handed out by ToPatchInfo; Harmony stores each method's info serialized, so a
        // change made to one takes effect when Harmony next patches that method (see Flush).
        private static readonly Dictionary<MethodBase, PatchInfo> live = new Dictionary<MethodBase, PatchInfo>();
        private static readonly MethodInfo storedInfo = AccessTools.Method("HarmonyLib.HarmonySharedState:GetPatchInfo");
        private static readonly FieldInfo state = AccessTools.Field(AccessTools.TypeByName("HarmonyLib.HarmonySharedState"), "state");
        private static readonly MethodInfo serialize = AccessTools.Method("HarmonyLib.PatchInfoSerialization:Serialize");

        static PatchManager()
        {
            new Harmony("BepInEx.PatchManager").Patch(AccessTools.Method(typeof(PatchProcessor), nameof(PatchProcessor.Patch)),
                new HarmonyMethod(typeof(PatchManager), nameof(Flush)));
        }

        public static PatchInfo GetPatchInfo(MethodBase methodBase)
        {
            lock (live)
                if (live.TryGetValue(methodBase, out var info))
                    return info;
            return (PatchInfo)storedInfo.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { methodBase }, null);
        }

        public static PatchInfo ToPatchInfo(MethodBase methodBase)
        {
            lock (live)
            {
                if (!live.TryGetValue(methodBase, out var info))
                    live[methodBase] = info = GetPatchInfo(methodBase) ?? new PatchInfo();
                return info;
            }
        }

        // Runs before Harmony reads a method's stored info to patch it.
        private static void Flush(MethodBase ___original)
        {
            PatchInfo info;
            lock (live)
                if (!live.Remove(___original, out info))
                    return;
            var stored = (Dictionary<MethodBase, byte[]>)state.GetValue(null);
            var bytes = (byte[])serialize.Invoke(null, new object[] { info });
            lock (stored)
                stored[___original] = bytes;
        }
    }

    public static class HarmonyManipulator
    {
        public static void Manipulate(MethodBase original, PatchInfo patchInfo, ILContext ctx)
        {
            // HarmonyX runs a patch's IL manipulators on the context; this stub throws
            // NotSupportedException whenever any are set.
            if (patchInfo.ilmanipulators.Length > 0)
                throw new NotSupportedException("IL manipulators are not supported: " + original.FullDescription());
            // HarmonyX writes the patches into the context's IL here; this stub only attaches the
            // patch info to the method definition, which Generate later builds from.
            ctx.Method.PatchInfo = patchInfo;
        }
    }
}

namespace HarmonyLib
{
    // Members that HarmonyX adds to Harmony and its PatchInfo.
    public static class HarmonyXExtensions
    {
        private static readonly ConditionalWeakTable<PatchInfo, Patch[]> manipulators = new ConditionalWeakTable<PatchInfo, Patch[]>();

        extension(PatchInfo info)
        {
            public Patch[] ilmanipulators
            {
                get => manipulators.TryGetValue(info, out var patches) ? patches : new Patch[0];
                set => manipulators.AddOrUpdate(info, value);
            }
        }

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            // HarmonyX applies an IL manipulator passed here; this stub throws
            // NotSupportedException instead.
            if (ilmanipulator != null)
                throw new NotSupportedException("IL manipulators are not supported: " + original.FullDescription());
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace MonoMod.Cil
{
    public class ILContext : IDisposable
    {
        /// <summary>
        /// In MonoMod, Method is a Mono.Cecil method definition whose IL the context edits; this
        /// stub holds a DynamicMethodDefinition and exposes no IL.
        /// </summary>
        public MonoMod.Utils.DynamicMethodDefinition Method { get; private set; }

        public ILContext(MonoMod.Utils.DynamicMethodDefinition method)
        {
            Method = method;
        }

        public void Dispose() => Method = null;
    }
}

namespace MonoMod.Utils
{
    public class DynamicMethodDefinition : IDisposable
    {
        private static readonly MethodInfo sorted = AccessTools.Method("HarmonyLib.PatchFunctions:GetSortedPatchMethods");
        private static readonly MethodInfo infixes = AccessTools.Method("HarmonyLib.PatchFunctions:GetInfixes");
        private static readonly ConstructorInfo config = AccessTools.GetDeclaredConstructors(AccessTools.TypeByName("HarmonyLib.MethodCreatorConfig"))[0];
        private static readonly ConstructorInfo creator = AccessTools.GetDeclaredConstructors(AccessTools.TypeByName("HarmonyLib.MethodCreator"))[0];
        private static readonly MethodInfo replacement = AccessTools.Method("HarmonyLib.MethodCreator:CreateReplacement");
        private static readonly MethodInfo descriptor = AccessTools.Method(typeof(DynamicMethod), "GetMethodDescriptor");

        public MethodBase OriginalMethod { get; private set; }
        /// <summary>
        /// MonoMod returns the Mono.Cecil definition of the method's IL here; this stub returns the
        /// object itself.
        /// </summary>
        public DynamicMethodDefinition Definition => this;
        // The patch lists that ILContext manipulation applied; Generate builds the method with them.
        internal PatchInfo PatchInfo { get; set; }

        public DynamicMethodDefinition(MethodBase method)
        {
            OriginalMethod = method ?? throw new ArgumentNullException(nameof(method));
        }

        // Builds the method as Harmony would install it, without installing it.
        public MethodInfo Generate()
        {
            var info = PatchInfo ?? new PatchInfo();
            object Sorted(Patch[] patches) => Call(sorted, null, new object[] { OriginalMethod, patches, Harmony.DEBUG });
            object Infixes(Patch[] patches) => Call(infixes, null, new object[] { patches });
            var settings = config.Invoke(BindingFlags.DoNotWrapExceptions, null, new[]
            {
                OriginalMethod, null, Sorted(info.prefixes), Sorted(info.postfixes), Sorted(info.transpilers), Sorted(info.finalizers),
                Infixes(info.innerprefixes), Infixes(info.innerpostfixes), Harmony.DEBUG
            }, null);
            var built = ((MethodInfo, Dictionary<int, CodeInstruction>))Call(replacement,
                creator.Invoke(BindingFlags.DoNotWrapExceptions, null, new[] { settings }, null), new object[0]);
            var method = built.Item1 ?? throw new MissingMethodException("Cannot create replacement for " + OriginalMethod.FullDescription());
            // JIT-compiles it, so that invalid IL fails here.
            RuntimeHelpers.PrepareMethod(method is DynamicMethod dynamic
                ? (RuntimeMethodHandle)Call(descriptor, dynamic, new object[0])
                : method.MethodHandle);
            return method;
        }

        private static object Call(MethodInfo method, object instance, object[] args) =>
            method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);

        public void Dispose()
        {
            OriginalMethod = null;
            PatchInfo = null;
        }
    }
}
