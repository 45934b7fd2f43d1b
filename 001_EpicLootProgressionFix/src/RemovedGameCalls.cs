/*
 * Redirects calls to a removed member in compiled code. Calls reads an assembly from disk with
 * Mono.Cecil and checks whether one named method still references a matching member. Replace finds
 * every method body in the broken member's own assembly that references it, records the
 * replacement in the shared map, and patches each caller with CallReplacement. The map entry must
 * exist before patching, because the transpiler reads it while Harmony rewrites each caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;

namespace EpicLootProgressionFix;

/// Replaces an executable member its declaring ruleset removed from the game.
internal static class RemovedGameCalls
{
    /// <summary>
    /// Keyed by the broken method. Entries are never removed, so a second Replace for the same
    /// member overwrites its target.
    /// </summary>
    private static readonly Dictionary<MethodBase, MethodInfo> Replacements = new();

    /// Returns whether an assembly-owned method still invokes a member.
    internal static bool Calls(Assembly assembly, string type, string method, Func<MethodReference, bool> call)
    {
        using AssemblyDefinition definition = AssemblyDefinition.ReadAssembly(assembly.Location);
        TypeDefinition declaring = definition.MainModule.GetType(type);
        Mono.Cecil.Cil.MethodBody body = declaring?.Methods.FirstOrDefault(candidate =>
            candidate.Name == method && candidate.HasBody)?.Body;
        // False when the type or a method with a body is missing. Only the first overload with
        // that name and a body is inspected.
        return body != null && body.Instructions.Any(instruction =>
            instruction.Operand is MethodReference target && call(target));
    }

    /// Retargets every assembly body that invokes a removed overload.
    internal static int Replace(IntegrationPatches patches, MethodInfo broken, MethodInfo replacement)
    {
        Module assembly = broken.Module;
        List<MethodBase> callers = [];
        using AssemblyDefinition assemblyDefinition = AssemblyDefinition.ReadAssembly(broken.DeclaringType.Assembly.Location);
        foreach (TypeDefinition type in assemblyDefinition.MainModule.GetTypes())
        foreach (MethodDefinition method in type.Methods)
            if (method.HasBody && method.Body.Instructions.Any(instruction =>
                    instruction.Operand is MethodReference target && target.MetadataToken.ToInt32() == broken.MetadataToken))
                callers.Add(assembly.ResolveMethod(method.MetadataToken.ToInt32()));
        if (callers.Count == 0)
            throw new MissingMethodException(broken.DeclaringType.Name + "." + broken.Name + " has no callers to repair.");
        Replacements[broken] = replacement;
        foreach (MethodBase caller in callers)
            patches.Patch(caller, transpiler: new HarmonyMethod(typeof(RemovedGameCalls), nameof(CallReplacement)));
        return callers.Count;
    }

    private static IEnumerable<CodeInstruction> CallReplacement(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        List<CodeInstruction> retargeted = [];
        int calls = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            retargeted.Add(instruction);
            if (instruction.operand is MethodInfo call && Replacements.TryGetValue(call, out MethodInfo replacement))
            {
                // The original arguments stay on the stack for a static call, so for an instance
                // call the replacement must take the instance as its first parameter.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                // The cast goes after the call, so the rest of the caller still gets the removed
                // member's return type.
                if (replacement.ReturnType != call.ReturnType)
                    retargeted.Add(new CodeInstruction(OpCodes.Castclass, call.ReturnType));
                calls++;
            }
        }
        // Throwing makes Harmony's patch of this caller fail rather than leave the caller
        // unchanged.
        if (calls == 0)
            throw new InvalidOperationException(__originalMethod.DeclaringType.Name + "." + __originalMethod.Name + " no longer calls the method it repairs.");
        return retargeted;
    }
}
