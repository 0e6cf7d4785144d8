using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BradeZo;

/// <summary>
/// Stan licencji aplikacji (singleton): sprawdza klucz na panelu, zapisuje odpowiedź w cache
/// i decyduje przez <see cref="LicenseAccessEvaluator"/>. Bez łączności decyduje ostatnia zapisana odpowiedź.
/// </summary>
public sealed class LicenseState
{
    private readonly ILicenseClient _client;
    private readonly ILicenseCache _cache;
    private readonly LicenseOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<LicenseState>? _log;
    /// <summary>
    /// Volatile: RefreshAsync swaps in a whole new decision, and readers on other threads see
    /// either the old or the new one. Denied until the first refresh.
    /// </summary>
    private volatile AccessDecision _decision = AccessDecision.Deny("Licencja nie zostala jeszcze sprawdzona.");

    public LicenseState(ILicenseClient client, ILicenseCache cache, IOptions<LicenseOptions> options, TimeProvider time,
        ILogger<LicenseState>? log = null)
    {
        _client = client;
        _cache = cache;
        _options = options.Value;
        _time = time;
        _log = log;
    }

    public bool LastServerReachable { get; private set; }

    public async Task RefreshAsync(string key, CancellationToken cancellationToken = default)
    {
        var cached = await _cache.LoadAsync(cancellationToken).ConfigureAwait(false);
        var outcome = await _client.CheckAsync(key, cancellationToken: cancellationToken).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        LastServerReachable = outcome.ServerReachable;

        if (outcome.ServerReachable && outcome.Result != null)
        {
            // Keep the later time, so setting the system clock back never lowers the stored
            // maximum.
            var maxObserved = cached != null && cached.MaxObservedUtc > now ? cached.MaxObservedUtc : now;
            cached = new CachedLicense { Result = outcome.Result, MaxObservedUtc = maxObserved };
            await _cache.SaveAsync(cached, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            _log?.LogWarning("Sprawdzenie licencji bez odpowiedzi serwera: {Error}", outcome.Error);
        }

        // Without a fresh answer, cached is the last saved entry or null, and the decision is made
        // from that.
        _decision = LicenseAccessEvaluator.Evaluate(cached, key, now, _options.GraceDays);
    }

    public bool HasAccess(params string[] modules)
    {
        // Read once so Allowed and License come from the same decision.
        var decision = _decision;
        return decision.Allowed && ListsModule(decision.License!, modules);
    }

    public string AccessReason(params string[] modules)
    {
        var decision = _decision;
        if (!decision.Allowed) return decision.Reason;
        return ListsModule(decision.License!, modules)
            ? "Licencja aktywna."
            : $"Licencja nie obejmuje modulu {string.Join(", ", modules)}.";
    }

    private static bool ListsModule(LicenseResult license, string[] modules)
        => modules.Length == 0 || modules.Any(m => license.Modules.Contains(m, StringComparer.OrdinalIgnoreCase));
}
