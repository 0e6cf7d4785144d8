using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PelvoTor.Guard;
using PelvoTor.Guard.Models;

namespace PelvoTor.Hosting;

/// <summary>
/// Wyzwalacz samoaktualizacji usługi Windows: w nocnym oknie z GuardConfig rozpakowuje paczkę pobraną
/// przez straż (update/update.zip) i uruchamia pomocnika <see cref="ServiceSelfUpdater"/> (--apply-service-update).
/// Błąd jest logowany; kolejna próba następuje w następnym oknie.
/// </summary>
public sealed class ServiceUpdateHostedService(ILogger<ServiceUpdateHostedService> log) : BackgroundService
{
    /// <summary>
    /// With five-minute polling, an apply may start up to five minutes into the night window.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan WindowLength = TimeSpan.FromMinutes(60);

    private static string UpdateDir => Path.Combine(AppState.CommonDataDir, "update");

    /// <summary>Aktualizować teraz: w oknie nocnym, paczka pobrana i żaden apply nie jest w toku.</summary>
    public static bool ShouldApply(DateTime now, GuardConfig config, string zipPath, string appDir)
        => ServiceSelfUpdater.IsInsideNightWindow(now, config.ServiceUpdateCheckHour, config.ServiceUpdateCheckMinute)
           && File.Exists(zipPath)
           && !ServiceSelfUpdater.HasPendingApply(appDir);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var attempted = TryApply(DateTime.Now);
            // After an attempt the loop sleeps WindowLength instead of CheckInterval, so a failing
            // update is not retried every five minutes.
            try { await Task.Delay(attempted ? WindowLength : CheckInterval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    private bool TryApply(DateTime now)
    {
        var zip = Path.Combine(UpdateDir, "update.zip");
        // The guard config is reloaded on every check, so a changed update hour takes effect
        // without a restart.
        if (!ShouldApply(now, GuardConfig.Load(AppState.GuardConfigPath), zip, AppState.ExeDir)) return false;
        try
        {
            var files = ServiceSelfUpdater.ExtractToStaging(zip, UpdateDir);
            if (ServiceSelfUpdater.SpawnApply(AppState.ServiceName, files, AppState.ExeDir))
            {
                File.Delete(zip); // paczka zastosowana — następne okno nie powtórzy aktualizacji
                log.LogInformation("Samoaktualizacja usługi: uruchomiono pomocnika dla {Files}.", files);
            }
            else
            {
                log.LogWarning("Samoaktualizacja usługi: nie uruchomiono pomocnika; ponowna próba w następnym oknie.");
            }
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Samoaktualizacja usługi nie powiodła się; ponowna próba w następnym oknie.");
        }
        // Returns true even when extraction fails or the helper doesn't start. The long delay
        // still applies, and the zip is kept for the next window.
        return true;
    }
}
