// Stand-in for the game (assembly_valheim): a harpoon pull.
using UnityEngine;

public class SE_Harpooned : StatusEffect
{
    public override void Setup(Character character)
    {
        base.Setup(character);
    }
}
