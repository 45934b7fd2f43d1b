// Stand-in for the EpicLoot plug-in: adventure data, bounties and treasure maps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Adventure.Feature;
using EpicLoot.Crafting;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.Adventure
{
    public enum BountyState
    {
        InProgress,
        Slain,
        Active,
        Complete,
        Completed
    }

    public class BountyTargetInfo
    {
        public string MonsterID;
        public int Count;
    }

    public class BountyInfo
    {
        public string ID;
        public long PlayerID;
        public BountyState State;
        public Heightmap.Biome Biome;
        public Vector3 Position;
        public Vector3 MinimapCircleOffset;
        public string TargetName;
        public BountyTargetInfo Target = new();
        public List<BountyTargetInfo> Adds = new();
        public int RewardCoins;
        public int RewardIron;
        public int RewardGold;
        public bool Slain;

        public static BountyInfo FromPackage(ZPackage package) => new()
        {
            ID = package.ReadString(),
            PlayerID = package.ReadLong(),
            State = (BountyState)package.ReadInt(),
            Biome = (Heightmap.Biome)package.ReadInt(),
            Position = package.ReadVector3(),
            TargetName = package.ReadString()
        };

        public ZPackage ToPackage()
        {
            ZPackage package = new();
            package.Write(ID);
            package.Write(PlayerID);
            package.Write((int)State);
            package.Write((int)Biome);
            package.Write(Position);
            package.Write(TargetName ?? "");
            return package;
        }
    }

    public enum TreasureMapState
    {
        Purchased,
        Found
    }

    public class BountyTargetConfig
    {
        public string TargetID;
        public Heightmap.Biome Biome;
        public int RewardCoins;
        public int RewardIron;
        public int RewardGold;

        public Heightmap.Biome GetBiome() => Biome;
    }

    public class BountiesConfig
    {
        public List<BountyTargetConfig> Targets = new();
    }

    public class TreasureMapConfig
    {
        public float MinimapAreaRadius = 100;
    }

    public class TemperingConfig
    {
        public Dictionary<ItemRarity, List<ItemAmountConfig>> CostsByRarity = new();
    }

    public class AdventureDataConfig
    {
        public BountiesConfig Bounties = new();
        public TreasureMapConfig TreasureMap = new();
        public TemperingConfig Tempering = new();
    }

    public static class AdventureDataManager
    {
        public static AdventureDataConfig Config;
    }

    public class BountyTarget : MonoBehaviour
    {
        private BountyInfo _bountyInfo;
        private bool _isAdd;

        // The bounty is kept on the creature's ZDO, so it stays a bounty creature when loaded again.
        public void Initialize(BountyInfo bounty, string monsterID, bool isAdd)
        {
            _bountyInfo = bounty;
            _isAdd = isAdd;
            ZNetView view = GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                view.GetZDO().Set("BountyID", bounty.ID);
                view.GetZDO().Set("BountyData", bounty.ToPackage().GetBase64());
                view.GetZDO().Set("MonsterID", monsterID);
                view.GetZDO().Set("IsAdd", isAdd);
            }
            Reinitialize();
        }

        public void Reinitialize()
        {
            var character = GetComponent<Character>();
            if (character != null)
            {
                character.SetLevel(GetTargetLevel(_bountyInfo, _isAdd));
            }
        }

        /// <summary>
        /// Here the bounty's data only sets a fixed level: 1 for an add and 2 for the main target,
        /// whatever the bounty.
        /// </summary>
        public int GetTargetLevel(BountyInfo bounty, bool isAdd) => isAdd ? 1 : 2;

        public static float GetMaxHealthModifier(BountyInfo bounty, bool isAdd) => bounty == null || isAdd ? 1 : 2;
    }

    public class BountyListElement : MonoBehaviour
    {
        public BountyInfo BountyInfo;

        public string GetTooltip()
        {
            var count = BountyInfo.Adds.Sum(add => add.Count) + 1;
            var key = count > 1 ? "$mod_epicloot_bounties_tooltip_slaymultiple" : "$mod_epicloot_bounties_tooltip_slay";
            return key + " " + BountyInfo.TargetName + " " + count;
        }
    }

    public class TreasureMapChestInfo
    {
        public long PlayerID;
        public int Interval;
        public Heightmap.Biome Biome;
        public Vector3 Position;
        public Vector3 MinimapCircleOffset;
        public TreasureMapState State;
    }

    public class TreasureMapChest : MonoBehaviour
    {
        public Heightmap.Biome Biome;
        public int Interval;

        // The chest's data names its biome; its loot is rolled from the biome's treasure table into the chest.
        public void Setup(long playerID, Heightmap.Biome biome, int treasureMapInterval)
        {
            Biome = biome;
            Interval = treasureMapInterval;
            ZNetView view = GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                view.GetZDO().Set("TreasureMapChest.Biome", biome.ToString());
            }
            foreach (var loot in LootRoller.RollLootTableAndSpawnObjects(LootRoller.GetLootTable("TreasureMapChest_" + biome), 1, name, transform.position))
            {
                GetComponent<Container>().GetInventory().AddItem(loot.GetComponent<ItemDrop>().m_itemData);
                ZNetScene.instance.Destroy(loot);
            }
        }

        // A granted opening of a treasure chest marks the local player's map for it as found.
        [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
        public static class Container_RPC_OpenResponse_Patch
        {
            public static void Postfix(Container __instance, bool granted)
            {
                TreasureMapChest chest = __instance.GetComponent<TreasureMapChest>();
                if (granted && chest != null && Player.m_localPlayer) Player.m_localPlayer.GetAdventureSaveData().FoundTreasureChest(chest.Interval, chest.Biome);
            }
        }
    }

    public class AdventureSaveData
    {
        public List<BountyInfo> Bounties = new();
        public List<TreasureMapChestInfo> TreasureMaps = new();
        public int NumberOfTreasureMapsOrBountiesStarted;

        public IEnumerable<TreasureMapChestInfo> GetUnfoundTreasureChests() => TreasureMaps.Where(map => map.State == TreasureMapState.Purchased);

        public IEnumerable<BountyInfo> GetInProgressBounties() => Bounties.Where(bounty => bounty.State == BountyState.InProgress);

        public bool AcceptedBounty(BountyInfo bounty, Vector3 spawnPoint, Vector3 offset)
        {
            if (GetBountyInfoByID(bounty.ID) != null)
            {
                return false;
            }
            bounty.State = BountyState.InProgress;
            bounty.Position = spawnPoint;
            bounty.MinimapCircleOffset = offset;
            Bounties.Add(bounty);
            return true;
        }

        public BountyInfo GetBountyInfoByID(string id) => Bounties.FirstOrDefault(bounty => bounty.ID == id);

        public TreasureMapChestInfo GetTreasureMapChestInfo(int interval, Heightmap.Biome biome) =>
            TreasureMaps.FirstOrDefault(map => map.Interval == interval && map.Biome == biome);

        public bool FoundTreasureChest(int interval, Heightmap.Biome biome)
        {
            var map = GetTreasureMapChestInfo(interval, biome);
            if (map == null)
            {
                return false;
            }
            map.State = TreasureMapState.Found;
            return true;
        }
    }

    public class BountyLedger
    {
        private readonly Dictionary<long, List<BountyKillLog>> _kills = new();

        public List<BountyKillLog> GetAllKillLogs(long playerID) => _kills.TryGetValue(playerID, out var logs) ? logs : null;
    }

    public class BountyManagmentSystem
    {
        public static BountyManagmentSystem Instance;
        public BountyLedger BountyLedger = new();
    }

    public class AdventureSpawnController : MonoBehaviour
    {
        private struct SpawnCandidate
        {
            public Vector3 Position;
            public bool Usable;
            public int Tier;
        }

        private BountyInfo _bounty;
        private TreasureMapChestInfo _treasure;
        private readonly Dictionary<Vector2s, bool> zoneReadyCache = new();
        private int placedTier;
        private Vector3 searchCentre;
        private float nextSearchTime;
        private float searchStartTime;
        private float areaReadyTime;

        public static void CreateForBounty(BountyInfo bounty, Vector3 spawnPoint)
        {
            var spawnerObject = new GameObject("EL_SpawnController");
            spawnerObject.transform.position = spawnPoint;
            spawnerObject.AddComponent<ZNetView>();
            var spawner = spawnerObject.AddComponent<AdventureSpawnController>();
            spawner.SetBounty(bounty);
        }

        public void SetBounty(BountyInfo bounty) => _bounty = bounty;

        // The treasure is kept on the spawner's data too, where TryReadTreasure reads it back.
        public void SetTreasure(TreasureMapChestInfo treasure)
        {
            _treasure = treasure;
            ZNetView view = GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                ZPackage package = new();
                package.Write(treasure.PlayerID);
                package.Write(treasure.Interval);
                package.Write((int)treasure.Biome);
                package.Write(treasure.Position);
                package.Write(treasure.MinimapCircleOffset);
                view.GetZDO().Set("TreasureData", package.GetBase64());
            }
        }

        private static bool TryReadTreasure(ZDO data, out TreasureMapChestInfo treasure)
        {
            string saved = data.GetString("TreasureData");
            if (saved == "")
            {
                treasure = null;
                return false;
            }
            ZPackage package = new(saved);
            treasure = new TreasureMapChestInfo { PlayerID = package.ReadLong(), Interval = package.ReadInt(), Biome = (Heightmap.Biome)package.ReadInt(), Position = package.ReadVector3(), MinimapCircleOffset = package.ReadVector3() };
            return true;
        }

        public void Update()
        {
            if (_treasure != null)
            {
                SpawnChest(_treasure);
            }
            if (_bounty != null && Time.time >= nextSearchTime)
            {
                nextSearchTime = float.MaxValue;
                searchCentre = transform.position;
                StartCoroutine(DeterminespawnPoint());
            }
        }

        // Places the buyer's stone chest where the spawner stands, then the spawner and its data go.
        public void SpawnChest(TreasureMapChestInfo treasure)
        {
            _treasure = null;
            var chestObject = new GameObject("loot_chest_stone");
            chestObject.transform.position = transform.position;
            chestObject.AddComponent<ZNetView>();
            chestObject.AddComponent<Container>();
            chestObject.AddComponent<TreasureMapChest>().Setup(treasure.PlayerID, treasure.Biome, treasure.Interval);
            ZNetScene.instance.Destroy(gameObject);
        }

        private IEnumerator DeterminespawnPoint()
        {
            searchStartTime = Time.unscaledTime;
            while (!IsAreaSettled(searchCentre))
            {
                if (Time.unscaledTime - searchStartTime > 30)
                {
                    yield break;
                }
                yield return null;
            }
            areaReadyTime = Time.time;
            var candidate = EvaluateCandidate(searchCentre, _bounty.Biome, _bounty.Biome == Heightmap.Biome.Ocean, ZoneSystem.instance.m_waterLevel, 0);
            if (candidate.Usable)
            {
                searchCentre = candidate.Position;
                SpawnBountyTargets(_bounty);
            }
        }

        private bool IsAreaSettled(Vector3 center) => IsCandidateZoneReady(center) && !TryFindUninstantiatedObject(center);

        private bool IsCandidateZoneReady(Vector3 point)
        {
            var zone = ZoneSystem.GetZone(point);
            if (!zoneReadyCache.TryGetValue(zone, out bool ready))
            {
                zoneReadyCache[zone] = ready = ZoneSystem.instance.IsZoneLoaded(zone);
            }
            return ready;
        }

        private bool TryFindUninstantiatedObject(Vector3 center)
        {
            var objects = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), ZNet.instance.GetSyncedSimulationDistance(), objects, null);
            return objects.Any(zdo => ZNetScene.instance.FindInstance(zdo) == null);
        }

        private SpawnCandidate EvaluateCandidate(Vector3 point, Heightmap.Biome biome, bool water, float surface, float buffer) =>
            new() { Position = water ? new Vector3(point.x, surface, point.z) : point, Usable = IsCandidateZoneReady(point), Tier = placedTier };

        /// <summary>
        /// In this stub the call only clears the bounty, so no creature spawns and Update starts no
        /// further search. EpicLoot spawns the bounty's target and its adds here.
        /// </summary>
        public void SpawnBountyTargets(BountyInfo bounty) => _bounty = null;
    }

    public static class MinimapController
    {
        public static float AreaRadius = 100;
    }

    public static class WorldBiomeIndex
    {
        public enum IndexState
        {
            Building,
            Ready
        }

        public class BiomeBucket
        {
            public float[] Radius = new float[0];
            public float[] X = new float[0];
            public float[] Z = new float[0];
        }

        public static Dictionary<Heightmap.Biome, BiomeBucket> Buckets = new();

        public static IndexState State { get; private set; } = IndexState.Ready;

        public static float CellSize { get; } = 64;

        public static void EnsureBuilt() => State = IndexState.Ready;

        public static bool IsOpenWater(Heightmap.Biome biome) => biome == Heightmap.Biome.Ocean;

        public static bool TryCandidate(Heightmap.Biome biome, Vector2 candidate, float minRadius, float maxRadius, bool requireBand, bool requireZoneAgreement, ref int candidatesTried, out Vector3 point)
        {
            candidatesTried++;
            point = new Vector3(candidate.x, 0, candidate.y);
            float radius = candidate.magnitude;
            return radius >= minRadius && radius <= maxRadius;
        }
    }

    public class MerchantPanel : MonoBehaviour
    {
        public static MerchantPanel Instance;
        public List<MerchantListPanel> Panels = new();
        private HashSet<int> _failedPanels = new();

        /// <summary>
        /// This stub always gives all-zero currencies, whatever the player carries. EpicLoot counts
        /// the coins and bounty tokens in the local player's inventory.
        /// </summary>
        public Currencies GetPlayerCurrencies() => new();

        public void RefreshAll()
        {
            var currencies = GetPlayerCurrencies();
            foreach (var panel in Panels)
            {
                panel.RefreshItems(currencies);
            }
        }

        public void BuyItem(BuyListElement listItem)
        {
            var item = listItem.ItemInfo;
            Player.m_localPlayer.GetInventory().AddItem(AdventureFeature.CreateItemDrop(item.ItemID, 1).m_itemData);
        }
    }

    public class SE_CustomFinder : SE_Finder
    {
        public List<Type> RequiredComponentTypes;

        /// <summary>
        /// Only the base finder runs here, so RequiredComponentTypes is ignored. EpicLoot's version
        /// looks for the nearest object carrying those component types.
        /// </summary>
        public override void UpdateStatusEffect(float dt) => base.UpdateStatusEffect(dt);
    }

    public static class PlayerExtensions_Adventure
    {
        private static readonly Dictionary<long, AdventureSaveData> Saved = new();

        public static AdventureSaveData GetAdventureSaveData(this Player player)
        {
            long id = player.GetPlayerID();
            if (!Saved.TryGetValue(id, out var data))
            {
                Saved[id] = data = new AdventureSaveData();
            }
            return data;
        }

        /// <summary>
        /// The body is empty in this stub, so adventure data lasts only in the static dictionary
        /// for the session. EpicLoot writes it into the player's saved data.
        /// </summary>
        public static void SaveAdventureSaveData(this Player player)
        {
        }
    }
}

