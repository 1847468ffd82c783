/*
 * Provides a deterministic random source for dungeon generation, along with hashing helpers. Mix
 * combines several 64-bit values into one through a bit-mixing finalizer. Fnv1a64 hashes strings
 * and Fnv1a32 hashes bytes, and NormalizedBytes turns every line ending into "\n" before UTF-8
 * encoding, so text hashes the same whatever line endings it had. Each instance is a PCG-style
 * generator with 64-bit LCG state and a 32-bit xorshift-and-rotate output. Next, NextInt, Pick and
 * Shuffle all draw from NextUInt, so the same seed and the same call order give the same results.
 */
using System.Collections.Generic;
using System.Text;

namespace Rift.Dungeon.Gen
{
    internal sealed class DungeonRng
    {
        private const ulong Golden = 0x9E3779B97F4A7C15UL;
        private const ulong Multiplier = 6364136223846793005UL;
        private const ulong IncrementSalt = 15726070495360670683UL;

        private static ulong Fin(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// The arguments are not symmetric, because b is finalized on its own and a is not; Mix(a,
        /// b) and Mix(b, a) generally differ.
        /// </summary>
        internal static ulong Mix(ulong a, ulong b) => Fin(a + Golden + Fin(b + Golden + Golden));
        internal static ulong Mix(ulong a, ulong b, ulong c) => Mix(Mix(a, b), c);
        internal static ulong Mix(ulong a, ulong b, ulong c, ulong d) => Mix(Mix(Mix(a, b), c), d);

        internal static ulong Fnv1a64(string s)
        {
            ulong h = 14695981039346656037UL;
            unchecked
            {
                for (int i = 0; i < s.Length; i++)
                {
                    // Each UTF-16 char feeds its low byte and then its high byte, so characters
                    // above 0xFF still change the hash.
                    h ^= (byte)(s[i] & 0xFF);
                    h *= 1099511628211UL;
                    h ^= (byte)(s[i] >> 8);
                    h *= 1099511628211UL;
                }
            }
            return h;
        }

        internal static uint Fnv1a32(byte[] data)
        {
            uint h = 2166136261u;
            unchecked { for (int i = 0; i < data.Length; i++) { h ^= data[i]; h *= 16777619u; } }
            return h;
        }

        internal static byte[] NormalizedBytes(string text)
            => Encoding.UTF8.GetBytes(text.Replace("\r\n", "\n").Replace("\r", "\n"));

        private ulong _state;
        private readonly ulong _inc;

        internal DungeonRng(ulong seed)
        {
            _state = 0;
            // Shifting left and OR-ing 1 forces the increment to be odd, which the LCG step needs
            // to cycle through its full 2^64 period.
            _inc = (Fin(seed ^ IncrementSalt) << 1) | 1UL;
            // Advancing, adding the finalized seed and then advancing again spreads the seed into
            // the state before the first visible output.
            NextUInt();
            _state += Fin(seed);
            NextUInt();
        }

        internal uint NextUInt()
        {
            ulong old = _state;
            unchecked { _state = old * Multiplier + _inc; }
            // Output is taken from the state before the step, not from the new state.
            uint xs = (uint)(((old >> 18) ^ old) >> 27);
            int rot = (int)(old >> 59);
            return (xs >> rot) | (xs << ((-rot) & 31));
        }

        internal int Next(int n)
        {
            // For n of 0 or 1 the result is 0 and no value is consumed.
            if (n <= 1) return 0;
            uint un = (uint)n;
            // The threshold is 2^32 mod n, and draws below it are rejected so that the values
            // accepted split evenly over n; for n = 3 the threshold is 1, so only r = 0 is
            // redrawn.
            uint threshold = unchecked(0u - un) % un;
            while (true)
            {
                uint r = NextUInt();
                if (r >= threshold) return (int)(r % un);
            }
        }

        /// <summary>
        /// Both ends are inclusive: NextInt(2, 5) returns 2 + Next(4), giving 2 to 5. When hi &lt;=
        /// lo it returns lo without drawing.
        /// </summary>
        internal int NextInt(int lo, int hi) => hi <= lo ? lo : lo + Next(hi - lo + 1);

        internal int Pick(IList<int> weights)
        {
            int sum = 0;
            // Non-positive weights are ignored. For {3, 0, 2} the sum is 5, a roll of 0–2 picks
            // index 0 and a roll of 3–4 picks index 2; if no weight is positive, -1 is returned.
            for (int i = 0; i < weights.Count; i++) if (weights[i] > 0) sum += weights[i];
            if (sum <= 0) return -1;
            int roll = Next(sum);
            for (int i = 0; i < weights.Count; i++)
            {
                if (weights[i] <= 0) continue;
                if (roll < weights[i]) return i;
                roll -= weights[i];
            }
            return -1;
        }

        internal void Shuffle<T>(IList<T> list)
        {
            // Fisher–Yates shuffle run from the end: each slot swaps with a uniformly chosen slot
            // at or before it.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = Next(i + 1);
                T tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
        }
    }
}
