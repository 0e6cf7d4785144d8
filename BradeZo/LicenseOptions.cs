namespace BradeZo;

/// <summary>
/// Bound through IOptions; of these values LicenseState itself reads only GraceDays.
/// </summary>
public sealed class LicenseOptions
{
    /// <summary>Adres panelu licencji; tylko z konfiguracji.</summary>
    public string BaseUrl { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AppType { get; set; } = "";
    public string? DeviceId { get; set; }
    public string? Launcher { get; set; }
    public TimeSpan HttpTimeout { get; set; } = TimeSpan.FromSeconds(15);
    /// <summary>Dni pracy po <see cref="LicenseResult.ValidTo"/> (0 = wyłączona).</summary>
    public int GraceDays { get; set; } = 7;
}
