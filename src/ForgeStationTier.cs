/*
 * Rewrites InventoryGui.UpdateRecipe with a Harmony transpiler so two values pass through this
 * class before use. The call to Recipe.GetRequiredStationLevel is followed to its first local
 * store, and a call to Shown is inserted just before that store. While Active, Shown replaces the
 * stored required level with ForgeSelection.ShownTier. The first CraftingStation.GetLevel call
 * after the store is swapped for Level, which takes the same station and flag and returns
 * int.MaxValue while Active; if either pattern is missing, the method is left unchanged with a
 * warning.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// While a refinement is selected at an upgrader station, the level box shows the refinement tier and the station level check passes.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    internal static class ForgeStationTier
    {
        private static readonly System.Reflection.MethodInfo RequiredLevel =
            AccessTools.Method(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel));
        private static readonly System.Reflection.MethodInfo StationLevel =
            AccessTools.Method(typeof(CraftingStation), nameof(CraftingStation.GetLevel));

        private static bool Active
        {
            get
            {
                // Active only for a live refinement with a shown tier, at a station the local
                // player is using that is an upgrader.
                if (ForgeSelection.CurrentRecipe == null || ForgeSelection.ShownTier <= 0)
                {
                    return false;
                }
                Player player = Player.m_localPlayer;
                CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
                return station != null && station.m_upgrader;
            }
        }

        private static int Shown(int required) => Active ? ForgeSelection.ShownTier : required;

        /// <summary>
        /// The signature matches GetLevel's instance call on the stack: the station reference and
        /// the bool become the two parameters.
        /// </summary>
        private static int Level(CraftingStation station, bool checkExtensions) =>
            Active ? int.MaxValue : station.GetLevel(checkExtensions);

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);

            int req = code.FindIndex(c => c.Calls(RequiredLevel));
            if (req < 0)
            {
                Debug.LogWarning("[Wire's Forge of Goodtential] Station tier: GetRequiredStationLevel not found, the level box stays vanilla.");
                return code;
            }

            int store = code.FindIndex(req, c => c.IsStloc());
            int stationLevel = store < 0 ? -1 : code.FindIndex(store, c => c.Calls(StationLevel));
            if (store < 0 || stationLevel < 0)
            {
                Debug.LogWarning("[Wire's Forge of Goodtential] Station tier: level store/compare not found, the level box stays vanilla.");
                return code;
            }

            // Order matters: insert later first.
            code[stationLevel] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ForgeStationTier), nameof(Level))).MoveLabelsFrom(code[stationLevel]);
            code.Insert(store, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ForgeStationTier), nameof(Shown))).MoveLabelsFrom(code[store]));
            return code;
        }
    }
}
