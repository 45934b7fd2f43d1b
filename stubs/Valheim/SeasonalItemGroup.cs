// Stand-in for the game (assembly_valheim): the pieces and recipes of a festival.
using System.Collections.Generic;
using UnityEngine;

public class SeasonalItemGroup : ScriptableObject
{
    public List<GameObject> Pieces = new();
    public List<Recipe> Recipes = new();
}
