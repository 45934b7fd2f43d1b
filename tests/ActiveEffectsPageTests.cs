/*
 * Checks that refreshing the compendium's text list yields only the plug-in's grouped
 * active-effects page while a local player exists, and an empty list without one. The dialog's
 * private m_texts list is read through Harmony's Traverse so the assertions see the list
 * UpdateTextsList fills; the local player and MagicPages.instance are restored in finally.
 */
using System.Collections.Generic;
using EpicLoot.Compendium;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ActiveEffectsPageTests
    {
        [Fact]
        public void CompendiumOpensOnTheGroupedActiveEffectsPageInsteadOfTheGamesOwn()
        {
            _ = StartedPlugin.Plugin;
            (Player local, MagicPages shown) = (Player.m_localPlayer, MagicPages.instance);
            GameObject ui = new GameObject("EffectsUi"), body = new GameObject("EffectsPlayer");
            try
            {
                TextsDialog dialog = ui.AddComponent<TextsDialog>();
                MagicPages pages = ui.AddComponent<MagicPages>();
                // Fetched once before both updates, so the checks rely on UpdateTextsList
                // refilling this same list instead of replacing it.
                List<TextsDialog.TextInfo> texts = Traverse.Create(dialog).Field<List<TextsDialog.TextInfo>>("m_texts").Value;
                // With a player in the world, the game's page gives way to the grouped one.
                Player.m_localPlayer = body.AddComponent<Player>();
                dialog.UpdateTextsList();
                Assert.Single(texts);
                Assert.IsAssignableFrom<MagicTextInfo>(texts[0]);
                Assert.Equal(Localization.instance.Localize("$inventory_activeeffects"), texts[0].m_topic);
                // Without one, nothing is added.
                Player.m_localPlayer = null;
                dialog.UpdateTextsList();
                Assert.Empty(texts);
            }
            finally
            {
                Object.Destroy(ui);
                Object.Destroy(body);
                (Player.m_localPlayer, MagicPages.instance) = (local, shown);
            }
        }
    }
}
