/*
 * Holds positive product points keyed by ProductId, read from the Products table on each
 * RefreshAsync.
 */
using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;

namespace PelvoTor.Services;

/// <summary>Punkty (minuty) produktów wg ProductId z katalogu; przeładowywane przez synchronizację katalogu.</summary>
public class ProductMinutesCache
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;
    /// <summary>
    /// Replaced as a whole by RefreshAsync, so readers see either the old or the new map, never a
    /// half-built one.
    /// </summary>
    private volatile Dictionary<long, decimal> _minutes = new();

    public ProductMinutesCache(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Null until the first refresh.
    /// </summary>
    public DateTime? LastRefreshedAt { get; private set; }

    /// <summary>
    /// False for unknown products and for products whose points are null, zero or negative.
    /// </summary>
    public bool TryGetMinutes(long productId, out decimal minutes) => _minutes.TryGetValue(productId, out minutes);

    public async Task RefreshAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        _minutes = await db.Products.AsNoTracking()
            .Where(p => p.Points != null && p.Points > 0)
            .ToDictionaryAsync(p => p.ProductId, p => p.Points!.Value);
        LastRefreshedAt = DateTime.Now;
    }
}
