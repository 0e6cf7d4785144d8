using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using PelvoTor.Guard.Models;

namespace PelvoTor.Guard.Services;

/// <summary>Wynik sprawdzenia serwera wersji.</summary>
public sealed class UpdateCheckResult
{
    public string? CurrentVersion { get; init; }
    public string? LatestVersion { get; init; }
    public string? DownloadUrl { get; init; }
    /// <summary>Null, gdy serwer odpowiedział; inaczej powód niepowodzenia.</summary>
    public string? ErrorMessage { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool ForceUpdate { get; init; }
}

/// <summary>
/// Klient serwera wersji: <c>GET {AppState.UpdateCheckBaseUrl}{aplikacja}</c> → <see cref="VersionInfo"/>.
/// Kanał beta bierze <c>VersionBeta</c>/<c>DlPathBeta</c>, gdy serwer je podaje.
/// </summary>
public static class UpdateClient
{
    /// <summary>
    /// One instance is shared by all checks. The 30 s timeout applies to each request.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Sprawdza aktualizację aplikacji (usługi) względem wersji <see cref="AppState.VersionProbeDllFileName"/>.</summary>
    public static Task<UpdateCheckResult> CheckAsync(bool useBeta, CancellationToken ct = default)
        => CheckAsync(AppState.UpdateAppName, ReadCurrentServiceVersion(), useBeta, ct);

    /// <summary>Sprawdza aktualizację wskazanej aplikacji względem podanej wersji bieżącej.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(string application, string currentVersion, bool useBeta, CancellationToken ct = default)
    {
        try
        {
            // TrimEnd avoids a double slash when the base URL already ends with '/'. The
            // application name is escaped as a single path segment.
            var url = AppState.UpdateCheckBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(application);
            var info = await Http.GetFromJsonAsync<VersionInfo>(url, Json, ct).ConfigureAwait(false)
                       ?? throw new InvalidDataException("Pusta odpowiedź serwera wersji.");
            // Beta applies only when it was requested and the server sends a non-blank
            // VersionBeta. Otherwise the stable version and link are used.
            var beta = useBeta && !string.IsNullOrWhiteSpace(info.VersionBeta);
            var latest = beta ? info.VersionBeta : info.Version;
            return new UpdateCheckResult
            {
                CurrentVersion = currentVersion,
                LatestVersion = latest,
                DownloadUrl = beta ? info.DlPathBeta : info.DlPath,
                ForceUpdate = info.ForceUpdate,
                UpdateAvailable = IsNewer(latest, currentVersion),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's cancellation propagates. An HttpClient timeout also surfaces as a
            // cancellation exception, but it ends up in ErrorMessage.
            throw;
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult { CurrentVersion = currentVersion, ErrorMessage = "Serwer aktualizacji niedostępny: " + ex.Message };
        }
    }

    /// <summary>Wersja zainstalowanej aplikacji (plik <see cref="AppState.VersionProbeDllFileName"/> obok Guarda); "0.0.0.0" gdy brak.</summary>
    public static string ReadCurrentServiceVersion()
    {
        var dll = Path.Combine(AppState.ExeDir, AppState.VersionProbeDllFileName);
        if (!File.Exists(dll)) return "0.0.0.0";
        var info = FileVersionInfo.GetVersionInfo(dll);
        return info.FileVersion ?? "0.0.0.0";
    }

    /// <summary>
    /// Versions compare number by number, so 1.2.10 is newer than 1.2.9. An unparsable latest is
    /// never newer, and an unparsable current makes any parsable latest newer. Strings without 2–4
    /// numeric parts, such as "1.2.3-beta", do not parse.
    /// </summary>
    public static bool IsNewer(string? latest, string? current)
        => Version.TryParse(latest, out var l) && (!Version.TryParse(current, out var c) || l > c);
}
