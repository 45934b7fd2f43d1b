/*
 * Builds an inactive world whose ZNetScene lists named prefabs, wired to each other as the game's
 * are. These include a troll-summoning staff with its spawn ability, a friendly skeleton, Dyrnwyn
 * fragment pickups, and a champion with its spawner. There are also staff projectiles with their
 * bursts, staff areas, and a shield bubble, plus any building pieces the caller names. Since the
 * world stays inactive, none of these components wake until the caller activates it. The world is
 * returned with the scene so the caller can destroy everything at once.
 */
using UnityEngine;

namespace EpicLootProgressionFix.Tests
{
    /// <summary>A prefab list as the game loads it: the prefabs the started patches check when the scene wakes, plus the test's own.</summary>
    internal static class WakingScene
    {
        // A prefab under the inactive world, so it never wakes.
        internal static T Prefab<T>(GameObject world, string name) where T : Component
        {
            // Each prefab is parented under the world, so it shares the world's inactive state and
            // is destroyed with it.
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(world.transform);
            return prefab.AddComponent<T>();
        }

        // An inactive world holding a ZNetScene with the game's checked prefabs and the named building pieces.
        internal static (ZNetScene, GameObject) Build(params string[] pieces)
        {
            GameObject world = new GameObject("WakingWorld");
            world.SetActive(false);
            ZNetScene scene = world.AddComponent<ZNetScene>();
            SpawnAbility summon = Prefab<SpawnAbility>(world, "staff_redtroll_spawn");
            (summon.m_spawnPrefab, summon.m_setMaxInstancesFromWeaponLevel) = (new[] { Prefab<Transform>(world, "Troll_Summoned").gameObject }, true);
            // One default LevelUpSettings entry, so the level-up list is not empty.
            summon.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings());
            ItemDrop staff = Prefab<ItemDrop>(world, "StaffRedTroll");
            // The staff's attack fires the spawn ability, linking the item to its summon.
            staff.m_itemData.m_shared.m_attack.m_attackProjectile = summon.gameObject;
            Tameable skeleton = Prefab<Tameable>(world, "Skeleton_Friendly");
            skeleton.m_levelUpOwnerSkill = Skills.SkillType.BloodMagic;
            // Only the staff and the skeleton are listed. The spawn ability and the troll are
            // reached through the staff's attack.
            scene.m_prefabs.AddRange(new[] { staff.gameObject, skeleton.gameObject });
            foreach (string fragment in new[] { "DyrnwynTipFragment", "DyrnwynBladeFragment" })
            {
                // Each fragment gets its own ItemDrop prefab and a "Pickable_" prefab that yields
                // it. Only the pickable is listed in the scene.
                Pickable pickup = Prefab<Pickable>(world, "Pickable_" + fragment);
                pickup.m_itemPrefab = Prefab<ItemDrop>(world, fragment).gameObject;
                scene.m_prefabs.Add(pickup.gameObject);
            }
            CharacterDrop champion = Prefab<CharacterDrop>(world, "DyrnwynChampion");
            // The hilt fragment is reachable only as the champion's drop and is not listed itself.
            champion.m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab<ItemDrop>(world, "DyrnwynHiltFragment").gameObject });
            CreatureSpawner spawner = Prefab<CreatureSpawner>(world, "Spawner_DyrnwynChampion");
            spawner.m_creaturePrefab = champion.gameObject;
            scene.m_prefabs.AddRange(new[] { champion.gameObject, spawner.gameObject });
            // The staffs' projectiles, bursts and areas that the staff patches rely on.
            Projectile Bolt(string name, GameObject burst = null)
            {
                Projectile bolt = Prefab<Projectile>(world, name);
                bolt.m_spawnOnHit = burst;
                scene.m_prefabs.Add(bolt.gameObject);
                return bolt;
            }
            // The splinter projectile is built and listed first, then used as the cluster bomb
            // projectile's burst.
            Bolt("staff_clusterbombstaff_projectile", Bolt("staff_clusterbombstaff_splinter_projectile").gameObject);
            foreach (string name in new[] { "staff_fireball_projectile", "staff_OrbofAhri_projectile", "staff_OrbofAhri_projectile_return", "staff_lightning_projectile" })
                Bolt(name);
            SpawnAbility roots = Prefab<SpawnAbility>(world, "staff_greenroots_spawn");
            roots.m_commandOnSpawn = true;
            roots.m_levelUpSettings.Add(new SpawnAbility.LevelUpSettings());
            // The green roots projectile spawns the roots ability, which has command-on-spawn set
            // and one level-up entry.
            Bolt("staff_greenroots_projectile", roots.gameObject);
            foreach (string name in new[] { "staff_shield_aoe", "staff_FrostOrbs_aoe", "staff_OrbofAhri_aoe", "staff_redtroll_aoe", "staff_thunderblood_aoe" })
            {
                Aoe area = Prefab<Aoe>(world, name);
                // Only the thunderblood area gets a chain object, pointed at the world. The other
                // areas keep none.
                area.m_chainObj = name == "staff_thunderblood_aoe" ? world : null;
                scene.m_prefabs.Add(area.gameObject);
            }
            scene.m_prefabs.Add(Prefab<ItemDrop>(world, "StaffIceShards").gameObject);
            MeshRenderer bubble = Prefab<MeshRenderer>(world, "vfx_StaffShield");
            // The shield bubble's renderer uses a material built from the Custom/Bubble shader,
            // found by name.
            bubble.sharedMaterial = new Material(Shader.Find("Custom/Bubble"));
            scene.m_prefabs.Add(bubble.gameObject);
            // Each named piece becomes a listed WearNTear prefab under the world.
            foreach (string name in pieces)
                scene.m_prefabs.Add(Prefab<WearNTear>(world, name).gameObject);
            return (scene, world);
        }
    }
}
