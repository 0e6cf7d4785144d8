using System.Linq;

namespace BradeZo;

/// <summary>
/// Kanoniczna normalizacja klucza licencyjnego: usuwa whitespace i zamienia na małe litery;
/// poprawny GUID (także zapisany bez myślników) sprowadza do formatu "D".
/// </summary>
public static class LicenseKeyNormalizer
{
    public static string Normalize(string? licenseKey)
    {
        // Null, empty or whitespace-only input returns "", which callers treat as no key.
        if (string.IsNullOrWhiteSpace(licenseKey)) return "";
        var cleaned = new string(licenseKey.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        // 32 hex digits, with or without dashes or braces, come back lowercase in 8-4-4-4-12 form.
        // Other keys only lose whitespace and case.
        return System.Guid.TryParse(cleaned, out var g) ? g.ToString("D") : cleaned;
    }
}
