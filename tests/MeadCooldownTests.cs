using EpicLoot;
using EpicLoot.Magic.MagicItemEffects;
using EpicLoot.src.Magic.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MeadCooldownTests
    {
        private static SE_Stats Mead(string name, float ttl, float healthOverTime)
        {
            SE_Stats mead = ScriptableObject.CreateInstance<SE_Stats>();
            (mead.name, mead.m_ttl, mead.m_healthOverTime) = (name, ttl, healthOverTime);
            return mead;
        }

        // Drinks the mead; EpicLoot's potion efficacy postfix runs after Player.ConsumeItem.
        private static float Drink(Player player, StatusEffect mead)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            item.m_shared.m_consumeStatusEffect = mead;
            player.ConsumeItem(null, item);
            return player.GetSEMan().GetStatusEffect(mead.NameHash()).m_ttl;
        }

        [Fact]
        public void MeadCooldownShortensRestoringMeadsAndEfficacyLengthensOnlyLastingOnes()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, Player local) = (ObjectDB.instance, Player.m_localPlayer);
            GameObject world = new GameObject("MeadWorld");
            try
            {
                SE_Stats healing = Mead("MeadHealthMinor", 120f, 5f), tasty = Mead("MeadTasty", 600f, 0f);
                world.AddComponent<ObjectDB>().m_StatusEffects.AddRange(new StatusEffect[] { healing, tasty });
                Player player = Player.m_localPlayer = world.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.DecreaseMeadCooldown, 0.25f);
                EquipmentEffectCache.Store(player, MagicEffectType.PotionEfficacy, 50f);
                // A restoring mead gets a copy of its prefab's time, shortened by a quarter; the prefab stays.
                StatusEffect shortened = ModifyMeads.ModifyMead(healing);
                Assert.NotSame(healing, shortened);
                Assert.Equal((90f, 120f), (shortened.m_ttl, healing.m_ttl));
                // An already shortened copy is measured from the prefab, so it is not shortened again.
                Assert.Equal(90f, ModifyMeads.ModifyMead(shortened).m_ttl);
                // A lasting mead keeps its time; only it is lengthened by potion efficacy.
                Assert.Equal(600f, ModifyMeads.ModifyMead(tasty).m_ttl);
                Assert.Equal(900f, Drink(player, tasty));
                Assert.Equal(120f, Drink(player, healing));
            }
            finally
            {
                Object.Destroy(world);
                (ObjectDB.instance, Player.m_localPlayer) = (objects, local);
            }
        }
    }
}
