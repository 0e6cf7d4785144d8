/*
 * Builds warehouse performance reports from order records for a date range: two trend analyses,
 * one for collecting and one for packing, and an anomaly scan, plus an edit of an order's four
 * stage timestamps. Each public method opens its own database context from _dbContextFactory and
 * disposes it on return. The date-range methods turn their dates into bounds with DayRange.Of and
 * select orders whose stage start is at or after From and before To. The trend methods sort orders
 * by finish time, split them into two halves by count and compare the average durations.
 * DetectAnomalies flags orders slower than the average times a multiplier and also returns display
 * rows for all selected orders.
 */
using MidaDex;
using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using System.Globalization;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        /// <summary>
        /// Analizuje trend wydajności kompletacji - porównuje pierwszą połowę vs. drugą połowę zakresu
        /// </summary>
        public async Task<PerformanceTrendAnalysis> GetPerformanceTrendAnalysis(DateTime startDate, DateTime endDate)
        {
            using var db = _dbContextFactory.CreateDbContext();
            var r = DayRange.Of(startDate, endDate);
            // An order qualifies only if its collecting start is in range and it has a finish
            // time. Sorting by finish time gives completion order, and ThenBy Id makes tied orders
            // split the same way on every run.
            var allOrdersInRange = await db.OrderInfo
                .Where(o => o.CollectingStartedAt != null
                    && o.CollectingStartedAt >= r.From
                    && o.CollectingStartedAt < r.To
                    && o.CollectingFinishedAt != null)
                .OrderBy(o => o.CollectingFinishedAt)
                .ThenBy(o => o.Id)
                .ToListAsync();

            // With fewer than two orders one half would be empty and Average or Min would throw,
            // so only the direction label is filled and the numeric fields keep their defaults.
            if (allOrdersInRange.Count < 2)
            {
                return new PerformanceTrendAnalysis { TrendDirection = "Brak danych" };
            }

            // Integer division puts the odd order into the second half: 7 orders give 3 in the
            // first half and 4 in the second. The halves are equal by count, not by elapsed time.
            var halfPoint = allOrdersInRange.Count / 2;
            var firstPeriod = allOrdersInRange.Take(halfPoint).ToList();
            var secondPeriod = allOrdersInRange.Skip(halfPoint).ToList();

            // An order with no per-order duration counts as 0 seconds, so it pulls the average
            // down instead of being left out.
            var firstPeriodAvg = firstPeriod.Average(o => o.CollectingDurationPerOrderSeconds ?? 0);
            var secondPeriodAvg = secondPeriod.Average(o => o.CollectingDurationPerOrderSeconds ?? 0);
            // A positive value means the second half is faster. Example: a first average of 120 s
            // and a second of 108 s give (120 − 108) / 120 × 100 = 10 percent. A zero first
            // average yields 0 instead of dividing by zero.
            var improvement = firstPeriodAvg != 0 ? ((firstPeriodAvg - secondPeriodAvg) / firstPeriodAvg) * 100 : 0;

            // The bands are strict. Above 5 is significant improvement, above 0 up to 5 is
            // improvement, above −5 up to and including 0 is stable, and −5 or below is
            // deterioration. The 10 percent example falls in the first band.
            var trendDirection = improvement > 5 ? "↑ Znaczna poprawa" :
                               improvement > 0 ? "↗ Poprawa" :
                               improvement > -5 ? "→ Stabilny" : "↓ Pogorszenie";

            // Each period's start and end dates are the earliest and latest finish times within
            // that half, so the first half's end is never after the second half's start.
            return new PerformanceTrendAnalysis
            {
                FirstPeriodAvgTime = firstPeriodAvg,
                SecondPeriodAvgTime = secondPeriodAvg,
                ImprovementPercent = improvement,
                TrendDirection = trendDirection,
                FirstPeriodStartDate = firstPeriod.Min(o => o.CollectingFinishedAt!.Value),
                FirstPeriodEndDate = firstPeriod.Max(o => o.CollectingFinishedAt!.Value),
                SecondPeriodStartDate = secondPeriod.Min(o => o.CollectingFinishedAt!.Value),
                SecondPeriodEndDate = secondPeriod.Max(o => o.CollectingFinishedAt!.Value),
                FirstPeriodOrderCount = firstPeriod.Count,
                SecondPeriodOrderCount = secondPeriod.Count
            };
        }

        /// <summary>
        /// Trend wydajności pakowania
        /// </summary>
        public async Task<PerformanceTrendAnalysis> GetPackingPerformanceTrendAnalysis(DateTime startDate, DateTime endDate)
        {
            // Uses the same split and bands as the collecting trend, but filters on packing start,
            // sorts by packing finish and averages PackingDurationSeconds. A change to the split
            // or the bands belongs in both methods to keep their results comparable.
            using var db = _dbContextFactory.CreateDbContext();
            var r = DayRange.Of(startDate, endDate);
            var allOrdersInRange = await db.OrderInfo
                .Where(o => o.PackingStartedAt != null
                    && o.PackingStartedAt >= r.From
                    && o.PackingStartedAt < r.To
                    && o.PackingFinishedAt != null)
                .OrderBy(o => o.PackingFinishedAt)
                .ThenBy(o => o.Id)
                .ToListAsync();

            if (allOrdersInRange.Count < 2)
            {
                return new PerformanceTrendAnalysis { TrendDirection = "Brak danych" };
            }

            var halfPoint = allOrdersInRange.Count / 2;
            var firstPeriod = allOrdersInRange.Take(halfPoint).ToList();
            var secondPeriod = allOrdersInRange.Skip(halfPoint).ToList();

            // A null PackingDurationSeconds counts as zero, as in the collecting version.
            var firstPeriodAvg = firstPeriod.Average(o => o.PackingDurationSeconds ?? 0);
            var secondPeriodAvg = secondPeriod.Average(o => o.PackingDurationSeconds ?? 0);
            var improvement = firstPeriodAvg != 0 ? ((firstPeriodAvg - secondPeriodAvg) / firstPeriodAvg) * 100 : 0;

            var trendDirection = improvement > 5 ? "↑ Znaczna poprawa" :
                               improvement > 0 ? "↗ Poprawa" :
                               improvement > -5 ? "→ Stabilny" : "↓ Pogorszenie";

            return new PerformanceTrendAnalysis
            {
                FirstPeriodAvgTime = firstPeriodAvg,
                SecondPeriodAvgTime = secondPeriodAvg,
                ImprovementPercent = improvement,
                TrendDirection = trendDirection,
                FirstPeriodStartDate = firstPeriod.Min(o => o.PackingFinishedAt!.Value),
                FirstPeriodEndDate = firstPeriod.Max(o => o.PackingFinishedAt!.Value),
                SecondPeriodStartDate = secondPeriod.Min(o => o.PackingFinishedAt!.Value),
                SecondPeriodEndDate = secondPeriod.Max(o => o.PackingFinishedAt!.Value),
                FirstPeriodOrderCount = firstPeriod.Count,
                SecondPeriodOrderCount = secondPeriod.Count
            };
        }

        /// <summary>
        /// Pomocnicza metoda - pobiera rok i numer tygodnia według bieżącej kultury
        /// </summary>
        private (int Year, int Week) GetWeekOfYear(DateTime date)
        {
            // The week number depends on the culture of the running thread: its calendar, its week
            // rule and its first day of the week.
            var cal = CultureInfo.CurrentCulture;
            var weekNumber = cal.Calendar.GetWeekOfYear(date, cal.DateTimeFormat.CalendarWeekRule, cal.DateTimeFormat.FirstDayOfWeek);
            // Year is the calendar year of the date itself and is not adjusted for weeks that span
            // the new year.
            return (date.Year, weekNumber);
        }

        /// <summary>
        /// Wykrywa anomalie w kompletacji i pakowaniu - zlecenia, które trwały dłużej niż średnia pomnożona przez thresholdMultiplier
        /// </summary>
        public async Task<AnomalyDetectionResult> DetectAnomalies(DateTime startDate, DateTime endDate, double thresholdMultiplier = 2)
        {
            using var db = _dbContextFactory.CreateDbContext();
            var r = DayRange.Of(startDate, endDate);
            // Orders are selected by collecting start only, so the packing figures below cover
            // just these orders. Sorting by Id fixes the order in which anomalies are listed.
            var orders = await db.OrderInfo
                .Where(o => o.CollectingStartedAt != null && o.CollectingStartedAt >= r.From && o.CollectingStartedAt < r.To)
                .OrderBy(o => o.Id)
                .ToListAsync();

            // No orders gives a default-constructed result.
            if (!orders.Any())
            {
                return new AnomalyDetectionResult();
            }

            // Collector and packer ids are gathered and deduplicated so that all names come from
            // one query. EF Core translates the Contains into an IN list.
            var allUserIds = orders
                .SelectMany(o => new[] { o.CollectingUserId, o.PackingUserId })
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToList();

            // ToDictionaryAsync throws if two matched mapping rows share a UserId. Ids with no
            // mapping row are absent here and get a "User {id}" fallback below.
            var users = await db.UserMappings
                .Where(u => allUserIds.Contains(u.UserId))
                .ToDictionaryAsync(u => u.UserId, u => u.UserName);

            // Collecting and packing averages are taken over separate samples: orders that
            // finished collecting and orders that finished packing.
            var completedOrders = orders.Where(o => o.CollectingFinishedAt.HasValue).ToList();
            var packingCompleted = orders.Where(o => o.PackingFinishedAt.HasValue).ToList();

            // Each average is zero when nothing finished that stage. Missing durations count as 0.
            double avgCollectingTime = completedOrders.Any() ? completedOrders.Average(o => o.CollectingDurationPerOrderSeconds ?? 0) : 0;
            double avgPackingTime = packingCompleted.Any() ? packingCompleted.Average(o => o.PackingDurationSeconds ?? 0) : 0;

            // Display rows cover every selected order, finished or not. Null user ids show as
            // "N/A", unmapped ids as "User {id}" and missing numbers as 0. Rows are sorted newest
            // first by collecting finish, falling back to collecting start for unfinished orders.
            var allOrdersDisplay = orders.Select(order => new OrderDetails
            {
                OrderId = order.OrderId,
                CollectorName = order.CollectingUserId != null && users.ContainsKey(order.CollectingUserId.Value)
                    ? users[order.CollectingUserId.Value]
                    : (order.CollectingUserId != null ? $"User {order.CollectingUserId}" : "N/A"),
                PackerName = order.PackingUserId != null && users.ContainsKey(order.PackingUserId.Value)
                    ? users[order.PackingUserId.Value]
                    : (order.PackingUserId != null ? $"User {order.PackingUserId}" : "N/A"),
                InitialStatus = order.InitialCollectingStatus ?? "N/A",
                CollectingStartedAt = order.CollectingStartedAt,
                CollectingFinishedAt = order.CollectingFinishedAt,
                PackingStartedAt = order.PackingStartedAt,
                PackingFinishedAt = order.PackingFinishedAt,
                CollectingTime = order.CollectingDurationPerOrderSeconds ?? 0,
                PackingTime = order.PackingDurationSeconds ?? 0,
                OrderLinesCount = order.OrderLinesCount ?? 0,
                ItemsCount = order.ItemsCount ?? 0,
                TotalWeight = order.TotalWeight ?? 0,
                FinalStatus = order.FinalCollectingStatus ?? "N/A",
                CartName = order.CartName ?? ""
            })
            .OrderByDescending(o => o.CollectingFinishedAt ?? o.CollectingStartedAt)
            .ToList();

            var collectingAnomalies = new List<CollectingAnomaly>();
            // With a zero average, the threshold and DeviationPercent cannot be computed
            // meaningfully, so the scan is skipped and the list stays empty.
            if (avgCollectingTime > 0)
            {
                // Example: an average of 60 s with multiplier 2 gives 120 s. Only durations
                // strictly above it are flagged, so exactly 120 s is not.
                double collectingThreshold = avgCollectingTime * thresholdMultiplier;
                var anomalousCollecting = completedOrders
                    .Where(o => (o.CollectingDurationPerOrderSeconds ?? 0) > collectingThreshold);

                foreach (var order in anomalousCollecting)
                {
                    // DeviationPercent is relative to the average: 150 s against 60 s gives (150 −
                    // 60) / 60 × 100 = 150 percent.
                    collectingAnomalies.Add(new CollectingAnomaly
                    {
                        OrderId = order.OrderId,
                        CollectorName = order.CollectingUserId != null && users.ContainsKey(order.CollectingUserId.Value)
                            ? users[order.CollectingUserId.Value]
                            : $"User {order.CollectingUserId}",
                        CollectingStartedAt = order.CollectingStartedAt,
                        CollectingFinishedAt = order.CollectingFinishedAt,
                        CollectingTime = order.CollectingDurationPerOrderSeconds ?? 0,
                        AverageTime = avgCollectingTime,
                        DeviationPercent = ((order.CollectingDurationPerOrderSeconds ?? 0) - avgCollectingTime) / avgCollectingTime * 100,
                        OrderLinesCount = order.OrderLinesCount ?? 0,
                        ItemsCount = order.ItemsCount ?? 0,
                        TotalWeight = order.TotalWeight ?? 0,
                        FinalStatus = order.FinalCollectingStatus ?? "N/A"
                    });
                }
            }

            var packingAnomalies = new List<PackingAnomaly>();
            // Applies the same rules to packing, using the packing average and
            // PackingDurationSeconds.
            if (avgPackingTime > 0)
            {
                double packingThreshold = avgPackingTime * thresholdMultiplier;
                var anomalousPacking = packingCompleted
                    .Where(o => (o.PackingDurationSeconds ?? 0) > packingThreshold);

                foreach (var order in anomalousPacking)
                {
                    packingAnomalies.Add(new PackingAnomaly
                    {
                        OrderId = order.OrderId,
                        PackerName = order.PackingUserId != null && users.ContainsKey(order.PackingUserId.Value)
                            ? users[order.PackingUserId.Value]
                            : $"User {order.PackingUserId}",
                        PackingStartedAt = order.PackingStartedAt,
                        PackingFinishedAt = order.PackingFinishedAt,
                        PackingTime = order.PackingDurationSeconds ?? 0,
                        AverageTime = avgPackingTime,
                        DeviationPercent = ((order.PackingDurationSeconds ?? 0) - avgPackingTime) / avgPackingTime * 100,
                        OrderLinesCount = order.OrderLinesCount ?? 0,
                        ItemsCount = order.ItemsCount ?? 0,
                        TotalWeight = order.TotalWeight ?? 0
                    });
                }
            }

            // TotalOrders and the weights count every selected order, including unfinished ones,
            // while the averages come only from finished ones.
            return new AnomalyDetectionResult
            {
                Statistics = new OrderAnomaliesStatistics
                {
                    TotalOrders = orders.Count,
                    AvgCollectingTime = avgCollectingTime,
                    AvgPackingTime = avgPackingTime,
                    TotalWeight = orders.Sum(o => o.TotalWeight ?? 0),
                    AvgWeightPerOrder = orders.Any() ? orders.Sum(o => o.TotalWeight ?? 0) / orders.Count : 0,
                    ThresholdMultiplier = thresholdMultiplier
                },
                CollectingAnomalies = collectingAnomalies,
                PackingAnomalies = packingAnomalies,
                AllOrders = allOrdersDisplay
            };
        }

        /// <summary>
        /// Overwrites stage timestamps of the order with the given OrderId and returns whether the
        /// change was saved. False means either no such order exists or the save failed. Arguments
        /// left null keep their column unchanged, so this method cannot clear a timestamp.
        /// </summary>
        public async Task<bool> UpdateOrderTimestamps(
            long orderId,
            DateTime? collectingStartedAt = null,
            DateTime? collectingFinishedAt = null,
            DateTime? packingStartedAt = null,
            DateTime? packingFinishedAt = null)
        {
            using var db = _dbContextFactory.CreateDbContext();
            // The lookup matches OrderId rather than the row key Id. The entity is tracked, so the
            // assignments below are detected when saving.
            var order = await db.OrderInfo.FirstOrDefaultAsync(o => o.OrderId == orderId);

            if (order == null)
            {
                return false;
            }

            // Zaktualizuj tylko podane pola
            if (collectingStartedAt.HasValue)
                order.CollectingStartedAt = collectingStartedAt;

            if (collectingFinishedAt.HasValue)
                order.CollectingFinishedAt = collectingFinishedAt;

            if (packingStartedAt.HasValue)
                order.PackingStartedAt = packingStartedAt;

            if (packingFinishedAt.HasValue)
                order.PackingFinishedAt = packingFinishedAt;

            // Any exception from the save is caught and reported as false, so callers get no error
            // detail.
            try
            {
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
