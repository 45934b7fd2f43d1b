/*
 * Declares two attributes local to this assembly: an empty marker attribute, and a module-only
 * attribute that keeps its constructor's integer in Version.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int value)
        {
            Version = value;
        }
    }
}
