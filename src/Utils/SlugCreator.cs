using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace WellaVik.Utils
{
    public class SlugCreator
    {
        static string RemoveDiacritics(string text)
        {
            // FormD splits accented letters into a base letter plus combining marks; dropping the
            // marks turns "é" into "e".
            var normalized = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();

            foreach (var c in normalized)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    builder.Append(c);
                }
            }

            return builder.ToString().Normalize(NormalizationForm.FormC);
        }

        public static string Create(string name)
        {
            // Only spaces become hyphens. Other whitespace and punctuation are stripped by the
            // next regex instead.
            var result = RemoveDiacritics(name).ToLowerInvariant().Replace(" ", "-");
            // Strips the rest, then collapses hyphen runs ("a---b" becomes "a-b"), so the runs that
            // stripping creates go too: "a - b" and "a & b" both end as "a-b".
            result = new Regex(@"[^a-z-\d]", RegexOptions.None).Replace(result, @"");
            result = new Regex(@"(-)+", RegexOptions.None).Replace(result, @"$1");

            return result;
        }
    }
}
