using System;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Random numbers shared by the whole library; safe to call from several threads.
    /// </summary>
    public class Random
    {
        /// <summary>
        /// Shared instance.
        /// </summary>
        public static readonly Random RNG = new Random();

        private readonly System.Random random = new System.Random();

        /// <summary>
        /// Returns a random number in [from, to); from when to is not greater than from.
        /// </summary>
        public long GetLong(long from, long to)
        {
            if (to <= from)
                return from;

            ulong range = (ulong)(to - from);
            // Values above limit would make the modulo favour the low numbers, so they are drawn again.
            ulong limit = ulong.MaxValue - (ulong.MaxValue % range + 1) % range;
            byte[] buffer = new byte[sizeof(ulong)];
            ulong value;

            do
            {
                lock (random)
                    random.NextBytes(buffer);

                value = BitConverter.ToUInt64(buffer, 0);
            } while (value > limit);

            return unchecked(from + (long)(value % range));
        }
    }
}
