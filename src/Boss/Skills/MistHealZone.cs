/*
 * Support for a heal zone: a cooldown per player and per source, and the geometry for choosing the
 * zone's next position. Both pickers draw random points on a ring and return the first one that
 * meets their limits. Otherwise they take the closest miss and clamp it into range. They depend
 * only on their arguments and the rng they are given.
 */
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    /// <summary>
    /// Tracks, for each player id and each source id, the earliest time that source may trigger
    /// again for that player.
    /// </summary>
    internal sealed class MistHealCooldown
    {
        private readonly float _cooldown;
        private readonly Dictionary<long, Dictionary<int, float>> _ready =
            new Dictionary<long, Dictionary<int, float>>();

        internal MistHealCooldown(float cooldown)
        {
            _cooldown = cooldown;
        }

        /// <summary>
        /// The first call for a player and source returns true. Later calls return false until now
        /// reaches the stored time. Example with cooldown 5: triggering at 10 stores 15, so 14 is
        /// refused and 15 succeeds. A refused call does not extend the wait.
        /// </summary>
        internal bool TryTrigger(long playerId, int sourceId, float now)
        {
            Dictionary<int, float> byPlayer;
            if (!_ready.TryGetValue(playerId, out byPlayer))
                _ready[playerId] = byPlayer = new Dictionary<int, float>();
            float ready;
            if (byPlayer.TryGetValue(sourceId, out ready) && now < ready) return false;
            byPlayer[sourceId] = now + _cooldown;
            return true;
        }
    }

    internal static class MistHealZoneMath
    {
        /// <summary>
        /// Moves the zone lo..hi away from its previous spot. A point is accepted when it is within
        /// limit of the centre and at least bossMin from the boss.
        /// </summary>
        internal static void PickNext(double prevX, double prevZ, double bossX, double bossZ,
            double centerX, double centerZ, double limit, double moveMin, double moveMax,
            double bossMin, System.Func<double> rng, out double x, out double z, int tries = 60)
        {
            // Swapped or negative bounds are normalised. Example: (5, -2) gives lo 0 and hi 5.
            double lo = System.Math.Max(0.0, System.Math.Min(moveMin, moveMax));
            double hi = System.Math.Max(lo, System.Math.Max(moveMin, moveMax));
            double bestOver = double.MaxValue;
            double bestX = prevX;
            double bestZ = prevZ;
            // At least one try, even when tries is 0 or negative.
            for (int i = 0; i < System.Math.Max(1, tries); i++)
            {
                double a = rng.Invoke() * System.Math.PI * 2.0;
                double r = lo + (hi - lo) * rng.Invoke();
                double cx = prevX + System.Math.Cos(a) * r;
                double cz = prevZ + System.Math.Sin(a) * r;
                double centerDist = Dist(cx, cz, centerX, centerZ);
                double bossDist = Dist(cx, cz, bossX, bossZ);
                if (centerDist <= limit && bossDist >= bossMin)
                {
                    x = cx;
                    z = cz;
                    return;
                }
                // Sum of both violations. The smallest one seen so far is kept as the fallback.
                double over = System.Math.Max(0.0, centerDist - limit) + System.Math.Max(0.0, bossMin - bossDist);
                if (over < bestOver)
                {
                    bestOver = over;
                    bestX = cx;
                    bestZ = cz;
                }
            }
            double fx = bestX;
            double fz = bestZ;
            double pickedCenterDist = Dist(fx, fz, centerX, centerZ);
            // Pulls the point onto the limit circle, guarding against a zero distance.
            if (pickedCenterDist > limit && pickedCenterDist > 1e-9)
            {
                fx = centerX + (fx - centerX) * limit / pickedCenterDist;
                fz = centerZ + (fz - centerZ) * limit / pickedCenterDist;
            }
            double pickedBossDist = Dist(fx, fz, bossX, bossZ);
            // Pushes the point out to bossMin along the line from the boss, using +x when it sits
            // exactly on the boss. This runs last, so it wins when both limits can't hold at once.
            if (pickedBossDist < bossMin)
            {
                double dx = fx - bossX;
                double dz = fz - bossZ;
                double len = System.Math.Sqrt(dx * dx + dz * dz);
                if (len < 1e-9) { dx = 1.0; dz = 0.0; len = 1.0; }
                fx = bossX + dx / len * bossMin;
                fz = bossZ + dz / len * bossMin;
            }
            x = fx;
            z = fz;
        }

        /// <summary>
        /// Same sampling, but on a ring around the boss and checked only against limit. The
        /// fallback starts at lo along +x from the boss.
        /// </summary>
        internal static void PickAroundBoss(double bossX, double bossZ, double centerX, double centerZ,
            double limit, double dMin, double dMax, System.Func<double> rng,
            out double x, out double z, int tries = 60)
        {
            double lo = System.Math.Max(0.0, System.Math.Min(dMin, dMax));
            double hi = System.Math.Max(lo, System.Math.Max(dMin, dMax));
            double bestOver = double.MaxValue;
            double bestX = bossX + lo;
            double bestZ = bossZ;
            for (int i = 0; i < System.Math.Max(1, tries); i++)
            {
                double a = rng.Invoke() * System.Math.PI * 2.0;
                double r = lo + (hi - lo) * rng.Invoke();
                double cx = bossX + System.Math.Cos(a) * r;
                double cz = bossZ + System.Math.Sin(a) * r;
                double over = System.Math.Max(0.0, Dist(cx, cz, centerX, centerZ) - limit);
                if (over <= 0.0)
                {
                    x = cx;
                    z = cz;
                    return;
                }
                if (over < bestOver)
                {
                    bestOver = over;
                    bestX = cx;
                    bestZ = cz;
                }
            }
            double fx = bestX;
            double fz = bestZ;
            double d = Dist(fx, fz, centerX, centerZ);
            if (d > limit && d > 1e-9)
            {
                fx = centerX + (fx - centerX) * limit / d;
                fz = centerZ + (fz - centerZ) * limit / d;
            }
            x = fx;
            z = fz;
        }

        private static double Dist(double ax, double az, double bx, double bz)
        {
            double dx = ax - bx;
            double dz = az - bz;
            return System.Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
