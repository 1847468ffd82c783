/*
 * Builds a text preview of a tier's boss health for one and two players. A fixed table gives base
 * health by boss prefab, and the level comes from the tier or from the first boss spawn on the
 * normal difficulty. Format multiplies these by the tier's health percent and applies the global
 * two-player bonus.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Rift.Config
{
    internal static class BossHealthPreview
    {
        private static readonly Dictionary<string, double> VanillaByBossPrefab = new Dictionary<string, double>
        {
            { "Eikthyr", 500.0 },
            { "gd_king", 2500.0 },
            { "Bonemass", 5000.0 },
            { "Dragon", 7500.0 },
            { "GoblinKing", 10000.0 },
            { "SeekerQueen", 12500.0 },
            { "Fader", 25000.0 }
        };

        internal static double VanillaHealth(TierConfig t)
        {
            // A missing altar, a null prefab or a prefab not in the table all yield 0, so the
            // preview then shows 0.
            return t.Altar?.BossPrefab != null && VanillaByBossPrefab.TryGetValue(t.Altar.BossPrefab, out var v) ? v : 0.0;
        }

        internal static int BossLevel(TierConfig t)
        {
            if (t.BossLevel > 0) return t.BossLevel;
            // With no explicit level, walks the normal difficulty's floors, waves and spawns in
            // order and takes the first spawn flagged as boss; 1 if none is found.
            if (t.Difficulties != null && t.Difficulties.TryGetValue("normal", out var diff))
            {
                foreach (var floor in diff.Floors)
                {
                    foreach (var wave in floor.Waves)
                    {
                        foreach (var spawn in wave.Spawns)
                            if (spawn.IsBoss) return spawn.Level;
                    }
                }
            }
            return 1;
        }

        internal static string Format(TierConfig t, RiftGlobalConfig global)
        {
            // Example: Eikthyr at level 2 with BossHealthPercent 150 gives 500 * 2 * 150 / 100 =
            // 1500; a Party2MobHealthPercent of 50 makes the party value 2250, shown as "1,500
            // (1P) / 2,250 (2P)".
            double soloHp = VanillaHealth(t) * System.Math.Max(1, BossLevel(t)) * t.BossHealthPercent / 100.0;
            double partyHp = soloHp * (1.0 + global.General.Party2MobHealthPercent / 100.0);
            return string.Format(CultureInfo.InvariantCulture, "{0:N0} (1P) / {1:N0} (2P)", soloHp, partyHp);
        }
    }
}
