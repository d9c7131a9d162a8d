/*
 * Holds, as static state, the refinement choice currently shown in the crafting panel, and freezes
 * it for an attempt. Refresh recomputes tiers, potential and prestige from the selected recipe and
 * item. When the selection has changed, Refresh picks a default idol and clears the trophy;
 * otherwise it revalidates the existing picks against the inventory. LockForCraft revalidates,
 * checks ownership and copies the fields into Pending. GetPending later returns that snapshot, or
 * a fresh copy of the current fields, for the matching recipe and item, while AfterAttempt,
 * CancelPending, ResetCurrent and ResetAll each clear different parts of the state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// A copy of the selection fields: numbers are copied, while Recipe, Item and Trophy refer to
    /// the same objects as the live selection.
    /// </summary>
    internal sealed class ForgeSelectionSnapshot
    {
        internal Recipe Recipe;
        internal ItemDrop.ItemData Item;
        internal int NativeTier;
        internal int RequiredTier;
        internal IdolFamily Family;
        internal int IdolTier;
        internal ItemDrop.ItemData Trophy;
        internal float ContinuousTier;
        internal float ItemReferencePrestige;
    }

    internal static class ForgeSelection
    {
        /// <summary>
        /// The live selection is overwritten by each successful Refresh; ForgeStationTier reads
        /// CurrentRecipe and ShownTier from it.
        /// </summary>
        internal static Recipe CurrentRecipe;
        internal static ItemDrop.ItemData CurrentItem;
        internal static int NativeTier;
        internal static int RequiredTier;
        internal static IdolFamily Family;
        /// <summary>
        /// This is -1 when the player owns no idol of the family, as returned by FindDefaultIdol,
        /// and 0 after a reset.
        /// </summary>
        internal static int SelectedIdolTier;
        internal static ItemDrop.ItemData SelectedTrophy;
        internal static float ContinuousTier;
        internal static float ItemReferencePrestige;
        /// <summary>
        /// The number of levels above the recipe's max quality; ResetCurrent does not clear it.
        /// </summary>
        internal static int Potential;
        internal static int ShownTier;
        /// <summary>
        /// The snapshot taken by LockForCraft; null when nothing is locked.
        /// </summary>
        internal static ForgeSelectionSnapshot Pending;

        internal static bool Refresh(Recipe recipe, ItemDrop.ItemData item, Player player)
        {
            // Any missing input clears the live selection and reports failure; Pending is left as
            // it is.
            if (recipe == null || item == null || item.m_shared == null || player == null)
            {
                ResetCurrent();
                return false;
            }

            // Recipes without a native idol are not refinements, so they also clear the selection.
            if (!ForgeData.TryGetNativeIdol(recipe, out var nativeTier, out var family, out var idol))
            {
                ResetCurrent();
                return false;
            }

            // quality is the level being crafted toward: one above the current m_quality and at
            // least 1. The required tier uses it, while the continuous tier uses the current
            // quality.
            int quality = Mathf.Max(1, item.m_quality + 1);
            int required = ForgeData.GetRequiredTier(item, recipe, quality, nativeTier, family);
            float continuous = ForgeData.GetContinuousTier(item, recipe, item.m_quality, nativeTier, family);
            // This is computed before the fields below are overwritten, so it compares against the
            // previous Refresh. A change of recipe, item, family, native tier or required tier
            // resets the picks.
            bool recipeChanged = CurrentRecipe != recipe || CurrentItem != item || Family != family || NativeTier != nativeTier || RequiredTier != required;
            ShownTier = ForgeData.GetPlayTier(item, recipe, quality, nativeTier) + 1;
            // Example: with a max quality of 4, an item at quality 6 has potential 2, and any
            // quality up to 4 gives 0.
            Potential = Mathf.Max(0, item.m_quality - Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality));
            CurrentRecipe = recipe;
            CurrentItem = item;
            Family = family;
            NativeTier = nativeTier;
            RequiredTier = required;
            ContinuousTier = continuous;
            ItemReferencePrestige = ForgeData.GetItemReferencePrestige(continuous);
            // A new selection starts with no trophy and the default idol; an unchanged one keeps
            // the player's picks if they are still valid.
            if (recipeChanged)
            {
                SelectedTrophy = null;
                SelectedIdolTier = FindDefaultIdol(player);
            }
            else
            {
                // The idol is checked before the trophy because ValidateTrophy drops the trophy
                // when the idol is under the required tier.
                ValidateIdol(player);
                ValidateTrophy(player);
            }
            return true;
        }

        internal static void ValidateIdol(Player player)
        {
            if (player == null)
            {
                return;
            }
            // An out-of-range or no-longer-owned tier falls back to the default, which may be -1.
            if (SelectedIdolTier < 0 || SelectedIdolTier > ForgeData.MaxTier || !PlayerHasIdol(player, Family, SelectedIdolTier))
            {
                SelectedIdolTier = FindDefaultIdol(player);
            }
        }

        /// <summary>Lowest owned tier whose odds carry no loss risk; otherwise the highest owned tier.</summary>
        internal static int FindDefaultIdol(Player player)
        {
            var owned = GetOwnedValidIdolTiers(player);
            if (owned.Count == 0)
            {
                return -1;
            }

            // owned is in ascending tier order, so the first match is the lowest tier and the
            // fallback is the highest. FailureIsIgnore already means potential below 2, where
            // GetOdds gives no complete loss or destruction. In practice this returns the lowest
            // owned tier under potential 2 and the highest otherwise.
            foreach (int tier in owned)
            {
                var odds = ForgeRules.GetOdds(Potential, RequiredTier, tier, null, ItemReferencePrestige);
                if (odds.FailureIsIgnore && odds.CompleteLoss <= 0f && odds.Destruction <= 0f)
                {
                    return tier;
                }
            }

            return owned[owned.Count - 1];
        }

        internal static void ValidateTrophy(Player player)
        {
            // ForgeRules gives an idol under the required tier no trophy help, so the trophy is
            // dropped.
            if (SelectedIdolTier < RequiredTier)
            {
                SelectedTrophy = null;
                return;
            }

            if (SelectedTrophy == null)
            {
                return;
            }

            if (ForgeTrophyEligibility.IsBossTrophy(SelectedTrophy))
            {
                SelectedTrophy = null;
                return;
            }

            // Without a player the trophy is kept unchecked, while a missing inventory clears it.
            if (player == null)
            {
                return;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                SelectedTrophy = null;
                return;
            }

            string name = SelectedTrophy.m_shared != null ? SelectedTrophy.m_shared.m_name : null;
            // Ownership is checked by shared name, so any stack with that name keeps the
            // selection, not only the instance first picked.
            if (string.IsNullOrEmpty(name) || inventory.CountItems(name) <= 0)
            {
                SelectedTrophy = null;
            }
        }

        internal static bool PlayerHasIdol(Player player, IdolFamily family, int tier)
        {
            if (player == null || tier < 0 || tier > ForgeData.MaxTier)
            {
                return false;
            }
            // Ownership is tested by the item name of the family's idol at this tier; a tier with
            // no idol drop never counts.
            ItemDrop drop = ForgeData.GetIdolDrop(family, tier);
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return false;
            }

            return player.GetInventory().CountItems(drop.m_itemData.m_shared.m_name) > 0;
        }

        internal static int FindHighestOwnedIdol(Player player, IdolFamily family, int requiredTier)
        {
            // Scans from MaxTier downward and returns the first owned tier, or -1 if none is
            // owned.
            for (int tier = ForgeData.MaxTier; tier >= 0; --tier)
            {
                if (PlayerHasIdol(player, family, tier))
                {
                    return tier;
                }
            }

            return -1;
        }

        internal static List<int> GetOwnedValidIdolTiers(Player player)
        {
            var result = new List<int>();
            if (player == null)
            {
                return result;
            }

            // Tiers are collected in ascending order using the live Family, and FindDefaultIdol
            // relies on this order.
            for (int tier = 0; tier <= ForgeData.MaxTier; ++tier)
            {
                if (PlayerHasIdol(player, Family, tier))
                {
                    result.Add(tier);
                }
            }

            return result;
        }

        internal static List<ItemDrop.ItemData> GetUniqueTrophies(Player player)
        {
            var result = new List<ItemDrop.ItemData>();
            if (player == null || player.GetInventory() == null)
            {
                return result;
            }

            var items = player.GetInventory().GetAllItemsOfType(ItemDrop.ItemData.ItemType.Trophy, true);
            // Duplicates are removed by exact shared name, keeping the first item seen with each
            // name.
            var seenNames = new HashSet<string>(System.StringComparer.Ordinal);
            for (int i = 0; i < items.Count; ++i)
            {
                var trophy = items[i];
                // Null entries, empty stacks and boss trophies are skipped.
                if (trophy == null || trophy.m_shared == null || trophy.m_stack <= 0 || ForgeTrophyEligibility.IsBossTrophy(trophy))
                {
                    continue;
                }

                string name = trophy.m_shared.m_name;
                if (seenNames.Add(name))
                {
                    result.Add(trophy);
                }
            }

            // One entry per name, ranked by prestige (weakest → strongest), then by name.
            result.Sort((a, b) =>
            {
                float pa = ForgeData.GetTrophyPrestige(a);
                float pb = ForgeData.GetTrophyPrestige(b);
                int byPrestige = pa.CompareTo(pb);
                if (byPrestige != 0)
                {
                    return byPrestige;
                }
                // Ties in prestige are broken by localized name, compared case-insensitively in
                // the current culture.
                return string.Compare(ForgeData.LocalizeItemName(a), ForgeData.LocalizeItemName(b), System.StringComparison.CurrentCultureIgnoreCase);
            });
            return result;
        }

        /// <summary>
        /// True only when the selected idol tier is owned; a tier of -1 is never owned.
        /// </summary>
        internal static bool HasRequiredIdol(Player player)
            => PlayerHasIdol(player, Family, SelectedIdolTier);

        internal static bool HasSelectedTrophy(Player player)
        {
            // Choosing no trophy is allowed, so there is nothing that must be owned.
            if (SelectedTrophy == null)
            {
                return true;
            }

            // A trophy paired with an under-tier idol fails this check rather than being ignored;
            // ValidateTrophy normally clears it first.
            if (SelectedIdolTier < RequiredTier)
            {
                return false;
            }

            if (player == null || SelectedTrophy.m_shared == null || ForgeTrophyEligibility.IsBossTrophy(SelectedTrophy))
            {
                return false;
            }

            return player.GetInventory().CountItems(SelectedTrophy.m_shared.m_name) > 0;
        }

        internal static bool LockForCraft(Player player)
        {
            if (CurrentRecipe == null || CurrentItem == null || player == null)
            {
                Pending = null;
                return false;
            }

            // Revalidating first makes the snapshot match the current inventory, since items can
            // change between Refresh and the craft.
            ValidateIdol(player);
            ValidateTrophy(player);
            // The player's no-cost cheat or the world's no-craft-cost key skips the ownership
            // checks, so a snapshot can hold an unowned idol tier.
            bool noCostCheat = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
            if (!noCostCheat && (!HasRequiredIdol(player) || !HasSelectedTrophy(player)))
            {
                Pending = null;
                return false;
            }

            // Pending replaces any earlier snapshot.
            Pending = new ForgeSelectionSnapshot
            {
                Recipe = CurrentRecipe,
                Item = CurrentItem,
                NativeTier = NativeTier,
                RequiredTier = RequiredTier,
                Family = Family,
                IdolTier = SelectedIdolTier,
                Trophy = SelectedTrophy,
                ContinuousTier = ContinuousTier,
                ItemReferencePrestige = ItemReferencePrestige
            };
            return true;
        }

        internal static ForgeSelectionSnapshot GetPending(Recipe recipe, ItemDrop.ItemData item)
        {
            // A locked snapshot is used only for the same recipe and item. Otherwise a fresh copy
            // of the live fields is built without revalidation, or null is returned if the live
            // selection is for something else.
            if (Pending != null && Pending.Recipe == recipe && Pending.Item == item)
            {
                return Pending;
            }

            if (CurrentRecipe == recipe && CurrentItem == item)
            {
                return new ForgeSelectionSnapshot
                {
                    Recipe = CurrentRecipe,
                    Item = CurrentItem,
                    NativeTier = NativeTier,
                    RequiredTier = RequiredTier,
                    Family = Family,
                    IdolTier = SelectedIdolTier,
                    Trophy = SelectedTrophy,
                    ContinuousTier = ContinuousTier,
                    ItemReferencePrestige = ItemReferencePrestige
                };
            }

            return null;
        }

        internal static void AfterAttempt()
        {
            // The idol tier stays selected for the next attempt, but the trophy must be picked
            // again.
            SelectedTrophy = null;
            Pending = null;
        }

        internal static void CancelPending()
        {
            Pending = null;
        }

        /// <summary>
        /// Clears the live selection only, and Family returns to Battle; Potential and Pending are
        /// kept, and ResetAll also clears Pending.
        /// </summary>
        internal static void ResetCurrent()
        {
            CurrentRecipe = null;
            CurrentItem = null;
            ShownTier = 0;
            NativeTier = 0;
            RequiredTier = 0;
            Family = IdolFamily.Battle;
            SelectedIdolTier = 0;
            SelectedTrophy = null;
            ContinuousTier = 0f;
            ItemReferencePrestige = 0f;
        }

        internal static void ResetAll()
        {
            ResetCurrent();
            Pending = null;
        }
    }
}
