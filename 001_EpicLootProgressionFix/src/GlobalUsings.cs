/*
 * The enchanting table files name the types of these namespaces without usings of their own. System
 * itself is not imported, so Object and Random stay Unity's wherever a file imports UnityEngine.
 * Several files name EpicLoot's namespaces MagicItemEffects, Crafting, LegendarySystem and
 * ShardStones bare.
 */
global using System.Collections.Generic;
global using System.Runtime.CompilerServices;
global using System.Text.RegularExpressions;
global using BepInEx.Logging;
global using EpicLoot;
global using EpicLoot_UnityLib;
global using HarmonyLib;
global using TMPro;
global using UnityEngine;
global using UnityEngine.UI;
global using Enum = System.Enum;
global using StringComparison = System.StringComparison;
global using Crafting = EpicLoot.Crafting;
global using LegendarySystem = EpicLoot.LegendarySystem;
global using MagicItemEffects = EpicLoot.MagicItemEffects;
global using ShardStones = EpicLoot.ShardStones;
