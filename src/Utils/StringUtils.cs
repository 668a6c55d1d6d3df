/*
 * Text helpers for URL encoding and counts. The word count splits only on single spaces, so "a  b"
 * gives 3. The line count splits on any line ending, so an empty string gives 1.
 */
using System;
using System.Text.RegularExpressions;

namespace WellaVik.Utils
{
    public class StringUtils
    {
        public static string EncodeURLString(string text)
        {
            return Uri.EscapeDataString(text);
        }

        public static int GetCharBlocksAmountFromText(string text)
        {
            var words = text.Split(' ');

            return words.Length;
        }

        public static int GetLinesAmountFromText(string text)
        {
            var lines = Regex.Split(text, "\r\n|\r|\n");
            
            return lines.Length;
        }
    }
}
