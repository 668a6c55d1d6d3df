/*
 * Builds a random string of letters and digits, with each character picked independently by one
 * shared Random. A length of 0 gives an empty string.
 */
using System;
using System.Linq;

namespace WellaVik.Utils
{
    public class AccountNameGenerator
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly Random _random = new Random();

        public static string Generate(int length)
        {
            return new string(Enumerable.Repeat(Chars, length)
                .Select(s => s[_random.Next(s.Length)]).ToArray());
        }
    }
}
