/*
 * Builds order analytics for a date range from the OrderInfo table, loading each user's name from
 * UserMappings. GetAnalyticsDataAsync loads orders whose collecting or packing started in the
 * range and keeps only finished collecting and packing work. It then runs the separate
 * calculations in parallel and gathers their results into one AnalyticsData. When packer workload
 * mode is on, the packer-based results use reconstructed workload orders instead of per-order
 * PackingUserId attribution. GetHourlyDailyBreakdownAsync drills into one user's finished orders
 * at a single hour, one entry per day. Each public method creates and disposes its own context
 * from the factory.
 */
using PelvoTor.Data;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        /// <summary>
        /// Counts finish events per hour of day, separately for collecting and packing. An order
        /// counts when its finish timestamp's calendar date lies between startDate and endDate
        /// inclusive. Only the date part of the timestamp is compared, so whole days are covered
        /// when the bounds carry no time of day.
        /// </summary>
        private HourlyActivityData CalculateHourlyActivity(List<OrderInfo> allOrders, DateTime startDate, DateTime endDate)
        {
            // Group collecting events by hour
            var collectingByHour = allOrders
                .Where(o =>
                    o.CollectingFinishedAt.HasValue &&
                    o.CollectingFinishedAt.Value.Date >= startDate &&
                    o.CollectingFinishedAt.Value.Date <= endDate)
                .GroupBy(o => o.CollectingFinishedAt!.Value.Hour)
                .ToDictionary(g => g.Key, g => g.Count());

            // Group packing events by hour
            var packingByHour = allOrders
                .Where(o =>
                    o.PackingFinishedAt.HasValue &&
                    o.PackingFinishedAt.Value.Date >= startDate &&
                    o.PackingFinishedAt.Value.Date <= endDate)
                .GroupBy(o => o.PackingFinishedAt!.Value.Hour)
                .ToDictionary(g => g.Key, g => g.Count());

            // Labels run from "00:00" to "23:00", so label h lines up with index h of both data
            // arrays.
            var hours = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToArray();
            var collectingData = new int[24];
            var packingData = new int[24];

            for (int h = 0; h < 24; h++)
            {
                // Hours with no events have no dictionary key and become 0, so all 24 slots are
                // filled; for example, collecting finishes at 14:05 and 14:50 give
                // collectingData[14] = 2.
                collectingData[h] = collectingByHour.GetValueOrDefault(h, 0);
                packingData[h] = packingByHour.GetValueOrDefault(h, 0);
            }

            return new HourlyActivityData
            {
                Hours = hours,
                CollectingData = collectingData,
                PackingData = packingData
            };
        }

        /// <summary>
        /// simulatedOrdersMode is only passed on to the two per-user hourly analyses.
        /// </summary>
        public async Task<AnalyticsData> GetAnalyticsDataAsync(DateTime startDate, DateTime endDate, int simulatedOrdersMode = 2)
        {
            using var db = _dbContextFactory.CreateDbContext();

            // The SQL filter below treats range as half-open, From inclusive and To exclusive, and
            // later steps filter again on calendar dates.
            var range = Helpers.DayRange.Of(startDate, endDate);

            // Uwaga: nie filtrujemy już po DurationSeconds != null, żeby
            // id zlecenia starszych niż 12 godzin, które nie zdążyły
            // dostać jeszcze duration z Inspigo, nie wypadły z listy.
            var allOrders = await db.OrderInfo
                .AsNoTracking()
                .Where(o =>
                    (o.CollectingStartedAt != null &&
                     o.CollectingStartedAt >= range.From && o.CollectingStartedAt < range.To) ||
                    (o.PackingStartedAt != null &&
                     o.PackingStartedAt >= range.From && o.PackingStartedAt < range.To))
                .OrderBy(o => o.Id)
                .ToListAsync();

            // Get all user IDs
            var allUserIds = allOrders
                .SelectMany(o => new[] { o.CollectingUserId, o.PackingUserId })
                .Where(id => id.HasValue)
                .Select(id => id!.Value)
                .Distinct()
                .ToList();

            // Get user names from mapping table
            var users = await db.UserMappings
                .AsNoTracking()
                .Where(u => allUserIds.Contains(u.UserId))
                .ToDictionaryAsync(u => u.UserId, u => u.UserName);

            // Separate collecting and packing orders.
            // Warunek na Finished jest kluczowy: zlecenia w trakcie zbierania/pakowania
            // nie mogą trafić do agregacji.
            var collectingOrders = allOrders
                .Where(o => o.CollectingStartedAt != null &&
                           o.CollectingStartedAt.Value.Date >= startDate &&
                           o.CollectingStartedAt.Value.Date <= endDate &&
                           o.CollectingUserId != null &&
                           o.CollectingFinishedAt != null)
                .ToList();

            // Same rules as collecting: started within the dates, has a packer and has finished,
            // so orders still being packed stay out. One order can appear in both lists.
            var packingOrders = allOrders
                .Where(o =>
                    o.PackingStartedAt != null &&
                    o.PackingStartedAt.Value.Date >= startDate &&
                    o.PackingStartedAt.Value.Date <= endDate &&
                    o.PackingUserId != null &&
                    o.PackingFinishedAt != null)
                .ToList();

            // Eventy pakowaczy — przy włączonym trybie workload pochodzą z rekonstrukcji obciążenia.
            // Tryb wyłączony: per-order attribution po PackingUserId.
            var packerEventOrders = packingOrders;
            // In workload mode, packer events come from a reconstruction instead of the loaded
            // orders.
            if (await IsPackerWorkloadEnabledAsync(db))
            {
                // The reconstruction can bring in packer user IDs that did not appear in
                // allOrders, so their names are not yet in users.
                var workloadOrders = await LoadPackerWorkloadOrdersAsync(db, startDate, endDate, false);

                // From here, packer performance, packer daily trends and packer hourly analysis
                // use the workload orders. The hourly packing analysis and the packing performance
                // trend below still use packingOrders.
                packerEventOrders = workloadOrders;

                // User names dla ewentualnych dodatkowych user_id z workload reconstruction
                await MergeUserNamesAsync(db, users, packerEventOrders
                    .Where(o => o.PackingUserId.HasValue)
                    .Select(o => o.PackingUserId!.Value));
            }

            // Each parallel task below writes a different property of this object.
            var result = new AnalyticsData();

            // Every list and the users dictionary are complete before this point, and the tasks
            // only read them. WhenAll waits for all thirteen calculations, and if any of them
            // throws, the await rethrows the failure.
            await Task.WhenAll(new List<Task>
            {
                Task.Run(() => result.CollectorPerformance = CalculateCollectorPerformance(collectingOrders, users)),
                Task.Run(() => result.PackerPerformance = CalculatePackerPerformance(packerEventOrders, users)),
                Task.Run(() => result.DailyTrends = CalculateDailyTrends(collectingOrders)),
                Task.Run(() => result.WeeklyTrends = CalculateWeeklyTrends(collectingOrders)),
                Task.Run(() => result.MonthlyTrends = CalculateMonthlyTrends(collectingOrders)),
                Task.Run(() => result.CollectorDailyTrends = CalculateCollectorDailyTrends(collectingOrders, users)),
                Task.Run(() => result.PackerDailyTrends = CalculatePackerDailyTrends(packerEventOrders, users)),
                Task.Run(() => result.HourlyAnalysis = CalculateHourlyPerformanceAnalysis(collectingOrders)),
                Task.Run(() => result.HourlyPackingAnalysis = CalculateHourlyPackingPerformanceAnalysis(packingOrders)),
                Task.Run(() => result.PerformanceTrend = CalculatePerformanceTrendAnalysis(collectingOrders)),
                Task.Run(() => result.PackingPerformanceTrend = CalculatePackingPerformanceTrendAnalysis(packingOrders)),
                Task.Run(() => result.CollectorHourlyAnalysis = CalculateUserHourlyAnalysis(collectingOrders, users, isCollecting: true, simulatedOrdersMode: simulatedOrdersMode)),
                Task.Run(() => result.PackerHourlyAnalysis = CalculateUserHourlyAnalysis(packerEventOrders, users, isCollecting: false, simulatedOrdersMode: simulatedOrdersMode))
            });

            return result;
        }

        /// <summary>
        /// Returns per-day figures for one user's finished orders whose finish time falls in the
        /// given hour; isCollecting selects the collecting or packing columns.
        /// </summary>
        public async Task<List<HourlyDailyDetail>> GetHourlyDailyBreakdownAsync(DateTime startDate, DateTime endDate, long userId, int hour, bool isCollecting)
        {
            using var db = _dbContextFactory.CreateDbContext();

            var range = Helpers.DayRange.Of(startDate, endDate);
            // Both branches below build on this untracked query.
            var query = db.OrderInfo.AsNoTracking().AsQueryable();

            // Pobierz zakończone zlecenia użytkownika w zakresie dat
            List<OrderInfo> orders;

            if (isCollecting)
            {
                // Unlike GetAnalyticsDataAsync, the range here is applied to finish time, not
                // start time, and it is matched to the one user.
                orders = await query
                    .Where(o => o.CollectingFinishedAt != null &&
                               o.CollectingFinishedAt >= range.From &&
                               o.CollectingFinishedAt < range.To &&
                               o.CollectingUserId == userId)
                    .OrderBy(o => o.CollectingStartedAt)
                    .ThenBy(o => o.Id)
                    .ToListAsync();
            }
            else
            {
                // Packing branch, using the same finish-time range on the packing columns and the
                // packer's ID.
                orders = await query
                    .Where(o => o.PackingFinishedAt != null &&
                               o.PackingFinishedAt >= range.From &&
                               o.PackingFinishedAt < range.To &&
                               o.PackingUserId == userId)
                    .OrderBy(o => o.PackingStartedAt)
                    .ThenBy(o => o.Id)
                    .ToListAsync();
            }

            // Grupuj po dacie i filtruj zlecenia z danej godziny
            var details = orders
                .Where(o => isCollecting
                    ? o.CollectingFinishedAt!.Value.Hour == hour
                    : o.PackingFinishedAt!.Value.Hour == hour)
                .GroupBy(o => isCollecting
                    ? o.CollectingFinishedAt!.Value.Date
                    : o.PackingFinishedAt!.Value.Date)
                .OrderBy(g => g.Key)
                .Select(g => new HourlyDailyDetail
                {
                    Date = g.Key,
                    OrderCount = g.Count(),
                    AvgTime = isCollecting
                        ? g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0)
                        : g.Average(o => o.PackingDurationSeconds ?? 0),
                    TotalItems = g.Sum(o => o.ItemsCount ?? 0),
                    TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
                    TotalWeight = g.Sum(o => o.TotalWeight ?? 0)
                })
                .ToList();

            // Each entry is one calendar date of finishes within the hour, sorted by date. Null
            // durations count as 0 in the average, and null counts count as 0 in the sums.
            // Example: with hour 9, two Monday finishes at 09:10 (60 s) and 09:40 (120 s) give one
            // Monday entry with OrderCount 2 and AvgTime 90.
            return details;
        }
    }
}
