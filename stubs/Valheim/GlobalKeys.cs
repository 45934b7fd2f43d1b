// Stand-in for the game (assembly_valheim): world modifier keys.
public enum GlobalKeys
{
    NoCraftCost,
    NoBossPortals,
    PassiveMobs,
    NoPseudoDrops = 36
}
