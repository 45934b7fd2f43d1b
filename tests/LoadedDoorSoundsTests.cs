/*
 * Checks that a door whose saved state is open plays no open effect when it first applies that
 * state, yet still plays its close effect when a player toggles it. A fresh ZDOMan holds the saved
 * ZDO, and sounds are counted by the clone name Unity gives instantiated prefabs; the finally
 * block removes those clones and restores the previous ZDOMan.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LoadedDoorSoundsTests
    {
        [Fact]
        public void ADoorLoadedOpenMakesNoSoundButLaterTogglesDo()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            GameObject sound = new GameObject("DoorSound"), player = new GameObject("DoorPlayer");
            Door door = null;
            try
            {
                new ZDOMan(64);
                // The door's saved state is open when it loads.
                ZDO saved = ZDOMan.instance.CreateNewZDO(Vector3.zero, "door".GetStableHashCode());
                saved.Set(ZDOVars.s_state, 1);
                // The saved ZDO reaches the ZNetView added next through m_initZDO.
                ZNetView.m_initZDO = saved;
                GameObject body = new GameObject("door");
                body.AddComponent<ZNetView>();
                body.AddComponent<Animator>();
                door = body.AddComponent<Door>();
                // Open and close share one effect prefab, so a single clone count covers both
                // directions.
                door.m_openEffects.m_effectPrefabs = door.m_closeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound } };
                int Sounds() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "DoorSound(Clone)");
                // UpdateState is private and is invoked by reflection; the animator still reaching
                // state 1 shows the state was applied although no effect was spawned.
                AccessTools.Method(typeof(Door), "UpdateState").Invoke(door, null);
                Assert.Equal(0, Sounds());
                Assert.Equal(1, body.GetComponent<Animator>().GetInteger(Animator.StringToHash("state")));
                // Closing it afterwards sounds as usual.
                door.Interact(player.AddComponent<Player>(), false, false);
                Assert.Equal(1, Sounds());
            }
            finally
            {
                foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (item.name == "DoorSound(Clone)") Object.Destroy(item.gameObject);
                if (door) Object.Destroy(door.gameObject);
                Object.Destroy(sound);
                Object.Destroy(player);
                ZDOMan.instance = objects;
            }
        }
    }
}
