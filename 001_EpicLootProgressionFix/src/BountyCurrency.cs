/*
 * Pays coins and bronze and gold bounty tokens, scaled by biome, when a bounty's main target or a
 * nemesis miniboss dies. A prefix on CharacterDrop.OnDeath runs on the creature's ZDO owner. It
 * takes the biome from the bounty data or from the spawn point, and marks the ZDO paid before
 * dropping, so the reward is given once.
 */
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
internal static class BountyCurrency
{
    private static readonly int PaidKey = "valheim.epiclootprogressionfix.bounty-currency-paid".GetStableHashCode();

    // Biome, coins, then bronze and gold tokens.
    internal static (int Coins, int BronzeTokens, int GoldTokens) Amounts(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.Meadows => (18, 1, 0),        Heightmap.Biome.BlackForest => (35, 2, 0),
        Heightmap.Biome.Swamp => (70, 2, 1),          Heightmap.Biome.Mountain => (120, 3, 1),
        Heightmap.Biome.Plains => (175, 3, 2),        Heightmap.Biome.Ocean => (175, 3, 2),
        Heightmap.Biome.Mistlands => (280, 4, 2),
        Heightmap.Biome.AshLands => (385, 4, 3),
        Heightmap.Biome.DeepNorth => (490, 5, 4),
        _ => (0, 0, 0)
    };

    private static void Prefix(CharacterDrop __instance)
    {
        var creature = __instance.GetComponent<Character>();
        if (!creature || creature.IsPlayer() || creature.IsTamed() || !creature.IsDead())
            return;
        var view = creature.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || !view.IsOwner())
            return;
        ZDO zdo = view.GetZDO();
        // The paid flag lives on the ZDO, so a repeated death call or a later owner sees it.
        if (zdo.GetBool(PaidKey))
            return;

        Heightmap.Biome biome;
        if (BountyCreature.IsMainTarget(zdo))
        {
            if (!BountyCreature.TryRead(zdo, out BountyInfo bounty))
                return;
            biome = bounty.Biome;
        }
        else if (NemesisMinibosses.Is(zdo))
        {
            // A miniboss's biome comes from its stored spawn point, or from its current position
            // if none is stored.
            biome = WorldGenerator.instance.GetBiome(zdo.GetVec3(
                ZDOVars.s_spawnPoint, creature.transform.position));
        }
        else
        {
            return;
        }
        var (coins, bronze, gold) = Amounts(biome);
        // Biomes outside the table give no coins, and the creature is then left unmarked.
        if (coins == 0)
            return;
        zdo.Set(PaidKey, true);

        Vector3 position = creature.GetCenterPoint();
        Drop("Coins", coins, position, __instance.m_cheated);
        // Tokens land 0.4 to either side of the coins.
        Drop("IronBountyToken", bronze, position + Vector3.right * 0.4f, __instance.m_cheated);
        Drop("GoldBountyToken", gold, position + Vector3.left * 0.4f, __instance.m_cheated);
    }

    private static void Drop(string name, int amount, Vector3 position, bool cheated)
    {
        if (amount == 0)
            return;

        // Keep the item's own stack cap for large coin rewards.
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_cheated = cheated;
        data.m_pickedUp = false;
        data.m_worldLevel = Game.m_worldLevel;
        // Example: if the stack cap were 100, 385 coins would drop as stacks of 100, 100, 100 and
        // 85.
        while (amount > 0)
        {
            int stack = Mathf.Min(amount, data.m_shared.m_maxStackSize);
            ItemDrop.DropItem(data, stack, position, Quaternion.identity);
            amount -= stack;
        }
    }
}
