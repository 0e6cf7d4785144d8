/*
 * Checks the product licence on a self-rescheduling one-shot timer. StartAsync fires DoWork once
 * at once, and every run of DoWork sets its own next due time. Each run loads the licence key from
 * the first AppSettings row, refreshes LicenseState with it and tests access to "PELVOTOR".
 * Failures such as an unreachable server or an exception share one counter and retry hourly. A
 * "danger" alert is raised only after more than ten consecutive failures.
 */
using InspigoERPConnector.Shared.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using PelvoTor.Data;
using BradeZo;

namespace PelvoTor.BackgroundServices
{
    public class LicenseCheckHostedService : IHostedService, IDisposable
    {

        private readonly LicenseState _licenseState;
        private readonly ILogger<LicenseCheckHostedService> _log;
        private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
        private readonly NotificationService _notificationService;
        private Timer _timer;


        public LicenseCheckHostedService(LicenseState licenseState, ILogger<LicenseCheckHostedService> log,
            IDbContextFactory<ApplicationDbContext> dbContextFactory, NotificationService notificationService)
        {
            _licenseState = licenseState;
            _log = log;
            _dbContextFactory = dbContextFactory;
            _notificationService = notificationService;
        }



        /// <summary>
        /// Consecutive failed checks, counted by both the unreachable-server branch and the catch
        /// block, so mixed failures add up; reset to 0 whenever the server answers.
        /// </summary>
        private int ServerFailCounter = 0;

        /// <summary>
        /// Async void because it is the Timer callback. Every path calls Change, since the timer
        /// has no period of its own.
        /// </summary>
        private async void DoWork(object? state)
        {
            try
            {
                // A fresh context per run from the factory, disposed when the run ends.
                using var _context = await _dbContextFactory.CreateDbContextAsync();

    
                    var settings = await _context.AppSettings.FirstOrDefaultAsync();

                    if (settings == null || string.IsNullOrWhiteSpace(settings.LicenseKey))
                    {
                        _log.LogWarning("Brak klucza licencyjnego w ustawieniach. Skonfiguruj ustawienia w zakładce Ustawienia.");
                        _notificationService.SetAlert("warning", "Brak klucza licencyjnego. Skonfiguruj ustawienia w zakładce Ustawienia.");
                        // A missing key retries in 5 minutes and leaves the failure counter
                        // unchanged.
                        _timer?.Change(TimeSpan.FromMinutes(5), Timeout.InfiniteTimeSpan);
                        return;
                    }

                    await _licenseState.RefreshAsync(settings.LicenseKey);

                    if (_licenseState.HasAccess("PELVOTOR"))
                    {
                        ServerFailCounter = 0;
                        _timer?.Change(TimeSpan.FromHours(12), Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        if (!_licenseState.LastServerReachable)
                        {
                            ServerFailCounter++;
                            _timer?.Change(TimeSpan.FromHours(1), Timeout.InfiniteTimeSpan);

                            // Example: runs 1–10 with the server down return silently. Run 11
                            // (counter 11) and every later failing run fall through and raise the
                            // alert.
                            if (ServerFailCounter <= 10)
                            {
                                return;
                            }
                        }
                        else
                        {
                            ServerFailCounter = 0;
                            // The server answered but denied access, so the alert below is raised
                            // at once and the next check is in 12 hours.
                            _timer?.Change(TimeSpan.FromHours(12), Timeout.InfiniteTimeSpan);
                        }

                        var reason = _licenseState.AccessReason("PELVOTOR");

                        string message = $"Problem z licencją: {reason} Po uzyskaniu licencji zrestartuj aplikację.";

                        _notificationService.SetAlert("danger", message);

                        _log.LogError(message);
                    }
                

            }
            catch (Exception ex)
            {
                ServerFailCounter++;
                _timer?.Change(TimeSpan.FromHours(1), Timeout.InfiniteTimeSpan);

                if (ServerFailCounter <= 10)
                {
                    return;
                }

                _notificationService.SetAlert("danger", $"Problem z licencją — nie mogę sprawdzić licencji.");

                _log.LogError(ex, "Błąd sprawdzania licencji.");
            }
        }





        public void Dispose()
        {
            _timer?.Dispose();
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Due time zero and an infinite period give exactly one immediate run; later runs
            // depend on DoWork calling Change.
            _timer = new Timer(DoWork, null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);

            return Task.CompletedTask;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            _log.LogInformation("is Stopping");
            _timer?.Change(Timeout.Infinite, 0);
            // With the field null, a DoWork run already in progress can no longer reschedule,
            // because its Change calls use ?.
            _timer = null;
        }
    }
}
