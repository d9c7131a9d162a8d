/*
 * Unit tests for the pure forge rules and data, apart from the GUI. ForgeRules turns quality,
 * required tier, idol tier, an optional trophy and a number into odds, and rolls outcomes and
 * success gains from them. ForgeData supplies the tiers, prestige and trophy multipliers those
 * odds depend on. The remaining classes cover boss-trophy detection, the idol-luck streak and the
 * trophy rest that builds up with use and thaws with game time. Tests that need ObjectDB or a
 * player call Forge.Build first.
 */
using UnityEngine;
using Xunit;

namespace ValtaRia.Tests
{
    public class ForgeRulesTests
    {
        [Fact]
        public void OddsAtTheRequiredTierSplitFailureIntoOrdinaryAndCompleteLoss()
        {
            // At quality 3, with the idol matching the required tier 2, the split is 75% success
            // and 25% ordinary failure, with no complete loss yet.
            ForgeOdds low = ForgeRules.GetOdds(3, 2, 2, null, 30f);
            Assert.Equal(0.75f, low.Success, 4);
            Assert.Equal(0.25f, low.OrdinaryFailure, 4);
            Assert.Equal(0f, low.CompleteLoss);
            Assert.False(low.FailureIsIgnore);
            // At quality 1 the same failure band is marked as ignored rather than counted as a
            // loss.
            Assert.True(ForgeRules.GetOdds(1, 2, 2, null, 30f).FailureIsIgnore);

            // At quality 8 failure totals 35%, and complete loss takes a tenth of it: 0.035
            // against 0.315.
            ForgeOdds high = ForgeRules.GetOdds(8, 2, 2, null, 30f);
            Assert.Equal(0.035f, high.CompleteLoss, 4);
            Assert.Equal(0.315f, high.OrdinaryFailure, 4);
        }

        [Fact]
        public void EachSurplusTierShrinksFailureAndLoss()
        {
            // One tier above the requirement multiplies ordinary failure by 0.72 and complete loss
            // by 0.45, and a surplus never destroys.
            ForgeOdds odds = ForgeRules.GetOdds(8, 2, 3, null, 30f);
            Assert.Equal(0.315f * 0.72f, odds.OrdinaryFailure, 4);
            Assert.Equal(0.035f * 0.45f, odds.CompleteLoss, 4);
            Assert.Equal(0f, odds.Destruction);
        }

        [Fact]
        public void ADeficitWorsensOddsIgnoresTheTrophyAndDestroysFromThreeTiers()
        {
            var trophy = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_trophy_wolf" } };
            // One tier short at quality 10 lowers success to 62.5%. The wolf trophy is ignored, so
            // the jackpot chance stays at 0.3.
            ForgeOdds one = ForgeRules.GetOdds(10, 3, 2, trophy, 30f);
            Assert.Equal(0.625f, one.Success, 4);
            Assert.Equal(0.0475f, one.CompleteLoss, 4);
            Assert.Equal(0f, one.Destruction);
            Assert.Equal(0.3f, one.JackpotChance, 4);

            // Three tiers short turns the complete-loss band into destruction of 5.25%. At quality
            // 7 the same deficit gives no destruction.
            ForgeOdds three = ForgeRules.GetOdds(10, 3, 0, null, 30f);
            Assert.Equal(0f, three.CompleteLoss);
            Assert.Equal(0.0525f, three.Destruction, 4);
            Assert.Equal(0f, ForgeRules.GetOdds(7, 3, 0, null, 30f).Destruction);
        }

        [Fact]
        public void TheRollWalksTheBandsInOrder()
        {
            // Only the bands set to 1 can be hit, so the seed matters just for the 1% destruction
            // case.
            Random.InitState(1);
            Assert.Equal(ForgeOutcome.Success, ForgeRules.RollOutcome(new ForgeOdds { Success = 1f }));
            Assert.Equal(ForgeOutcome.Ignore, ForgeRules.RollOutcome(new ForgeOdds { OrdinaryFailure = 1f, FailureIsIgnore = true }));
            Assert.Equal(ForgeOutcome.Loss, ForgeRules.RollOutcome(new ForgeOdds { OrdinaryFailure = 1f }));
            Assert.Equal(ForgeOutcome.CompleteLoss, ForgeRules.RollOutcome(new ForgeOdds { CompleteLoss = 1f }));
            // Destruction at 1% with every other band empty still yields Destroyed. The slack left
            // over lands in destruction when that band is non-zero, in contrast to the case below.
            Assert.Equal(ForgeOutcome.Destroyed, ForgeRules.RollOutcome(new ForgeOdds { Destruction = 0.01f }));
            // Rounding slack without destruction is an ordinary failure.
            Assert.Equal(ForgeOutcome.Loss, ForgeRules.RollOutcome(new ForgeOdds()));
        }

