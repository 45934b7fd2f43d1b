// Stand-in for the game (assembly_valheim): what went wrong with saving in this session.
using System;

[Flags]
public enum SaveSystemSessionFlags
{
    None = 0,
    BackupsUnavailable = 1
}
