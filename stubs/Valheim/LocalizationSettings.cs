// Stand-in for the game (assembly_valheim): the list of localization files.
using System.Collections.Generic;
using UnityEngine;

public class LocalizationSettings : ScriptableObject
{
    public List<TextAsset> Localizations = new List<TextAsset>();
}
