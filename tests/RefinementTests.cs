/*
 * Drives refinement end to end through the forge GUI. Each test builds a world holding a sword of
 * a given quality, two idols and any extra items, then seeds Unity's random generator. It presses
 * the craft button and steps frames until the craft timer goes negative. The seeds are picked so
 * that each fact lands on exactly one outcome. Each test then checks the item, the centre message,
 * what was paid and, through AssertRestored, that the shared game state the attempt touched is
 * back as it was.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ValtaRia.Tests
{
    /// <summary>Job 10: one seeded attempt for each outcome, through the craft button.</summary>
    public class RefinementTests
    {
        /// <summary>
        /// Set by Prepare, which every fact must call before Attempt; xUnit creates a fresh
        /// instance per fact, so nothing leaks between tests.
        /// </summary>
        private World _world;
        /// <summary>
        /// Kept from before the attempt so AssertRestored can check, by reference, that the very
        /// same resource array is back on the recipe.
        /// </summary>
        private Piece.Requirement[] _resources;
        private EffectList _failEffects;
        // Every message the attempt showed.
        private string _shown;

        private void Prepare(int quality, string idol, params string[] items)
        {
            // The idol is listed twice, so every world starts with two idols. A count of one
            // afterwards means the idol was consumed, and two means it was spared.
            _world = Forge.AtForge(quality, new[] { idol, idol }.Concat(items).ToArray());
            _resources = ObjectDB.instance.m_recipes[0].m_resources;
            _failEffects = _world.Forge.m_craftItemDoneFailEffects;
        }

        private void Attempt(int seed)
        {
            // Seeding right before the click makes the roll reproducible; every outcome asserted
            // below depends on this seed.
            UnityEngine.Random.InitState(seed);
            _world.Click(_world.Gui.m_craftButton);
            // Fails early if the click did not start a craft, since the loop below would then exit
            // at once and the later assertions would fail for a less obvious reason.
            Assert.True(_world.Gui.m_craftTimer >= 0f);
            // Steps one-second frames until the timer drops below zero and captures everything
            // printed meanwhile, so tests can check which of the game's own messages were
            // suppressed.
            _shown = Forge.Printed(() =>
            {
                while (_world.Gui.m_craftTimer >= 0f) _world.Frame(1f);
            });
        }

        /// <summary>What every attempt leaves as it was: the recipe, the idol's chances, the station's effects.</summary>
        private void AssertRestored(string idol)
        {
            Assert.Same(_resources, ObjectDB.instance.m_recipes[0].m_resources);
            Assert.False(ObjectDB.instance.m_recipes[0].m_requireOnlyOneIngredient);
            ItemDrop.ItemData.SharedData shared = ObjectDB.instance.GetItemPrefab(idol).GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(0.5f, shared.m_upgradeChance);
            Assert.Equal(0.2f, shared.m_breakChance);
            Assert.Same(_failEffects, _world.Forge.m_craftItemDoneFailEffects);
            // The picked trophy and the forge context must be cleared after every outcome,
            // including destruction of the item.
            Assert.Null(ForgeSelection.SelectedTrophy);
            Assert.False(ForgeContext.Active);
        }

        /// <summary>
        /// Counts objects named after the prefab plus "(Clone)", which is how Unity names
        /// instantiated copies. Tests compare counts taken before and after an attempt to see
        /// exactly one new effect.
        /// </summary>
        private static int Live(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == name + "(Clone)");

        [Fact]
        public void SuccessPaysIdolTrophyAndMaterialsAndKeepsTheGamesMessage()
        {
            Prepare(5, "Upgrader2Weapon", "TrophyWolf");
            // Opens the picker on slot 3 and takes its first option, which puts the wolf trophy
            // into play; it is consumed below.
            _world.Click(Forge.Swap(_world, 3));
            _world.Click(Forge.PickerOptions(_world)[0]);
            // Seed 0 at quality 5 rolls an ordinary success of one level.
            Attempt(0);

            Assert.Equal(6, Forge.Sword(_world).m_quality);
            Assert.Equal("Iron Sword was upgraded to quality 6", _world.Player.m_lastCenterMessage);
            Assert.Equal(1, Forge.Count(_world, "Upgrader2Weapon"));
            Assert.Equal(0, Forge.Count(_world, "TrophyWolf"));
            Assert.Equal(90, Forge.Count(_world, "Iron"));
            // The idol was consumed, so the run of idol losses stands at one.
            Assert.Equal(1, IdolLuck.Losses);
            Assert.True(_world.Player.m_customData.ContainsKey("goodtential_fatigue_$item_trophy_wolf"));
            AssertRestored("Upgrader2Weapon");

            // The panel is refreshed after the attempt, so a second press refines the new quality.
            Assert.Equal("80% success   20% fail", _world.Gui.m_itemCraftType.text);
            // The second attempt refines quality 6 and costs 12 more iron, taking it from 90 to
            // 78.
            Attempt(0);
            Assert.Equal(78, Forge.Count(_world, "Iron"));
        }

        [Fact]
        public void JackpotRaisesSeveralLevelsSparesTheIdolWithItsSoundAndPlaysTheBonus()
        {
            Prepare(5, "Upgrader2Weapon");
            int bonuses = Live("vfx_upgrade_bonus");
            // Seed 42 rolls a jackpot: quality 5 jumps three levels to 8.
            Attempt(42);

            Assert.Equal(8, Forge.Sword(_world).m_quality);
            Assert.Equal("Exceptional refinement! Iron Sword reached quality 8.", _world.Player.m_lastCenterMessage);
            Assert.DoesNotContain("was upgraded", _shown);
            Assert.Equal(2, Forge.Count(_world, "Upgrader2Weapon"));
            Assert.Single(_world.Player.GetComponent<AudioSource>().played);
            Assert.Equal(0, IdolLuck.Losses);
            Assert.Equal(bonuses + 1, Live("vfx_upgrade_bonus"));
            AssertRestored("Upgrader2Weapon");
        }

        [Fact]
        public void LossLowersOneLevelAndReplaysTheFailEffectWithoutProjectiles()
        {
            Prepare(8, "Upgrader3Weapon");
            int effects = Live("vfx_upgrade_fail");
            // Seed 0 with a tier 3 idol at quality 8 rolls an ordinary loss of one level.
            Attempt(0);

            Assert.Equal(7, Forge.Sword(_world).m_quality);
            Assert.Equal("Refinement failed. Iron Sword was reduced to quality 7.", _world.Player.m_lastCenterMessage);
            Assert.DoesNotContain("The upgrade failed", _shown);
            Assert.Equal(1, Forge.Count(_world, "Upgrader3Weapon"));
            Assert.Equal(effects + 1, Live("vfx_upgrade_fail"));
            // The replayed fail effect must appear only as an effect instance, never as a
            // Projectile.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Projectile>(), p => p.name == "vfx_upgrade_fail(Clone)");
            AssertRestored("Upgrader3Weapon");
        }

        [Fact]
        public void CompleteLossFallsBackToTheNormalBest()
        {
            Prepare(12, "Upgrader4Weapon");
            // Seed 79 at quality 12 rolls a complete loss, which drops the sword to its normal
            // best, quality 4.
            Attempt(79);

            Assert.Equal(4, Forge.Sword(_world).m_quality);
            Assert.Equal("Refinement failed. Iron Sword was reduced back to its base form at quality 4.", _world.Player.m_lastCenterMessage);
            Assert.Equal(1, Forge.Count(_world, "Upgrader4Weapon"));
            AssertRestored("Upgrader4Weapon");
        }

        [Fact]
        public void DestructionTakesTheItem()
        {
            Prepare(12, "Upgrader1Weapon");
            // A tier 1 idol at quality 12 is far below the required tier, and seed 12 lands in the
            // destruction band.
            Attempt(12);

            Assert.Null(Forge.Sword(_world));
            Assert.Equal("Refinement failed. Iron Sword was destroyed.", _world.Player.m_lastCenterMessage);
            Assert.DoesNotContain("broke at quality", _shown);
            Assert.Equal(1, Forge.Count(_world, "Upgrader1Weapon"));
            AssertRestored("Upgrader1Weapon");
        }
    }
}
