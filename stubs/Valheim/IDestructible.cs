// Stand-in for the game (assembly_valheim): something that takes damage.
public interface IDestructible
{
    DestructibleType GetDestructibleType();

    void Damage(HitData hit);
}
