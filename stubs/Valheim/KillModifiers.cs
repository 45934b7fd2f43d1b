// Stand-in for the game (assembly_valheim): the conditions of a kill, as flags.
using System;

[Flags]
public enum KillModifiers
{
    None = 0
}
