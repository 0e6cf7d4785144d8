/*
 * Turns an in-memory list of orders into time-bucketed statistics: daily, weekly and monthly
 * trends, per-collector and per-packer daily totals, hour-of-day performance for collecting and
 * packing, and a first-half versus second-half comparison. Each method is a LINQ pass over the
 * list it is given and shares no state with the others. Most methods read CollectingFinishedAt
 * with `!.Value`, so an order without that timestamp makes them throw; the packing hourly method
 * needs PackingFinishedAt in the same way. A missing collecting duration averages as 0.
 */
using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;
using PelvoTor.Services.Models;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    /// <summary>
    /// Groups by the calendar date of collecting finish, ascending. Null collecting durations count
    /// as 0, so durations 60, null and 90 average to 50. Packing averages skip nulls instead, so
    /// 120 and null give 120. A day with no packing durations gets 0 through DefaultIfEmpty, which
    /// keeps Average from throwing on an empty sequence.
    /// </summary>
    private List<DailyTrend> CalculateDailyTrends(List<OrderInfo> orders)
        => orders
            .GroupBy(o => o.CollectingFinishedAt!.Value.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DailyTrend
            {
                Date = g.Key,
                OrderCount = g.Count(),
                AvgCollectingTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                AvgPackingTime = g.Where(o => o.PackingDurationSeconds.HasValue).Select(o => o.PackingDurationSeconds!.Value).DefaultIfEmpty(0).Average()
            })
            .ToList();

    /// <summary>
    /// Groups on the Year and Week returned by GetWeekOfYear and sorts by year before week. The
    /// label pads the week to two digits, so week 3 of year Y becomes "Y-W03". Averaging follows
    /// the daily rules.
    /// </summary>
    private List<WeeklyTrend> CalculateWeeklyTrends(List<OrderInfo> orders)
        => orders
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

    /// <summary>
    /// Sorting by year and then month keeps December ahead of the following January. The month is
    /// padded in the label, so July gives "…-07".
    /// </summary>
    private List<MonthlyTrend> CalculateMonthlyTrends(List<OrderInfo> orders)
        => orders
            .GroupBy(o => new { o.CollectingFinishedAt!.Value.Year, o.CollectingFinishedAt.Value.Month })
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

    /// <summary>
    /// A missing collector falls back to id 0, and a missing finish time falls back to
    /// DateTime.MinValue. The Where after the projection drops the MinValue-date groups, but orders
    /// with no collector are kept under id 0. Names come from users, or "User {id}" when the id is
    /// absent. Ties on date are sorted by that display name.
    /// </summary>
    private List<CollectorDailyTrend> CalculateCollectorDailyTrends(List<OrderInfo> orders, Dictionary<long, string> users)
        => orders
            .GroupBy(o => new { CollectorId = o.CollectingUserId ?? 0L, Date = o.CollectingFinishedAt?.Date ?? DateTime.MinValue })
            .Select(g => new CollectorDailyTrend
            {
                CollectorName = users.TryGetValue(g.Key.CollectorId, out var name) ? name : $"User {g.Key.CollectorId}",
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

    /// <summary>
    /// The initial filter keeps only orders with both a packer and a packing finish time, so the ??
    /// fallbacks and the MinValue filter never take effect here. Days come from the packing finish
    /// time, and null packing durations average as 0.
    /// </summary>
    private List<PackerDailyTrend> CalculatePackerDailyTrends(List<OrderInfo> orders, Dictionary<long, string> users)
        => orders
            .Where(o => o.PackingUserId.HasValue && o.PackingFinishedAt.HasValue)
            .GroupBy(o => new { PackerId = o.PackingUserId ?? 0L, Date = o.PackingFinishedAt?.Date ?? DateTime.MinValue })
            .Select(g => new PackerDailyTrend
            {
                PackerName = users.TryGetValue(g.Key.PackerId, out var name) ? name : $"User {g.Key.PackerId}",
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

    private HourlyPerformanceAnalysis CalculateHourlyPerformanceAnalysis(List<OrderInfo> orders)
    {
        // Buckets orders by the hour of collecting finish (0–23), in hour order. Hours with no
        // orders are absent rather than zero.
        var hourlyStats = orders
            .GroupBy(o => o.CollectingFinishedAt!.Value.Hour)
            .Select(g => new { Hour = g.Key, Count = g.Count(), AvgTime = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0) })
            .OrderBy(x => x.Hour)
            .ToList();

        // Returns a default analysis for empty input, because First() below would throw on an
        // empty list.
        if (!hourlyStats.Any())
            return new HourlyPerformanceAnalysis();

        // The lowest average counts as the best hour. OrderBy is stable and the list is already in
        // hour order, so ties go to the earliest hour, here and for worst and busiest.
        var bestHour = hourlyStats.OrderBy(x => x.AvgTime).First();
        var worstHour = hourlyStats.OrderByDescending(x => x.AvgTime).First();
        var busiestHour = hourlyStats.OrderByDescending(x => x.Count).First();

        return new HourlyPerformanceAnalysis
        {
            BestHour = bestHour.Hour,
            BestHourAvgTime = bestHour.AvgTime,
            WorstHour = worstHour.Hour,
            WorstHourAvgTime = worstHour.AvgTime,
            BusiestHour = busiestHour.Hour,
            BusiestHourCount = busiestHour.Count,
            HourlyStats = hourlyStats.Select(h => new HourlyStats { Hour = h.Hour, OrderCount = h.Count, AvgCollectingTime = h.AvgTime }).ToList()
        };
    }

    /// <summary>
    /// Mirrors the collecting analysis but keys on the hour of packing finish. The packing average
    /// is stored in the HourlyStats field named AvgCollectingTime.
    /// </summary>
    private HourlyPerformanceAnalysis CalculateHourlyPackingPerformanceAnalysis(List<OrderInfo> orders)
    {
        var hourlyStats = orders
            .GroupBy(o => o.PackingFinishedAt!.Value.Hour)
            .Select(g => new { Hour = g.Key, Count = g.Count(), AvgTime = g.Average(o => o.PackingDurationSeconds ?? 0) })
            .OrderBy(x => x.Hour)
            .ToList();

        if (!hourlyStats.Any())
            return new HourlyPerformanceAnalysis();

        var bestHour = hourlyStats.OrderBy(x => x.AvgTime).First();
        var worstHour = hourlyStats.OrderByDescending(x => x.AvgTime).First();
        var busiestHour = hourlyStats.OrderByDescending(x => x.Count).First();

        return new HourlyPerformanceAnalysis
        {
            BestHour = bestHour.Hour,
            BestHourAvgTime = bestHour.AvgTime,
            WorstHour = worstHour.Hour,
            WorstHourAvgTime = worstHour.AvgTime,
            BusiestHour = busiestHour.Hour,
            BusiestHourCount = busiestHour.Count,
            HourlyStats = hourlyStats.Select(h => new HourlyStats { Hour = h.Hour, OrderCount = h.Count, AvgCollectingTime = h.AvgTime }).ToList()
        };
    }

    private PerformanceTrendAnalysis CalculatePerformanceTrendAnalysis(List<OrderInfo> orders)
    {
        // Min and Max below read CollectingFinishedAt with .Value, so every order must have it
        // set.
        var sortedOrders = orders.OrderBy(o => o.CollectingFinishedAt).ToList();
        // Fewer than two orders cannot be split into two non-empty halves.
        if (sortedOrders.Count < 2)
            return new PerformanceTrendAnalysis { TrendDirection = "Brak danych" };

        // Integer division gives any odd extra order to the second half, so 5 orders split into 2
        // and 3.
        int halfCount = sortedOrders.Count / 2;
        var firstHalf = sortedOrders.Take(halfCount).ToList();
        var secondHalf = sortedOrders.Skip(halfCount).ToList();

        double firstAvg = firstHalf.Average(o => o.CollectingDurationPerOrderSeconds ?? 0);
        double secondAvg = secondHalf.Average(o => o.CollectingDurationPerOrderSeconds ?? 0);
        // A positive percentage means the second half was faster. For example, firstAvg 100 and
        // secondAvg 90 give 10, which counts as strong improvement. Improvement above 5 is strong,
        // above 0 is improvement, above -5 is stable, and -5 or lower is a decline. A firstAvg of
        // 0 forces 0, which reads as stable.
        double improvement = firstAvg > 0 ? ((firstAvg - secondAvg) / firstAvg) * 100 : 0;

        return new PerformanceTrendAnalysis
        {
            FirstPeriodAvgTime = firstAvg,
            SecondPeriodAvgTime = secondAvg,
            ImprovementPercent = improvement,
            TrendDirection = improvement > 5 ? "↑ Znaczna poprawa" : improvement > 0 ? "↗ Poprawa" : improvement > -5 ? "→ Stabilny" : "↓ Pogorszenie",
            FirstPeriodStartDate = firstHalf.Min(o => o.CollectingFinishedAt!.Value),
            FirstPeriodEndDate = firstHalf.Max(o => o.CollectingFinishedAt!.Value),
            SecondPeriodStartDate = secondHalf.Min(o => o.CollectingFinishedAt!.Value),
            SecondPeriodEndDate = secondHalf.Max(o => o.CollectingFinishedAt!.Value),
            FirstPeriodOrderCount = firstHalf.Count,
            SecondPeriodOrderCount = secondHalf.Count
        };
    }
}
