/*
 * Decides whether a trophy item counts as a boss trophy, which the forge selection then refuses as
 * a trophy choice. IsBossTrophyPrefab matches a drop prefab name against a fixed, case-insensitive
 * set. IsBossTrophy tries that first, then falls back to searching the item's shared name for
 * known fragments.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Boss trophies cannot be offered in Goodtential’s forge selection UI.
    /// </summary>
    internal static class ForgeTrophyEligibility
    {
        private static readonly HashSet<string> ForbiddenPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TrophyEikthyr",
            "TrophyTheElder",
            "TrophyBonemass",
            "TrophyDragonQueen",
            "TrophyGoblinKing",
            "TrophySeekerQueen",
            "TrophyFader",
            "TrophySkeletonHildir",
            "TrophyCultist_Hildir",
            "TrophyGoblinBruteBrosBrute",
            "TrophyGoblinBruteBrosShaman",
        };

        internal static bool IsBossTrophyPrefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName))
            {
                return false;
            }

            // Whitespace is trimmed and a trailing "(Clone)" suffix of 7 characters is removed, so
            // an instantiated copy matches its prefab: " Name(Clone) " becomes "Name".
            string n = prefabName.Trim();
            if (n.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(0, n.Length - 7).Trim();
            }

            return ForbiddenPrefabs.Contains(n);
        }

        /// <summary>
        /// Drop prefab and shared item name/token when prefab metadata was lost.
        /// </summary>
        internal static bool IsBossTrophy(ItemDrop.ItemData trophy)
        {
            if (trophy == null)
            {
                return false;
            }

            if (trophy.m_dropPrefab != null && IsBossTrophyPrefab(trophy.m_dropPrefab.name))
            {
                return true;
            }

            // With no prefab match, an item without a shared name counts as not a boss trophy.
            string sharedName = trophy.m_shared != null ? trophy.m_shared.m_name : "";
            if (string.IsNullOrEmpty(sharedName))
            {
                return false;
            }

            // The shared name has $, _, - and spaces stripped and is lowercased; any fragment
            // appearing in it as a substring marks a boss trophy.
            string s = sharedName.Replace("$", "").Replace("_", "").Replace("-", "").Replace(" ", "").ToLowerInvariant();
            string[] fragments =
            {
                "eikthyr", "theelder", "gdking", "bonemass", "dragonqueen", "goblinking", "seekerqueen",
                "fader", "skeletonhildir", "cultisthildir", "goblinbrutebros",
            };
            foreach (var f in fragments)
            {
                if (s.Contains(f))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
