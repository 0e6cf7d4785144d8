/*
 * Computes warehouse packing and KPI figures for a date range, each method opening its own
 * short-lived database context from the shared factory. GetPackingStatistics and GetKpiSummary
 * turn the dates into a half-open day range through DayRange. They then load the matching rows and
 * aggregate them in memory. GetPackingStatistics prefers PackingEvents rows and falls back to the
 * packing columns on OrderInfo. The two count methods run a single server-side count each.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    public async Task<List<PackingStatistics>> GetPackingStatistics(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        // PRIMARY source: PackingEvents.
        var events = await db.PackingEvents
            .Where(e => e.StartedAt >= range.From && e.StartedAt < range.To)
            .OrderBy(e => e.Id)
            .ToListAsync();

        // The fallback runs only when the range holds no packing event at all, so a range with any
        // events ignores OrderInfo entirely. Event results have one row per packer, while fallback
        // results have one row per packer and initial status.
        if (events.Count > 0)
        {
            // Loads every needed packer name in one query instead of one lookup per group; packers
            // without a mapping are shown as "User {id}".
            var eventIds = events.Select(e => e.PackerUserId).Distinct().ToList();
            var eventUsers = await db.UserMappings
                .Where(u => eventIds.Contains(u.UserId))
                .ToDictionaryAsync(u => u.UserId, u => u.UserName);

            // AvgPackingTimePerLine is total seconds over total lines, so it is weighted by line
            // count. For example, events of 300 s with 5 lines and 100 s with 5 lines give 400 /
            // 10 = 40, not an average of per-event ratios.
            return events
                .GroupBy(e => e.PackerUserId)
                .Select(g =>
                {
                    return new PackingStatistics
                    {
                        PackerName = eventUsers.TryGetValue(g.Key, out var n) ? n : $"User {g.Key}",
                        InitialStatus = "Pakowanie", // All packing events have this status
                        OrderCount = g.Count(),
                        TotalOrderLines = g.Sum(e => e.OrderLinesCount),
                        TotalItems = g.Sum(e => e.ItemsCount),
                        TotalWeight = g.Sum(e => e.TotalWeight),
                        AvgWeightPerOrder = g.Any() ? g.Sum(e => e.TotalWeight) / g.Count() : 0,
                        AvgPackingTimePerOrder = g.Average(e => e.DurationSeconds),
                        AvgPackingTimePerLine = g.Sum(e => e.OrderLinesCount) > 0
                            ? g.Sum(e => e.DurationSeconds) / g.Sum(e => e.OrderLinesCount)
                            : 0
                    };
                })
                .OrderBy(s => s.PackerName)
                .ToList();
        }

        // FALLBACK: no events — aggregate the OrderInfo packing columns.
        var orders = await db.OrderInfo
            .Where(o => o.PackingStartedAt != null &&
                        o.PackingStartedAt >= range.From &&
                        o.PackingStartedAt < range.To &&
                        o.PackingUserId != null &&
                        o.PackingFinishedAt != null)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // The query above keeps only orders with a PackingUserId, so .Value is present here.
        var packingUserIds = orders.Select(o => o.PackingUserId!.Value).Distinct().ToList();
        var users = await db.UserMappings
            .Where(u => packingUserIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Group by packer AND initial status
        var results = orders
            .GroupBy(o => new { PackerId = o.PackingUserId!.Value, InitialStatus = o.InitialCollectingStatus ?? "Nieznany" })
            .Select(g => new PackingStatistics
            {
                PackerName = users.ContainsKey(g.Key.PackerId) ? users[g.Key.PackerId] : $"User {g.Key.PackerId}",
                InitialStatus = g.Key.InitialStatus,
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0m),
                AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0m) / g.Count() : 0,
                AvgPackingTimePerOrder = g.Average(o => o.PackingDurationSeconds ?? 0),
                AvgPackingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
                    ? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : 0
            })
            .OrderBy(s => s.PackerName)
            .ThenBy(s => s.InitialStatus)
            .ToList();

        return results;
    }

    public async Task<int> GetOrdersWaitingToPackCountAsync(int windowDays = 7)
    {
        using var db = _dbContextFactory.CreateDbContext();

        // The window starts at local midnight windowDays days ago. For example, with the default 7
        // it starts at midnight seven days before today, whatever the current time of day.
        var since = DateTime.Today.AddDays(-windowDays);

        // Counts orders whose collecting finished inside the window but whose packing has not
        // finished, whether or not packing has started.
        return await db.OrderInfo
            .AsNoTracking()
            .CountAsync(o => o.CollectingFinishedAt != null
                          && o.CollectingFinishedAt >= since
                          && o.PackingFinishedAt == null);
    }

    /// <summary>
    /// How many orders currently in the given statuses exist at all (not
    /// date-windowed). Cancelled orders are excluded.
    /// </summary>
    public async Task<int> GetOrdersInStatusesCountAsync(IReadOnlyCollection<string> statuses)
    {
        // A null or empty status list returns 0 without opening a database context.
        if (statuses == null || statuses.Count == 0) return 0;

        using var db = _dbContextFactory.CreateDbContext();

        return await db.OrderInfo
            .AsNoTracking()
            .CountAsync(o => o.LastStatus != null
                          && !o.IsCancelled
                          && statuses.Contains(o.LastStatus));
    }

    public async Task<KpiSummary> GetKpiSummary(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        // Orders are selected by when collecting started and must have finished collecting. An
        // order packed in the range but collected earlier falls only in packedOrders.
        var collectedOrders = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null &&
                        o.CollectingStartedAt >= range.From &&
                        o.CollectingStartedAt < range.To &&
                        o.CollectingFinishedAt.HasValue)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // This query is independent of the one above, so the two totals can count different sets
        // of orders.
        var packedOrders = await db.OrderInfo
            .Where(o => o.PackingStartedAt != null &&
                        o.PackingStartedAt >= range.From &&
                        o.PackingStartedAt < range.To &&
                        o.PackingFinishedAt.HasValue)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Orders without a duration are left out of the average but still count in
        // TotalCollectedOrders. For example, durations 60, null and 120 give an average of 90 over
        // three counted orders.
        var collectingTimes = collectedOrders
            .Select(o => o.CollectingDurationPerOrderSeconds)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .ToList();

        var packingTimes = packedOrders
            .Select(o => o.PackingDurationSeconds)
            .Where(d => d.HasValue)
            .Select(d => d!.Value)
            .ToList();

        // Items, lines and weight come only from collected orders; packed orders add only their
        // count and average packing time.
        return new KpiSummary
        {
            TotalCollectedOrders = collectedOrders.Count,
            TotalPackedOrders = packedOrders.Count,
            AvgCollectingTime = collectingTimes.Count > 0 ? collectingTimes.Average() : 0,
            AvgPackingTime = packingTimes.Count > 0 ? packingTimes.Average() : 0,
            TotalItems = collectedOrders.Sum(o => o.ItemsCount ?? 0),
            TotalOrderLines = collectedOrders.Sum(o => o.OrderLinesCount ?? 0),
            TotalWeight = collectedOrders.Sum(o => o.TotalWeight ?? 0m),
            AvgWeightPerCollectedOrder = collectedOrders.Any() ? collectedOrders.Sum(o => o.TotalWeight ?? 0m) / collectedOrders.Count : 0
        };
    }
}
