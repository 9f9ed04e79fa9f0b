/*
 * Normalizes identifiers: Hex trims, upper-cases and demands exactly the given number of hex
 * digits, and Slug lower-cases and joins each run of other characters with a single hyphen,
 * throwing when nothing remains.
 */
using System.Text.RegularExpressions;

namespace LorneLio.Runtime;

internal static class Ids
{
    public static string Hex(string value, int digits, string label)
    {
        var text = value.Trim().ToUpperInvariant();
        if (text.Length != digits || !text.All(Uri.IsHexDigit))
            throw new ArgumentException($"{label} must be exactly {digits} hexadecimal digits.", nameof(value));
        return text;
    }

    public static string Slug(string value)
    {
        // For example, " A_b! " becomes "a-b".
        var slug = Regex.Replace(value.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length != 0 ? slug : throw new ArgumentException("An identifier cannot be empty.", nameof(value));
    }
}
