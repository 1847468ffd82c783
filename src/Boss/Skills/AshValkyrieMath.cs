/*
 * Pure math for the valkyrie summon. It caps how many valkyries may spawn given the player count
 * and the number already alive. It clamps configured settings into fixed ranges, reporting which
 * keys changed. It picks area-uniform spawn points in a raised annulus around the arena center,
 * and measures the distance to the nearest point already placed. Clock tracks when the next summon
 * is due, and Settings holds the defaults that Sanitize falls back on.
 */
using System;
using System.Collections.Generic;

namespace Rift.Boss.Skills
{
    internal struct AshValkyriePoint
    {
        internal float X;
        internal float Y;
        internal float Z;

        internal AshValkyriePoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    internal static class AshValkyrieMath
    {
        internal const float HeightCeiling = 35f;

        internal const float RadiusCeiling = 45f;

        internal const float GroundLift = 0.5f;

        internal static int SpawnCount(int players, int alive, int perPlayer, int maxPerPlayer, int maxTotal)
        {
            if (players <= 0 || perPlayer <= 0)
            {
                return 0;
            }
            // The product is taken as a long so a large player count cannot overflow. Example: 3
            // players, 3 per player, a total cap of 24 → cap 9. With 7 alive, the vacancy is 2, so
            // min(3·1, 2) = 2 spawn.
            long cap = Math.Min((long)players * Math.Max(0, maxPerPlayer), Math.Max(0, maxTotal));
            long vacancy = cap - Math.Max(0, alive);
            if (vacancy <= 0L)
            {
                return 0;
            }
            return (int)Math.Min((long)players * perPlayer, vacancy);
        }

        /// <summary>
        /// Clamps each value into its range and replaces NaN or infinite values with the Settings
        /// default. It collects the key of every changed value into adjusted, which stays null when
        /// nothing changed.
        /// </summary>
        internal static Settings Sanitize(double interval, double perPlayer, double maxPerPlayer, double maxTotal, double level, double firstDelay, double height, double heightMax, double radiusMin, double radiusMax, double minSpacing, out string adjusted)
        {
            var d = new Settings();
            var notes = new List<string>();
            // The int fields truncate after clamping, so 2.7 becomes 2 without being reported as
            // adjusted.
            var s = new Settings
            {
                Interval = (float)Fit(interval, 2, 120, d.Interval, "valkyrieIntervalSeconds", notes),
                PerPlayer = (int)Fit(perPlayer, 1, 5, d.PerPlayer, "valkyriePerPlayer", notes),
                MaxPerPlayer = (int)Fit(maxPerPlayer, 1, 10, d.MaxPerPlayer, "valkyrieMaxAlivePerPlayer", notes),
                MaxTotal = (int)Fit(maxTotal, 1, 40, d.MaxTotal, "valkyrieMaxAliveTotal", notes),
                Level = (int)Fit(level, 1, 10, d.Level, "valkyrieLevel", notes),
                FirstDelay = (float)Fit(firstDelay, 0, 60, d.FirstDelay, "valkyrieFirstDelaySeconds", notes),
                HeightMin = (float)Fit(height, 2, HeightCeiling, d.HeightMin, "valkyrieSpawnHeight", notes),
                RadiusMin = (float)Fit(radiusMin, 0, RadiusCeiling, d.RadiusMin, "valkyrieSpawnRadiusMin", notes),
                MinSpacing = (float)Fit(minSpacing, 0, 30, d.MinSpacing, "valkyrieMinSpacing", notes)
            };
            // The maxima are fitted after the minima, using the minimum as their lower bound, so
            // max ≥ min always holds. Example: height 30 with heightMax 25 raises HeightMax to 30
            // and notes the key.
            s.HeightMax = (float)Fit(heightMax, s.HeightMin, HeightCeiling, Math.Max(s.HeightMin, d.HeightMax), "valkyrieSpawnHeightMax", notes);
            s.RadiusMax = (float)Fit(radiusMax, s.RadiusMin, RadiusCeiling, Math.Max(s.RadiusMin, d.RadiusMax), "valkyrieSpawnRadiusMax", notes);
            adjusted = notes.Count == 0 ? null : string.Join(", ", notes);
            return s;
        }

        private static double Fit(double v, double min, double max, double fallback, string key, List<string> adjusted)
        {
            if (double.IsNaN(v) || double.IsInfinity(v))
            {
                adjusted.Add(key);
                return fallback;
            }
            double r = Math.Min(max, Math.Max(min, v));
            if (r != v)
            {
                adjusted.Add(key);
            }
            return r;
        }

        internal static AshValkyriePoint SpawnPoint(Settings s, float cx, float cy, float cz, float u1, float u2, float u3)
        {
            // The square root of a uniform value taken between r² bounds spreads points evenly by
            // area over the annulus. Example: radii 15 to 40 with u2 0.5 give sqrt(225 + 0.5·1375)
            // ≈ 30.2.
            double th = Clamp01(u1) * (Math.PI * 2);
            double r2min = (double)s.RadiusMin * s.RadiusMin;
            double r2max = (double)s.RadiusMax * s.RadiusMax;
            double dist = Math.Sqrt(r2min + (Clamp01(u2) * (r2max - r2min)));
            float height = s.HeightMin + (Clamp01(u3) * (s.HeightMax - s.HeightMin));
            return new AshValkyriePoint(
                cx + (float)(Math.Cos(th) * dist),
                cy + GroundLift + height,
                cz + (float)(Math.Sin(th) * dist));
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        internal static float NearestGap(AshValkyriePoint p, IList<AshValkyriePoint> placed)
        {
            // An empty list returns float.MaxValue, so any candidate meets the spacing
            // requirement.
            float nearest = float.MaxValue;
            for (int i = 0; i < placed.Count; i++)
            {
                float dx = p.X - placed[i].X, dy = p.Y - placed[i].Y, dz = p.Z - placed[i].Z;
                float d = (float)Math.Sqrt((dx * dx) + (dy * dy) + (dz * dz));
                if (d < nearest)
                {
                    nearest = d;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Holds the next due time. Advance counts the interval from the given time rather than
        /// from the previous due time, so late ticks never trigger catch-up summons.
        /// </summary>
        internal sealed class Clock
        {
            private float _next;

            internal float Next => _next;

            internal Clock(float now, float firstDelay)
            {
                _next = now + Math.Max(0f, firstDelay);
            }

            internal bool Due(float now)
            {
                return now >= _next;
            }

            internal void Advance(float now, float interval)
            {
                _next = now + Math.Max(0f, interval);
            }
        }

        /// <summary>
        /// These initial values also serve as the fallbacks that Sanitize uses for invalid input.
        /// </summary>
        internal sealed class Settings
        {
            internal float Interval = 10f;

            internal int PerPlayer = 1;

            internal int MaxPerPlayer = 3;

            internal int MaxTotal = 24;

            internal int Level = 1;

            internal float FirstDelay = 3f;

            internal float HeightMin = 20f;

            internal float HeightMax = 32f;

            internal float RadiusMin = 15f;

            internal float RadiusMax = 40f;

            internal float MinSpacing = 12f;
        }
    }
}
