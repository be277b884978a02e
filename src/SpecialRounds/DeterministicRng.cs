/*
 * Seeded xorshift generator over one 32-bit state that gives repeatable integers, floats and
 * in-place shuffles. Because it is a struct, every copy advances on its own.
 */
using System.Collections.Generic;

namespace BoplAnimePack.SpecialRounds
{
    public struct DeterministicRng
    {
        private uint _state;

        public DeterministicRng(int seed)
        {
            // Xorshift maps a zero state to zero forever, so seed 0 is swapped for a fixed nonzero
            // constant. A negative seed keeps its bit pattern through the unchecked cast.
            _state = (uint)(seed == 0 ? 0x6D2B79F5 : seed);
        }

        public uint NextUInt()
        {
            uint x = _state;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            // The state is kept off zero so the next call can still move it.
            _state = x == 0u ? 0x9E3779B9u : x;
            return _state;
        }

        public int NextInt(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            uint range = (uint)(maxExclusive - minInclusive);
            // The result is the raw value modulo the span. For example, NextInt(0, 6) gives
            // NextUInt() % 6, which is 0..5.
            return minInclusive + (int)(NextUInt() % range);
        }

        public float NextFloat()
        {
            // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and is at
            // most 16777215/16777216.
            return (NextUInt() & 0xFFFFFFu) / 16777216f;
        }

        public void Shuffle<T>(IList<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                // Fisher–Yates: slot i swaps with a random index in 0..i, including itself.
                int j = NextInt(0, i + 1);
                T tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }
    }
}
