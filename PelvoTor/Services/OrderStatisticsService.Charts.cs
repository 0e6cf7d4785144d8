/*
 * Builds chart series of order counts from the OrderInfo timestamps. Each method opens its own
 * database context, turns the requested dates into a range with DayRange.Of, and keeps rows whose
 * timestamp falls from r.From up to but excluding r.To. It then groups and counts those rows in
 * the database by day or by hour and shapes the result into parallel arrays. The daily charts
 * return only days that have rows, while the hourly chart fills a fixed 24-slot array so that
 * empty hours read zero.
 */
using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        // ==================== PACKING TIME ====================

        public async Task<ChartData> GetPackingTimeChartDataAsync(DateTime startDate, DateTime endDate)
        {
            // A fresh context per call is disposed when the method returns, so calls share no
            // tracked state.
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            // This chart counts orders by the date their collecting finished, and rows with a null
            // timestamp are skipped. Days without orders produce no entry, so orders on the 1st
            // and 3rd give two labels with no gap for the 2nd.
            var groupedData = await context.OrderInfo
                .Where(o => o.CollectingFinishedAt != null
                         && o.CollectingFinishedAt >= r.From
                         && o.CollectingFinishedAt < r.To)
                .GroupBy(o => o.CollectingFinishedAt!.Value.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .OrderBy(x => x.Date)
                .ToListAsync();

            // Labels and Data come from the same ordered list, so index i of each refers to the
            // same day.
            return new ChartData
            {
                Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
                Data = groupedData.Select(o => o.Count).ToArray()
            };
        }

        public async Task<HourlyActivityData> GetHourlyActivityDataAsync(DateTime startDate, DateTime endDate)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            // Data kompletace po hodinách
            var collectingData = await context.OrderInfo
                .Where(o => o.CollectingFinishedAt != null
                         && o.CollectingFinishedAt >= r.From
                         && o.CollectingFinishedAt < r.To)
                .GroupBy(o => o.CollectingFinishedAt!.Value.Hour)
                .Select(g => new { Hour = g.Key, Count = g.Count() })
                .OrderBy(x => x.Hour)
                .ToListAsync();

            // Data balení po hodinách
            var packingData = await context.OrderInfo
                .Where(o => o.PackingFinishedAt != null
                         && o.PackingFinishedAt >= r.From
                         && o.PackingFinishedAt < r.To)
                .GroupBy(o => o.PackingFinishedAt!.Value.Hour)
                .Select(g => new { Hour = g.Key, Count = g.Count() })
                .OrderBy(x => x.Hour)
                .ToListAsync();

            // Vytvoření kompletních 24h dat
            var hours = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToArray();
            // DateTime.Hour ranges from 0 to 23, so it indexes these arrays directly. For example,
            // 5 collections finished at 14:xx set collecting[14] to 5 under the label "14:00".
            var collecting = new int[24];
            var packing = new int[24];

            foreach (var item in collectingData)
            {
                // Grouping yields each hour at most once, so plain assignment is enough and
                // nothing needs adding up.
                collecting[item.Hour] = item.Count;
            }

            foreach (var item in packingData)
            {
                packing[item.Hour] = item.Count;
            }

            return new HourlyActivityData
            {
                Hours = hours,
                CollectingData = collecting,
                PackingData = packing
            };
        }

        public async Task<ChartData> GetPackingSpeedChartDataAsync(DateTime startDate, DateTime endDate)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            // This matches the packing time query but counts orders by the date their packing
            // finished.
            var groupedData = await context.OrderInfo
                .Where(o => o.PackingFinishedAt != null
                         && o.PackingFinishedAt >= r.From
                         && o.PackingFinishedAt < r.To)
                .GroupBy(o => o.PackingFinishedAt!.Value.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .OrderBy(x => x.Date)
                .ToListAsync();

            return new ChartData
            {
                Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
                Data = groupedData.Select(o => o.Count).ToArray()
            };
        }
    }
}
