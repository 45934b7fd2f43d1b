/*
 * Checks the secondary attack of a local player who has raised a friendly skeleton. Aimed at the
 * skeleton while holding the staff, the press dismisses it and the attack does not go through.
 * With a club, or with nothing in the aim, the attack goes through. Press equips an item both in
 * memory and in the player's ZDO. It then sends one frame of controls with nothing pressed and one
 * with the fourth flag set, runs attack input, and returns whether the secondary attack stayed
 * set. All globals are restored in the finally.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonDismissalTests
    {
        [Fact]
        public void TheHostDismissesItsOwnSkeletonWithTheSecondaryAttackWhileHoldingTheStaff()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ObjectDB items, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("DismissWorld"), staffPrefab = new GameObject("StaffSkeleton"), clubPrefab = new GameObject("Club");
            GameObject eye = new GameObject("DismissCamera", typeof(Camera)), me = null, skeleton = null;
            try
            {
                // The world stays inactive while ZNet, ZNetScene and the item database are added,
                // so they wake together only once the database lists both prefabs.
                world.SetActive(false);
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                ItemDrop staffDrop = staffPrefab.AddComponent<ItemDrop>(), clubDrop = clubPrefab.AddComponent<ItemDrop>();
                // Both items are two-handed weapons whose drop prefab is their own object.
                foreach (ItemDrop drop in new[] { staffDrop, clubDrop })
                    (drop.m_itemData.m_shared.m_itemType, drop.m_itemData.m_dropPrefab) = (ItemDrop.ItemData.ItemType.TwoHandedWeapon, drop.gameObject);
                world.AddComponent<ObjectDB>().m_items.AddRange(new[] { staffPrefab, clubPrefab });
                world.SetActive(true);
                me = new GameObject("DismissPlayer", typeof(ZNetView));
                Player player = me.AddComponent<Player>();
                (player.m_playerID, player.m_interactMask, Player.m_localPlayer) = (99L, LayerMask.GetMask("Default", "character"), player);
                me.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, 99L);
                skeleton = new GameObject("Skeleton_Friendly", typeof(ZNetView), typeof(CapsuleCollider));
                skeleton.layer = LayerMask.NameToLayer("character");
                (skeleton.transform.position, skeleton.GetComponent<CapsuleCollider>().height) = (new Vector3(0f, 0f, 5f), 4f);
                Character summon = skeleton.AddComponent<Character>();
                (summon.m_name, summon.m_tamed, summon.m_health) = ("$enemy_skeleton", true, 100f);
                skeleton.AddComponent<MonsterAI>().SetFollowTarget(me);
                skeleton.AddComponent<Tameable>();
                // The camera sits 1.6 m up and 1 m behind the origin with no rotation, so it looks
                // along +z through the skeleton.
                eye.transform.position = new Vector3(0f, 1.6f, -1f);
                bool Press(ItemDrop held)
                {
                    player.m_rightItem = held.m_itemData;
                    // The ZDO's right item is the hash of the prefab name, so the held item can be
                    // resolved by name.
                    me.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_rightItem, held.gameObject.name.GetStableHashCode());
                    // A frame with nothing pressed comes first, so the next call counts as a new
                    // press rather than a held one.
                    player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
                    player.SetControls(Vector3.zero, false, false, true, false, false, false, false, false, false, false);
                    player.PlayerAttackInput(0.02f);
                    return player.m_secondaryAttack;
                }
                // Holding a club, the secondary attack goes through and the skeleton stays.
                Assert.True(Press(clubDrop));
                // Unity objects test false once destroyed, so true here means the skeleton still
                // exists.
                Assert.True(skeleton);
                // Holding the staff that raised it, the press is spent on dismissing the skeleton.
                Assert.False(Press(staffDrop));
                Assert.False(skeleton);
                // With nothing aimed at, the staff's secondary attack goes through.
                Assert.True(Press(staffDrop));
            }
            finally
            {
                // Each object is checked before destroying, because the skeleton may already be
                // gone and some objects may never have been made.
                foreach (GameObject gameObject in new[] { world, staffPrefab, clubPrefab, eye, me, skeleton }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ObjectDB.instance, Player.m_localPlayer) = (net, scene, objects, items, local);
            }
        }
    }
}
