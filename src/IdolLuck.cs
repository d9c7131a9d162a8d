/*
 * Counts the local player's consecutive losses, each worth a 0.04 bonus and capped at three
 * (0.12). A kept result resets the count.
 */
using UnityEngine;

namespace ValtaRia
{
    internal static class IdolLuck
    {
        private const float PerLoss = 0.04f;
        private const int MaxLosses = 3;
        private static long _player;
        private static int _losses;

        internal static int Losses
        {
            get
            {
                long id = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                // A different player ID, including 0 when no player exists, restarts the count at
                // zero.
                if (id != _player) { _player = id; _losses = 0; }
                return _losses;
            }
        }

        internal static float Bonus => PerLoss * Losses;

        internal static void Record(bool kept)
        {
            int losses = Losses;
            _losses = kept ? 0 : Mathf.Min(MaxLosses, losses + 1);
        }
    }
}
