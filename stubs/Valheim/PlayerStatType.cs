// Stand-in for the game (assembly_valheim): the kinds of player statistics.
public enum PlayerStatType
{
    Deaths,
    Upgrades,
    SapHarvested,
    ArmorStandUses
}
