/*
 * Rewrites InventoryGui.OnCraftPressed so that every call to Inventory.GetEmptySlots goes to
 * GetEmptySlotsForCraft instead, which receives the same inventory from the stack. At an upgrader
 * station with a recipe and item selected, that method works out the upgrade odds. When
 * destruction has no chance, it reports int.MaxValue free slots, so any free-space check passes.
 * In every other case it returns the inventory's real count.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValtaRia
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class ForgeInventorySpacePatch
    {
        /// <summary>
        /// AccessTools resolves these by name when the class is loaded. A name that does not match
        /// yields null.
        /// </summary>
        private static readonly MethodInfo GetEmptySlotsMethod =
            AccessTools.Method(typeof(Inventory), "GetEmptySlots");

        private static readonly MethodInfo GetEmptySlotsForCraftMethod =
            AccessTools.Method(typeof(ForgeInventorySpacePatch), "GetEmptySlotsForCraft");

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(GetEmptySlotsMethod))
                {
                    // The inventory the instance call would have used is already on the stack. A
                    // static call taking one Inventory consumes it in the same way.
                    yield return new CodeInstruction(OpCodes.Call, GetEmptySlotsForCraftMethod);
                    continue;
                }

                yield return instruction;
            }
        }

        /// <summary>
        /// Falls back to the real slot count whenever the local player, the station, the recipe or
        /// the item is missing.
        /// </summary>
        private static int GetEmptySlotsForCraft(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            var station = player != null ? player.GetCurrentCraftingStation() : null;
            if (station != null &&
                station.m_upgrader &&
                ForgeSelection.CurrentRecipe != null &&
                ForgeSelection.CurrentItem != null)
            {
                // A destruction is determined by the outcome roll. Ordinary attempts are not
                // destructive, so they no longer need inventory space reserved ahead of time.
                var potential = ForgeSelection.CurrentItem.m_quality - Mathf.Max(1, ForgeSelection.CurrentRecipe.m_item.m_itemData.m_shared.m_maxQuality);
                // Potential is the quality above the recipe's maximum. For example, quality 6 with
                // a maximum of 4 gives 2, and anything at or below the maximum is clamped to 0.
                var odds = ForgeRules.GetOdds(
                    Mathf.Max(0, potential),
                    ForgeSelection.RequiredTier,
                    ForgeSelection.SelectedIdolTier,
                    ForgeSelection.SelectedTrophy,
                    ForgeSelection.ItemReferencePrestige);
                // int.MaxValue is returned only when destruction is exactly zero.
                if (odds.Destruction <= 0f)
                {
                    return int.MaxValue;
                }
            }

            return inventory == null ? 0 : inventory.GetEmptySlots();
        }
    }
}