namespace EpicLoot.Adventure.Feature
{
    public class Currencies
    {
        public int Coins;
        public int ForestTokens;
        public int IronBountyTokens;
        public int GoldBountyTokens;
    }

    public abstract class AdventureFeature
    {
        public static ItemDrop CreateItemDrop(string prefabName, int quantity)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                return null;
            }
            var drop = UnityEngine.Object.Instantiate(prefab).GetComponent<ItemDrop>();
            drop.m_itemData.m_stack = quantity;
            return drop;
        }
    }

    public class BountiesAdventureFeature : AdventureFeature
    {
        public void OnBountyTargetSlain(AdventureSaveData saveData, string bountyID, string monsterID, bool isAdd)
        {
            var bounty = saveData.GetBountyInfoByID(bountyID);
            bool complete = bounty.Slain && bounty.Adds.Sum(add => add.Count) == 0;
            if (complete)
            {
                bounty.State = BountyState.Complete;
                RemoveMinimapPin(bounty);
            }
        }

        public void ClaimBountyReward(BountyInfo bountyInfo) => bountyInfo.State = BountyState.Completed;

        /// <summary>
        /// The body is empty in this stub, so no pin is removed. EpicLoot takes the bounty's pin
        /// off the minimap.
        /// </summary>
        private static void RemoveMinimapPin(BountyInfo bounty)
        {
        }

        private static void SpawnBountyInitilizer(BountyInfo bounty, Vector3 spawnPoint, Vector3 offset) =>
            AdventureSpawnController.CreateForBounty(bounty, spawnPoint);

        /// <summary>
        /// In this stub the bounty is added at once and the callback gets its stored position, with
        /// no search for a spawn point and no spawner. AcceptedBounty's check for a repeated ID is
        /// not made here.
        /// </summary>
        public IEnumerator AcceptBounty(Player player, BountyInfo bounty, Action<bool, Vector3> callback)
        {
            player.GetAdventureSaveData().Bounties.Add(bounty);
            callback?.Invoke(true, bounty.Position);
            yield break;
        }
    }

    public class TreasureMapsAdventureFeature : AdventureFeature
    {
        public bool CreateTreasureSpawner(Heightmap.Biome biome, Vector3 spawnPoint, AdventureSaveData saveData)
        {
            var treasure = new TreasureMapChestInfo { Biome = biome, Position = spawnPoint, PlayerID = Player.m_localPlayer.GetPlayerID() };
            saveData.TreasureMaps.Add(treasure);
            // A spawner at the spot places the chest once its area is there.
            var spawnerObject = new GameObject("EL_SpawnController");
            spawnerObject.transform.position = spawnPoint;
            spawnerObject.AddComponent<ZNetView>();
            spawnerObject.AddComponent<AdventureSpawnController>().SetTreasure(treasure);
            return true;
        }

        public IEnumerator SpawnTreasureChest(Heightmap.Biome biome, Player player, int price, Action<int, bool, Vector3> callback)
        {
            bool created = CreateTreasureSpawner(biome, player.transform.position, player.GetAdventureSaveData());
            callback?.Invoke(price, created, player.transform.position);
            yield break;
        }
    }

    public static class BountyLocationEarlyCache
    {
        // How far from the world's centre, in metres, each biome's bounties and treasure are sought.
        public static void GetRadiusBand(Heightmap.Biome biome, out float min, out float max)
        {
            (min, max) = biome switch
            {
                Heightmap.Biome.Meadows => (0f, 5000f),
                Heightmap.Biome.BlackForest => (600f, 6000f),
                Heightmap.Biome.Swamp => (2000f, 6000f),
                Heightmap.Biome.Plains => (3000f, 8000f),
                Heightmap.Biome.Mistlands => (6000f, 10000f),
                Heightmap.Biome.AshLands or Heightmap.Biome.DeepNorth => (8000f, 10500f),
                _ => (0f, 10000f)
            };
        }

        // Walks the biome's band outward, a ring of cells a frame from a random bearing, for a point that the world gives that biome.
        public static IEnumerator TryGetBiomePoint(Heightmap.Biome biome, AdventureSaveData saveData, Action<bool, Vector3> onComplete)
        {
            GetRadiusBand(biome, out float min, out float max);
            float step = WorldBiomeIndex.CellSize;
            for (float radius = Mathf.Max(min, step); radius <= max && WorldGenerator.instance != null; radius += step)
            {
                int points = Mathf.CeilToInt(2 * Mathf.PI * radius / step);
                float bearing = UnityEngine.Random.Range(0f, 2 * Mathf.PI);
                for (int i = 0; i < points; i++)
                {
                    float angle = bearing + i * 2 * Mathf.PI / points;
                    var point = new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius);
                    if (WorldGenerator.instance.GetBiome(point) == biome)
                    {
                        point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
                        onComplete?.Invoke(true, point);
                        yield break;
                    }
                }
                yield return null;
            }
            onComplete?.Invoke(false, Vector3.zero);
        }
    }

    public class BountyKillLog
    {
        public string BountyID;
        public bool IsAdd;
    }

    public class SecretStashItemInfo
    {
        public string ItemID;
        public ItemDrop.ItemData Item;
        public Currencies Cost;
        public bool IsGamble;

        public SecretStashItemInfo(string itemId, ItemDrop.ItemData item, Currencies cost, bool isGamble)
        {
            ItemID = itemId;
            Item = item;
            Cost = cost;
            IsGamble = isGamble;
        }
    }

    public class BuyListElement : MonoBehaviour
    {
        public SecretStashItemInfo ItemInfo;
    }

    public abstract class MerchantListPanel : MonoBehaviour
    {
        public virtual void RefreshItems(Currencies currencies)
        {
        }

        public virtual void RefreshButton(Currencies currencies)
        {
        }

        public virtual void ClearSelection()
        {
        }
    }

    public class AvailableBountiesListPanel : MerchantListPanel
    {
    }

    public class ClaimableBountiesListPanel : MerchantListPanel
    {
    }
}
