// Stand-in for the game (assembly_valheim): the difficulty a statistic is read for.
public enum DifficultyRequirement
{
}
