/*
 * Upserts the Sellasist product catalog into the Products table and then reloads
 * ProductMinutesCache from it. Only one sync runs at a time. A non-forced call skips the fetch
 * when the newest product row is under 23 hours old. Every return after the settings are read
 * refreshes the cache, so it follows the stored rows.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PelvoTor.Data;

namespace PelvoTor.Services;

/// <summary>
/// Pobiera katalog produktów z Sellasist do tabeli Products (punkty z pola dodatkowego z ustawień),
/// zachowując grupy i flagi ustawione w PelvoTor, a potem przeładowuje <see cref="ProductMinutesCache"/>.
/// </summary>
public class ProductCatalogSyncService
{
    public sealed record SyncResult(bool Ran, string Message);

    private static readonly TimeSpan FreshFor = TimeSpan.FromHours(23);

    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
    private readonly SellasistApiServer _sellasistApi;
    private readonly ProductMinutesCache _cache;
    private readonly ILogger<ProductCatalogSyncService> _log;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProductCatalogSyncService(IDbContextFactory<ApplicationDbContext> dbContextFactory, SellasistApiServer sellasistApi,
        ProductMinutesCache cache, ILogger<ProductCatalogSyncService> log)
    {
        _dbContextFactory = dbContextFactory;
        _sellasistApi = sellasistApi;
        _cache = cache;
        _log = log;
    }

    /// <param name="force">false: pomija pobieranie, gdy katalog był synchronizowany w ostatniej dobie.</param>
    public async Task<SyncResult> SyncNowAsync(bool force)
    {
        // A zero timeout makes an overlapping call return Ran=false at once instead of queueing
        // behind the running sync.
        if (!await _gate.WaitAsync(0))
            return new SyncResult(false, "Synchronizacja katalogu już trwa.");
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            var settings = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync();
            // Without an API key nothing is fetched, but the cache is still reloaded from the rows
            // already stored.
            if (settings == null || string.IsNullOrWhiteSpace(settings.SellasistApiKey))
            {
                await _cache.RefreshAsync();
                return new SyncResult(false, "Brak konfiguracji Sellasist — uzupełnij ustawienia.");
            }

            var products = await db.Products.ToDictionaryAsync(p => p.ProductId);
            // Freshness uses the newest UpdatedAt: a sync 22 hours ago skips, one 25 hours ago
            // fetches, and an empty table always fetches.
            if (!force && products.Count > 0 && products.Values.Max(p => p.UpdatedAt) > DateTime.Now - FreshFor)
            {
                await _cache.RefreshAsync();
                return new SyncResult(false, "Katalog produktów jest aktualny.");
            }

            await _sellasistApi.InitializeAsync();
            var fetched = await _sellasistApi.GetProducts();
            var pointsFieldId = settings.ProductPointsAdditionalFieldId;
            var now = DateTime.Now;
            foreach (var sp in fetched)
            {
                // New products go into the dictionary as well as the context, so a repeated id in
                // the fetched list updates the same entity instead of adding a second one. Only
                // the listed catalog fields are written, so other columns of existing rows keep
                // their values, and rows absent from the fetch are kept.
                if (!products.TryGetValue(sp.Id, out var product))
                {
                    product = new Product { ProductId = sp.Id };
                    products[sp.Id] = product;
                    db.Products.Add(product);
                }
                product.Sku = sp.Symbol;
                product.Ean = sp.Ean;
                product.Name = sp.Name;
                product.Weight = sp.Weight;
                // With no points field configured, stored points stay as they are; with one
                // configured, a product lacking the field or holding unparsable text gets null.
                if (pointsFieldId > 0)
                    product.Points = ParsePoints(sp.AdditionalFields?.FirstOrDefault(f => f.FieldId == pointsFieldId)?.Value);
                product.UpdatedAt = now;
            }
            await db.SaveChangesAsync();
            await _cache.RefreshAsync();

            _log.LogInformation("ProductCatalog: zsynchronizowano {Count} produktów", fetched.Count);
            return new SyncResult(true, $"Zsynchronizowano {fetched.Count} produktów.");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Commas become dots before invariant parsing: "12,5" gives 12.5, "1,234" gives 1.234, and
    /// "1.234,5" turns into "1.234.5" and yields null.
    /// </summary>
    private static decimal? ParsePoints(string? raw)
        => decimal.TryParse(raw?.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : null;
}
