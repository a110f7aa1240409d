using System.Collections.Generic;

namespace Cyteren.Core
{
    /// <summary>
    /// A small seeded generator (SplitMix64). Its whole state is <see cref="State"/>, so
    /// `new Rng(rng.State)` carries on with the same numbers.
    /// </summary>
    public sealed class Rng
    {
        public ulong State { get; private set; }

        public Rng(ulong state)
        {
            State = state;
        }

        ulong Next()
        {
            State += 0x9E3779B97F4A7C15UL;
            var z = State;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Fisher-Yates, in place.</summary>
        public void Shuffle<T>(List<T> list)
        {
            for (var i = list.Count - 1; i > 0; i--)
            {
                var j = (int)(Next() % (ulong)(i + 1));
                var t = list[i];
                list[i] = list[j];
                list[j] = t;
            }
        }
    }
}
