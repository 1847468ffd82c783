/*
 * Scales wave spawn counts and enemy level bonuses by the number of players: one player or fewer
 * uses factor 1, two use mult2, three or more use mult3Plus.
 */
using System;
using HarmonyLib;
using Rift.Arena;
using UnityEngine;

namespace Rift.Wave
{
    internal static class PartyScale
    {
        internal static double CountMult(int players, double mult2, double mult3Plus)
        {
            if (players <= 1) return 1d;
            return players == 2 ? mult2 : mult3Plus; // 3인 이상 = mult3Plus
        }

        internal static int Count(int baseCount, double floorMult, int players, double mult2, double mult3Plus)
        {
            if (baseCount <= 0) return 0;
            double exact = baseCount * (floorMult > 0 ? floorMult : 1d) * CountMult(players, mult2, mult3Plus);
            // Example: base 5, floorMult 1.3, mult2 1.5 gives 9.75 and thus 10; the 1e-9 stops
            // 6.0000000001 from rounding up to 7, and the result is at least 1.
            return Math.Max(1, (int)Math.Ceiling(exact - 1e-9));
        }

        /// <summary>
        /// Example: 3 players with perExtra 2 give 4; 0 or 1 player gives 0.
        /// </summary>
        internal static int LevelBonus(int players, int perExtra) => Math.Max(0, players - 1) * perExtra;
    }
}
