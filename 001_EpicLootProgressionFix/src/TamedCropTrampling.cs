/*
 * Patches the game through Harmony in three independent ways. It cancels hits from a tamed
 * creature's run-damage area on crops. It copies the planter's creator id onto whatever a plant
 * grows into, unless that is a tree. It rewrites the AI's reads of sight and alert range so tamed
 * animals use fixed values. The crop check reads the creator id that the growth patch writes, so
 * grown crops stay protected.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix
{
// A tamed animal's run-damage Aoe must not trample planted or cultivated crops.
[HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
internal static class TamedCropTrampling
{
  /// <summary>
  /// Remembers which ObjectDB the cultivator names were read from; when the instance changes, the
  /// name set is rebuilt.
  /// </summary>
  private static ObjectDB cultivatorSource;

  /// <summary>
  /// Returning false skips the original OnHit and reports no hit through __result; every other case
  /// runs the original hit unchanged.
  /// </summary>
  private static bool Prefix(Aoe __instance, Collider collider, ref bool __result)
  {
    Character owner = GameFields.AoeOwner(__instance);
    if (!owner || !owner.IsTamed()) return true;
    MovementDamage movement = owner.GetComponent<MovementDamage>();
    // Only the Aoe object that is this creature's run damage is filtered, so its other attacks
    // still hit crops.
    if (!movement ||
        movement.m_runDamageObject != __instance.gameObject ||
        !Protected(Projectile.FindHitObject(collider))) return true;
    __result = false;
    return false;
  }

  /// <summary>
  /// A target counts as a crop when it is a plant, a pickable or a cultivator-placed piece, and it
  /// is neither a tree nor grows into one. It must also have a creator, or be a harvestable
  /// pickable on cultivated ground.
  /// </summary>
  internal static bool Protected(GameObject target)
  {
    if (!target) return false;
    IDestructible destructible = target.GetComponent<IDestructible>();
    if (destructible != null &&
        (destructible.GetDestructibleType() & DestructibleType.Tree) != 0)
      return false;
    Plant plant = target.GetComponent<Plant>();
    Pickable pickable = target.GetComponent<Pickable>();
    Piece piece = target.GetComponent<Piece>();
    if (!plant && !pickable && (!piece || !CultivatorPlant(target))) return false;
    if (plant)
      foreach (GameObject grown in plant.m_grownPrefabs)
        if (grown.GetComponent<TreeBase>()) return false;

    ZNetView view = target.GetComponent<ZNetView>();
    // Pieces report their creator directly; other objects read it from their ZDO, which
    // GrownPlantCreator fills for grown plants. Without a valid view the creator is 0.
    long creator = piece
      ? piece.GetCreator()
      : view && view.IsValid()
        ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L)
        : 0L;
    // Example: a pickable with creator 0 is protected only if it is harvestable and stands on
    // cultivated terrain.
    if (creator == 0L)
    {
      if (!pickable || !pickable.m_harvestable) return false;
      Heightmap heightmap = Heightmap.FindHeightmap(target.transform.position);
      if (!heightmap || !heightmap.IsCultivated(target.transform.position)) return false;
    }
    return true;
  }

  private static bool CultivatorPlant(GameObject target)
  {
    // Comparing against the current instance also triggers a rebuild when ObjectDB becomes null,
    // which leaves the set empty so nothing matches.
    if (cultivatorSource != ObjectDB.instance)
    {
      cultivatorSource = ObjectDB.instance;
      CultivatorPieces.Clear();
      GameObject cultivator = cultivatorSource
        ? cultivatorSource.GetItemPrefab("Cultivator")
        : null;
      ItemDrop item = cultivator ? cultivator.GetComponent<ItemDrop>() : null;
      PieceTable pieces = item ? item.m_itemData.m_shared.m_buildPieces : null;
      if (pieces)
        foreach (GameObject piece in pieces.m_pieces)
          if (piece) CultivatorPieces.Add(piece.name);
    }
    // Compares by prefab name rather than instance name, so placed instances match the names in
    // the cultivator's piece table.
    return CultivatorPieces.Contains(Utils.GetPrefabName(target));
  }

  private static readonly HashSet<string> CultivatorPieces = new HashSet<string>();
}

// Carry the planter's creator id over to the grown plant, except for trees.
[HarmonyPatch(typeof(Plant), nameof(Plant.Grow))]
internal static class GrownPlantCreator
{
  /// <summary>
  /// The creator is captured before Grow runs, because the planted object is the one carrying the
  /// Piece; a value of 0 means no creator and makes the Postfix do nothing.
  /// </summary>
  private static void Prefix(Plant __instance, out long __state)
  {
    Piece piece = __instance.GetComponent<Piece>();
    __state = piece ? piece.GetCreator() : 0L;
  }

  private static void Postfix(GameObject __result, long __state)
  {
    if (!__result || __state == 0L ||
        __result.GetComponent<TreeBase>()) return;
    ZNetView view = __result.GetComponent<ZNetView>();
    if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, __state);
  }
}

// Tamed animals, other than friendly skeletons and bats, get fixed sight and
// alert ranges; followers keep their own alert range. This patches the readers
// of BaseAI.m_viewRange and MonsterAI.m_alertRange.
[HarmonyPatch]
internal static class TamedDetectionRanges
{
  /// <summary>
  /// Compared against the ZDO's prefab hash rather than any name on the instance.
  /// </summary>
  private static readonly int FriendlySkeleton = "Skeleton_Friendly".GetStableHashCode();

  private static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.CanSenseTarget),
      new[] { typeof(Character), typeof(bool) });
    yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.CanSeeTarget),
      new[] { typeof(Character) });
    yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.CanSeeTarget),
      new[] { typeof(StaticTarget) });
    yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.FindClosestStaticPriorityTarget));
    yield return AccessTools.Method(typeof(BaseAI), nameof(BaseAI.InStealthRange));
    yield return AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget));
    yield return AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.UpdateAI));
    yield return AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack));
  }

  /// <summary>
  /// Requires a tamed character that also has a Tameable, excluding bats and friendly skeletons. A
  /// missing view or ZDO yields null, which never equals the hash, so such an animal still counts.
  /// </summary>
  private static bool TamedAnimal(BaseAI animal)
  {
    Character character = GameFields.AiCharacter(animal);
    return character &&
      character.IsTamed() &&
      GameFields.AiTameable(animal) &&
      !SummonedBats.IsBat(character) &&
      GameFields.CharacterView(character)?.GetZDO()?.GetPrefab() !=
        FriendlySkeleton;
  }

  /// <summary>
  /// Example: a tamed wolf sees 50 units, while an untamed one keeps its own m_viewRange.
  /// </summary>
  private static float Sight(BaseAI animal) =>
    TamedAnimal(animal) ? 50f : animal.m_viewRange;

  /// <summary>
  /// Example: a tamed wolf gets 30, while a follower or an untamed monster keeps its own
  /// m_alertRange.
  /// </summary>
  private static float Alert(MonsterAI animal) =>
    SummonOwnership.IsFollower(GameFields.AiCharacter(animal)) || !TamedAnimal(animal)
      ? animal.m_alertRange
      : 30f;

  /// <summary>
  /// Each method's loads of m_viewRange and m_alertRange are passed to CallInstead with Sight or
  /// Alert, a per-method count and a message naming the method. An unlisted method name throws, so
  /// every target in TargetMethods needs a case here.
  /// </summary>
  private static IEnumerable<CodeInstruction> Transpiler(
    IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
  {
    FieldInfo view = AccessTools.Field(typeof(BaseAI), nameof(BaseAI.m_viewRange));
    FieldInfo alert = AccessTools.Field(typeof(MonsterAI), nameof(MonsterAI.m_alertRange));
    int views;
    int alerts = 0;
    switch (__originalMethod.Name)
    {
      case "CanSenseTarget":
      case "InStealthRange":
      case "SelectBestAttack":
        views = 1;
        break;
      case "CanSeeTarget":
        // The two CanSeeTarget overloads differ: the Character overload gets 1, the StaticTarget
        // overload gets 2.
        views = __originalMethod.GetParameters()[0].ParameterType == typeof(Character) ? 1 : 2;
        break;
      case "FindClosestStaticPriorityTarget":
        views = 2;
        break;
      case "UpdateTarget":
        views = 0;
        alerts = 2;
        break;
      case "UpdateAI":
        views = 2;
        alerts = 2;
        break;
      default:
        throw new System.InvalidOperationException("Unknown animal range reader: " + __originalMethod.Name);
    }
    return instructions
      .CallInstead(
        instruction => instruction.LoadsField(view),
        AccessTools.Method(typeof(TamedDetectionRanges), nameof(Sight)),
        views,
        "Animal sight range reads changed: " + __originalMethod.Name)
      .CallInstead(
        instruction => instruction.LoadsField(alert),
        AccessTools.Method(typeof(TamedDetectionRanges), nameof(Alert)),
        alerts,
        "Animal alert range reads changed: " + __originalMethod.Name);
  }
}
}
