namespace BradeZo;

/// <summary>
/// Ostatnia odpowiedź panelu, która dotarła z serwera, oraz najpóźniejszy zaobserwowany czas
/// (cofnięcie zegara systemowego nie przedłuża licencji).
/// </summary>
public sealed class CachedLicense
{
    public LicenseResult Result { get; set; } = new();
    /// <summary>
    /// LicenseState saves the later of this value and the current time.
    /// </summary>
    public DateTimeOffset MaxObservedUtc { get; set; }
}
