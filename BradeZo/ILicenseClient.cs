namespace BradeZo;

/// <summary>
/// The outcome separates a panel answer from no connection; on the latter LicenseState keeps
/// deciding from the last cached answer.
/// </summary>
public interface ILicenseClient
{
    Task<LicenseCheckOutcome> CheckAsync(string licenseKey, string? deviceId = null, CancellationToken cancellationToken = default);
}

/// <summary>Odpowiedź panelu (<see cref="Reached"/>) albo brak łączności z serwerem (<see cref="Unreachable"/>).</summary>
public sealed class LicenseCheckOutcome
{
    public bool ServerReachable { get; private init; }
    public LicenseResult? Result { get; private init; }
    public string? Error { get; private init; }

    public static LicenseCheckOutcome Reached(LicenseResult result) => new() { ServerReachable = true, Result = result };

    public static LicenseCheckOutcome Unreachable(string error) => new() { ServerReachable = false, Error = error };
}
