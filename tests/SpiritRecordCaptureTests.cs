/*
 * Checks that pressing the spirit-animal bind key while looking at a creature stores a record of
 * it in SpiritAnimal's private static _record field, which the test reads and resets by
 * reflection. The key press is simulated by adding the configured key to Input.Pressed for a
 * single Player.Update. The wolf carries a tamed name, a float, an int and animation data, so the
 * record's three value lists show which ones are kept. Each global the test replaces,
 * ZDOMan.instance and Player.m_localPlayer, is saved first and restored in the finally block.
 */
using System.Collections.Generic;
using EpicLoot.Config;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SpiritRecordCaptureTests
    {
        [Fact]
        public void TheBindKeyCapturesTheLookedAtCreatureWithoutItsOwnAndAnimationValues()
        {
            // Reading the static field runs StartedPlugin's static constructor, so the plug-in is
            // started before anything is patched or checked.
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, Player local) = (ZDOMan.instance, Player.m_localPlayer);
            Traverse bound = Traverse.Create(typeof(SpiritAnimal)).Field("_record");
            GameObject body = new GameObject("SpiritPlayer"), wolf = null;
            try
            {
                // Gives the test its own ZDOMan; the saved instance is put back in the finally
                // block.
                new ZDOMan(64);
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                wolf = new GameObject("Wolf", typeof(ZNetView));
                Character character = wolf.AddComponent<Character>();
                character.m_name = "$enemy_wolf";
                // Gives the wolf animation values of its own, which the record is expected to
                // leave out.
                Traverse.Create(wolf.AddComponent<ZSyncAnimation>()).Field("m_boolHashes").SetValue(new[] { 10 });
                ZDO zdo = character.GetComponent<ZNetView>().GetZDO();
                // The tamed name goes into the record's TamedName, which is why its string list is
                // expected empty below.
                zdo.Set(ZDOVars.s_tamedName, "Fang");
                zdo.Set("fur", 0.5f);
                // An int stored under a raw hash key; the record's int list is still expected to
                // be empty.
                zdo.Set(438579, 1);
                // Clears any record left by an earlier test, so the first press has to leave it
                // null by itself.
                bound.SetValue(null);
                // Removing the key in finally keeps it from staying held for later updates or
                // other tests, even when Update throws.
                void Press()
                {
                    Input.Pressed.Add(ELConfig.SpiritAnimalKey.Value);
                    try { player.Update(); }
                    finally { Input.Pressed.Remove(ELConfig.SpiritAnimalKey.Value); }
                }
                // Looking at nothing binds nothing.
                Press();
                Assert.Null(bound.GetValue());
                // Looking at the wolf binds it: its name comes along, its fur value too, but not
                // its own name's key or its animation's.
                player.m_hoveringCreature = character;
                Press();
                SpiritAnimal.SpiritRecord record = (SpiritAnimal.SpiritRecord)bound.GetValue();
                Assert.Equal(("Wolf", "Fang", "$enemy_wolf"), (record.PrefabName, record.TamedName, record.NameToken));
                // Floats are keyed by the stable hash of their name, so "fur" with 0.5 must be the
                // only entry.
                Assert.Equal(new[] { new KeyValuePair<int, float>("fur".GetStableHashCode(), 0.5f) },
                    Traverse.Create(record).Field("_floats").GetValue<List<KeyValuePair<int, float>>>());
                Assert.Empty(Traverse.Create(record).Field("_strings").GetValue<List<KeyValuePair<int, string>>>());
                Assert.Empty(Traverse.Create(record).Field("_ints").GetValue<List<KeyValuePair<int, int>>>());
            }
            finally
            {
                bound.SetValue(null);
                Object.Destroy(body);
                // The wolf stays null if setup fails before it is made; Unity's bool check on an
                // Object skips it then.
                if (wolf) Object.Destroy(wolf);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
