/*
 * Builds daily, weekly, monthly and hour-of-day order statistics for a date range. Each method
 * opens its own database context from the factory and turns the two dates into a day range. It
 * loads the matching orders into memory sorted by Id, then groups and averages them with LINQ to
 * Objects. Rows are chosen by when collecting or packing started but bucketed by when that step
 * finished, so an order that finishes after the range end lands in a later bucket.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    /// <summary>
    /// Returns per-packer, per-day totals of orders, order lines, items and weight, plus the
    /// average packing time.
    /// </summary>
    public async Task<List<PackerDailyTrend>> GetPackerDailyTrends(DateTime startDate, DateTime endDate)
    {
        // The context is disposed when the method returns, so the user-name lookup below has to
        // run before then.
        using var db = _dbContextFactory.CreateDbContext();

        var range = DayRange.Of(startDate, endDate);

        List<OrderInfo> orders;
        // When this check passes, orders come from the shared workload loader instead of the
        // start-time query below; both paths feed the same filtering and grouping.
        if (await IsPackerWorkloadEnabledAsync(db))
        {
            orders = await LoadPackerWorkloadOrdersAsync(db, startDate, endDate, false);
        }
        else
        {
            // From is inclusive and To is exclusive, so an order that started exactly at range.To
            // is left out.
            orders = await (db.OrderInfo
                .Where(o =>
                    o.PackingStartedAt != null &&
                    o.PackingStartedAt >= range.From &&
                    o.PackingStartedAt < range.To)
                .OrderBy(o => o.Id)
            ).ToListAsync();
        }

        // Only orders with both a packer and a finish time can be placed in a packer-day bucket.
        var validOrders = orders
            .Where(o => o.PackingUserId.HasValue && o.PackingFinishedAt.HasValue)
            .ToList();

        // An empty list returns early and skips the user lookup query.
        if (!validOrders.Any())
            return new List<PackerDailyTrend>();

        // Get packer names
        var packerIds = validOrders.Select(o => o.PackingUserId ?? 0).Distinct().ToList();
        // Packers with no mapping are labelled "User {id}" below, so id 17 becomes "User 17".
        var users = await db.UserMappings
            .Where(u => packerIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Produces one row per packer per calendar day of PackingFinishedAt, sorted by day and
        // then by name. A missing PackingDurationSeconds counts as zero in the average, so
        // durations of 120 and null give 60.
        return validOrders
            .GroupBy(o => new { PackerId = o.PackingUserId ?? 0, Date = o.PackingFinishedAt?.Date ?? DateTime.MinValue })
            .Select(g => new PackerDailyTrend
            {
                PackerName = users.ContainsKey(g.Key.PackerId) ? users[g.Key.PackerId] : $"User {g.Key.PackerId}",
                Date = g.Key.Date,
                OrderCount = g.Count(),
                TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                AvgPackingTime = g.Average(o => o.PackingDurationSeconds ?? 0)
            })
            .Where(t => t.Date != DateTime.MinValue)
            .OrderBy(t => t.Date)
            .ThenBy(t => t.PackerName)
            .ToList();
    }

    /// <summary>
    /// Heti idősor.
    /// </summary>
    public async Task<List<WeeklyTrend>> GetWeeklyTrends(DateTime startDate, DateTime endDate)
    {
        // Each call gets its own context from the factory, which is disposed at method exit.
        using var db = _dbContextFactory.CreateDbContext();

        var range = DayRange.Of(startDate, endDate);

        // The weekly and monthly queries select rows the same way and differ only in grouping.
        var orders = await (db.OrderInfo
            .Where(o =>
                o.CollectingStartedAt != null &&
                o.CollectingStartedAt >= range.From &&
                o.CollectingStartedAt < range.To)
            .OrderBy(o => o.Id)
        ).ToListAsync();

        // Orders still being collected are dropped because the bucket comes from the finish time.
        var valid = orders.Where(o => o.CollectingFinishedAt.HasValue).ToList();

        // GetWeekOfYear supplies the Year and Week key, and groups are sorted by year and then
        // week. The label pads the week to two digits, so week 3 reads "W03". A null collecting
        // time counts as zero, while the packing average skips nulls and is 0 for a week with no
        // packing times.
        return valid
            .GroupBy(o => GetWeekOfYear(o.CollectingFinishedAt!.Value))
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Week)
            .Select(g => new WeeklyTrend
            {
                Year = g.Key.Year,
                Week = g.Key.Week,
                WeekLabel = $"{g.Key.Year}-W{g.Key.Week:D2}",
                OrderCount = g.Count(),
                AvgCollectingTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgPackingTime = g.Where(o => o.PackingDurationSeconds.HasValue).Select(o => o.PackingDurationSeconds!.Value).DefaultIfEmpty(0).Average()
            })
            .ToList();
    }

    /// <summary>
    /// Monthly counterpart of GetWeeklyTrends, with the same row selection and averaging rules.
    /// </summary>
    public async Task<List<MonthlyTrend>> GetMonthlyTrends(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();

        var range = DayRange.Of(startDate, endDate);

        var orders = await (db.OrderInfo
            .Where(o =>
                o.CollectingStartedAt != null &&
                o.CollectingStartedAt >= range.From &&
                o.CollectingStartedAt < range.To)
            .OrderBy(o => o.Id)
        ).ToListAsync();

        // Unfinished orders are dropped here because the month is taken from CollectingFinishedAt.
        var valid = orders.Where(o => o.CollectingFinishedAt.HasValue).ToList();

        // Keying on both year and month keeps the same month of different years apart. Month 4 is
        // labelled with "-04".
        return valid
            .GroupBy(o => new
            {
                Year = o.CollectingFinishedAt!.Value.Year,
                Month = o.CollectingFinishedAt.Value.Month
            })
            .OrderBy(g => g.Key.Year)
            .ThenBy(g => g.Key.Month)
            .Select(g => new MonthlyTrend
            {
                Year = g.Key.Year,
                Month = g.Key.Month,
                MonthLabel = $"{g.Key.Year}-{g.Key.Month:D2}",
                OrderCount = g.Count(),
                AvgCollectingTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgPackingTime = g.Where(o => o.PackingDurationSeconds.HasValue).Select(o => o.PackingDurationSeconds!.Value).DefaultIfEmpty(0).Average()
            })
            .ToList();
    }

    /// <summary>
    /// Adott időszak óránkénti teljesítménye (CollectingFinishedAt alapján).
    /// </summary>
    public async Task<HourlyPerformanceAnalysis> GetHourlyPerformanceAnalysis(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();

        var range = DayRange.Of(startDate, endDate);

        // Unlike the trend queries, the finish-time check runs in the database, so unfinished
        // orders are never loaded.
        var orders = await (db.OrderInfo
            .Where(o =>
                o.CollectingStartedAt != null &&
                o.CollectingStartedAt >= range.From &&
                o.CollectingStartedAt < range.To &&
                o.CollectingFinishedAt.HasValue)
            .OrderBy(o => o.Id)
        ).ToListAsync();

        // Group by hour of day (0-23)
        var byHour = orders
            .GroupBy(o => o.CollectingFinishedAt!.Value.Hour)
            .Select(g => new
            {
                Hour = g.Key,
                Count = g.Count(),
                AvgTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0)
            })
            .OrderBy(x => x.Hour)
            .ToList();

        // With no orders, a default analysis is returned, which keeps First() below from throwing.
        if (!byHour.Any()) return new HourlyPerformanceAnalysis();

        // Ties go to the earliest hour, because byHour is already in hour order and both OrderBy
        // and OrderByDescending are stable. If hours 9 and 14 both share the lowest average of 80
        // seconds, BestHour is 9.
        var best = byHour.OrderBy(x => x.AvgTime).First();
        var worst = byHour.OrderByDescending(x => x.AvgTime).First();
        var busiest = byHour.OrderByDescending(x => x.Count).First();

        return new HourlyPerformanceAnalysis
        {
            BestHour = best.Hour,
            BestHourAvgTime = best.AvgTime,
            WorstHour = worst.Hour,
            WorstHourAvgTime = worst.AvgTime,
            BusiestHour = busiest.Hour,
            BusiestHourCount = busiest.Count,
            HourlyStats = byHour.Select(h => new HourlyStats
            {
                Hour = h.Hour,
                OrderCount = h.Count,
                AvgCollectingTime = h.AvgTime
            }).ToList()
        };
    }

    /// <summary>
    /// Packing counterpart of the collecting analysis. It selects by PackingStartedAt, buckets by
    /// the hour of PackingFinishedAt and averages PackingDurationSeconds, counting nulls as zero.
    /// </summary>
    public async Task<HourlyPerformanceAnalysis> GetHourlyPackingPerformanceAnalysis(DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();

        var range = DayRange.Of(startDate, endDate);

        var orders = await (db.OrderInfo
            .Where(o =>
                o.PackingStartedAt != null &&
                o.PackingStartedAt >= range.From &&
                o.PackingStartedAt < range.To &&
                o.PackingFinishedAt.HasValue)
            .OrderBy(o => o.Id)
        ).ToListAsync();

        // Hours come from the stored DateTime as-is, with no time-zone conversion in this code.
        var byHour = orders
            .GroupBy(o => o.PackingFinishedAt!.Value.Hour)
            .Select(g => new
            {
                Hour = g.Key,
                Count = g.Count(),
                AvgTime = g.Average(o => o.PackingDurationSeconds ?? 0)
            })
            .OrderBy(x => x.Hour)
            .ToList();

        if (!byHour.Any()) return new HourlyPerformanceAnalysis();

        // Tie handling matches the collecting analysis: the earliest hour wins.
        var best = byHour.OrderBy(x => x.AvgTime).First();
        var worst = byHour.OrderByDescending(x => x.AvgTime).First();
        var busiest = byHour.OrderByDescending(x => x.Count).First();

        // The per-hour packing averages are written to HourlyStats.AvgCollectingTime, the same
        // field the collecting analysis fills.
        return new HourlyPerformanceAnalysis
        {
            BestHour = best.Hour,
            BestHourAvgTime = best.AvgTime,
            WorstHour = worst.Hour,
            WorstHourAvgTime = worst.AvgTime,
            BusiestHour = busiest.Hour,
            BusiestHourCount = busiest.Count,
            HourlyStats = byHour.Select(h => new HourlyStats
            {
                Hour = h.Hour,
                OrderCount = h.Count,
                AvgCollectingTime = h.AvgTime
            }).ToList()
        };
    }
}