        [Fact]
        public void ASuccessGainsOneLevelOrAJackpotOfTwoToFive()
        {
            // With a jackpot chance of 0 a success always gains one level.
            Assert.Equal(1, ForgeRules.RollSuccessGain(0f));
            Random.InitState(3);
            int top = 0;
            // With the chance at 1, 3000 seeded rolls must stay within 2 to 5 and must reach 5 at
            // least once, so the top of the range can actually be rolled.
            for (int i = 0; i < 3000; i++)
            {
                int gain = ForgeRules.RollSuccessGain(1f);
                Assert.InRange(gain, 2, 5);
                top = Mathf.Max(top, gain);
            }
            Assert.Equal(5, top);
        }

        [Fact]
        public void KeepChanceIsClamped()
        {
            Forge.Build();
            // Values inside the range pass through (0.61 here). The last two calls are pinned at
            // the bounds 0.9 and 0.15.
            Assert.Equal(0.61f, ForgeRules.KeepChance(0.45f, 4, 2, null, 30f), 4);
            Assert.Equal(0.9f, ForgeRules.KeepChance(0.85f, 7, 0, null, 30f));
            Assert.Equal(0.15f, ForgeRules.KeepChance(0.45f, 0, 7, null, 30f));
        }
    }

    public class ForgeDataTests
    {
        private static ItemDrop.ItemData Sword(int maxQuality)
            => new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_maxQuality = maxQuality } };

        private static ItemDrop.ItemData Trophy(string prefab, string name)
            => new ItemDrop.ItemData { m_dropPrefab = prefab != null ? new GameObject(prefab) : null, m_shared = new ItemDrop.ItemData.SharedData { m_name = name } };

        [Fact]
        public void TiersRiseEveryThreeLevelsPastTheNormalBestWithinTheTable()
        {
            // Normal best 4 with base tier 2: levels 5 to 7 stay at tier 2, 8 to 10 are tier 3,
            // and 11 is tier 4.
            Assert.Equal(2, ForgeData.GetPlayTier(Sword(4), null, 7, 2));
            Assert.Equal(3, ForgeData.GetPlayTier(Sword(4), null, 8, 2));
            Assert.Equal(4, ForgeData.GetPlayTier(Sword(4), null, 11, 2));
            Assert.Equal(2, ForgeData.GetRequiredTier(Sword(4), null, 2, 2, IdolFamily.Battle));
            // Quality 40 from tier 6 would run past the table, so the required tier stops at 7.
            Assert.Equal(7, ForgeData.GetRequiredTier(Sword(4), null, 40, 6, IdolFamily.Battle));
        }

        [Fact]
        public void TheContinuousTierClimbsHalfATierToTheNormalBestThenAThirdALevel()
        {
            // Up to the normal best 4 the tier climbs half a tier, 1.5 to 2; quality 7 adds three
            // levels at a third each, reaching 3.
            Assert.Equal(1.5f, ForgeData.GetContinuousTier(Sword(4), null, 1, 2, IdolFamily.Battle), 4);
            Assert.Equal(2f, ForgeData.GetContinuousTier(Sword(4), null, 4, 2, IdolFamily.Battle), 4);
            Assert.Equal(3f, ForgeData.GetContinuousTier(Sword(4), null, 7, 2, IdolFamily.Battle), 4);
            // An item whose normal best is 1 with base tier 0 stays at 0.
            Assert.Equal(0f, ForgeData.GetContinuousTier(Sword(1), null, 1, 0, IdolFamily.Battle));
        }

        [Fact]
        public void ReferencePrestigeInterpolatesTheTable()
        {
            // Tier 2.5 lies between two entries and gives 35. Tiers -1 and 9 return 6 and 82.
            Assert.Equal(35f, ForgeData.GetItemReferencePrestige(2.5f), 4);
            Assert.Equal(82f, ForgeData.GetItemReferencePrestige(9f));
            Assert.Equal(6f, ForgeData.GetItemReferencePrestige(-1f));
        }

        [Fact]
        public void TrophyPrestigeComesFromTheTableThenTheFirstMatchingRule()
        {
            // A known prefab name takes the table value. Unknown names fall through to name rules,
            // and a trophy with no prefab is matched by its display name alone.
            Assert.Equal(32f, ForgeData.GetTrophyPrestige(Trophy("TrophyWolf", "$item_trophy_wolf")));
            Assert.Equal(34f, ForgeData.GetTrophyPrestige(Trophy("Trophy_DraugrElite_Mod", "x")));
            Assert.Equal(10f, ForgeData.GetTrophyPrestige(Trophy(null, "$Deer-White trophy")));
            // An unmatched trophy gets 40, and no trophy gets 0.
            Assert.Equal(40f, ForgeData.GetTrophyPrestige(Trophy("TrophyUnknown", "$item_unknown")));
            Assert.Equal(0f, ForgeData.GetTrophyPrestige(null));
        }

        [Fact]
        public void TheTrophyMultiplierFollowsPrestigeAndNamesItsBand()
        {
            Forge.Build();
            ItemDrop.ItemData wolf = Trophy("TrophyWolf", "$item_trophy_wolf");
            // No trophy and boss trophies leave the odds unchanged at 1.
            Assert.Equal(1f, ForgeData.GetTrophyBadOutcomeMultiplier(null, 32f));
            Assert.Equal(1f, ForgeData.GetTrophyBadOutcomeMultiplier(Trophy("TrophyEikthyr", "$item_trophy_eikthyr"), 32f));
            Assert.Equal(0.093f, ForgeData.GetTrophyBadOutcomeMultiplier(wolf, 32f), 3);
            // The multiplier is held between 0.005 and 0.995 however far the reference prestige
            // moves.
            Assert.Equal(0.005f, ForgeData.GetTrophyBadOutcomeMultiplier(wolf, -100f));
            Assert.Equal(0.995f, ForgeData.GetTrophyBadOutcomeMultiplier(wolf, 100f));
            Assert.Contains("great", ForgeData.GetFavorDescription(wolf, 32f));
            Assert.Contains("meagre", ForgeData.GetFavorDescription(wolf, 60f));
            Assert.Contains("greatly pleased", ForgeData.GetFavorDescription(wolf, 10f));
            Assert.Equal("No trophy is offered.", ForgeData.GetFavorDescription(null, 10f));
        }

        [Fact]
        public void IdolsParseFromTheirPrefabNamesIgnoringCase()
        {
            // Names are matched without regard to case: "upgrader3armor" parses as tier 3 of the
            // Protection family.
            Assert.True(ForgeData.TryParseIdol(new GameObject("upgrader3armor", typeof(ItemDrop)).GetComponent<ItemDrop>(), out int tier, out IdolFamily family));
            Assert.Equal(3, tier);
            Assert.Equal(IdolFamily.Protection, family);
            Assert.False(ForgeData.TryParseIdol(new GameObject("Upgrader8Weapon", typeof(ItemDrop)).GetComponent<ItemDrop>(), out tier, out family));
            // Tier 8 is outside the table, so parsing fails and sets the tier to -1. Asking for a
            // prefab name at tier 9 gives the tier 7 idol.
            Assert.Equal(-1, tier);
            Assert.Equal("Upgrader7Weapon", ForgeData.IdolPrefabName(IdolFamily.Battle, 9));
        }
    }

    public class TrophyEligibilityTests
    {
        [Fact]
        public void BossTrophiesAreKnownByPrefabOrByName()
        {
            // Surrounding spaces and the "(Clone)" suffix are ignored when matching a boss prefab
            // name.
            Assert.True(ForgeTrophyEligibility.IsBossTrophyPrefab(" TrophyEikthyr(Clone) "));
            Assert.False(ForgeTrophyEligibility.IsBossTrophyPrefab("TrophyBoar"));
            Assert.True(ForgeTrophyEligibility.IsBossTrophy(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_trophy_The_Elder" } }));
            Assert.False(ForgeTrophyEligibility.IsBossTrophy(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_trophy_boar" } }));
            Assert.False(ForgeTrophyEligibility.IsBossTrophy(null));
        }
    }

    public class IdolLuckTests
    {
        [Fact]
        public void LossesLiftTheKeepChanceUpToThreeAndResetOnAKeptIdolOrAnotherPlayer()
        {
            World world = Forge.Build();
            // Four losses in a row count as only three; the bonus is 0.12, which is 0.04 per loss.
            for (int i = 0; i < 4; i++) IdolLuck.Record(false);
            Assert.Equal(3, IdolLuck.Losses);
            Assert.Equal(0.12f, IdolLuck.Bonus, 4);
            IdolLuck.Record(true);
            Assert.Equal(0, IdolLuck.Losses);

            IdolLuck.Record(false);
            // Changing the player's ID is enough to clear the streak, so one player's losses never
            // help another.
            world.Player.m_playerID++;
            Assert.Equal(0, IdolLuck.Losses);
        }
    }

    public class TrophyFatigueTests
    {
        [Fact]
        public void RestIsCappedAtThreeDaysAndThawsWithGameTime()
        {
            World world = Forge.Build();
            ItemDrop.ItemData wolf = world.Give("TrophyWolf");
            // Five uses rest the trophy for only three days.
            for (int i = 0; i < 5; i++) TrophyFatigue.RecordUse(world.Player, wolf);
            Assert.Equal(3f, TrophyFatigue.RestingDays(wolf), 4);
            // 1800 seconds of game time thaws one day in this test world.
            world.PassGameTime(1800.0);
            Assert.Equal(2f, TrophyFatigue.RestingDays(wolf), 4);
            // With 2 of 3 days resting, a 0.5 multiplier moves a third of the way toward 1. Once
            // thawed, it comes back unchanged.
            Assert.Equal(0.5f + 0.5f * (1f / 3f), TrophyFatigue.AdjustMultiplier(wolf, 0.5f), 4);
            world.PassGameTime(10000.0);
            Assert.Equal(0f, TrophyFatigue.RestingDays(wolf));
            Assert.Equal(0.5f, TrophyFatigue.AdjustMultiplier(wolf, 0.5f));
        }
    }
}
