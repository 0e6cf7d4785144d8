/*
 * Configures the SellasistApi base client from stored or supplied settings and checks the
 * connection. InitializeAsync reads the first AppSettings row through a DbContext made by the
 * factory and hands the key, call limit and panel URL to SetApiDetails. TestConnectionAsync checks
 * its arguments, sets details under a test name and calls GetStatuses. Both build the address with
 * BuildPanelUrl.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PelvoTor.Data;
using InspigoERPConnector.Shared.Sellasist;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PelvoTor;

public class SellasistApiServer : SellasistApi
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public SellasistApiServer(ILogger<SellasistApi> logger, IDbContextFactory<ApplicationDbContext> dbContextFactory) : base(logger)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task InitializeAsync()
    {
        using var context = await _dbContextFactory.CreateDbContextAsync();
        // Only the first settings row is used, and having none throws with a message pointing to
        // the settings tab.
        var settings = await context.AppSettings.FirstOrDefaultAsync();
        if (settings == null)
        {
            throw new InvalidOperationException("Brak konfiguracji w bazie danych. Proszę skonfigurować ustawienia w zakładce Ustawienia.");
        }
        var panelUrl = BuildPanelUrl(settings.SellasistPanelName);
        if (panelUrl == null)
        {
            throw new InvalidOperationException("Nieprawidłowa nazwa panelu Sellasist w ustawieniach. Proszę poprawić ustawienia w zakładce Ustawienia.");
        }

        SetApiDetails(settings.SellasistApiKey, settings.SellasistApiCallsLimit, "SellasistApi", panelUrl, false);
    }

    private static string? BuildPanelUrl(string? panelName)
    {
        if (string.IsNullOrWhiteSpace(panelName)) return null;
        var host = panelName + ".sellasist.pl";
        if (Uri.CheckHostName(host) != UriHostNameType.Dns) return null;
        return "https://" + host + "/";
    }

    /// <summary>
    /// Testuje połączenie z API Sellasist używając podanych parametrów
    /// </summary>
    /// <returns>Krotka zawierająca: (success: bool, message: string)</returns>
    public async Task<(bool success, string message)> TestConnectionAsync(
        string apiKey,
        string panelName,
        int callsLimit,
        CancellationToken cancellationToken = default)
    {
        // Errors do not propagate: bad input, cancellation and any other exception all return
        // (false, message). The cancellation catch sits before the general one so it gets its own
        // message.
        try
        {
            // Walidacja parametrów wejściowych
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return (false, "Klucz API nie może być pusty");
            }

            if (string.IsNullOrWhiteSpace(panelName))
            {
                return (false, "Nazwa panelu nie może być pusta");
            }

            // Ustawienie parametrów API
            var panelUrl = BuildPanelUrl(panelName);
            if (panelUrl == null)
            {
                return (false, "Nieprawidłowa nazwa panelu");
            }
            SetApiDetails(apiKey, callsLimit, "SellasistApiTest", panelUrl, false);

            // Test połączenia - próba pobrania statusów (najprostsze zapytanie)
            var statuses = await GetStatuses(cancellationToken);

            // A null or empty status list is reported as a failure with its own message, apart
            // from request errors.
            if (statuses == null || statuses.Count == 0)
            {
                return (false, "Połączenie nawiązane, ale nie zwrócono żadnych statusów");
            }

            return (true, $"Połączenie udane! Pobrano {statuses.Count} statusów.");
        }
        catch (OperationCanceledException)
        {
            return (false, "Test połączenia został anulowany");
        }
        catch (Exception ex)
        {
            return (false, $"Błąd połączenia: {ex.Message}");
        }
    }
}
