/*
 * Builds per-person and per-day statistics on order collecting and packing over a date range. Each
 * public method creates its own database context from the factory and turns the two dates into a
 * range with DayRange.Of. It loads the matching orders sorted by Id, then groups and aggregates
 * them in memory. A second query against UserMappings resolves collector or packer ids to user
 * names, and ids with no mapping show as "User {id}". Packer statistics take their orders from a
 * different source when packer workload is enabled.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    /// <summary>
    /// Returns one row per collector who finished at least one order whose collecting started in
    /// the range, with the most orders first.
    /// </summary>
    public async Task<List<CollectorPerformance>> GetCollectorPerformance(DateTime startDate, DateTime endDate)
    {
        // The context is disposed when the method returns, so every query and the name lookup must
        // finish before then.
        using var db = _dbContextFactory.CreateDbContext();
        // The range is compared with From inclusive and To exclusive, so an order started exactly
        // at To is left out.
        var range = DayRange.Of(startDate, endDate);

        // The database applies these filters, so the grouping below never meets a null
        // CollectingUserId or an unfinished order.
        var orders = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null &&
                        o.CollectingStartedAt >= range.From &&
                        o.CollectingStartedAt < range.To &&
                        o.CollectingUserId != null &&
                        o.CollectingFinishedAt != null)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Distinct ids keep the name lookup to a single query, and Entity Framework turns Contains
        // into an IN list.
        var collectorIds = orders.Select(o => o.CollectingUserId!.Value).Distinct().ToList();

        var users = await db.UserMappings
            .Where(u => collectorIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // An order with no recorded duration counts as 0 seconds, so it lowers the per-order
        // average: durations 120, null and 60 give (120 + 0 + 60) / 3 = 60. The per-line and
        // per-item averages return 0 when the divisor would be zero. Otherwise 600 seconds over 3
        // lines gives 200.
        return orders
            .GroupBy(o => o.CollectingUserId!.Value)
            .Select(g => new CollectorPerformance
            {
                CollectorName = users.ContainsKey(g.Key) ? users[g.Key] : $"User {g.Key}",
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / (decimal)g.Count() : 0,
                TotalCollectingTime = g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgCollectingTimePerOrder = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgCollectingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : 0,
                AvgCollectingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0)
                    : 0
            })
            .OrderByDescending(p => p.OrderCount)
            .ToList();
    }

    public async Task<List<PackerPerformance>> GetPackerPerformance(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        List<OrderInfo> orders;
        // When packer workload is enabled, the helper receives the raw startDate and endDate
        // rather than the computed range. Otherwise the database filter mirrors the collector
        // query on the packing fields.
        if (await IsPackerWorkloadEnabledAsync(db))
        {
            orders = await LoadPackerWorkloadOrdersAsync(db, startDate, endDate, false);
        }
        else
        {
            orders = await db.OrderInfo
                .Where(o => o.PackingStartedAt != null &&
                            o.PackingStartedAt >= range.From &&
                            o.PackingStartedAt < range.To &&
                            o.PackingUserId != null &&
                            o.PackingFinishedAt != null)
                .OrderBy(o => o.Id)
                .ToListAsync();
        }

        // This method does not filter orders from the workload path by packer, so a null
        // PackingUserId is excluded here and again before grouping.
        var packerIds = orders.Where(o => o.PackingUserId != null)
            .Select(o => o.PackingUserId!.Value).Distinct().ToList();

        var users = await db.UserMappings
            .Where(u => packerIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        return orders
            .Where(o => o.PackingUserId != null)
            .GroupBy(o => o.PackingUserId!.Value)
            .Select(g => new PackerPerformance
            {
                PackerName = users.ContainsKey(g.Key) ? users[g.Key] : $"User {g.Key}",
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / (decimal)g.Count() : 0,
                TotalPackingTime = g.Sum(o => o.PackingDurationSeconds ?? 0),
                AvgPackingTimePerOrder = g.Average(o => o.PackingDurationSeconds ?? 0),
                AvgPackingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
                    ? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : 0,
                AvgPackingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0
                    ? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0)
                    : 0
            })
            .OrderByDescending(p => p.OrderCount)
            .ToList();
    }

    /// <summary>
    /// Orders are chosen by collecting start but placed by the calendar date of collecting finish.
    /// An order started on the last day of the range and finished the next day therefore forms a
    /// day outside the range.
    /// </summary>
    public async Task<List<DailyTrend>> GetDailyTrends(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        var trends = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null &&
                        o.CollectingStartedAt >= range.From &&
                        o.CollectingStartedAt < range.To)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Orders without a finish time are dropped here, after loading. AvgPackingTime averages
        // only orders that have a packing duration, and DefaultIfEmpty(0) makes a day with none
        // give 0 instead of letting Average throw on an empty sequence.
        return trends
            .Where(o => o.CollectingFinishedAt.HasValue)
            .GroupBy(o => o.CollectingFinishedAt!.Value.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyTrend
            {
                Date = g.Key,
                OrderCount = g.Count(),
                AvgCollectingTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgPackingTime = g.Where(o => o.PackingDurationSeconds.HasValue)
                    .Select(o => o.PackingDurationSeconds!.Value)
                    .DefaultIfEmpty(0)
                    .Average()
            })
            .ToList();
    }

    public async Task<List<CollectorDailyTrend>> GetCollectorDailyTrends(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        var allOrders = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null &&
                        o.CollectingStartedAt >= range.From &&
                        o.CollectingStartedAt < range.To)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Both a collector and a finish time are needed, because they form the grouping key below.
        var validOrders = allOrders
            .Where(o => o.CollectingUserId != null && o.CollectingFinishedAt != null)
            .ToList();

        // Returning early skips the user-name query when no order qualifies.
        if (!validOrders.Any())
            return new List<CollectorDailyTrend>();

        // Get collector IDs and fetch user names
        var collectorIds = validOrders
            .Select(o => o.CollectingUserId!.Value)
            .Distinct()
            .ToList();

        var users = await db.UserMappings
            .Where(u => collectorIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Perform grouping in memory
        var trends = validOrders
            .GroupBy(o => new { CollectorId = o.CollectingUserId!.Value, Date = o.CollectingFinishedAt!.Value.Date })
            .Select(g => new CollectorDailyTrend
            {
                CollectorName = users.ContainsKey(g.Key.CollectorId) ? users[g.Key.CollectorId] : $"User {g.Key.CollectorId}",
                Date = g.Key.Date,
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgCollectingTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0)
            })
            .Where(t => t.Date != DateTime.MinValue)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.CollectorName)
            .ToList();

        // The result has one row per collector per finish date, with rows dated DateTime.MinValue
        // excluded. Rows are sorted by date and then by collector name, so each day's rows sit
        // together.
        return trends;
    }
}
