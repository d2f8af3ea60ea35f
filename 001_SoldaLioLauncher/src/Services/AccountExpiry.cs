/*
 * Parses text with invariant culture into a UTC DateTimeOffset, reading text without an offset as
 * UTC; null or invalid text returns false.
 */
using System.Globalization;

namespace SoldaLio.Launcher.Services;

public static class AccountExpiry
{
    public static bool TryParseUtc(string? value, out DateTimeOffset expiresAt) =>
        DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out expiresAt);
}
