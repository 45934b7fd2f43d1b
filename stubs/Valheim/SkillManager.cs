// Stand-in for the game (assembly_valheim): the skill manager that other plug-ins embed.
public class SkillManager
{
}
