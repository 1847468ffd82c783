/*
 * Holds pure rules for dungeon seeds and the pipe-delimited strings that carry them. Valid seeds
 * run from 1 to int.MaxValue. Resolve prefers a nonzero ZDO seed over an active handoff, and the
 * readiness and mismatch checks treat a zero version as unset. SplitOpenArg and JoinOpenArg read
 * and write "tier|seed". ReplyTail builds a suffix that ends at its last nonempty field.
 */
using System.Globalization;

namespace Rift.Dungeon.Gen
{
    internal static class DungeonSeedRules
    {
        internal static bool InRange(long seed) => seed >= 1 && seed <= 2147483647L;

        internal static SeedSource Resolve(int zdoSeed, bool handoffActive, int handoffSeed, out int seed)
        {
            if (zdoSeed != 0) { seed = zdoSeed; return SeedSource.Zdo; }
            if (handoffActive) { seed = handoffSeed; return SeedSource.Handoff; }
            seed = 0; return SeedSource.None;
        }

        internal static bool IsReady(int zdoGenVer, string zdoTplHash) => zdoGenVer != 0 && !string.IsNullOrEmpty(zdoTplHash);

        internal static bool IsMismatch(int zdoGenVer, string zdoTplHash, int myGenVer, string myTplHash)
            => IsReady(zdoGenVer, zdoTplHash) && (zdoGenVer != myGenVer || !string.Equals(zdoTplHash, myTplHash, System.StringComparison.Ordinal));

        internal static bool IsDoorVerMismatch(int zdoDoorVer, int myDoorVer) => zdoDoorVer != 0 && zdoDoorVer != myDoorVer;
        internal static bool IsTrapVerMismatch(int zdoTrapVer, int myTrapVer) => zdoTrapVer != 0 && zdoTrapVer != myTrapVer;

        internal static bool TryParseSeed(string text, out int seed)
        {
            seed = 0;
            if (string.IsNullOrEmpty(text)) return false;
            // NumberStyles.None rejects signs and surrounding whitespace. "0" and values above
            // int.MaxValue fail InRange.
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long v) || !InRange(v)) return false;
            seed = (int)v;
            return true;
        }

        internal static string SplitOpenArg(string arg, out int seed, out bool bad)
        {
            seed = 0; bad = false;
            // Null comes back as null, and text without a pipe comes back whole with seed 0 and
            // bad false.
            if (arg == null) return arg;
            int p = arg.IndexOf('|');
            if (p < 0) return arg;
            string tier = arg.Substring(0, p);
            string rest = arg.Substring(p + 1);
            // A second pipe or an unparsable seed sets bad, but the tier part is still returned:
            // "t1|abc" gives "t1" with seed 0.
            if (rest.IndexOf('|') >= 0 || !TryParseSeed(rest, out seed)) { seed = 0; bad = true; }
            return tier;
        }

        internal static string JoinOpenArg(string tierId, int seed)
            => seed > 0 ? tierId + "|" + seed.ToString(CultureInfo.InvariantCulture) : tierId;

        internal static string ReplyTail(string gimmickCsv, string gimmickHpCsv, string gimmickCfg,
            string rewardSnapshot, string gimmickHold, int dungeonSeed)
        {
            // Each branch keeps every earlier field even when it is empty, so positions stay
            // fixed; only trailing empty fields are dropped. Every string must be non-null,
            // because .Length is read.
            if (dungeonSeed > 0)
                return "|" + gimmickCsv + "|" + gimmickHpCsv + "|" + gimmickCfg + "|" + rewardSnapshot + "|" + gimmickHold + "|" + dungeonSeed.ToString(CultureInfo.InvariantCulture);
            if (gimmickHold.Length > 0)
                return "|" + gimmickCsv + "|" + gimmickHpCsv + "|" + gimmickCfg + "|" + rewardSnapshot + "|" + gimmickHold;
            if (rewardSnapshot.Length > 0)
                return "|" + gimmickCsv + "|" + gimmickHpCsv + "|" + gimmickCfg + "|" + rewardSnapshot;
            // In this shortest form the config field is added only when nonempty: csv "a", hp "1"
            // and an empty rest give "|a|1".
            if (gimmickCsv.Length > 0)
                return "|" + gimmickCsv + "|" + gimmickHpCsv + (gimmickCfg.Length > 0 ? "|" + gimmickCfg : "");
            return "";
        }

        internal static bool IsValidReplyFieldCount(int n)
            => n == 2 || n == 4 || n == 5 || n == 6 || n == 7 || n == 8;
    }
}
