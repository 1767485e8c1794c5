/*
 * Extension method that treats two strings as the same device name when their fuzzy similarity is
 * high, logging each match it finds.
 */
using FuzzySharp;
using Alpha.Logging;

namespace Comm.Net.Utility
{
    internal static class StringMatcher
    {
        public static bool IsStringMatched(this string a, string b)
        {
            if(a == null || b == null) { return false; }
            int score = Fuzz.Ratio(a, b);
            // Fuzz.Ratio scores 0 to 100 and the test is strict, so a score of exactly 90 is not a
            // match.
            if (score > 90)
            {
                Log.Information($"Selected Device Name: {a}, Changed Device Name: {b} -> score: {score}", "IsStringMatched");
                return true;
            }
            return false;
        }
    }
}
