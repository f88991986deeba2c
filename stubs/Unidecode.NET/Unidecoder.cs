// Stand-in for the Unidecode.NET package (not served by the package registry here; AnyAscii,
// which is served, does not load on net48). Only the member the project calls: string.Unidecode().
// It transliterates to ASCII by Unicode decomposition: accents are dropped (ő -> o, ß -> ss),
// and a character with no ASCII base letter becomes '?'.
using System.Globalization;
using System.Text;

namespace Unidecode.NET
{
    public static class Unidecoder
    {
        public static string Unidecode(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            var result = new StringBuilder(input.Length);
            foreach (char c in input.Normalize(NormalizationForm.FormKD))
            {
                if (c < 0x80)
                {
                    result.Append(c);
                }
                else if (c == 'ß')
                {
                    result.Append("ss");
                }
                else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    result.Append('?');
                }
            }

            return result.ToString();
        }
    }
}
