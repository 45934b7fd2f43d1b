// Stand-in for the game (assembly_valheim): an achievement.
public class Achievement
{
    public string m_id = "";
    public string m_name = "";
    public string m_description = "";
}
