// Stand-in for the game (assembly_valheim): optimized IL, but no JIT optimization or inlining.
using System.Diagnostics;

[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
