using System.Collections.Generic;

namespace Rift.VFX
{
    /// <summary>플레이어별 거대 항아리 붓기 횟수(이번 의식 동안). 머리 위 단지 옆에 숫자로 보인다.</summary>
    internal sealed class SwampPourTally
    {
        private readonly Dictionary<long, int> _counts = new Dictionary<long, int>();

        // 한 번 더 부었다 — 새 횟수를 돌려준다.
        internal int Add(long playerId)
        {
            int n;
            _counts.TryGetValue(playerId, out n);
            _counts[playerId] = ++n;
            return n;
        }

        internal int Of(long playerId)
        {
            int n;
            return _counts.TryGetValue(playerId, out n) ? n : 0;
        }

        internal void Clear() => _counts.Clear();

        // 3 → "x3". 0 이하는 빈 글(호출부가 숫자를 숨긴다).
        internal static string Label(int count) => count > 0 ? "x" + count : "";
    }
}
