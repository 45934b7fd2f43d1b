/*
 * Checks that SpiritRecord.WriteTo clears a spirit's saved SLS_SIZE when the recorded position is
 * at y = 5000, and keeps it at an ordinary height. The session id and ZDOMan.instance are saved
 * and restored; the session id goes back through reflection because it is a private static field.
 */
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritAnimalDungeonSizeTests
    {
        [Fact]
        public void ASpiritRecordedInADungeonForgetsItsSavedSize()
        {
            _ = StartedPlugin.Plugin;
            (long session, ZDOMan objects) = (ZDOMan.GetSessionID(), ZDOMan.instance);
            try
            {
                new ZDOMan(64);
                int size = "SLS_SIZE".GetStableHashCode();
                // Creates a spirit ZDO at the position with size 1.5 on each axis, writes a record
                // for that position and checks the stored position. It returns the size left,
                // which reads as zero when none remains.
                Vector3 Record(Vector3 position)
                {
                    ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Spirit_Wolf".GetStableHashCode());
                    zdo.Set(size, new Vector3(1.5f, 1.5f, 1.5f));
                    new SpiritAnimal.SpiritRecord { Position = position }.WriteTo(zdo);
                    Assert.Equal(position, zdo.GetVec3("EL_SpiritPosition", Vector3.zero));
                    return zdo.GetVec3(size, Vector3.zero);
                }
                // At y = 5000 the size is gone; at y = 30 below it stays at 1.5.
                Assert.Equal(Vector3.zero, Record(new Vector3(10f, 5000f, 10f)));
                Assert.Equal(new Vector3(1.5f, 1.5f, 1.5f), Record(new Vector3(10f, 30f, 10f)));
            }
            finally
            {
                HarmonyLib.Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                ZDOMan.instance = objects;
            }
        }
    }
}
