/*
 * Starts the catalog sync 15 seconds after host start and repeats it every 24 hours. In demo mode
 * no timer is created, so no sync ever runs. A failed tick is only logged as a warning, and the
 * next period still fires.
 */
using PelvoTor.Configuration;
using PelvoTor.Services;
using Microsoft.Extensions.Logging;

namespace PelvoTor.BackgroundServices
{
    /// <summary>Co 24 h synchronizuje katalog produktów z InspigoERP.</summary>
    public class ProductMinutesCacheHostedService : Microsoft.Extensions.Hosting.IHostedService, IDisposable
    {
        private readonly ProductCatalogSyncService _sync;
        private readonly ILogger<ProductMinutesCacheHostedService> _log;
        private readonly DemoSettings _demo;
        private Timer? _timer;

        public ProductMinutesCacheHostedService(ProductCatalogSyncService sync,
            ILogger<ProductMinutesCacheHostedService> log, DemoSettings demo)
        { _sync = sync; _log = log; _demo = demo; }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (_demo.Enabled) return Task.CompletedTask;
            // Timer does not await the async lambda. TickAsync therefore catches everything
            // itself, so no exception escapes the callback.
            _timer = new Timer(async _ => await TickAsync(), null,
                TimeSpan.FromSeconds(15), TimeSpan.FromHours(24));
            return Task.CompletedTask;
        }

        private async Task TickAsync()
        {
            try { await _sync.SyncNowAsync(false); }
            catch (Exception ex) { _log.LogWarning(ex, "ProductCatalog: tick nieudany"); }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Only stops future ticks; the timer is released in Dispose.
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose() => _timer?.Dispose();
    }
}
