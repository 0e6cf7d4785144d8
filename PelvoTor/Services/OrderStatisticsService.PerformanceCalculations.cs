/*
 * Computes per-worker performance figures for the collecting and packing stages from a list of
 * order records. CalculateUserHourlyAnalysis puts each worker's orders into 24 hour-of-day buckets
 * and derives three orders-per-hour rates from different time bases. CalculateCollectorPerformance
 * and CalculatePackerPerformance produce totals and per-order, per-line and per-item time
 * averages. All three resolve user ids through the given dictionary, falling back to "User {id}",
 * and sort workers by descending order count. User ids and finish timestamps are read with .Value,
 * so an order missing the ones a method reads throws InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;
using PelvoTor.Data;
using PelvoTor.Services.Models;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        /// <summary>
        /// isCollecting picks which stage's user, timestamps, durations and simulated flag are
        /// read. With simulatedOrdersMode 1, simulated orders are left out of TotalOrders and
        /// active time. With 3, they are counted in both. With any other value, including the
        /// default 2, they count toward TotalOrders but are left out of active time.
        /// </summary>
        private List<UserHourlyAnalysis> CalculateUserHourlyAnalysis(List<OrderInfo> orders, Dictionary<long, string> users, bool isCollecting, int simulatedOrdersMode = 2)
        {
            var result = orders.GroupBy(o => isCollecting ? o.CollectingUserId!.Value : o.PackingUserId!.Value).Select(userGroup =>
            {
                var userId = userGroup.Key;
                var userName = users.TryGetValue(userId, out var knownName) ? knownName : $"User {userId}";
                var hourlyStats = Enumerable.Range(0, 24).Select(hour =>
                {
                    // Buckets by hour of the finish timestamp only, so orders finished at 09:xx on
                    // different dates share the 9 bucket.
                    var hourOrders = isCollecting ? userGroup.Where(o => o.CollectingFinishedAt!.Value.Hour == hour).ToList() : userGroup.Where(o => o.PackingFinishedAt!.Value.Hour == hour).ToList();
                    // AvgTime is 0 for an empty hour, and orders with a null duration count as 0
                    // seconds in the average.
                    return new UserHourlyStats
                    {
                        UserName = userName,
                        Hour = hour,
                        OrderCount = hourOrders.Count,
                        AvgTime = hourOrders.Any() ? (isCollecting ? hourOrders.Average(o => o.CollectingDurationPerOrderSeconds ?? 0) : hourOrders.Average(o => o.PackingDurationSeconds ?? 0)) : 0,
                        TotalItems = hourOrders.Sum(o => o.ItemsCount ?? 0),
                        TotalOrderLines = hourOrders.Sum(o => o.OrderLinesCount ?? 0),
                        TotalWeight = hourOrders.Sum(o => o.TotalWeight ?? 0)
                    };
                }).ToList();
                // OrderByDescending is a stable sort, so ties go to the earliest hour. For
                // example, 5 orders at hour 9 and 5 at hour 14 make hour 9 the best.
                var bestHour = hourlyStats.OrderByDescending(h => h.OrderCount).FirstOrDefault();
                // Counts distinct date-and-hour pairs of finish times. Orders finished Monday
                // 09:10, Monday 09:50 and Tuesday 09:05 give 2 worked hours.
                var uniqueHoursWorked = isCollecting ? userGroup.Select(o => new
                {
                    Date = o.CollectingFinishedAt!.Value.Date,
                    Hour = o.CollectingFinishedAt!.Value.Hour
                }).Distinct().Count() : userGroup.Select(o => new
                {
                    Date = o.PackingFinishedAt!.Value.Date,
                    Hour = o.PackingFinishedAt!.Value.Hour
                }).Distinct().Count();
                var filteredOrders = simulatedOrdersMode == 1 ? userGroup.Where(o => isCollecting ? !o.CollectingTimeSimulated : !o.PackingTimeSimulated).ToList() : userGroup.ToList();
                var totalFilteredOrders = filteredOrders.Count;
                // For example, 12 counted orders across 4 distinct worked hours give 3.0. The hour
                // count comes from all of the worker's orders, whatever the mode.
                var avgOrdersPerHour = uniqueHoursWorked > 0 ? (double)totalFilteredOrders / uniqueHoursWorked : 0;
                // The daily window is the span from first activity to last finish on each finish
                // date, summed over all days.
                var totalDailyWindowHours = isCollecting ? userGroup.GroupBy(o => o.CollectingFinishedAt!.Value.Date).Sum(dayGroup =>
                {
                    // Collecting windows open at the earliest start time, so the first order's own
                    // duration is inside the window.
                    var dayStart = dayGroup.Where(o => o.CollectingStartedAt.HasValue).Select(o => o.CollectingStartedAt!.Value).ToList();
                    var dayEnd = dayGroup.Where(o => o.CollectingFinishedAt.HasValue).Select(o => o.CollectingFinishedAt!.Value).ToList();
                    // A day where no order has a start time contributes 0 hours.
                    if (!dayStart.Any() || !dayEnd.Any())
                        return 0;
                    var earliest = dayStart.Min();
                    var latest = dayEnd.Max();
                    var hourSpan = (latest - earliest).TotalHours;
                    // A window whose latest finish is not after its earliest start adds nothing.
                    return hourSpan > 0 ? hourSpan : 0;
                }) : userGroup.GroupBy(o => o.PackingFinishedAt!.Value.Date).Sum(dayGroup =>
                {
                    // Packing windows use finish times only, so a day with a single packed order
                    // has a zero-length window and contributes 0.
                    var dayEnds = dayGroup.Where(o => o.PackingFinishedAt.HasValue).Select(o => o.PackingFinishedAt!.Value).ToList();
                    if (!dayEnds.Any())
                        return 0;
                    var earliest = dayEnds.Min();
                    var latest = dayEnds.Max();
                    var hourSpan = (latest - earliest).TotalHours;
                    return hourSpan > 0 ? hourSpan : 0;
                });
                // For example, 20 orders over daily windows of 2.5 h and 1.5 h give 20 / 4 = 5.0.
                var avgOrdersPerHourDailyWindow = totalDailyWindowHours > 0 ? totalFilteredOrders / totalDailyWindowHours : 0;
                // Active time sums measured start-to-finish durations in seconds and is converted
                // to hours at the end.
                var totalActiveHours = (isCollecting ? userGroup.GroupBy(o => o.CollectingFinishedAt!.Value.Date).Sum(dayGroup =>
                {
                    var dayOrders = simulatedOrdersMode == 3 ? dayGroup.ToList() : dayGroup.Where(o => !o.CollectingTimeSimulated).ToList();
                    double totalSeconds = 0;
                    // Orders without a cart session are timed one by one, and only when both
                    // timestamps exist and the duration is positive.
                    var singleOrders = dayOrders.Where(o => string.IsNullOrEmpty(o.CartSessionId)).ToList();
                    foreach (var order in singleOrders)
                    {
                        if (order.CollectingStartedAt.HasValue && order.CollectingFinishedAt.HasValue)
                        {
                            var durationSeconds = (order.CollectingFinishedAt.Value - order.CollectingStartedAt.Value).TotalSeconds;
                            if (durationSeconds > 0)
                                totalSeconds += durationSeconds;
                        }
                    }
                    // Orders sharing a cart session are timed once per cart from the first order's
                    // timestamps, so a cart of three orders adds one interval, not three.
                    var cartGroups = dayOrders.Where(o => !string.IsNullOrEmpty(o.CartSessionId)).GroupBy(o => o.CartSessionId!);
                    foreach (var cartGroup in cartGroups)
                    {
                        var firstOrder = cartGroup.First();
                        if (firstOrder.CollectingStartedAt.HasValue && firstOrder.CollectingFinishedAt.HasValue)
                        {
                            var durationSeconds = (firstOrder.CollectingFinishedAt.Value - firstOrder.CollectingStartedAt.Value).TotalSeconds;
                            if (durationSeconds > 0)
                                totalSeconds += durationSeconds;
                        }
                    }

                    return totalSeconds;
                }) : userGroup.Where(o => (simulatedOrdersMode == 3 || !o.PackingTimeSimulated) && o.PackingStartedAt.HasValue && o.PackingFinishedAt.HasValue).Sum(o =>
                {
                    var durationSeconds = (o.PackingFinishedAt!.Value - o.PackingStartedAt!.Value).TotalSeconds;
                    return durationSeconds > 0 ? durationSeconds : 0;
                })) / 3600.0;
                // For example, 10 counted orders with 7200 active seconds (2 h) give 5.0. The rate
                // is 0 when no usable durations exist.
                var avgOrdersPerHourActualTime = totalActiveHours > 0 ? totalFilteredOrders / totalActiveHours : 0;
                return new UserHourlyAnalysis
                {
                    UserId = userId,
                    UserName = userName,
                    HourlyStats = hourlyStats,
                    BestHour = bestHour?.Hour ?? 0,
                    BestHourCount = bestHour?.OrderCount ?? 0,
                    TotalOrders = totalFilteredOrders,
                    AvgOrdersPerHour = avgOrdersPerHour,
                    AvgOrdersPerHourDailyWindow = avgOrdersPerHourDailyWindow,
                    AvgOrdersPerHourActualTime = avgOrdersPerHourActualTime
                };
            }).OrderByDescending(u => u.TotalOrders).ToList();
            return result;
        }

        /// <summary>
        /// Groups every order by collecting user without filtering, so each order must have a
        /// CollectingUserId.
        /// </summary>
        private List<CollectorPerformance> CalculateCollectorPerformance(List<OrderInfo> orders, Dictionary<long, string> users)
        {
            return orders.GroupBy(o => o.CollectingUserId!.Value).Select(g =>
            {
                return new CollectorPerformance
                {
                    CollectorName = users.TryGetValue(g.Key, out var userName) ? userName : $"User {g.Key}",
                    OrderCount = g.Count(),
                    TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                    TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                    TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                    AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
                    TotalCollectingTime = g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0),
                    AvgCollectingTimePerOrder = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
                    AvgCollectingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0 ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0) : 0,
                    AvgCollectingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0 ? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0) : 0
                };
            }).OrderByDescending(p => p.OrderCount).ToList();
        }

        private List<PackerPerformance> CalculatePackerPerformance(List<OrderInfo> orders, Dictionary<long, string> users)
        {
            // Unlike collector performance, orders with no packing user are dropped before
            // grouping.
            return orders.Where(o => o.PackingUserId.HasValue).GroupBy(o => o.PackingUserId!.Value).Select(g =>
            {
                return new PackerPerformance
                {
                    PackerName = users.TryGetValue(g.Key, out var userName) ? userName : $"User {g.Key}",
                    OrderCount = g.Count(),
                    TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                    TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                    TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
                    AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
                    TotalPackingTime = g.Sum(o => o.PackingDurationSeconds ?? 0),
                    AvgPackingTimePerOrder = g.Average(o => o.PackingDurationSeconds ?? 0),
                    AvgPackingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0 ? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0) : 0,
                    AvgPackingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0 ? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0) : 0
                };
            }).OrderByDescending(p => p.OrderCount).ToList();
        }
    }
}
