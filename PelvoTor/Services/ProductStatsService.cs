/*
 * Builds product sales statistics from orders and their line items, using Entity Framework queries
 * that run in the database. GetTopProductsAsync loads the excluded product ids once and calls
 * BuildStatsAsync for the requested window. With includeTrend set, it calls BuildStatsAsync again
 * for the window of equal length just before and merges in the change. GetTodayPickupAsync uses it
 * for a seven-day pending summary. GetPendingByGroupAsync loads pending lines into memory and
 * groups them by category and subcategory. Each public method opens its own short-lived context
 * from the factory.
 */
using System.Linq.Expressions;
using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public class ProductStatsService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    /// <summary>
    /// These are expression trees rather than delegates so EF can translate them to SQL; they are
    /// exact logical negations, so an order matches exactly one of them.
    /// </summary>
    private static readonly Expression<Func<OrderInfo, bool>> DonePredicate =
        o => o.CollectingFinishedAt != null
             || o.PackingFinishedAt != null
             || o.DoneStatusReachedAt != null;

    private static readonly Expression<Func<OrderInfo, bool>> PendingPredicate =
        o => o.CollectingFinishedAt == null
             && o.PackingFinishedAt == null
             && o.DoneStatusReachedAt == null;

    public ProductStatsService(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public enum GroupingMode { Sku = 1, Ean = 2, ProductId = 3 }

    public async Task<List<ProductStat>> GetTopProductsAsync(
        DateTime fromDate,
        DateTime toDate,
        GroupingMode grouping,
        int take = 50,
        bool? pendingOnly = null,
        bool includeTrend = false)
    {
        // The context is created per call and disposed at the end, and the same instance is shared
        // by both BuildStatsAsync calls.
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Loaded once and reused for both windows so the current and previous figures exclude the
        // same products.
        var excludedProductIds = await LoadExcludedProductIdsAsync(db);
        var stats = await BuildStatsAsync(db, fromDate, toDate, grouping, take,
            pendingOnly, excludedProductIds);

        if (includeTrend)
        {
            // Compute previous window of equal length directly before fromDate
            // and merge TrendPercent into current results.
            int days = (toDate - fromDate).Days + 1;
            var prevTo = fromDate.AddDays(-1);
            var prevFrom = prevTo.AddDays(-(days - 1));

            // The previous window takes every group and passes null for pendingOnly, so it counts
            // all non-cancelled orders whatever the current filter is.
            var prev = (await BuildStatsAsync(db, prevFrom, prevTo, grouping, int.MaxValue,
                    null, excludedProductIds))
                .ToDictionary(p => p.Key, p => p.TotalQuantity);

            foreach (var p in stats)
            {
                // A key absent from the previous window counts as 0. With a previous value of 40
                // and a current value of 50, TrendPercent is (50 - 40) / 40 * 100 = 25. With a
                // previous value of 0 it is null if there is current quantity and 0 otherwise.
                var prevVal = prev.TryGetValue(p.Key, out var v) ? v : 0;
                p.PrevQuantity = prevVal;
                p.TrendPercent = prevVal > 0
                    ? (p.TotalQuantity - prevVal) / prevVal * 100m
                    : (p.TotalQuantity > 0 ? (decimal?)null : 0m);
            }
        }

        return stats;
    }

    private static async Task<List<long>> LoadExcludedProductIdsAsync(ApplicationDbContext db)
    {
        // Returns only the ids; the list may be empty, and callers then skip the exclusion filter.
        return await db.Products.AsNoTracking()
            .Where(p => p.ExcludedFromCounting)
            .Select(p => p.ProductId)
            .ToListAsync();
    }

    private async Task<List<ProductStat>> BuildStatsAsync(
        ApplicationDbContext db,
        DateTime fromDate,
        DateTime toDate,
        GroupingMode grouping,
        int take,
        bool? pendingOnly,
        IReadOnlyCollection<long> excludedProductIds)
    {
        // toDate is inclusive: the upper bound is midnight after toDate, so orders placed at any
        // time on that day are included.
        var orders = db.OrderInfo.AsNoTracking()
            .Where(o => !o.IsCancelled
                        && o.OrderPlacedAt != null
                        && o.OrderPlacedAt >= fromDate
                        && o.OrderPlacedAt < toDate.AddDays(1));

        if (pendingOnly == true)
            orders = orders.Where(PendingPredicate);
        else if (pendingOnly == false)
            orders = orders.Where(DonePredicate);

        // Left as an IQueryable so the Contains below becomes a subquery in SQL instead of loading
        // order ids.
        var orderIds = orders.Select(o => o.OrderId);

        var items = db.OrderItems.AsNoTracking()
            .Where(i => orderIds.Contains(i.OrderId));

        // Lines without a ProductId are kept. The filter is skipped for an empty list so no empty
        // IN clause is sent.
        if (excludedProductIds.Count > 0)
            items = items.Where(i => i.ProductId == null || !excludedProductIds.Contains(i.ProductId.Value));

        // All three branches project the same anonymous shape with a string Key, so the switch has
        // one result type. Lines with a null or empty key for the chosen grouping are dropped
        // before grouping.
        var grouped = grouping switch
        {
            GroupingMode.Ean => items
                .Where(i => i.Ean != null && i.Ean != "")
                .GroupBy(i => i.Ean)
                .Select(g => new
                {
                    Key = g.Key,
                    FirstItemId = g.Min(i => i.Id),
                    OrderCount = g.Select(i => i.OrderId).Distinct().Count(),
                    TotalQty = g.Sum(i => (double)i.Quantity),
                    TotalWt = g.Sum(i => (double)((i.UnitWeight ?? 0m) * i.Quantity)),
                    AvgPrice = g.Where(i => i.UnitPrice != null).Average(i => (double?)i.UnitPrice),
                }),
            GroupingMode.ProductId => items
                .Where(i => i.ProductId != null)
                .GroupBy(i => i.ProductId!.Value)
                .Select(g => new
                {
                    Key = g.Key.ToString(),
                    FirstItemId = g.Min(i => i.Id),
                    OrderCount = g.Select(i => i.OrderId).Distinct().Count(),
                    TotalQty = g.Sum(i => (double)i.Quantity),
                    TotalWt = g.Sum(i => (double)((i.UnitWeight ?? 0m) * i.Quantity)),
                    AvgPrice = g.Where(i => i.UnitPrice != null).Average(i => (double?)i.UnitPrice),
                }),
            _ => items
                .Where(i => i.Sku != null && i.Sku != "")
                .GroupBy(i => i.Sku)
                .Select(g => new
                {
                    Key = g.Key,
                    FirstItemId = g.Min(i => i.Id),
                    OrderCount = g.Select(i => i.OrderId).Distinct().Count(),
                    TotalQty = g.Sum(i => (double)i.Quantity),
                    TotalWt = g.Sum(i => (double)((i.UnitWeight ?? 0m) * i.Quantity)),
                    AvgPrice = g.Where(i => i.UnitPrice != null).Average(i => (double?)i.UnitPrice),
                }),
        };

        // Ordering happens before Take so the largest quantities are kept; take = int.MaxValue
        // returns every group.
        var rows = await grouped
            .OrderByDescending(s => s.TotalQty)
            .Take(take)
            .ToListAsync();

        var firstItemIds = rows.Select(r => r.FirstItemId).ToList();

        // Име, SKU, EAN и локация от първия ред на всяка група, на порции по 500.
        var samples = new Dictionary<long, (string? Name, string? Sku, string? Ean, string? Location)>();
        // Chunks of 500 bound the size of each IN list sent to the database.
        foreach (var chunk in firstItemIds.Chunk(500))
        {
            var ids = chunk.ToList();
            var sampleRows = await db.OrderItems.AsNoTracking()
                .Where(i => ids.Contains(i.Id))
                .Select(i => new { i.Id, i.Name, i.Sku, i.Ean, i.Location })
                .ToListAsync();

            foreach (var s in sampleRows)
                samples[s.Id] = (s.Name, s.Sku, s.Ean, s.Location);
        }

        return rows.Select(r =>
        {
            // FirstItemId came from the same OrderItems table, so its sample row is expected to be
            // in the dictionary.
            var sample = samples[r.FirstItemId];
            return new ProductStat
            {
                Key = r.Key,
                DisplayName = sample.Name ?? r.Key,
                SampleSku = grouping == GroupingMode.Sku ? r.Key : sample.Sku,
                SampleEan = grouping == GroupingMode.Ean ? r.Key : sample.Ean,
                SampleLocation = sample.Location,
                OrderCount = r.OrderCount,
                TotalQuantity = (decimal)r.TotalQty,
                TotalWeight = (decimal)r.TotalWt,
                AvgUnitPrice = r.AvgPrice.HasValue ? (decimal)r.AvgPrice.Value : null,
            };
        }).ToList();
    }

    /// <summary>
    /// Обобщение за последните 7 дни: брой поръчки, брой събрани поръчки и
    /// чакащите продукти (без продуктите с ExcludedFromCounting).
    /// </summary>
    public async Task<TodayPickupSummary> GetTodayPickupAsync(GroupingMode grouping)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // windowEnd is tomorrow at midnight and windowStart is six days before today. If today is
        // day 20, the window covers days 14 through 20.
        var windowEnd = DateTime.Today.AddDays(1);
        var windowStart = windowEnd.AddDays(-7);

        // Брой поръчки в прозореца.
        var totalCount = await db.OrderInfo.AsNoTracking()
            .Where(o => !o.IsCancelled
                        && o.OrderPlacedAt != null
                        && o.OrderPlacedAt >= windowStart
                        && o.OrderPlacedAt < windowEnd)
            .CountAsync();
        var collectedCount = await db.OrderInfo.AsNoTracking()
            .Where(o => !o.IsCancelled
                        && o.OrderPlacedAt != null
                        && o.OrderPlacedAt >= windowStart
                        && o.OrderPlacedAt < windowEnd)
            .Where(DonePredicate)
            .CountAsync();

        // windowEnd.AddDays(-1) is today; BuildStatsAsync adds the day back, so both counts and
        // products use the same seven days. This call opens a second context of its own.
        var stats = await GetTopProductsAsync(windowStart, windowEnd.AddDays(-1), grouping,
            take: int.MaxValue, pendingOnly: true, includeTrend: false);

        return new TodayPickupSummary
        {
            OrderCount = totalCount,
            CollectedCount = collectedCount,
            DistinctProductCount = stats.Count,
            TotalItems = stats.Sum(p => p.TotalQuantity),
            TotalWeight = stats.Sum(p => p.TotalWeight),
            Products = stats.Take(200).ToList(),
            WindowStart = windowStart,
            WindowEnd = windowEnd,
        };
    }

    /// <summary>Project за subgroup пейн-а — само каквото renderer-ът ползва.</summary>
    private sealed record PendingRow(
        long OrderId, long? ProductId, string? Sku, string? Ean, double Qty,
        string? Category, string? Subcategory);

    public async Task<ProductGroupPendingResult> GetPendingByGroupAsync(
        DateTime fromDate, DateTime toDate, GroupingMode grouping)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        var pendingOrderIds = db.OrderInfo.AsNoTracking()
            .Where(o => !o.IsCancelled
                        && o.OrderPlacedAt != null
                        && o.OrderPlacedAt >= fromDate
                        && o.OrderPlacedAt < toDate.AddDays(1))
            .Where(PendingPredicate)
            .Select(o => o.OrderId);

        var query = db.OrderItems.AsNoTracking()
            .Where(i => pendingOrderIds.Contains(i.OrderId));

        // All pending lines are materialised here; the grouping below runs in memory. Category and
        // subcategory come through the Product navigation.
        var rows = await query
            .Select(i => new PendingRow(
                i.OrderId,
                i.ProductId,
                i.Sku,
                i.Ean,
                (double)i.Quantity,
                i.Product!.Category,
                i.Product!.Subcategory))
            .ToListAsync();

        // Picked once, so every group and subgroup counts distinct products by the same key.
        Func<PendingRow, string?> distinctKey = grouping switch
        {
            GroupingMode.Ean => r => r.Ean,
            GroupingMode.ProductId => r => r.ProductId?.ToString(),
            _ => r => r.Sku,
        };

        // Null or empty keys are skipped, so such lines still add to quantity, line and order
        // counts but not to the product count.
        int countDistinct(IEnumerable<PendingRow> rs) => rs
            .Select(distinctKey)
            .Where(k => !string.IsNullOrEmpty(k))
            .Distinct()
            .Count();

        // Null or blank categories fall into the group named "". Subgroups have entries whose
        // IsUngrouped is true placed last, and the rest sorted by quantity descending.
        List<ProductGroupPending> result = [.. rows
                .GroupBy(r => NormalizeGroupName(r.Category))
                .Select(g => new ProductGroupPending
                {
                    Group = g.Key,
                    TotalQuantity = (decimal)g.Sum(r => r.Qty),
                    DistinctProductCount = countDistinct(g),
                    LineCount = g.Count(),
                    OrderCount = g.Select(r => r.OrderId).Distinct().Count(),
                    Subgroups = [.. g
                        .GroupBy(r => NormalizeGroupName(r.Subcategory))
                        .Select(sg => new ProductSubgroupPending
                        {
                            Subgroup = sg.Key,
                            TotalQuantity = (decimal)sg.Sum(x => x.Qty),
                            DistinctProductCount = countDistinct(sg),
                            LineCount = sg.Count(),
                            OrderCount = sg.Select(x => x.OrderId).Distinct().Count(),
                        })
                        .OrderBy(s => s.IsUngrouped ? 1 : 0)
                        .ThenByDescending(s => s.TotalQuantity)]
                })
                .OrderByDescending(g => g.TotalQuantity)];

        return new ProductGroupPendingResult { Groups = result };
    }

    /// <summary>
    /// Null, empty and whitespace-only names all map to "". Other names are returned untrimmed, so
    /// " A" and "A" form separate groups.
    /// </summary>
    internal static string NormalizeGroupName(string? s)
    {
        if (!string.IsNullOrWhiteSpace(s))
            return s;
        return "";
    }
}
