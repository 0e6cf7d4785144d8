/*
 * Builds per-worker performance reports from orders whose collecting started within a day range.
 * One view has a row per collector, packer and initial status, and the other a row per collector
 * and initial status. Each public method opens its own database context from the factory and loads
 * the matching orders into memory. It then looks up display names for the user ids it found, and
 * groups and averages in memory. Nothing is shared between calls except the injected factory, so
 * the methods need no particular call order.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    /// <summary>
    /// Source of a fresh context for each call; each method disposes its context when it returns.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public OrderStatisticsService(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<List<UserStatistics>> GetDetailedStatistics(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        // The range's From is an inclusive bound and To an exclusive bound on CollectingStartedAt;
        // orders with no start time are left out.
        var range = DayRange.Of(startDate, endDate);
        var orders = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null && o.CollectingStartedAt >= range.From && o.CollectingStartedAt < range.To)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Ids come from every loaded order, including ones later dropped for lacking a collector
        // or finish time, so the lookup may fetch a few names that end up unused.
        var collectingUserIds = orders.Where(o => o.CollectingUserId.HasValue).Select(o => o.CollectingUserId!.Value).Distinct().ToList();
        var packingUserIds = orders.Where(o => o.PackingUserId.HasValue).Select(o => o.PackingUserId!.Value).Distinct().ToList();
        var allUserIds = collectingUserIds.Union(packingUserIds).Distinct().ToList();

        // Only ids with a mapping become keys; the rows show missing ones as "User {id}" and a
        // group with no packer as "N/A". Duplicate UserId rows make ToDictionaryAsync throw.
        var users = await db.UserMappings
            .Where(u => allUserIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Grupowanie po kolektorze, paczkującym i statusie początkowym
        var grouped = orders
            .Where(o => o.CollectingUserId.HasValue && o.CollectingFinishedAt.HasValue)
            .GroupBy(o => new
            {
                CollectorId = o.CollectingUserId!.Value,
                PackerId = o.PackingUserId,
                InitialStatus = o.InitialCollectingStatus ?? "Nieznany"
            })
            .Select(g => new UserStatistics
            {
                CollectorName = users.ContainsKey(g.Key.CollectorId) ? users[g.Key.CollectorId] : $"User {g.Key.CollectorId}",
                PackerName = g.Key.PackerId.HasValue && users.ContainsKey(g.Key.PackerId.Value) ? users[g.Key.PackerId.Value] : g.Key.PackerId.HasValue ? $"User {g.Key.PackerId.Value}" : "N/A",
                InitialStatus = g.Key.InitialStatus,
                OrderCount = g.Count(),
                AvgCollectingTimePerOrder = g.Average(o => o.CollectingDurationPerOrderSeconds),
                AvgCollectingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : null,
                AvgCollectingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0)
                    : null,
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
                AvgPackingTimePerOrder = g.Where(o => o.PackingDurationSeconds.HasValue).Select(o => o.PackingDurationSeconds).DefaultIfEmpty(null).Average(),
                AvgPackingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0 && g.Any(o => o.PackingDurationSeconds.HasValue)
                    ? g.Where(o => o.PackingDurationSeconds.HasValue).Sum(o => o.PackingDurationSeconds!.Value) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : null
            })
            .OrderBy(s => s.CollectorName)
            .ThenBy(s => s.PackerName)
            .ThenBy(s => s.InitialStatus)
            .ToList();

        // Only orders with both a collector and a finish time are grouped, and rows are sorted by
        // resolved names rather than ids. The per-order average skips null durations. Per-line and
        // per-item figures divide summed durations, with nulls counted as zero, by summed counts:
        // durations 120 and 60 over 3 and 6 lines give 180 / 9 = 20. Packing averages use only
        // orders that have a packing duration and are null when none has one; the packing per-line
        // figure divides their sum by the lines of the whole group.
        return grouped;
    }

    /// <summary>
    /// Same source and grouping as GetDetailedStatistics but without the packer, and null durations
    /// count as zero. Durations 100 and null average 50 per order here, not 100. Per-line and
    /// per-item figures fall back to 0 instead of null.
    /// </summary>
    public async Task<List<CollectingStatistics>> GetCollectingStatistics(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);
        // Both filters run in the database, so every loaded order has a collector and a finish
        // time, which lets the id projection below read .Value directly.
        var orders = await db.OrderInfo
            .Where(o => o.CollectingStartedAt != null && o.CollectingStartedAt >= range.From && o.CollectingStartedAt < range.To)
            .Where(o => o.CollectingUserId.HasValue && o.CollectingFinishedAt.HasValue)
            .OrderBy(o => o.Id)
            .ToListAsync();

        var collectingUserIds = orders.Select(o => o.CollectingUserId!.Value).Distinct().ToList();

        var users = await db.UserMappings
            .Where(u => collectingUserIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Grupowanie po kolektorze i stanie początkowym
        var grouped = orders
            .GroupBy(o => new
            {
                CollectorId = o.CollectingUserId!.Value,
                InitialStatus = o.InitialCollectingStatus ?? "Nieznany"
            })
            .Select(g => new CollectingStatistics
            {
                CollectorName = users.ContainsKey(g.Key.CollectorId) ? users[g.Key.CollectorId] : $"User {g.Key.CollectorId}",
                InitialStatus = g.Key.InitialStatus,
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
                AvgCollectingTimePerOrder = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgCollectingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
                    : 0,
                AvgCollectingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0
                    ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0)
                    : 0
            })
            .OrderBy(s => s.CollectorName)
            .ThenBy(s => s.InitialStatus)
            .ToList();

        return grouped;
    }
}
