/*
 * Builds per-user courier counts, a per-hour courier count for one user, a packing-speed trend and
 * daily KPI data from order records. Each public method opens its own context from
 * `_dbContextFactory`, turns the requested dates into `range.From`/`range.To` bounds with
 * `DayRange.Of`, and loads `OrderInfo` rows without tracking. User names come from `UserMappings`,
 * with "User {id}" used for ids that have no mapping. When the `PackerWorkloadEnabled` setting is
 * on, packer data comes from `LoadPackerWorkloadOrdersAsync` rather than from the packing
 * timestamps, and `MergeUserNamesAsync` adds names for any packers it introduces.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    /// <summary>
    /// Calculates performance trend comparing time distribution between first 50% and second 50% of packing records.
    /// </summary>
    private PerformanceTrendAnalysis CalculatePackingPerformanceTrendAnalysis(List<OrderInfo> orders)
    {
        // Sorting by packing finish time makes the first half the earlier orders and the second
        // half the later ones; every row needs `PackingFinishedAt` set, because the period bounds
        // below read `.Value`.
        var sortedOrders = orders.OrderBy(o => o.PackingFinishedAt).ToList();
        
        // With fewer than two orders one half would be empty, and `Average`/`Min` on an empty list
        // would throw.
        if (sortedOrders.Count < 2)
        {
            return new PerformanceTrendAnalysis { TrendDirection = "Brak danych" };
        }

        // Integer division gives an odd extra order to the second half, e.g. 5 orders split into 2
        // and 3.
        var midPoint = sortedOrders.Count / 2;
        var firstHalf = sortedOrders.Take(midPoint).ToList();
        var secondHalf = sortedOrders.Skip(midPoint).ToList();

        // Orders without a recorded duration count as 0 seconds and pull the average down.
        var firstAvgTime = firstHalf.Average(o => o.PackingDurationSeconds ?? 0);
        var secondAvgTime = secondHalf.Average(o => o.PackingDurationSeconds ?? 0);

        // Calculate improvement percentage (positive means faster/better)
        var improvementPercent = firstAvgTime > 0 ? ((firstAvgTime - secondAvgTime) / firstAvgTime) * 100 : 0;

        // Example: averages of 100 s then 90 s give (100-90)/100*100 = 10, which is above 5, so
        // "Znaczna poprawa"; 100 s then 103 s give -3, so "Stabilny". A first average of 0 forces
        // 0 percent, which also lands on "Stabilny".
        return new PerformanceTrendAnalysis
        {
            FirstPeriodAvgTime = firstAvgTime,
            SecondPeriodAvgTime = secondAvgTime,
            ImprovementPercent = improvementPercent,
            TrendDirection = improvementPercent > 5 ? "↑ Znaczna poprawa" : 
                           improvementPercent > 0 ? "↗ Poprawa" : 
                           improvementPercent > -5 ? "→ Stabilny" : "↓ Pogorszenie",
            FirstPeriodStartDate = firstHalf.Min(o => o.PackingFinishedAt.Value),
            FirstPeriodEndDate = firstHalf.Max(o => o.PackingFinishedAt.Value),
            SecondPeriodStartDate = secondHalf.Min(o => o.PackingFinishedAt.Value),
            SecondPeriodEndDate = secondHalf.Max(o => o.PackingFinishedAt.Value),
            FirstPeriodOrderCount = firstHalf.Count,
            SecondPeriodOrderCount = secondHalf.Count
        };
    }



    /// <summary>
    /// Counts, per collector, how many collected orders went to each shipment name, counting only
    /// orders whose collection finished inside the range and that have both a collector and a
    /// shipment name.
    /// </summary>
    public async Task<List<UserCourierStats>> GetCollectorCourierBreakdownAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        // `range.From` is an inclusive lower bound and `range.To` an exclusive upper bound in the
        // queries below.
        var range = DayRange.Of(startDate, endDate);

        var orders = await db.OrderInfo
            .AsNoTracking()
            .Where(o => o.CollectingFinishedAt != null &&
                       o.CollectingUserId != null &&
                       o.CollectingFinishedAt >= range.From &&
                       o.CollectingFinishedAt < range.To &&
                       o.ShipmentName != null)
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Distinct ids keep the `Contains` list sent to the `UserMappings` query free of repeats.
        var userIds = orders.Select(o => o.CollectingUserId!.Value).Distinct().ToList();

        // Pobierz nazwy użytkowników z mapowań
        var users = await db.UserMappings
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Grupuj zamówienia po użytkowniku
        var stats = orders
            .GroupBy(o => o.CollectingUserId!.Value)
            .Select(g =>
            {
                // `CourierCounts` maps each shipment name to its order count, e.g. three orders
                // for A and two for B give {A:3, B:2}, a total of 5.
                var user = new UserCourierStats
                {
                    UserId = g.Key,
                    UserName = users.TryGetValue(g.Key, out var name) ? name : $"User {g.Key}",
                    CourierCounts = g
                        .GroupBy(o => o.ShipmentName!)
                        .ToDictionary(cg => cg.Key, cg => cg.Count())
                };
                return user;
            })
            .OrderByDescending(u => u.CourierCounts.Values.Sum())
            .ToList();

        // Users are ordered busiest first by the summed counts; because LINQ ordering is stable,
        // ties keep the order in which each user first appears in the Id-sorted orders.
        return stats;
    }


    /// <summary>
    /// Public entry point that opens its own context; callers that already hold a context use the
    /// private overload instead.
    /// </summary>
    public async Task<bool> IsPackerWorkloadEnabledAsync()
    {
        using var db = _dbContextFactory.CreateDbContext();
        return await IsPackerWorkloadEnabledAsync(db);
    }

    private async Task<bool> IsPackerWorkloadEnabledAsync(ApplicationDbContext db)
    {
        // Reads the flag from the first `AppSettings` row; with no row the result is `false`, so
        // packer data falls back to packing timestamps.
        return await db.AppSettings
            .AsNoTracking()
            .Select(s => s.PackerWorkloadEnabled)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Adds names to the caller's dictionary in place, querying only the ids that are still missing
    /// from it.
    /// </summary>
    private async Task MergeUserNamesAsync(
        ApplicationDbContext db, Dictionary<long, string> users, IEnumerable<long> packerIds)
    {
        var missing = packerIds
            .Where(id => !users.ContainsKey(id))
            .Distinct()
            .ToList();

        // Skips the database round trip when every id already has a name.
        if (missing.Count == 0)
            return;

        var extra = await db.UserMappings
            .AsNoTracking()
            .Where(u => missing.Contains(u.UserId))
            .ToListAsync();

        // Ids with no mapping stay absent, so later lookups fall back to their default naming.
        foreach (var u in extra)
            users[u.UserId] = u.UserName;
    }

    /// <summary>
    /// Get courier breakdown for packers - shows which couriers each packer handled
    /// </summary>
    public async Task<List<UserCourierStats>> GetPackerCourierBreakdownAsync(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);
        List<OrderInfo> orders;

        // In workload mode the order set comes from the workload loader; rows without a packer or
        // a shipment name are then dropped so the grouping below can use `!` safely.
        if (await IsPackerWorkloadEnabledAsync(db))
        {
            var packerOrders = await LoadPackerWorkloadOrdersAsync(db, startDate, endDate, true);
            orders = packerOrders
                .Where(o => o.PackingUserId != null && o.ShipmentName != null)
                .ToList();
        }
        else
        {
            // Otherwise packers are credited by packing finish time within the range, mirroring
            // the collector query.
            orders = await db.OrderInfo
                .AsNoTracking()
                .Where(o => o.PackingFinishedAt != null &&
                           o.PackingUserId != null &&
                           o.PackingFinishedAt >= range.From &&
                           o.PackingFinishedAt < range.To &&
                           o.ShipmentName != null)
                .OrderBy(o => o.Id)
                .ToListAsync();
        }

        // The name lookup covers only packers present in whichever order set was chosen above.
        var userIds = orders.Select(o => o.PackingUserId!.Value).Distinct().ToList();

        // Get user names from mappings
        var users = await db.UserMappings
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Group orders by user
        var stats = orders
            .GroupBy(o => o.PackingUserId!.Value)
            .Select(g =>
            {
                var user = new UserCourierStats
                {
                    UserId = g.Key,
                    UserName = users.TryGetValue(g.Key, out var name) ? name : $"User {g.Key}",
                    CourierCounts = g
                        .GroupBy(o => o.ShipmentName!)
                        .ToDictionary(cg => cg.Key, cg => cg.Count())
                };
                return user;
            })
            .OrderByDescending(u => u.CourierCounts.Values.Sum())
            .ToList();

        return stats;
    }

    /// <summary>
    /// Get hourly courier breakdown for a specific user and hour (for tooltips)
    /// </summary>
    public async Task<Dictionary<string, int>> GetHourlyCourierBreakdownAsync(DateTime startDate, DateTime endDate, long userId, int hour, bool isCollecting)
    {
        using var db = _dbContextFactory.CreateDbContext();
        var range = DayRange.Of(startDate, endDate);

        List<OrderInfo> orders;
        // `isCollecting` selects which stage's user column and finish timestamp are matched.
        if (isCollecting)
        {
            // `hour` is compared with the hour component (0–23) of the finish timestamp; the sort
            // does not change the resulting counts.
            orders = await db.OrderInfo
                .AsNoTracking()
                .Where(o => o.CollectingFinishedAt != null &&
                           o.CollectingUserId == userId &&
                           o.CollectingFinishedAt >= range.From &&
                           o.CollectingFinishedAt < range.To &&
                           o.CollectingFinishedAt.Value.Hour == hour &&
                           o.ShipmentName != null)
                .OrderBy(o => o.CollectingStartedAt)
                .ThenBy(o => o.Id)
                .ToListAsync();
        }
        else
        {
            orders = await db.OrderInfo
                .AsNoTracking()
                .Where(o => o.PackingFinishedAt != null &&
                           o.PackingUserId == userId &&
                           o.PackingFinishedAt >= range.From &&
                           o.PackingFinishedAt < range.To &&
                           o.PackingFinishedAt.Value.Hour == hour &&
                           o.ShipmentName != null)
                .OrderBy(o => o.PackingStartedAt)
                .ThenBy(o => o.Id)
                .ToListAsync();
        }

        // Orders are grouped by shipment name into counts; no matching orders give an empty
        // dictionary.
        return orders
            .GroupBy(o => o.ShipmentName!)
            .ToDictionary(g => g.Key, g => g.Count());
    }

    public async Task<DailyKpiData> GetDailyKpiAsync(
        DateTime startDate,
        DateTime endDate,
        decimal normaPickingZamH,
        decimal normaPackingZamH,
        decimal pickingBonusPerOrder,
        decimal pickingBonusPerItem,
        decimal pickingBonusPerKg,
        decimal packingBonusPerOrder,
        decimal packingBonusPerItem,
        decimal packingBonusPerKg,
        HashSet<long> bonusProgramUserIds,
        int simulatedOrdersMode = 2)
    {
        // The context lives for the whole method and is disposed on return.
        using var db = _dbContextFactory.CreateDbContext();
        // A single query fetches orders with either stage in range; they are then split by role in
        // memory, so an order counts for a role only if that stage's own finish date falls between
        // `startDate` and `endDate`.
        var range = DayRange.Of(startDate, endDate);

        // Fetch all orders ordered by Id
        var allOrders = await db.OrderInfo
            .AsNoTracking()
            .Where(o => (o.CollectingFinishedAt != null && o.CollectingFinishedAt >= range.From && o.CollectingFinishedAt < range.To && o.CollectingUserId != null) ||
                       (o.PackingFinishedAt != null && o.PackingFinishedAt >= range.From && o.PackingFinishedAt < range.To && o.PackingUserId != null))
            .OrderBy(o => o.Id)
            .ToListAsync();

        // Get all user IDs from orders
        var allUserIds = allOrders
            .SelectMany(o => new[] { o.CollectingUserId, o.PackingUserId })
            .Where(id => id.HasValue)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        // Get user names
        var users = await db.UserMappings
            .AsNoTracking()
            .Where(u => allUserIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Filter orders by collection date
        var collectorOrders = allOrders
            .Where(o => o.CollectingFinishedAt.HasValue && 
                       o.CollectingFinishedAt.Value.Date >= startDate && 
                       o.CollectingFinishedAt.Value.Date <= endDate)
            .ToList();

        // Filter by packing date
        List<OrderInfo> packerKpiOrders = allOrders
            .Where(o => o.PackingFinishedAt.HasValue && 
                       o.PackingFinishedAt.Value.Date >= startDate && 
                       o.PackingFinishedAt.Value.Date <= endDate)
            .ToList();

        // When workload mode is on, the date-filtered packer list is replaced entirely, and names
        // are merged because the earlier lookup only covered users found in `allOrders`.
        if (await IsPackerWorkloadEnabledAsync(db))
        {
            packerKpiOrders = await LoadPackerWorkloadOrdersAsync(db, startDate, endDate, false);
            await MergeUserNamesAsync(db, users,
                packerKpiOrders.Where(o => o.PackingUserId.HasValue).Select(o => o.PackingUserId!.Value));
        }

        // Calculate collector KPIs
        var collectorKpis = CalculateCollectorDailyKpi(
            collectorOrders,
            users,
            normaPickingZamH,
            pickingBonusPerOrder,
            pickingBonusPerItem,
            pickingBonusPerKg,
            bonusProgramUserIds,
            simulatedOrdersMode);

        // Calculate packer KPIs
        var packerKpis = CalculatePackerDailyKpi(
            packerKpiOrders,
            users,
            normaPackingZamH,
            packingBonusPerOrder,
            packingBonusPerItem,
            packingBonusPerKg,
            bonusProgramUserIds,
            simulatedOrdersMode);

        // The returned data echoes the requested dates alongside both KPI lists.
        return new DailyKpiData
        {
            CollectorKpis = collectorKpis,
            PackerKpis = packerKpis,
            StartDate = startDate,
            EndDate = endDate
        };
    }
}
