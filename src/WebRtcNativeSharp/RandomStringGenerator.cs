/*
 * Generates random strings of uppercase letters. Each thread gets its own Random, seeded from one
 * shared Random under a lock, so no Random instance is used by two threads at once.
 */
using System;
using System.Threading;

namespace WebRtcNativeSharp
{
    static class RandomStringGenerator
    {
        static Random _globalRnd = new Random();
        static ThreadLocal<Random> _localRnd = new ThreadLocal<Random>(() =>
        {
            int seed;
            lock (_globalRnd) { seed = _globalRnd.Next(); }
            return new Random(seed);
        });

        public static string NextString(int length)
        {
            char[] characters = new char[length];
            for (int i = 0; i < length; i++)
            {
                characters[i] = NextChar();
            }
            return new string(characters);
        }
        public static char NextChar()
        {
            // Next's upper bound is exclusive, so codes 65 to 90 give 'A' through 'Z'.
            return (char)_localRnd.Value.Next(65, 91);
        }
    }
}
