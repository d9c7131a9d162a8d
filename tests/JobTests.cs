/*
 * xUnit tests that load the plug-in, build a world through the Forge helpers and act as the
 * player: they open the inventory at a station, click swap buttons and picker options, press keys,
 * and let frames and game time pass. They then read the panel's texts, colours and tooltips, along
 * with the static state of ForgeSelection and IdolLuck. At the forge the requirement list reads as
 * four slots: the idol at 0, its swap button at 1, the trophy at 2 and its swap button at 3. At
 * the Workbench the game's own slots return. The loader test reloads the plug-in in a finally
 * block, so the tests after it still run with it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValtaRia.Tests
{
    public class PluginTests
    {
        [Fact]
        public void TheLoaderStartsThePluginAndDestroyingItLeavesTheGameAsItWas()
        {
            // The plug-in is unloaded before the captured Load so that the log holds its start-up
            // line, and the absence of a "Couldn't patch" line shows that no patch failed.
            Chainloader.Unload();
            string log = Forge.Printed(() => Chainloader.Load(typeof(Plugin).Assembly));
            Assert.Contains("[Info : Tinker's Forge of Goodtential] Tinker's Forge of Goodtential 0.6.1 loaded.", log);
            Assert.DoesNotContain("Couldn't patch", log);

            World world = Forge.AtForge(5, "Upgrader2Weapon");
            Assert.Equal("Forge of Goodtential", world.Gui.m_craftingStationName.text);
            try
            {
                // After unloading, the forge selection is cleared at once. One frame later the
                // panel shows the game's own station name and level: 6 is
                // GetRequiredStationLevel(6) = 1 + (6 - 1).
                Chainloader.Unload();
                Assert.Null(ForgeSelection.CurrentRecipe);
                world.Frame();
                Assert.Equal("Ancient Upgrader", world.Gui.m_craftingStationName.text);
                Assert.Equal("6", world.Gui.m_minStationLevelText.text);
            }
            finally
            {
                // Reloading in finally leaves the plug-in running for the tests that follow, even
                // when an assertion above fails.
                Chainloader.Load(typeof(Plugin).Assembly);
            }
        }
    }

    public class ForgePanelTests
    {
        private static Image Icon(Button button) => button.transform.Find("icon").GetComponent<Image>();

        [Fact]
        public void TheForgeShowsIdolTrophySwapButtonsAndOdds()
        {
            World world = Forge.AtForge(5, "Upgrader1Weapon", "Upgrader2Weapon", "TrophyBoar");
            InventoryGui gui = world.Gui;
            Assert.Equal("Forge of Goodtential", gui.m_craftingStationName.text);
            // World.MakeGui builds only three requirement slots, so the fourth exists because the
            // plug-in adds it at the forge.
            Assert.Equal(4, gui.m_recipeRequirementList.Length);
            // The idol slot's name line carries a tier word (Bronze here, Iron for tier 2 in the
            // picker test), its amount line carries the family word, and its icon is the owned
            // idol's own sprite.
            Assert.Equal("Bronze", Forge.Text(world, 0, "res_name"));
            Assert.Equal("Battle", Forge.Text(world, 0, "res_amount"));
            Assert.Same(ObjectDB.instance.GetItemPrefab("Upgrader1Weapon").GetComponent<ItemDrop>().m_itemData.GetIcon(),
                gui.m_recipeRequirementList[0].transform.Find("res_icon").GetComponent<Image>().sprite);
            Assert.Equal("Trophy", Forge.Text(world, 2, "res_name"));
            // The two odds shown add up to 100%: 82.5 + 17.5.
            Assert.Equal("82.5% success   17.5% ignore", gui.m_itemCraftType.text);
            Assert.True(gui.m_craftButton.interactable);

            // Slot 1 holds the idol's swap button and slot 3 holds the trophy's.
            Button idolSwap = Forge.Swap(world, 1);
            Button trophySwap = Forge.Swap(world, 3);
            Assert.Equal("Swap", idolSwap.GetComponent<UITooltip>().m_text);
            Assert.True(idolSwap.interactable);
            // The chosen idol is too weak for a trophy.
            Assert.False(trophySwap.interactable);
            Assert.Equal("Goodtential forge icon", Icon(idolSwap).sprite.texture.name);
            // The trophy swap reuses the sprite that World.MakeGui put on the Trophies image of
            // the info panel.
            Assert.Same(gui.transform.Find("root/Info/Trophies/Image").GetComponent<Image>().sprite, Icon(trophySwap).sprite);

            // Once an attempt is running, the idol can no longer be swapped.
            world.Click(gui.m_craftButton);
            Assert.False(Forge.Swap(world, 1).interactable);
        }

        [Fact]
        public void WithoutAnIdolTheSlotIsRedAndTheCraftButtonSaysWhy()
        {
            World world = Forge.AtForge(5);
            Assert.Equal("Idol", Forge.Text(world, 0, "res_name"));
            Assert.Equal(Color.red, world.Gui.m_recipeRequirementList[0].transform.Find("res_name").GetComponent<TMPro.TMP_Text>().color);
            // With no idol owned, the craft button is off and its tooltip gives the reason instead
            // of the game's missing-requirements text.
            Assert.Equal("No idol available", world.Gui.m_itemCraftType.text);
            Assert.False(world.Gui.m_craftButton.interactable);
            Assert.Equal("No idol of this type is available.", world.Gui.m_craftButton.GetComponent<UITooltip>().m_text);
        }

        [Fact]
        public void AwayFromTheForgeTheSlotsComeBackAsTheGameMadeThem()
        {
            // Without an idol the forge's craft button says so.
            World world = Forge.AtForge(5);
            // Switching the station and letting a frame pass restores the game's slots. Slot 1
            // holds the recipe's Iron again with its image and tooltip on, and no forge recipe
            // stays selected.
            world.Player.m_currentStation = world.Workbench;
            world.Frame();
            Assert.Equal("Workbench", world.Gui.m_craftingStationName.text);
            Assert.Null(Forge.Swap(world, 1));
            Assert.Equal("Iron", Forge.Text(world, 1, "res_name"));
            Assert.True(Forge.Tooltip(world, 1).enabled);
            Assert.True(world.Gui.m_recipeRequirementList[1].GetComponent<Image>().enabled);
            Assert.Null(ForgeSelection.CurrentRecipe);
            Assert.Equal("Missing requirements", world.Gui.m_craftButton.GetComponent<UITooltip>().m_text);

            // An upgrade without an idol runs as the game's own.
            ItemDrop.ItemData club = world.Give("Club", 2);
            world.Give("Wood", 1, 100);
            world.OpenAt(world.Workbench);
            world.Select(1);
            world.Click(world.Gui.m_craftButton);
            while (world.Gui.m_craftTimer >= 0f) world.Frame(1f);
            // The club goes from quality 2 to 3 and costs Material("Wood", 2).GetAmount(3) = (3 -
            // 1) * 2 = 4 wood, so 100 wood leaves 96.
            Assert.Equal(3, world.Player.GetInventory().m_inventory.Single(item => item.m_shared == club.m_shared).m_quality);
            Assert.Equal(96, Forge.Count(world, "Wood"));
        }
    }

    public class OddsTooltipTests
    {
        [Fact]
        public void TheIdolSlotListsEachOutcomeTheKeepChancesAndTheSafeTier()
        {
            // Upgrader4Weapon is shown as Battle Idol 5 because MakeItems names each idol tier +
            // 1. It is just right at quality 12, and no +4% appears until a failure is recorded.
            World world = Forge.AtForge(12, "Upgrader4Weapon");
            UITooltip idol = Forge.Tooltip(world, 0);
            Assert.Equal("Battle Idol 5", idol.m_topic);
            Assert.Equal("ItemTooltip", idol.m_tooltipPrefab.name);
            foreach (string line in new[] { "Just right for this item.", "Success: ", "Loses a level: ", "Back to its normal best: ",
                "Kept on a success: ", "Kept otherwise: ", "Current safe tier: <color=orange>Battle Idol 5</color>" })
                Assert.Contains(line, idol.m_text);
            Assert.DoesNotContain("+4%", idol.m_text);
            // With no trophy offered, the trophy slot points the player to the T key.
            Assert.StartsWith("None offered. Press <color=orange>T</color>", Forge.Tooltip(world, 2).m_text);

            // Recording one failed attempt and refreshing with a frame adds a +4% to the tooltip.
            // The UITooltip read above is the same object and now holds the new text.
            IdolLuck.Record(false);
            world.Frame();
            Assert.Contains("Kept otherwise: <color=orange>", idol.m_text);
            Assert.Contains("</color> <color=orange>+4%</color>", idol.m_text);
        }

        [Fact]
        public void TheTrophySlotTellsTheFavourOrThatTheIdolIsTooWeak()
        {
            World world = Forge.AtForge(12, "Upgrader3Weapon", "Upgrader4Weapon", "TrophyWolf");
            // The trophy swap opens the picker, and its first option offers the wolf.
            world.Click(Forge.Swap(world, 3));
            world.Click(Forge.PickerOptions(world)[0]);
            UITooltip trophy = Forge.Tooltip(world, 2);
            Assert.Equal("Wolf Trophy", trophy.m_topic);
            foreach (string line in new[] { "offering.", "Fewer failures: ", "Fewer resets: ", "Idol kept: <color=orange>+" })
                Assert.Contains(line, trophy.m_text);
            Assert.DoesNotContain("Full strength", trophy.m_text);

            // The idol picker lists owned idols weakest first, so option 0 is the tier-3 idol.
            // Choosing it turns the trophy tooltip read earlier into the too-weak notice.
            world.Click(Forge.Swap(world, 1));
            world.Click(Forge.PickerOptions(world)[0]);
            Assert.Equal("Your idol is too weak: trophy sacrifices are prohibited.", trophy.m_text);
            Assert.StartsWith("Too weak for this item", Forge.Tooltip(world, 0).m_text);
        }
    }

    public class RecipeListTests
    {
        [Fact]
        public void RecipesWithAnOwnedIdolComeFirstByOddsAndTheRestAreDimmed()
        {
            World world = Forge.Build();
            // Every item is given at quality 1 except the sword at quality 5. The idols owned are
            // tier 2 of each family.
            foreach (string item in new[] { "Club", "ArmorIronChest", "ShieldBronzeBuckler", "Upgrader2Weapon", "Upgrader2Armor" }) world.Give(item);
            world.Give("SwordIron", 5);
            world.OpenAt(world.Forge);

            // The club's recipe has no idol requirement, so it comes last and dimmed. The
            // buckler's recipe asks only for a tier-1 armor idol, which is weaker than the tier-2
            // one owned.
            Assert.Equal(new[] { "ShieldBronzeBuckler", "ArmorIronChest", "SwordIron", "Club" },
                world.Gui.m_availableRecipes.Select(pair => pair.ItemData.m_dropPrefab.name));
            // Rows sit one m_recipeListSpace apart going down from y = 0, which is what
            // World.Select relies on to map a row index to a button.
            for (int row = 0; row < 4; row++)
                Assert.Equal(-row * world.Gui.m_recipeListSpace, ((RectTransform)world.Gui.m_availableRecipes[row].InterfaceElement.transform).anchoredPosition.y);
            Transform club = world.Gui.m_availableRecipes[3].InterfaceElement.transform;
            Assert.Equal(0f, club.Find("icon").GetComponent<Image>().color.a);
            Assert.Equal(0.66f, club.Find("name").GetComponent<TMPro.TMP_Text>().color.r);

            world.Select(0);
            Assert.Equal("ShieldBronzeBuckler", world.Gui.m_selectedRecipe.ItemData.m_dropPrefab.name);
        }
    }

    public class StationTierTests
    {
        [Fact]
        public void TheLevelBoxShowsTheRefinementTierOnlyAtTheForge()
        {
            // The player holds what the recipe needs, so at the Workbench the station level alone decides.
            World world = Forge.AtForge(12, "Upgrader4Weapon", "Upgrader2Weapon");
            // At the forge the level box shows the refinement tier, 5 here, rather than a station
            // level.
            Assert.Equal("5", world.Gui.m_minStationLevelText.text);

            world.Player.m_currentStation = world.Workbench;
            world.Workbench.m_level = 12;
            world.Frame();
            // 13 is GetRequiredStationLevel(13) = 1 + (13 - 1), one above the Workbench's level
            // 12, so crafting stays off.
            Assert.Equal("13", world.Gui.m_minStationLevelText.text);
            Assert.False(world.Gui.m_craftButton.interactable);
        }
    }

    public class PickerTests
    {
        [Fact]
        public void TheIdolPickerListsOwnedIdolsAndSelectsTheClickedOne()
        {
            World world = Forge.AtForge(5, "Upgrader1Weapon", "Upgrader2Weapon", "TrophyWolf");
            world.Click(Forge.Swap(world, 1));
            // The options list the two owned idols weakest first, and the first one is the
            // selection before any click.
            Button[] options = Forge.PickerOptions(world);
            Assert.Equal(2, options.Length);
            Assert.Equal("Too weak for this item.\n\nSuccess: <color=orange>82%</color>\n\nSelected.", Forge.OptionText(options[0]));
            Assert.Equal("Just right for this item.\n\nSuccess: <color=orange>85%</color>", Forge.OptionText(options[1]));

            // Choosing an option closes the picker and makes tier 2 the selection, and the idol
            // slot's name changes to Iron.
            world.Click(options[1]);
            Assert.Empty(Forge.PickerOptions(world));
            Assert.Equal(2, ForgeSelection.SelectedIdolTier);
            Assert.Equal("Iron", Forge.Text(world, 0, "res_name"));

            // A too weak idol withdraws the offered trophy.
            world.Click(Forge.Swap(world, 3));
            world.Click(Forge.PickerOptions(world)[0]);
            Assert.NotNull(ForgeSelection.SelectedTrophy);
            world.Click(Forge.Swap(world, 1));
            world.Click(Forge.PickerOptions(world)[0]);
            Assert.Null(ForgeSelection.SelectedTrophy);
        }

        [Fact]
        public void AClickWhileRefiningChangesNothing()
        {
            World world = Forge.AtForge(5, "Upgrader1Weapon", "Upgrader2Weapon");
            world.Click(Forge.Swap(world, 1));
            Button[] options = Forge.PickerOptions(world);
            // Pressing craft starts an attempt, so the click on the tier-2 option that follows is
            // ignored and tier 1 stays selected.
            world.Gui.OnCraftPressed();
            world.Click(options[1]);
            Assert.Equal(1, ForgeSelection.SelectedIdolTier);
        }

        [Fact]
        public void TheTrophyPickerOffersEachNonBossTrophyWeakestFirstAndTakesItBack()
        {
            World world = Forge.AtForge(5, "Upgrader2Weapon", "TrophyWolf", "TrophyBoar", "TrophyBoar", "TrophyEikthyr");
            world.Click(Forge.Swap(world, 3));
            Button[] options = Forge.PickerOptions(world);
            // The two boar trophies give a single option, Eikthyr is not offered, and boar comes
            // before wolf.
            Assert.Equal(new[] { "Boar Trophy", "Wolf Trophy" }, options.Select(option => option.GetComponent<UITooltip>().m_topic));
            Assert.EndsWith("offering.", Forge.OptionText(options[1]));

            world.Click(options[1]);
            Assert.Equal("Wolf", Forge.Text(world, 2, "res_name"));
            // Clicking an offered trophy a second time takes it back, and the slot returns to the
            // word Trophy.
            world.Click(Forge.Swap(world, 3));
            Assert.EndsWith("Offered. Click again to take it back.", Forge.OptionText(Forge.PickerOptions(world)[1]));
            world.Click(Forge.PickerOptions(world)[1]);
            Assert.Null(ForgeSelection.SelectedTrophy);
            Assert.Equal("Trophy", Forge.Text(world, 2, "res_name"));
        }

        [Fact]
        public void PressingTOpensTheTrophyPickerOnlyWhenATrophyCanBeOffered()
        {
            World world = Forge.AtForge(5, "Upgrader2Weapon", "TrophyWolf", "TrophyBoar");
            // T opens the same picker as the trophy swap button, here with both owned trophies
            // listed.
            world.Press(KeyCode.T);
            Assert.Equal(2, Forge.PickerOptions(world).Length);

            // The chosen idol is too weak for a trophy.
            world = Forge.AtForge(5, "Upgrader1Weapon", "TrophyWolf");
            world.Press(KeyCode.T);
            Assert.Empty(Forge.PickerOptions(world));
        }
    }

    public class CraftPressTests
    {
        /// <summary>
        /// Builds an AtForge(5, ...) world with the tier-2 weapon idol and offers the wolf trophy
        /// through the picker.
        /// </summary>
        private static World WithTrophy()
        {
            World world = Forge.AtForge(5, "Upgrader2Weapon", "TrophyWolf");
            world.Click(Forge.Swap(world, 3));
            world.Click(Forge.PickerOptions(world)[0]);
            return world;
        }

        [Fact]
        public void PressingCraftLocksTheChosenIdolAndTrophyAndCancellingDropsThem()
        {
            World world = WithTrophy();
            // Pressing craft starts the timer and copies the chosen idol tier and trophy into
            // ForgeSelection.Pending, and cancelling clears Pending.
            world.Gui.OnCraftPressed();
            Assert.True(world.Gui.m_craftTimer >= 0f);
            Assert.Equal(2, ForgeSelection.Pending.IdolTier);
            Assert.Equal("$item_trophy_wolf", ForgeSelection.Pending.Trophy.m_shared.m_name);
            world.Gui.OnCraftCancelPressed();
            Assert.Null(ForgeSelection.Pending);
        }

        [Fact]
        public void AnOfferedTrophyThatLeftTheInventoryIsNotLocked()
        {
            World world = WithTrophy();
            // The offered trophy leaves the inventory before the press, so the attempt still
            // starts but locks no trophy.
            world.Player.GetInventory().RemoveItem("$item_trophy_wolf", 1);
            world.Gui.OnCraftPressed();
            Assert.True(world.Gui.m_craftTimer >= 0f);
            Assert.Null(ForgeSelection.Pending.Trophy);
        }

        [Fact]
        public void WithoutAnIdolOfTheFamilyNoAttemptStarts()
        {
            World world = Forge.AtForge(5, "Upgrader2Armor");
            // Only an armor idol is owned, which is not of the family this recipe needs, so the
            // timer stays below zero and nothing is locked.
            world.Gui.OnCraftPressed();
            Assert.True(world.Gui.m_craftTimer < 0f);
            Assert.Null(ForgeSelection.Pending);
        }

        private static World Full(int quality, string idol)
        {
            World world = Forge.AtForge(quality, idol);
            while (world.Player.GetInventory().GetEmptySlots() > 0) world.Give("Club");
            world.Frame();
            return world;
        }

        [Fact]
        public void AFullInventoryRefusesOnlyAnAttemptThatCanDestroyTheItem()
        {
            // Quality 5 with the tier-2 idol may start with no free slot. Quality 12 with the
            // tier-1 idol, an attempt that can destroy the item, is refused with the
            // inventory_full text.
            World safe = Full(5, "Upgrader2Weapon");
            safe.Gui.OnCraftPressed();
            Assert.True(safe.Gui.m_craftTimer >= 0f);

            World risky = Full(12, "Upgrader1Weapon");
            risky.Gui.OnCraftPressed();
            Assert.True(risky.Gui.m_craftTimer < 0f);
            Assert.Equal("Inventory full", risky.Player.m_lastCenterMessage);
        }

        [Fact]
        public void ClosingTheInventoryClearsTheSelectionTooltipsAndPicker()
        {
            World world = Forge.AtForge(5, "Upgrader1Weapon", "Upgrader2Weapon");
            world.Click(Forge.Swap(world, 1));
            // Closing clears the selected recipe, hides the picker, and puts back the SlotTooltip
            // prefab that World.MakeGui gave the requirement slots in place of the forge's
            // ItemTooltip.
            world.Close();
            Assert.Null(ForgeSelection.CurrentRecipe);
            Assert.False(Forge.Picker(world).gameObject.activeSelf);
            Assert.Equal("SlotTooltip", Forge.Tooltip(world, 0).m_tooltipPrefab.name);
        }
    }

    public class GameTweakTests
    {
        [Fact]
        public void UpgradesTakeHalfTheGamesTime()
        {
            World world = Forge.Build();
            Assert.Equal(2f, world.Gui.m_upgraderDuration);
            Assert.Equal(0.5f, world.Gui.m_upgraderDurationPerLevel);
        }

        [Fact]
        public void TheSwapWordIsAddedForEachLanguageWithEnglishAsTheFallback()
        {
            Forge.Build();
            // German has its own word, and a language with no entry, here Klingon, falls back to
            // the English Swap.
            Localization.instance.SetLanguage("German");
            Assert.Equal("Wechseln", Localization.instance.Localize("$goodtential_swap"));
            Assert.Equal("Wechseln", ForgeSwapWordPatch.Text());
            Localization.instance.SetLanguage("Klingon");
            Assert.Equal("Swap", ForgeSwapWordPatch.Text());
        }

        private static int FewerFailures(World world)
            => int.Parse(Regex.Match(Forge.Tooltip(world, 2).m_text, @"Fewer failures: <color=orange>(\d+)%").Groups[1].Value);

        private static void OfferWolf(World world)
        {
            world.Click(Forge.Swap(world, 3));
            world.Click(Forge.PickerOptions(world)[0]);
        }

        [Fact]
        public void ATrophyUsedInAnAttemptIsWeakerUntilItHasRested()
        {
            World world = Forge.AtForge(5, "Upgrader2Weapon", "TrophyWolf", "TrophyWolf");
            OfferWolf(world);
            int rested = FewerFailures(world);
            // A fixed seed makes the attempt's roll repeatable; with seed 12 it fails and leaves
            // the sword at quality 5.
            UnityEngine.Random.InitState(12);
            world.Click(world.Gui.m_craftButton);
            while (world.Gui.m_craftTimer >= 0f) world.Frame(1f);
            Assert.Equal("Refinement failed. Iron Sword remains at quality 5.", world.Player.m_lastCenterMessage);

            OfferWolf(world);
            // The wolf used in the attempt now gives a smaller Fewer failures value and a rest
            // time of about one day.
            Assert.Contains("Full strength again in about <color=orange>1</color> day.", Forge.Tooltip(world, 2).m_text);
            Assert.True(FewerFailures(world) < rested);
            // 3 * 1800 = 5400 seconds of game time, followed by a frame longer than a minute,
            // bring the wolf back to the value measured before the attempt.
            world.PassGameTime(3 * 1800.0);
            world.Frame(61f);
            Assert.Equal(rested, FewerFailures(world));
            Assert.DoesNotContain("Full strength", Forge.Tooltip(world, 2).m_text);
        }
    }
}
