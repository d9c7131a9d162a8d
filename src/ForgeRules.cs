/*
 * Turns a refinement's potential, the chosen idol and the chosen trophy into outcome
 * probabilities, then rolls outcomes against them. GetOdds builds a ForgeOdds whose Success,
 * OrdinaryFailure, CompleteLoss and Destruction bands lie end to end. RollOutcome walks one
 * uniform roll through those bands in that order. GetIdolKeepChance and KeepChance separately
 * decide whether the idol survives an attempt, using the rolled outcome, the tier gap and the
 * trophy. Potential thresholds of 2, 4 and 8 switch loss risks on, and GetRiskWarning reuses the 2
 * and 8 thresholds for the text shown to the player.
 */
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Refinement odds, idol keep chances and outcome rolls.
    /// </summary>
    internal static class ForgeRules
    {
        /// <summary>
        /// These are base idol keep chances for each outcome group; KeepChance adds the tier gap,
        /// the trophy bonus and luck on top of them.
        /// </summary>
        internal const float KeepAfterSuccess = 0.45f;
        internal const float KeepAfterSetback = 0.65f;
        internal const float KeepAfterReset = 0.85f;
        internal const float KeepAfterDestruction = 0.5f;
        /// <summary>
        /// Each idol tier above the required tier adds 0.08 to the keep chance, and each tier below
        /// subtracts 0.08; the total is clamped to the range KeepMin to KeepMax.
        /// </summary>
        private const float KeepPerTier = 0.08f;
        private const float KeepTrophyMax = 0.25f;
        private const float KeepMin = 0.15f;
        private const float KeepMax = 0.9f;

        /// <summary>
        /// The chance drops 0.05 per potential point from 0.9 and floors at 0.65: potential 0 gives
        /// 0.9, 3 gives 0.75, and 5 or more gives 0.65. Negative potential counts as 0.
        /// </summary>
        internal static float GetBaseWinChance(int potential) => Mathf.Max(0.65f, 0.9f - 0.05f * Mathf.Max(0, potential));

        internal static float GetIdolKeepChance(ForgeOutcome outcome, int idolTier, int requiredTier, ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            float baseChance;
            switch (outcome)
            {
                case ForgeOutcome.Success:
                case ForgeOutcome.Jackpot:
                    baseChance = KeepAfterSuccess;
                    break;
                case ForgeOutcome.CompleteLoss:
                    baseChance = KeepAfterReset;
                    break;
                case ForgeOutcome.Destroyed:
                    baseChance = KeepAfterDestruction;
                    break;
                // Loss, Ignore and any other outcome use the setback chance.
                default:
                    baseChance = KeepAfterSetback;
                    break;
            }
            return KeepChance(baseChance, idolTier, requiredTier, trophy, itemReferencePrestige);
        }

        internal static float KeepChance(float baseChance, int idolTier, int requiredTier, ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            // An idol under the required tier gets no trophy keep bonus, which matches GetOdds
            // ignoring the trophy in that case.
            if (idolTier < requiredTier)
            {
                trophy = null;
            }
            // Example: after a success (0.45) with an idol one tier above the requirement, no
            // trophy and zero luck, the result is 0.53; with the idol two tiers below, it is 0.29.
            // Any total is clamped into 0.15 to 0.9.
            return Mathf.Clamp(baseChance + KeepPerTier * (idolTier - requiredTier) + TrophyKeepBonus(trophy, itemReferencePrestige) + IdolLuck.Bonus, KeepMin, KeepMax);
        }

        internal static float TrophyKeepBonus(ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            // Boss trophies never add a keep bonus.
            if (trophy == null || ForgeTrophyEligibility.IsBossTrophy(trophy))
            {
                return 0f;
            }
            float multiplier = ForgeData.GetTrophyBadOutcomeMultiplier(trophy, itemReferencePrestige);
            // Maps the trophy's bad-outcome multiplier linearly onto 0 to 0.25: a multiplier of 1
            // or more gives 0, 0.5 gives about 0.126, and 0.005 or below gives the full 0.25.
            return KeepTrophyMax * Mathf.Clamp01((1f - multiplier) / 0.995f);
        }

        /// <summary>
        /// Each of these returns whether potential has reached its threshold; 2 turns ordinary
        /// failures into real losses, and 8 enables complete loss and, in GetOdds, destruction.
        /// </summary>
        internal static bool LossRiskActive(int potential) => potential >= 2;
        internal static bool MultiLossRiskActive(int potential) => potential >= 4;
        internal static bool CompleteLossRiskActive(int potential) => potential >= 8;

        internal static ForgeOdds GetOdds(int potential, int requiredIdolTier, int selectedIdolTier, ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            float winChance = GetBaseWinChance(potential);
            float failChance = 1f - winChance;
            int deficit = Mathf.Max(0, requiredIdolTier - selectedIdolTier);
            if (deficit > 0)
            {
                // Idol below the required tier: no trophy help, worse odds.
                var odds = new ForgeOdds();
                odds.Success = Mathf.Clamp01(winChance - 0.025f * deficit);
                float failure = 1f - odds.Success;
                // The severe share exists only from potential 8 on: a tenth of the failure chance
                // plus 0.005 per potential point above 8, capped at 0.07.
                float severe = CompleteLossRiskActive(potential) ? Mathf.Min(0.07f, failure * 0.1f + (potential - 8) * 0.005f) : 0f;
                bool destroys = deficit >= 3 && CompleteLossRiskActive(potential);
                // With a deficit of 3 or more, the whole severe share becomes Destruction and
                // CompleteLoss stays 0; otherwise it is all CompleteLoss. Example: potential 8,
                // required tier 3 and idol tier 0 give Success 0.575, Destruction 0.0425,
                // OrdinaryFailure 0.3825 and Jackpot 0.5.
                odds.Destruction = destroys ? severe : 0f;
                odds.CompleteLoss = severe - odds.Destruction;
                odds.OrdinaryFailure = failure - severe;
                odds.FailureIsIgnore = !LossRiskActive(potential);
                odds.CascadeChance = 0f;
                // Each tier of deficit raises the jackpot chance by 0.1 above the usual 0.2.
                odds.JackpotChance = Mathf.Clamp01(0.2f + 0.1f * deficit);
                return odds;
            }

            // From potential 8 on, complete loss takes a tenth of the failure chance, capped at
            // 0.06; the rest stays ordinary failure.
            float completeLoss = CompleteLossRiskActive(potential) ? Mathf.Min(0.06f, failChance * 0.1f) : 0f;
            float ordinary = Mathf.Max(0f, failChance - completeLoss);
            int surplus = Mathf.Max(0, selectedIdolTier - requiredIdolTier);
            // Every tier of idol surplus multiplies ordinary failure by 0.72 and complete loss by
            // 0.45, so surplus cuts complete loss faster.
            float ordinaryScale = Mathf.Pow(0.72f, surplus);
            float lossScale = Mathf.Pow(0.45f, surplus);
            float trophyMultiplier = ForgeData.GetTrophyBadOutcomeMultiplier(trophy, itemReferencePrestige);
            // With a trophy, complete loss is scaled by the multiplier raised to the power 1.8,
            // which lowers it more than ordinary failure when the multiplier is below 1.
            float trophyLossMultiplier = trophy == null ? 1f : Mathf.Pow(trophyMultiplier, 1.8f);
            float ordinaryChance = ordinary * ordinaryScale * trophyMultiplier;
            float lossChance = completeLoss * lossScale * trophyLossMultiplier;
            // These clamps keep the two bad bands together at or below 0.98, so Success is never
            // under 0.02. Example: potential 8, one tier of surplus and a multiplier of 1 give
            // OrdinaryFailure 0.2268, CompleteLoss 0.01575 and Success about 0.757.
            ordinaryChance = Mathf.Clamp(ordinaryChance, 0f, 0.98f);
            lossChance = Mathf.Clamp(lossChance, 0f, 0.98f - ordinaryChance);
            return new ForgeOdds
            {
                OrdinaryFailure = ordinaryChance,
                CompleteLoss = lossChance,
                Destruction = 0f,
                JackpotChance = 0.2f,
                Success = Mathf.Clamp01(1f - ordinaryChance - lossChance),
                FailureIsIgnore = !LossRiskActive(potential),
                CascadeChance = 0f,
            };
        }

        internal static ForgeOutcome RollOutcome(ForgeOdds odds)
        {
            // The bands are consumed in order: Success, OrdinaryFailure, CompleteLoss. Each step
            // subtracts the band just passed, so the roll is compared against the next band's
            // width.
            float roll = Random.value;
            if (roll < odds.Success)
            {
                return ForgeOutcome.Success;
            }

            roll -= odds.Success;
            if (roll < odds.OrdinaryFailure)
            {
                return odds.FailureIsIgnore ? ForgeOutcome.Ignore : ForgeOutcome.Loss;
            }

            roll -= odds.OrdinaryFailure;
            if (roll < odds.CompleteLoss)
            {
                return ForgeOutcome.CompleteLoss;
            }

            // Any roll left after CompleteLoss is the Destruction band when that band is non-zero;
            // because the bands sum to 1, that is where Destruction odds land. Otherwise, leftover
            // roll from rounding counts as ordinary failure.
            if (odds.Destruction > 0f)
            {
                return ForgeOutcome.Destroyed;
            }

            return odds.FailureIsIgnore ? ForgeOutcome.Ignore : ForgeOutcome.Loss;
        }

        internal static int RollLossLevels(int potential, float cascadeChance)
        {
            return 1;
        }

        internal static int RollSuccessGain(float jackpotChance)
        {
            int gain = 1;
            // Without a jackpot the gain is 1. A jackpot starts at 2, then up to three more 20%
            // rolls each add 1, stopping at the first miss. The maximum is therefore 5, and a
            // jackpot reaches 3 or more one time in five.
            if (Random.value >= Mathf.Clamp01(jackpotChance))
            {
                return gain;
            }

            gain = 2;
            for (int i = 2; i < 5 && Random.value < 0.20f; ++i)
            {
                ++gain;
            }

            return gain;
        }

        internal static string GetRiskWarning(ForgeOdds odds, int refinementLevel)
        {
            // Without odds there is no warning text.
            if (odds == null)
            {
                return "";
            }

            // Checks run from most to least severe, and refinementLevel is tested against the same
            // thresholds as potential.
            if (odds.Destruction > 0f)
            {
                return "Refinement may completely destroy your item.";
            }

            if (CompleteLossRiskActive(refinementLevel))
            {
                return "Refinement may reduce your item back to its base form.";
            }

            if (LossRiskActive(refinementLevel))
            {
                return "Refinement may lower your item's quality.";
            }

            return "Refinement may fail.";
        }
    }
}
