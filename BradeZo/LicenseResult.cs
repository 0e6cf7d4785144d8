namespace BradeZo;

public enum LicenseStatus
{
    /// <summary>
    /// First member, so it is the default for a result whose status was never set.
    /// </summary>
    Unknown,
    Error,
    Expired,
    Active,
    Trial,
}

/// <summary>Odpowiedź panelu licencji dla jednego klucza.</summary>
public sealed class LicenseResult
{
    public string LicenseKey { get; init; } = "";
    public LicenseStatus Status { get; init; }
    public DateTimeOffset? ValidTo { get; init; }
    public string[] Modules { get; init; } = Array.Empty<string>();
    public string? LicenseeName { get; init; }
    public string Message { get; init; } = "";
    public DateTimeOffset CheckedAtUtc { get; init; }
}
