// Stand-in for the game (assembly_valheim): something the player can use.
public interface Interactable
{
}
