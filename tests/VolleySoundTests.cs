using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class VolleySoundTests
    {
        // A character as the scene spawns it: its view holds a ZDO this peer owns.
        private static T Spawn<T>(string name) where T : Character
        {
            T character = new GameObject(name, typeof(ZNetView)).AddComponent<T>();
            character.m_nview = character.GetComponent<ZNetView>();
            return character;
        }

        // One arrow of the player's bow landing on the target, as Projectile.OnHit applies it.
        private static void Arrow(Player player, Character target)
        {
            HitData hit = new HitData { m_skill = Skills.SkillType.Bows, m_ranged = true };
            hit.m_damage.m_pierce = 50f;
            hit.SetAttacker(player);
            target.Damage(hit);
        }

        [Fact]
        public void TripleShotVolleySoundsOnlyForItsFirstKill()
        {
            AudioSource source = StartedPlugin.Plugin.GetComponent<AudioSource>();
            (ZNet net, ZNetScene scene, ZDOMan objects, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("World");
            int played = source.playCalls;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player player = Player.m_localPlayer = Spawn<Player>("Archer");
                player.m_rightItem = new ItemDrop.ItemData();
                player.m_rightItem.m_shared.m_skillType = Skills.SkillType.Bows;
                EquipmentEffectCache.Store(player, MagicEffectType.TripleBowShot, 1f);
                // The three arrows of one volley kill three creatures: only the first kill sounds.
                Frames.Step(0.3f);
                for (int arrow = 0; arrow < 3; arrow++)
                    Arrow(player, Spawn<Character>("Boar"));
                Assert.Equal(played + 1, source.playCalls);
                // The next shot is a new volley and sounds again.
                Frames.Step(0.3f);
                Arrow(player, Spawn<Character>("Boar"));
                Assert.Equal(played + 2, source.playCalls);
                // Without triple shot a bow kill is no volley.
                EquipmentEffectCache.Store(player, MagicEffectType.TripleBowShot, 0f);
                Frames.Step(0.3f);
                Arrow(player, Spawn<Character>("Boar"));
                Assert.Equal(played + 2, source.playCalls);
            }
            finally
            {
                foreach (Character character in Character.GetAllCharacters().ToArray())
                    if (character.name is "Boar" or "Archer") Object.Destroy(character.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (net, scene, objects, local);
            }
        }
    }
}
