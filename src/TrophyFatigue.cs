using System;
using System.Globalization;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// A trophy drawn on recently is weaker for a while and thaws with game time. The record lives
    /// in the player's custom data, so it is saved with the character.
    /// </summary>
    internal static class TrophyFatigue
    {
        private const string KeyPrefix = "goodtential_fatigue_";
        /// <summary>One game day in seconds of ZNet time.</summary>
        private const double DaySeconds = 1800.0;
        private const double RestDaysPerUse = 1.0;
        private const float MaxRestDays = 3f;

        /// <summary>
        /// Each use adds one day of rest, never more than three days ahead of now. The value is the
        /// ZNet time at which the trophy is fully rested.
        /// </summary>
        internal static void RecordUse(Player player, ItemDrop.ItemData trophy)
        {
            if (player == null || trophy == null || trophy.m_shared == null || ZNet.instance == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            string key = KeyPrefix + trophy.m_shared.m_name;
            double rested = Math.Max(now, RestedAt(player, key)) + RestDaysPerUse * DaySeconds;
            player.m_customData[key] = Math.Min(rested, now + MaxRestDays * DaySeconds).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Game days until the local player's trophy is fully rested; 0 without a player, a clock,
        /// a trophy or a record, and never negative.
        /// </summary>
        internal static float RestingDays(ItemDrop.ItemData trophy)
        {
            Player player = Player.m_localPlayer;
            if (player == null || trophy == null || trophy.m_shared == null || ZNet.instance == null) return 0f;
            double left = RestedAt(player, KeyPrefix + trophy.m_shared.m_name) - ZNet.instance.GetTimeSeconds();
            return left > 0.0 ? (float)(left / DaySeconds) : 0f;
        }

        /// <summary>
        /// Moves the multiplier toward 1 by half the share of the three-day most that is still
        /// resting, so a rested trophy is unchanged.
        /// </summary>
        internal static float AdjustMultiplier(ItemDrop.ItemData trophy, float multiplier)
        {
            return Mathf.Lerp(multiplier, 1f, 0.5f * RestingDays(trophy) / MaxRestDays);
        }

        private static double RestedAt(Player player, string key)
        {
            string value;
            double at;
            return player.m_customData.TryGetValue(key, out value)
                && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out at) ? at : 0.0;
        }
    }
}
