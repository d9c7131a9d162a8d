/*
 * Turns a station upgrade into a forge attempt whose result is rolled before the game crafts. A
 * prefix on InventoryGui.DoCrafting checks the pending selection, rolls the outcome and target
 * quality and stores them in the static ForgeContext. It also swaps in temporary values for the
 * recipe's requirements, the idol's upgrade and break chances and, for non-destroying failures,
 * the station's fail effects. While the craft runs, an AddItem prefix rewrites the quality of the
 * returned item and a Player.Message prefix hides the game's own upgrade texts. The postfix plays
 * effects, records idol and trophy use, shows the result and then restores the swapped values; a
 * finalizer does the same when crafting throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Holds the state of the one forge attempt in progress. The crafting prefix writes it, and the
    /// AddItem patch, the Message patch and the postfix read it while Active is true. Being static,
    /// it can track only one attempt at a time.
    /// </summary>
    internal static class ForgeContext
    {
        /// <summary>
        /// Set only after every check in the prefix has passed; each patch here ignores the context
        /// while it is false.
        /// </summary>
        internal static bool Active;
        internal static Player Player;
        internal static ItemDrop.ItemData OriginalItem;
        internal static ItemDrop.ItemData UpgraderResource;
        internal static Recipe Recipe;
        /// <summary>
        /// The recipe's own requirement array, put back by Restore after the prefix swaps in a
        /// boosted copy.
        /// </summary>
        internal static Piece.Requirement[] OriginalResources;
        internal static bool OriginalRequireOnlyOneIngredient;
        /// <summary>
        /// Grid slot of the item being upgraded; the AddItem patch uses it together with
        /// CraftedPrefabName to recognise the returned item.
        /// </summary>
        internal static Vector2i OriginalPosition;
        internal static string CraftedPrefabName;
        internal static string SharedItemName;
        /// <summary>
        /// Maximum quality of the crafted item, at least 1; levels above it count as forged levels.
        /// </summary>
        internal static int NaturalMax;
        internal static int OriginalQuality;
        /// <summary>
        /// OriginalQuality + 1, the level the game itself tries to reach; the Message patch
        /// rebuilds the vanilla texts from it.
        /// </summary>
        internal static int AttemptedQuality;
        internal static int TargetQuality;
        /// <summary>
        /// TargetQuality minus OriginalQuality: positive on success, negative on loss, zero
        /// otherwise.
        /// </summary>
        internal static int Delta;
        internal static ForgeOutcome Outcome;
        internal static ForgeOdds Odds;
        internal static ItemDrop.ItemData OfferedTrophy;
        /// <summary>
        /// True for a complete loss on an item still below its natural max; the postfix then skips
        /// IdolLuck.Record.
        /// </summary>
        internal static bool ForceConsumeIdol;
        internal static float IdolKeepChance;
        internal static bool IdolSpared;
        /// <summary>
        /// Idol chances saved before the prefix overwrites them, so Restore can write them back.
        /// </summary>
        internal static float OldUpgradeChance;
        internal static float OldBreakChance;
        internal static CraftingStation Station;
        internal static EffectList OldFailEffects;
        /// <summary>
        /// Set by the postfix when the original item has left the inventory, taken as the sign that
        /// the upgrade ran.
        /// </summary>
        internal static bool AttemptExecuted;

        /// <summary>
        /// Undoes each temporary change the prefix made, with each undo guarded so a partly filled
        /// context can still be restored, then clears the fields. It can run repeatedly: after the
        /// first call the guards find nulls and only the clearing repeats.
        /// </summary>
        internal static void Restore()
        {
            if (UpgraderResource != null && UpgraderResource.m_shared != null)
            {
                UpgraderResource.m_shared.m_upgradeChance = OldUpgradeChance;
                UpgraderResource.m_shared.m_breakChance = OldBreakChance;
            }
            if (Recipe != null && OriginalResources != null)
            {
                Recipe.m_resources = OriginalResources;
                Recipe.m_requireOnlyOneIngredient = OriginalRequireOnlyOneIngredient;
            }
            if (Station != null && OldFailEffects != null)
            {
                Station.m_craftItemDoneFailEffects = OldFailEffects;
            }
            ClearFields();
        }

        /// <summary>
        /// Resets fields without touching any game object. OriginalPosition, OldUpgradeChance and
        /// OldBreakChance keep their values, and the prefix sets each of them again before the
        /// crafting body runs.
        /// </summary>
        internal static void ClearFields()
        {
            Active = false;
            Player = null;
            OriginalItem = null;
            UpgraderResource = null;
            Recipe = null;
            OriginalResources = null;
            OriginalRequireOnlyOneIngredient = false;
            CraftedPrefabName = null;
            SharedItemName = null;
            NaturalMax = 0;
            OriginalQuality = 0;
            AttemptedQuality = 0;
            TargetQuality = 0;
            Delta = 0;
            Outcome = ForgeOutcome.None;
            Odds = null;
            OfferedTrophy = null;
            ForceConsumeIdol = false;
            IdolKeepChance = 0f;
            IdolSpared = false;
            Station = null;
            OldFailEffects = null;
            AttemptExecuted = false;
        }
    }

    /// <summary>
    /// Wraps the station upgrade. The prefix decides the outcome in advance, the postfix reports it
    /// and undoes the temporary changes, and the finalizer cleans up when crafting throws.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class ForgeCraftPatch
    {
        /// <summary>
        /// Any context left from an earlier craft is restored first, so no stale swap carries into
        /// this attempt. Each failed check below returns with the context inactive, leaving the
        /// craft to the game's normal rules.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem)
        {
            ForgeContext.Restore();

            Player player = Player.m_localPlayer;
            if (player == null || ___m_craftRecipe == null || ___m_craftUpgradeItem == null)
                return;

            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader)
                return;

            // Needs a pending selection with an idol tier of 0 or more, and the player must
            // actually hold that idol.
            ForgeSelectionSnapshot selection =
                ForgeSelection.GetPending(___m_craftRecipe, ___m_craftUpgradeItem);
            if (selection == null || selection.IdolTier < 0)
                return;

            if (!ForgeSelection.PlayerHasIdol(player, selection.Family, selection.IdolTier))
                return;

            ItemDrop selectedIdol = ForgeData.GetIdolDrop(
                selection.Family,
                selection.IdolTier);
            if (selectedIdol == null
                || selectedIdol.m_itemData == null
                || selectedIdol.m_itemData.m_shared == null)
            {
                return;
            }

            // The trophy is offered only when the chosen idol reaches the required tier, and boss
            // trophies are never offered.
            ItemDrop.ItemData offeredTrophy = selection.Trophy;
            if (selection.IdolTier < selection.RequiredTier)
                offeredTrophy = null;
            if (ForgeTrophyEligibility.IsBossTrophy(offeredTrophy))
                offeredTrophy = null;

            // The untouched array is kept for Restore. A null result from the builder means there
            // is no idol requirement or the trophy cannot be resolved, and the craft then proceeds
            // unchanged.
            Piece.Requirement[] originalResources = ___m_craftRecipe.m_resources;
            Piece.Requirement[] boostedResources = BuildAttemptRequirements(
                originalResources,
                selectedIdol,
                offeredTrophy);

            if (boostedResources == null)
                return;

            // Only levels above the natural max drive the odds. Example: with max quality 4, an
            // item at 6 gives a distance of 2, and an item at 3 gives 0.
            int naturalMax = Mathf.Max(
                1,
                ___m_craftRecipe.m_item.m_itemData.m_shared.m_maxQuality);
            int originalQuality = ___m_craftUpgradeItem.m_quality;

            int distanceFromNaturalMax = Mathf.Max(
                0,
                originalQuality - naturalMax);

            ForgeOdds odds = ForgeRules.GetOdds(
                distanceFromNaturalMax,
                selection.RequiredTier,
                selection.IdolTier,
                offeredTrophy,
                selection.ItemReferencePrestige);

            ForgeOutcome outcome = ForgeRules.RollOutcome(odds);
            int targetQuality = originalQuality;
            int delta = 0;

            // A success gains one or more levels, and any gain above 1 is reported as a jackpot.
            // Ignore keeps the quality.
            if (outcome == ForgeOutcome.Success)
            {
                int gain = ForgeRules.RollSuccessGain(odds.JackpotChance);
                targetQuality = originalQuality + gain;
                delta = gain;

                if (gain > 1)
                    outcome = ForgeOutcome.Jackpot;
            }
            else if (outcome == ForgeOutcome.Ignore)
            {
                targetQuality = originalQuality;
            }
            else if (outcome == ForgeOutcome.Loss)
            {
                // A loss never drops below the natural max. Example: natural max 4, quality 6 and
                // three levels lost give max(4, 3) = 4, with delta -2.
                int levelsLost = ForgeRules.RollLossLevels(
                    distanceFromNaturalMax,
                    odds.CascadeChance);

                targetQuality = Mathf.Max(naturalMax, originalQuality - levelsLost);
                delta = targetQuality - originalQuality;
            }
            else if (outcome == ForgeOutcome.CompleteLoss)
            {
                // An item still below its natural max falls back to quality 1, otherwise to the
                // natural max. Example: max 4 and quality 7 end at 4 with delta -3. Destroyed
                // leaves target and delta at their starting values.
                targetQuality = originalQuality < naturalMax ? 1 : naturalMax;
                delta = targetQuality - originalQuality;
            }

            ForgeContext.Active = true;
            ForgeContext.Player = player;
            ForgeContext.OriginalItem = ___m_craftUpgradeItem;
            ForgeContext.UpgraderResource = selectedIdol.m_itemData;
            ForgeContext.Recipe = ___m_craftRecipe;
            ForgeContext.OriginalResources = originalResources;
            ForgeContext.OriginalRequireOnlyOneIngredient =
                ___m_craftRecipe.m_requireOnlyOneIngredient;
            ForgeContext.OriginalPosition = ___m_craftUpgradeItem.m_gridPos;
            ForgeContext.CraftedPrefabName = ___m_craftRecipe.m_item.gameObject.name;
            ForgeContext.SharedItemName = ___m_craftUpgradeItem.m_shared.m_name;
            ForgeContext.NaturalMax = naturalMax;
            ForgeContext.OriginalQuality = originalQuality;
            ForgeContext.AttemptedQuality = originalQuality + 1;
            ForgeContext.TargetQuality = targetQuality;
            ForgeContext.Delta = delta;
            ForgeContext.Outcome = outcome;
            ForgeContext.Odds = odds;
            ForgeContext.OfferedTrophy = offeredTrophy;
            ForgeContext.ForceConsumeIdol =
                outcome == ForgeOutcome.CompleteLoss && originalQuality < naturalMax;

            ForgeContext.IdolKeepChance =
                ForgeRules.GetIdolKeepChance(
                    outcome,
                    selection.IdolTier,
                    selection.RequiredTier,
                    offeredTrophy,
                    selection.ItemReferencePrestige);

            // Saved before the idol's m_shared settings are overwritten below.
            ForgeContext.OldUpgradeChance =
                selectedIdol.m_itemData.m_shared.m_upgradeChance;
            ForgeContext.OldBreakChance =
                selectedIdol.m_itemData.m_shared.m_breakChance;
            ForgeContext.Station = station;

            // From here the recipe, the idol's m_shared data and possibly the station stay altered
            // until Restore runs in the postfix or the finalizer.
            ___m_craftRecipe.m_resources = boostedResources;
            ___m_craftRecipe.m_requireOnlyOneIngredient = false;

            // Chances outside the 0 to 1 range make the station's own roll follow the outcome
            // already chosen: an upgrade for success and jackpot, a break for destruction.
            if (outcome == ForgeOutcome.Success || outcome == ForgeOutcome.Jackpot)
            {
                selectedIdol.m_itemData.m_shared.m_upgradeChance = 2f;
                selectedIdol.m_itemData.m_shared.m_breakChance = -1f;
            }
            else if (outcome == ForgeOutcome.Destroyed)
            {
                selectedIdol.m_itemData.m_shared.m_upgradeChance = -1f;
                selectedIdol.m_itemData.m_shared.m_breakChance = 2f;
            }
            else
            {
                // For Ignore, Loss and CompleteLoss, both chances go below zero and the station's
                // fail effects are swapped for an empty list. The postfix replays the saved list
                // through PlaySafeFailureEffect instead.
                ForgeContext.OldFailEffects = station.m_craftItemDoneFailEffects;
                station.m_craftItemDoneFailEffects = new EffectList();

                selectedIdol.m_itemData.m_shared.m_upgradeChance = -1f;
                selectedIdol.m_itemData.m_shared.m_breakChance = -1f;
            }
        }

        /// <summary>
        /// Runs after DoCrafting returns. The early returns inside the try still pass through the
        /// finally blocks, so an active context is always restored.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(EffectList ___m_craftBonusEffect)
        {
            if (!ForgeContext.Active)
                return;

            bool executed = false;

            try
            {
                Player player = ForgeContext.Player;
                if (player == null || ForgeContext.OriginalItem == null)
                    return;

                // If the original item is gone from the inventory, the attempt counts as run. If
                // it is still there, the craft did not happen, and the pending selection is
                // cancelled below.
                executed = !player.GetInventory().ContainsItem(ForgeContext.OriginalItem);
                ForgeContext.AttemptExecuted = executed;
                if (!executed)
                    return;

                // Only these outcomes had their fail effects emptied by the prefix, so only they
                // replay the saved ones here.
                if (ForgeContext.Outcome == ForgeOutcome.Ignore
                    || ForgeContext.Outcome == ForgeOutcome.Loss
                    || ForgeContext.Outcome == ForgeOutcome.CompleteLoss)
                {
                    PlaySafeFailureEffect(player);
                }

                // A jackpot plays the station's bonus effect one unit above the player's position.
                if (ForgeContext.Outcome == ForgeOutcome.Jackpot && ___m_craftBonusEffect != null)
                {
                    ___m_craftBonusEffect.Create(
                        player.transform.position + Vector3.up,
                        Quaternion.identity);
                }

                if (ForgeContext.IdolSpared)
                    ForgeIdolSound.Play(player);

                if (!ForgeContext.ForceConsumeIdol)
                    IdolLuck.Record(ForgeContext.IdolSpared);

                // Runs while Active is still true, so these messages pass through
                // ForgeVanillaMessagePatch, whose vanilla texts they never match.
                ShowResult(player);
            }
            finally
            {
                try
                {
                    if (executed && ForgeContext.OfferedTrophy != null)
                        TrophyFatigue.RecordUse(ForgeContext.Player, ForgeContext.OfferedTrophy);
                }
                catch (Exception e)
                {
                    // A fatigue auto-save must not mask a completed craft or leave the
                    // temporary recipe/station mutations installed.
                    Debug.LogWarning("Goodtential: trophy fatigue save failed: " + e.Message);
                }
                finally
                {
                    // Restore comes first, so the recipe, idol and station are back in place
                    // before ForgeSelection is told whether the attempt finished or was cancelled.
                    ForgeContext.Restore();
                    if (executed)
                        ForgeSelection.AfterAttempt();
                    else
                        ForgeSelection.CancelPending();
                }
            }
        }

        /// <summary>
        /// Harmony runs this even when DoCrafting or a patch threw. If the postfix did not clean
        /// up, the context is still active, so it is restored here and the selection cancelled.
        /// Returning the exception unchanged lets it keep propagating.
        /// </summary>
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && ForgeContext.Active)
            {
                ForgeContext.Restore();
                ForgeSelection.CancelPending();
            }
            return __exception;
        }

        /// <summary>
        /// Builds a fresh requirement array without modifying the original. The first upgrader
        /// resource that parses as an idol is replaced with a copy pointing at the chosen idol,
        /// other entries are kept as they are, and null entries are dropped. Returns null when no
        /// idol entry is found or the trophy has no resolvable drop, which makes the prefix abandon
        /// the forge logic.
        /// </summary>
        private static Piece.Requirement[] BuildAttemptRequirements(
            Piece.Requirement[] original,
            ItemDrop selectedIdol,
            ItemDrop.ItemData trophy)
        {
            if (original == null)
                return null;

            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            bool replacedIdol = false;

            for (int i = 0; i < original.Length; i++)
            {
                Piece.Requirement requirement = original[i];
                if (requirement == null)
                    continue;

                int ignoredTier;
                IdolFamily ignoredFamily;
                if (!replacedIdol
                    && requirement.m_upgraderResource
                    && requirement.m_resItem != null
                    && ForgeData.TryParseIdol(
                        requirement.m_resItem,
                        out ignoredTier,
                        out ignoredFamily))
                {
                    requirements.Add(CloneRequirement(requirement, selectedIdol));
                    replacedIdol = true;
                }
                else
                {
                    requirements.Add(requirement);
                }
            }

            if (!replacedIdol)
                return null;

            if (trophy != null)
            {
                ItemDrop trophyDrop = ResolveDrop(trophy);
                if (trophyDrop == null)
                    return null;

                // The trophy costs exactly one, with no per-level increase, counts as an upgrader
                // resource and has m_recover off.
                Piece.Requirement trophyRequirement = new Piece.Requirement();
                trophyRequirement.m_resItem = trophyDrop;
                trophyRequirement.m_amount = 1;
                trophyRequirement.m_amountPerLevel = 0;
                trophyRequirement.m_upgraderResource = true;
                trophyRequirement.m_recover = false;
                requirements.Add(trophyRequirement);
            }

            return requirements.ToArray();
        }

        /// <summary>
        /// Copies the amounts and flags from the original and changes only the item.
        /// </summary>
        private static Piece.Requirement CloneRequirement(
            Piece.Requirement original,
            ItemDrop replacement)
        {
            return new Piece.Requirement
            {
                m_resItem = replacement,
                m_amount = original.m_amount,
                m_extraAmountOnlyOneIngredient = original.m_extraAmountOnlyOneIngredient,
                m_amountPerLevel = original.m_amountPerLevel,
                m_upgraderResource = original.m_upgraderResource,
                m_recover = original.m_recover
            };
        }

        /// <summary>
        /// Tries the item's own drop prefab first, then looks the prefab up in ObjectDB by its
        /// shared data; returns null if neither gives an ItemDrop.
        /// </summary>
        private static ItemDrop ResolveDrop(ItemDrop.ItemData item)
        {
            if (item == null)
                return null;

            if (item.m_dropPrefab != null)
            {
                ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
                if (drop != null)
                    return drop;
            }

            if (ObjectDB.instance != null && item.m_shared != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item.m_shared);
                if (prefab != null)
                    return prefab.GetComponent<ItemDrop>();
            }

            return null;
        }

        /// <summary>
        /// Replays the saved station fail effects at the player's position. Any component
        /// implementing IProjectile in each spawned object is disabled and destroyed, so only the
        /// rest of the effect remains. It needs OldFailEffects, which Restore clears, so it has to
        /// run before the postfix's finally block.
        /// </summary>
        private static void PlaySafeFailureEffect(Player player)
        {
            if (player == null || ForgeContext.OldFailEffects == null)
                return;

            GameObject[] created = ForgeContext.OldFailEffects.Create(
                player.transform.position,
                Quaternion.identity);

            foreach (GameObject effect in created)
            {
                if (effect == null)
                    continue;

                MonoBehaviour[] behaviours =
                    effect.GetComponentsInChildren<MonoBehaviour>(true);

                foreach (MonoBehaviour behaviour in behaviours)
                {
                    if (behaviour is IProjectile)
                    {
                        behaviour.enabled = false;
                        UnityEngine.Object.Destroy(behaviour);
                    }
                }
            }
        }

        /// <summary>
        /// Jackpot and failure outcomes get a centre message with the localized item name. Success
        /// has no case because the vanilla success text is let through instead.
        /// </summary>
        private static void ShowResult(Player player)
        {
            string name = Localization.instance != null
                ? Localization.instance.Localize(ForgeContext.SharedItemName)
                : ForgeContext.SharedItemName;

            switch (ForgeContext.Outcome)
            {
                case ForgeOutcome.Jackpot:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Exceptional refinement! " + name + " reached quality "
                        + ForgeContext.TargetQuality + ".");
                    break;

                case ForgeOutcome.Ignore:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Refinement failed. " + name + " remains at quality "
                        + ForgeContext.OriginalQuality + ".");
                    break;

                case ForgeOutcome.Loss:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Refinement failed. " + name + " was reduced to quality "
                        + ForgeContext.TargetQuality + ".");
                    break;

                case ForgeOutcome.Destroyed:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Refinement failed. " + name + " was destroyed.");
                    break;

                case ForgeOutcome.CompleteLoss:
                    player.Message(
                        MessageHud.MessageType.Center,
                        "Refinement failed. " + name
                        + " was reduced back to its base form at quality "
                        + ForgeContext.TargetQuality + ".");
                    break;
            }
        }
    }

    /// <summary>
    /// Targets the ten-parameter AddItem overload that takes a prefab name and a grid position.
    /// </summary>
    [HarmonyPatch(
        typeof(Inventory),
        "AddItem",
        new[]
        {
            typeof(string),
            typeof(int),
            typeof(int),
            typeof(int),
            typeof(long),
            typeof(string),
            typeof(Vector2i),
            typeof(bool),
            typeof(bool),
            typeof(bool)
        })]
    internal static class ForgeReturnedItemQualityPatch
    {
        // During an active attempt, only an item with the crafted prefab name placed back at the
        // original slot gets TargetQuality. Example: a level-5 item rolled as a loss to 4 comes
        // back at quality 4, whatever quality the game asked for.
        [HarmonyPrefix]
        private static void Prefix(string name, ref int quality, Vector2i position)
        {
            if (!ForgeContext.Active
                || name != ForgeContext.CraftedPrefabName
                || position.x != ForgeContext.OriginalPosition.x
                || position.y != ForgeContext.OriginalPosition.y)
            {
                return;
            }

            quality = ForgeContext.TargetQuality;
        }
    }

    /// <summary>
    /// Filters the game's own upgrade messages during an attempt, so that only the result chosen by
    /// the prefix is shown.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Message")]
    internal static class ForgeVanillaMessagePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MessageHud.MessageType type, string msg)
        {
            if (!ForgeContext.Active
                || type != MessageHud.MessageType.Center
                || Localization.instance == null)
            {
                return true;
            }

            // Rebuilds the three vanilla texts from AttemptedQuality. Example: original quality 5
            // gives an attempted quality of 6, so success reads 6, decreased reads 4 and broke
            // reads 5.
            string success = Localization.instance.Localize(
                "$msg_upgrader_success",
                new[]
                {
                    ForgeContext.SharedItemName,
                    ForgeContext.AttemptedQuality.ToString()
                });

            string decreased = Localization.instance.Localize(
                "$msg_upgrader_failed",
                new[]
                {
                    ForgeContext.SharedItemName,
                    (ForgeContext.AttemptedQuality - 2).ToString()
                });

            string broke = Localization.instance.Localize(
                "$msg_upgrader_broke",
                new[]
                {
                    ForgeContext.SharedItemName,
                    (ForgeContext.AttemptedQuality - 1).ToString()
                });

            // The vanilla success text shows only for a plain success; for a jackpot, ShowResult's
            // message replaces it. Returning false skips the original Message call.
            if (msg == success)
                return ForgeContext.Outcome == ForgeOutcome.Success;

            // The vanilla decrease and break texts are always hidden, because ShowResult reports
            // those outcomes itself.
            if (msg == decreased || msg == broke)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Halves the upgrader duration and its per-level extra each time an InventoryGui wakes,
    /// scaling whatever values the component holds at that point. Example: 4 seconds becomes 2.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class ForgeCraftTimePatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance == null)
                return;

            __instance.m_upgraderDuration *= 0.5f;
            __instance.m_upgraderDurationPerLevel *= 0.5f;
        }
    }

    /// <summary>
    /// None marks a cleared context; the prefix stores one of the others for each attempt.
    /// </summary>
    internal enum ForgeOutcome
    {
        None,
        Success,
        Jackpot,
        Ignore,
        Loss,
        CompleteLoss,
        Destroyed
    }

    /// <summary>
    /// Chances produced by ForgeRules.GetOdds and passed on to the outcome, gain and loss rolls.
    /// </summary>
    internal sealed class ForgeOdds
    {
        internal float Success;
        internal float OrdinaryFailure;
        internal float CompleteLoss;
        internal float Destruction;
        internal bool FailureIsIgnore;
        internal float CascadeChance;
        /// <summary>
        /// Jackpot chance used unless GetOdds sets another, passed to RollSuccessGain on a success.
        /// </summary>
        internal float JackpotChance = 0.2f;

        /// <summary>
        /// Combined chance of the three harmful outcomes; Success is not part of it.
        /// </summary>
        internal float TotalBad
        {
            get { return OrdinaryFailure + CompleteLoss + Destruction; }
        }
    }
}
