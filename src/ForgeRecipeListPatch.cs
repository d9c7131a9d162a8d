/*
 * After the game builds the recipe list at an upgrader station, this reads the private
 * m_availableRecipes list through reflection. For each entry it decides whether the player owns an
 * idol of the recipe's family and, if so, works out the success chance and a severity score
 * without any trophy. It then tints the entry's row, sorts the records, writes the entries back
 * into the same list in the new order, and moves every row to match its new position. The property
 * accessors are looked up from the first entry's type on the first run and reused after that.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValtaRia
{
    // At an upgrade station, recipes the player owns a fitting idol for are listed first, ordered by
    // their chance of success and then by how harsh a failure would be; the rest are dimmed.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class ForgeRecipeListPatch
    {
        /// <summary>
        /// Holds the Recipe, ItemData and InterfaceElement accessors of the entry type, in that
        /// order. If any is missing, the patch leaves the list untouched.
        /// </summary>
        private static readonly PropertyInfo[] Properties = new PropertyInfo[3];
        private static readonly FieldInfo EntriesField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            var p = Player.m_localPlayer;
            var station = p != null ? p.GetCurrentCraftingStation() : null;
            if (__instance == null || station == null || !station.m_upgrader || EntriesField == null)
            {
                return;
            }
            // The entries are accessed through IList, so the list is reordered in place rather
            // than replaced.
            var all = EntriesField.GetValue(__instance) as IList;
            if (all == null || all.Count == 0)
            {
                return;
            }

            // The list is a private field of a private type, so its members are read back with
            // reflection.
            var t = all[0].GetType();
            // Filled only once, so later calls assume every entry has the same type as this first
            // one.
            if (Properties[0] == null)
            {
                Properties[0] = t.GetProperty("Recipe", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Properties[1] = t.GetProperty("ItemData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                Properties[2] = t.GetProperty("InterfaceElement", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (Properties[0] == null || Properties[1] == null || Properties[2] == null)
            {
                return;
            }

            // Every entry is read into a record before anything is rearranged.
            var records = new System.Collections.Generic.List<Entry>(all.Count);
            for (var i = 0; i < all.Count; i++)
            {
                var data = all[i];
                var recipe = Properties[0].GetValue(data, null) as Recipe;
                var item = Properties[1].GetValue(data, null) as ItemDrop.ItemData;
                var element = Properties[2].GetValue(data, null) as GameObject;
                // OriginalIndex is the final tiebreak, because List.Sort is not stable and would
                // otherwise shuffle equal entries.
                var record = new Entry { Data = data, Element = element, OriginalIndex = i };

                int nativeTier;
                IdolFamily family;
                Piece.Requirement requirement;
                if (recipe != null && item != null && element != null
                    && ForgeData.TryGetNativeIdol(recipe, out nativeTier, out family, out requirement))
                {
                    // usable only when the player owns an idol of this family
                    var idolTier = ForgeSelection.FindHighestOwnedIdol(p, family, nativeTier);
                    // FindHighestOwnedIdol returns a negative tier when the player owns no idol of
                    // this family.
                    record.Usable = idolTier >= 0;
                    if (record.Usable)
                    {
                        // The required tier is taken for the next quality level, because that is
                        // the level the upgrade would reach.
                        var required = ForgeData.GetRequiredTier(item, recipe, item.m_quality + 1, nativeTier, family);
                        var prestige = ForgeData.GetItemReferencePrestige(ForgeData.GetContinuousTier(item, recipe, item.m_quality, nativeTier, family));
                        var max = Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
                        // No trophy is passed, so the ordering does not depend on which trophy is
                        // currently offered.
                        var odds = ForgeRules.GetOdds(Mathf.Max(0, item.m_quality - max), required, idolTier, null, prestige);
                        record.Success = odds.Success;
                        // Example: an ordinary failure of 0.2, a complete loss of 0.05 and
                        // destruction of 0.01 give 0.2 + 0.1 + 0.1 = 0.4. When failures are
                        // ignored, they add nothing.
                        record.Severity = (odds.FailureIsIgnore ? 0f : odds.OrdinaryFailure)
                            + odds.CompleteLoss * 2f + odds.Destruction * 10f;
                    }
                }

                // unusable entries have their icon hidden and their name greyed
                if (element != null)
                {
                    var icon = element.transform.Find("icon");
                    var name = element.transform.Find("name");
                    if (icon != null)
                    {
                        var image = icon.GetComponent<Image>();
                        if (image != null)
                        {
                            // An alpha of 0 makes the icon invisible while keeping its layout.
                            image.color = record.Usable ? Color.white : new Color(1f, 0f, 1f, 0f);
                        }
                    }
                    if (name != null)
                    {
                        var label = name.GetComponent<TMPro.TMP_Text>();
                        if (label != null)
                        {
                            label.color = record.Usable
                                ? Color.white
                                : new Color(0.66f, 0.66f, 0.66f, 1f);
                        }
                    }
                }

                records.Add(record);
            }

            // Usable entries come first, ordered by higher success, then lower severity, then
            // original order. Unusable entries keep their original order.
            records.Sort((x, y) =>
            {
                if (x.Usable != y.Usable)
                {
                    return x.Usable ? -1 : 1;
                }
                if (x.Usable && y.Usable)
                {
                    // y is compared with x so that higher success comes first.
                    var byChance = y.Success.CompareTo(x.Success);
                    if (byChance != 0)
                    {
                        return byChance;
                    }
                    var bySeverity = x.Severity.CompareTo(y.Severity);
                    if (bySeverity != 0)
                    {
                        return bySeverity;
                    }
                }
                return x.OriginalIndex.CompareTo(y.OriginalIndex);
            });

            for (var i = 0; i < records.Count; i++)
            {
                // The game's own list is rewritten in sorted order, so its entries line up with
                // the rows as they are placed below.
                all[i] = records[i].Data;
                var element = records[i].Element;
                if (element == null)
                {
                    // An entry without a row still takes its place in the list, but nothing is
                    // moved on screen.
                    continue;
                }
                var rect = element.transform as RectTransform;
                if (rect != null)
                {
                    // move each element to the row of its new place in the list
                    rect.anchoredPosition = new Vector2(0f, -i * __instance.m_recipeListSpace);
                }
            }
        }

        /// <summary>
        /// A snapshot of one list entry together with its sort keys. Usable, Success and Severity
        /// stay at their defaults when the recipe has no idol or the player owns none.
        /// </summary>
        private sealed class Entry
        {
            internal object Data;
            internal GameObject Element;
            internal bool Usable;
            internal float Success;
            internal float Severity;
            internal int OriginalIndex;
        }
    }
}
