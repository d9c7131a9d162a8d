/*
 * Builds the two tooltip texts for the upgrade panel from the current forge selection and attaches
 * them to the first and third boxes of the recipe requirement list. Refresh snapshots every input
 * into a Key and compares it with the previous snapshot; BuildIdol and BuildTrophy run only when
 * the snapshot differs, but the cached texts are pushed to the boxes on every call. SetTooltip
 * also gives those boxes the inventory grid's tooltip prefab, and it records each box's own prefab
 * in OriginalPrefabs the first time it does so. Leave puts those prefabs back and clears the
 * snapshot, so the next Refresh rebuilds both texts.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ValtaRia
{
    // Writes the upgrade's odds into the two quality-panel tooltip boxes: the idol slot shows the
    // chance of each outcome with this idol, the trophy slot shows what it does. They render where
    // every other item's description renders.
    internal static class ForgeInfo
    {
        /// <summary>
        /// The snapshot the cached texts were last built from. It only counts while _hasKey is
        /// true.
        /// </summary>
        private static Key _key;
        /// <summary>
        /// False at start and after Leave, so the next Refresh rebuilds whatever the snapshot
        /// holds.
        /// </summary>
        private static bool _hasKey;
        /// <summary>
        /// The idol box's heading and body, and the trophy box's heading and body. BuildIdol and
        /// BuildTrophy fill them, and Refresh reads them on every call.
        /// </summary>
        private static string _idolTopic;
        private static string _idolText;
        private static string _trophyTopic;
        private static string _trophyText;

        // Rebuild the texts only when one of the things they describe changes, not every frame.
        private struct Key
        {
            internal ItemDrop.ItemData Item;
            internal int Quality;
            internal int Idol;
            internal int Required;
            internal ItemDrop.ItemData Trophy;
            internal int Losses;
            /// <summary>
            /// Whole minutes of server time, so the clock forces at most one rebuild a minute: 125
            /// seconds gives 2, 179 seconds still gives 2. It is 0 when there is no ZNet instance.
            /// </summary>
            internal int TimeBucket;
            internal bool Same(Key o)
            {
                return Item == o.Item
                    && Quality == o.Quality
                    && Idol == o.Idol
                    && Required == o.Required
                    && Trophy == o.Trophy
                    && Losses == o.Losses
                    // the cooldown thaws in real time, and nothing else repaints this while it waits
                    && TimeBucket == o.TimeBucket;
            }
        }

        /// <summary>
        /// Reads item.m_quality directly, so item must not be null. The selection state in
        /// ForgeSelection should already be set for this item before this runs.
        /// </summary>
        internal static void Refresh(InventoryGui gui, Player player, Recipe recipe, ItemDrop.ItemData item)
        {
            var key = new Key
            {
                Item = item,
                Quality = item.m_quality,
                Idol = ForgeSelection.SelectedIdolTier,
                Required = ForgeSelection.RequiredTier,
                Trophy = ForgeSelection.SelectedTrophy,
                Losses = IdolLuck.Losses,
                TimeBucket = ZNet.instance != null ? (int)(ZNet.instance.GetTimeSeconds() / 60.0) : 0
            };
            // Both texts are rebuilt together, even when only one input has changed.
            if (!_hasKey || !key.Same(_key))
            {
                _key = key;
                _hasKey = true;
                BuildIdol(player);
                BuildTrophy();
            }

            // This may be null. SetTooltip then leaves each box's own prefab in place and only
            // sets the text.
            var tooltipPrefab = ItemTooltipPrefab(gui);
            // Slot 0 carries the idol text and slot 2 the trophy text. Slot 1 is not touched.
            SetTooltip(SlotTip(gui, 0), tooltipPrefab, _idolTopic, _idolText);
            SetTooltip(SlotTip(gui, 2), tooltipPrefab, _trophyTopic, _trophyText);
        }

        // The quality panel is shared by every upgrade, so put the boxes back as they were.
        internal static void Leave()
        {
            // Cleared even when no prefab was swapped, so coming back to the panel always rebuilds
            // the texts.
            _hasKey = false;
            if (OriginalPrefabs.Count == 0)
            {
                return;
            }
            foreach (KeyValuePair<UITooltip, GameObject> entry in OriginalPrefabs)
            {
                // A box that Unity has destroyed compares equal to null and is skipped.
                if (entry.Key != null)
                {
                    entry.Key.m_tooltipPrefab = entry.Value;
                }
            }
            OriginalPrefabs.Clear();
        }

        private static void BuildIdol(Player player)
        {
            var tier = ForgeSelection.SelectedIdolTier;
            var required = ForgeSelection.RequiredTier;
            var trophy = ForgeSelection.SelectedTrophy;
            var itemPrestige = ForgeSelection.ItemReferencePrestige;

            var b = new StringBuilder();
            // Without the required idol, only this notice and the required tier are shown, and no
            // odds are worked out.
            if (!ForgeSelection.HasRequiredIdol(player))
            {
                _idolTopic = "Idol";
                b.Append("You don't have an idol of this kind.\n");
                Line(b, "Current safe tier", Orange(IdolName(required)));
                _idolText = b.ToString().TrimEnd('\n');
                return;
            }
            // The heading falls back to "Idol" when the family has no drop for this tier.
            var drop = ForgeData.GetIdolDrop(ForgeSelection.Family, tier);
            _idolTopic = drop != null ? ForgeData.LocalizeDropName(drop) : "Idol";

            if (tier < required)
            {
                b.Append("Too weak for this item: worse odds, and trophy sacrifices are prohibited.\n");
            }
            else if (tier > required)
            {
                b.Append("Stronger than needed: better odds, and more likely kept.\n");
            }
            else
            {
                b.Append("Just right for this item.\n");
            }
            b.Append('\n');

            // Outcomes at or below 0.0001 are left out of the list. Success is always listed.
            var odds = ForgeRules.GetOdds(ForgeSelection.Potential, required, tier, trophy, itemPrestige);
            Line(b, "Success", Pct(odds.Success));
            if (odds.OrdinaryFailure > 0.0001f)
            {
                Line(b, odds.FailureIsIgnore ? "Nothing happens" : "Loses a level", Pct(odds.OrdinaryFailure));
            }
            if (odds.CompleteLoss > 0.0001f)
            {
                Line(b, "Back to its normal best", Pct(odds.CompleteLoss));
            }
            if (odds.Destruction > 0.0001f)
            {
                Line(b, "Destroyed", Pct(odds.Destruction));
            }
            b.Append('\n');

            // The same bonus is appended to both keep lines. For example, Bonus 0.15 with at least
            // one loss gives " +15%".
            var liftPct = IdolLuck.Losses > 0
                ? " " + Orange("+" + Mathf.RoundToInt(IdolLuck.Bonus * 100f) + "%")
                : "";
            // The two lines pass different base values to KeepChance and share all of its other
            // arguments.
            Line(b, "Kept on a success", Pct(ForgeRules.KeepChance(ForgeRules.KeepAfterSuccess, tier, required, trophy, itemPrestige)) + liftPct);
            Line(b, "Kept otherwise", Pct(ForgeRules.KeepChance(ForgeRules.KeepAfterSetback, tier, required, trophy, itemPrestige)) + liftPct);

            b.Append('\n');
            Line(b, "Current safe tier", Orange(IdolName(required)));
            // TrimEnd removes the trailing newline that Line leaves behind.
            _idolText = b.ToString().TrimEnd('\n');
        }

        private static void BuildTrophy()
        {
            var tier = ForgeSelection.SelectedIdolTier;
            var required = ForgeSelection.RequiredTier;
            var trophy = ForgeSelection.SelectedTrophy;
            var itemPrestige = ForgeSelection.ItemReferencePrestige;

            // A negative tier skips this branch, so the trophy text is still built even when no
            // idol tier is selected.
            if (tier >= 0 && tier < required)
            {
                _trophyTopic = "Trophy";
                _trophyText = "Your idol is too weak: trophy sacrifices are prohibited.";
                return;
            }
            if (trophy == null)
            {
                _trophyTopic = "Trophy";
                _trophyText = "None offered. Press " + Orange("T")
                    + " to offer one: it protects the item and makes keeping your idol more likely.";
                return;
            }

            _trophyTopic = ForgeData.LocalizeItemName(trophy);
            var b = new StringBuilder();
            b.Append(ForgeData.GetFavorDescription(trophy, itemPrestige)).Append("\n\n");

            // Worked example with a multiplier of 0.6: "Fewer failures" shows 40%, and "Fewer
            // resets" shows 1 − 0.6^1.8 ≈ 1 − 0.40, so 60%.
            var multiplier = ForgeData.GetTrophyBadOutcomeMultiplier(trophy, itemPrestige);
            Line(b, "Fewer failures", Pct(1f - multiplier));
            // The resets line appears only when the item's potential makes complete loss possible.
            if (ForgeRules.CompleteLossRiskActive(ForgeSelection.Potential))
            {
                Line(b, "Fewer resets", Pct(1f - Mathf.Pow(multiplier, 1.8f)));
            }
            Line(b, "Idol kept", Orange("+" + Mathf.RoundToInt(ForgeRules.TrophyKeepBonus(trophy, itemPrestige) * 100f) + "%"));

            var resting = TrophyFatigue.RestingDays(trophy);
            // A resting time of 0.02 days or less is treated as fully rested, and no line is
            // added.
            if (resting > 0.02f)
            {
                b.Append('\n').Append("Its magic was drawn on recently, so it's weaker for now. Full strength again in ").Append(Days(resting)).Append('.');
            }
            _trophyText = b.ToString().TrimEnd('\n');
        }

        private static void Line(StringBuilder b, string label, string value)
        {
            // Every line ends in a newline, which is why the builders trim the end of the text.
            b.Append(label).Append(": ").Append(value).Append('\n');
        }

        private static string Pct(float chance)
        {
            // The chance is clamped to 0..1 and rounded to a whole percent. For example, 0.456
            // shows as 46% and 1.2 shows as 100%.
            return Orange(Mathf.RoundToInt(Mathf.Clamp01(chance) * 100f) + "%");
        }

        private static string Orange(string text)
        {
            // Unity rich-text tags, so the value renders orange inside the tooltip.
            return "<color=orange>" + text + "</color>";
        }

        // rounded to the nearest half day
        private static string Days(float days)
        {
            // Examples: 0.5 gives "less than a day". 0.75 gives Round(1.5) = 2, so "about 1 day".
            // 2.3 gives Round(4.6) = 5, so "about 2.5 days".
            if (days < 0.75f)
            {
                return "less than " + Orange("a") + " day";
            }
            var half = Mathf.Round(days * 2f) / 2f;
            return "about " + Orange(half.ToString("0.#")) + (half <= 1f ? " day" : " days");
        }

        private static string IdolName(int tier)
        {
            var drop = ForgeData.GetIdolDrop(ForgeSelection.Family, tier);
            // Returns an empty string when the family has no drop for this tier.
            return drop != null ? ForgeData.LocalizeDropName(drop) : "";
        }

        private static UITooltip SlotTip(InventoryGui gui, int slot)
        {
            // Returns null when the requirement list is missing, too short, or the slot has no
            // UITooltip. SetTooltip then does nothing.
            if (gui.m_recipeRequirementList == null || gui.m_recipeRequirementList.Length <= slot)
            {
                return null;
            }
            var go = gui.m_recipeRequirementList[slot];
            return go != null ? go.GetComponent<UITooltip>() : null;
        }

        // Borrowing the inventory grid's tooltip prefab gives the custom tooltips the same chrome
        // as an item's stats.
        private static GameObject ItemTooltipPrefab(InventoryGui gui)
        {
            var element = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            var tip = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            return tip != null ? tip.m_tooltipPrefab : null;
        }

        private static void SetTooltip(UITooltip tip, GameObject prefab, string topic, string text)
        {
            if (tip == null)
            {
                return;
            }
            // Only the first swap records the box's prefab. Without the ContainsKey check, a later
            // call could record the borrowed prefab as the original.
            if (prefab != null && tip.m_tooltipPrefab != prefab)
            {
                // remember the game's own, so leaving the station puts it back
                if (!OriginalPrefabs.ContainsKey(tip))
                {
                    OriginalPrefabs.Add(tip, tip.m_tooltipPrefab);
                }
                tip.m_tooltipPrefab = prefab;
            }
            // Enabled on every call, so the text shows even if the box's tooltip was switched off.
            tip.enabled = true;
            tip.Set(topic, text, null, default(Vector2));
        }

        /// <summary>
        /// Maps each tooltip box to the game's prefab. SetTooltip fills it, and Leave restores the
        /// prefabs and empties it.
        /// </summary>
        private static readonly Dictionary<UITooltip, GameObject> OriginalPrefabs = new Dictionary<UITooltip, GameObject>();
    }
}
