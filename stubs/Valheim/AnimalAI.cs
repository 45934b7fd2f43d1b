// Stand-in for the game (assembly_valheim): an animal's AI.
public class AnimalAI : BaseAI
{
    public override bool UpdateAI(float dt)
    {
        return base.UpdateAI(dt);
    }
}
