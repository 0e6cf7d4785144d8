/*
 * Asks the license panel's /check endpoint about a key and turns the reply into a
 * LicenseCheckOutcome, either Reached with a LicenseResult or Unreachable with a reason.
 * CheckAsync normalizes the key and builds the query from the options plus an optional device id
 * and launcher. It sends a GET through the named HttpClient under a timeout linked to the caller's
 * token, then maps the JSON through PanelLicenseResponse and MapStatus. An empty key, any HTTP
 * code other than 200 or 404, bad JSON, a JSON null, network errors and the timeout all give
 * Unreachable. Only cancellation by the caller is rethrown.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BradeZo;

/// <summary>
/// Klient panelu licencji. Klucz jest normalizowany przez <see cref="LicenseKeyNormalizer.Normalize"/>.
/// </summary>
public sealed class LicenseClient : ILicenseClient
{
    /// <summary>
    /// The factory looks up clients by this name, so handlers or base settings registered under it
    /// apply to every check.
    /// </summary>
    internal const string HttpClientName = "BradeZo";

    private readonly IHttpClientFactory _httpFactory;
    private readonly LicenseOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseClient>? _log;

    public LicenseClient(
        IHttpClientFactory httpFactory,
        IOptions<LicenseOptions> options,
        TimeProvider time,
        ILogger<LicenseClient>? log = null)
    {
        _httpFactory = httpFactory;
        // The options are read once here, so later changes to them are not seen by this instance.
        _options = options.Value;
        _time = time;
        _log = log;
    }

    // GET ?licenseKey=X&appVersion=Y&appType=Z[&deviceId=W][&launcher=L] → { status, validTo, message, modules:[...], name }
    public async Task<LicenseCheckOutcome> CheckAsync(string licenseKey, string? deviceId = null, CancellationToken cancellationToken = default)
    {
        var key = LicenseKeyNormalizer.Normalize(licenseKey);
        // An empty key is reported as Unreachable rather than as a status, so no LicenseResult is
        // built for it.
        if (string.IsNullOrEmpty(key)) return LicenseCheckOutcome.Unreachable("Pusty klucz licencyjny.");

        // TrimEnd keeps a base URL ending in "/" from producing "//check".
        var url = $"{_options.BaseUrl.TrimEnd('/')}/check" +
                  $"?licenseKey={Uri.EscapeDataString(key)}" +
                  $"&appVersion={Uri.EscapeDataString(_options.AppVersion)}" +
                  $"&appType={Uri.EscapeDataString(_options.AppType)}";

        // A non-blank per-call deviceId wins; otherwise the configured one is used, and if both
        // are blank the parameter is left out.
        var deviceIdEffective = string.IsNullOrWhiteSpace(deviceId) ? _options.DeviceId : deviceId;
        if (!string.IsNullOrWhiteSpace(deviceIdEffective))
            url += "&deviceId=" + Uri.EscapeDataString(deviceIdEffective);

        // Opcjonalny launcher (np. apilo/sellasist/baselinker).
        if (!string.IsNullOrWhiteSpace(_options.Launcher))
            url += "&launcher=" + Uri.EscapeDataString(_options.Launcher.Trim());

        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Cancelling the linked source aborts the request when either the caller cancels or
            // HttpTimeout elapses; the same token also bounds the body read below.
            timeoutCts.CancelAfter(_options.HttpTimeout);

            var client = _httpFactory.CreateClient(HttpClientName);
            using var resp = await client.GetAsync(url, timeoutCts.Token).ConfigureAwait(false);

            // 404 to nie awaria sieci — odpowiedz panelu jest czytana dalej.
            if (resp.StatusCode != HttpStatusCode.OK && resp.StatusCode != HttpStatusCode.NotFound)
            {
                _log?.LogWarning("Panel licencji odpowiedzial HTTP {Code}.", (int)resp.StatusCode);
                // A reply such as 401 or 500 gives Unreachable, while a 404 body is parsed like a
                // 200 one.
                return LicenseCheckOutcome.Unreachable($"Serwer licencji: HTTP {(int)resp.StatusCode}.");
            }

            var body = await resp.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);

            PanelLicenseResponse? payload;
            // Case-insensitive names let "status" and "validTo" bind; if the panel sends no status
            // it stays 0 and MapStatus turns it into Error.
            try { payload = JsonSerializer.Deserialize<PanelLicenseResponse>(body, JsonOpts); }
            catch (JsonException ex)
            {
                _log?.LogWarning(ex, "Nie sparsowalem odpowiedzi panelu licencji.");
                return LicenseCheckOutcome.Unreachable("Niepoprawna odpowiedz serwera licencji.");
            }

            // JSON null (serwer zwrocil "null") nie jest dowodem,
            // że klucza nie ma. Nie stwierdzamy, ze brak klucza; zostawiamy decyzje wywolujacemu.
            if (payload is null) return LicenseCheckOutcome.Unreachable("Pusta odpowiedz serwera licencji.");

            // LicenseKey stores the normalized key that was sent. Module codes are trimmed and
            // blank ones dropped, a blank name becomes null and a missing message becomes "".
            var result = new LicenseResult
            {
                LicenseKey = key,
                Status = MapStatus(payload.Status),
                ValidTo = payload.ValidTo,
                Modules = payload.Modules?.Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToArray() ?? Array.Empty<string>(),
                LicenseeName = string.IsNullOrWhiteSpace(payload.Name) ? null : payload.Name,
                Message = payload.Message ?? "",
                CheckedAtUtc = _time.GetUtcNow(),
            };
            return LicenseCheckOutcome.Reached(result);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter rethrows only when the caller's token fired; a timeout also throws
            // OperationCanceledException but falls to the next catch and becomes Unreachable.
            throw; // anulowanie zewnetrzne — nie mylimy z awaria sieci
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Serwer licencji nieosiagalny: {Msg}", ex.Message);
            return LicenseCheckOutcome.Unreachable($"Serwer licencji nieosiagalny: {ex.Message}");
        }
    }

    // Panel zwraca: 0 = notFound, 1 = expired, 2 = active, 3 = trial.
    private static LicenseStatus MapStatus(int status) => status switch
    {
        0 => LicenseStatus.Error,   // notFound
        1 => LicenseStatus.Expired,
        2 => LicenseStatus.Active,
        3 => LicenseStatus.Trial,
        _ => LicenseStatus.Unknown,
    };

    /// <summary>
    /// One shared static instance is reused for every deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private sealed class PanelLicenseResponse
    {
        public HashSet<string>? Modules { get; set; }
        public DateTimeOffset? ValidTo { get; set; }
        public int Status { get; set; }
        public string? Message { get; set; }
        public string? Name { get; set; }
        public string? AppKey { get; set; }
    }
}
