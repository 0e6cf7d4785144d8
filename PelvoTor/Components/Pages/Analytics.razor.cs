/*
 * Backs an analytics page that loads order-collecting and packing statistics for a date range and
 * hands them, sorted and formatted, to the markup. FetchData reads the app settings (weight unit,
 * hidden metrics, courier breakdown, workload mode), then asks StatisticsService for the
 * performance and trend data and sets shouldRenderCharts. OnAfterRenderAsync clears that flag and
 * draws the charts after the next render. Three sort helpers hold the chosen column, and the
 * GetSorted methods turn it into a key for ApplySort. The period helpers turn stored trend data
 * into Polish labels.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelvoTor.Components.Pages
{
    public partial class Analytics : ComponentBase
    {
		/// <summary>
		/// A metric is shown unless its key is in hidden, so an empty set shows every metric; the
		/// default string comparer makes the match exact and case-sensitive.
		/// </summary>
		private bool Visible(string key) => !hidden.Contains(key);

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (shouldRenderCharts)
            {
                // The flag is cleared before awaiting, so a render that happens while
                // RenderChartsAsync runs does not start a second draw.
                shouldRenderCharts = false;
                await RenderChartsAsync();
            }
        }

        private async Task FetchData()
        {
            // FirstOrDefaultAsync gives null when no settings row exists, and each line below then
            // falls back: courier stats off, "kg", workload mode off, nothing hidden.
            var settings = await DbContext.AppSettings.AsNoTracking().FirstOrDefaultAsync();
            showCourierStats = settings?.ShowCourierStats ?? false;
			wu = settings?.WeightUnit ?? "kg";
            pointsMode = settings?.PackerWorkloadEnabled ?? false;
			hidden =  new HashSet<string>(settings?.HiddenMetricKeys ?? new List<string>());

			// Without settings the simulated-orders mode passed on is 2.
			var analyticsData = await StatisticsService.GetAnalyticsDataAsync(startDate, endDate, settings?.SimulatedOrdersMode ?? 2);
            // Every result list is replaced from the new data, so sorting and visibility checks on
            // the next render see only the current date range.
            collectorPerformance = analyticsData.CollectorPerformance;
            packerPerformance = analyticsData.PackerPerformance;
            dailyTrends = analyticsData.DailyTrends;
            weeklyTrends = analyticsData.WeeklyTrends;
            monthlyTrends = analyticsData.MonthlyTrends;
            collectorDailyTrends = analyticsData.CollectorDailyTrends;
            packerDailyTrends = analyticsData.PackerDailyTrends;
            hourlyAnalysis = analyticsData.HourlyAnalysis;
            hourlyPackingAnalysis = analyticsData.HourlyPackingAnalysis;
            performanceTrend = analyticsData.PerformanceTrend;
            packingPerformanceTrend = analyticsData.PackingPerformanceTrend;
            collectorHourlyAnalysis = analyticsData.CollectorHourlyAnalysis;
            packerHourlyAnalysis = analyticsData.PackerHourlyAnalysis;

            // The two breakdown queries run only when courier stats are enabled; otherwise these
            // fields are left as they were.
            if (showCourierStats)
            {
                collectorCourierStats = await StatisticsService.GetCollectorCourierBreakdownAsync(startDate, endDate);
                packerCourierStats = await StatisticsService.GetPackerCourierBreakdownAsync(startDate, endDate);
            }

            // FetchData does not render itself; the render that follows it sees this flag and
            // draws the charts.
            shouldRenderCharts = true;
        }			
			
        private async Task ShowTrendPeriod(string period)
        {
            // Only the period changes here; the charts are redrawn after StateHasChanged triggers
            // a render and OnAfterRenderAsync sees the flag.
            trendPeriod = period;
            shouldRenderCharts = true;
            StateHasChanged();
        }

        /// <summary>
        /// The rows are not reordered here; GetSortedCollectors reads the helper's SortColumn when
        /// the table is built.
        /// </summary>
        private void SortCollectors(string columnName)
        {
            collectorSortHelper.Sort(columnName);
        }

        private void SortPackers(string columnName)
        {
            packerSortHelper.Sort(columnName);
        }

        private void SortDailyTrends(string columnName)
        {
            dailyTrendsSortHelper.Sort(columnName);
        }

        private List<CollectorPerformance> GetSortedCollectors()
        {
            // With no column chosen, the original list instance is returned unsorted.
            if (string.IsNullOrEmpty(collectorSortHelper.SortColumn))
            {
                return collectorPerformance;
            }

            // The column name picks the key, e.g. "TotalWeight" sorts by c.TotalWeight into a new
            // list; an unknown name returns the unsorted list.
            return collectorSortHelper.SortColumn switch
            {
                "CollectorName" => collectorSortHelper.ApplySort(collectorPerformance, c => c.CollectorName).ToList(),
                "OrderCount" => collectorSortHelper.ApplySort(collectorPerformance, c => c.OrderCount).ToList(),
                "TotalOrderLines" => collectorSortHelper.ApplySort(collectorPerformance, c => c.TotalOrderLines).ToList(),
                "TotalItems" => collectorSortHelper.ApplySort(collectorPerformance, c => c.TotalItems).ToList(),
                "TotalWeight" => collectorSortHelper.ApplySort(collectorPerformance, c => c.TotalWeight).ToList(),
                "AvgWeightPerOrder" => collectorSortHelper.ApplySort(collectorPerformance, c => c.AvgWeightPerOrder).ToList(),
                "TotalCollectingTime" => collectorSortHelper.ApplySort(collectorPerformance, c => c.TotalCollectingTime).ToList(),
                "AvgCollectingTimePerOrder" => collectorSortHelper.ApplySort(collectorPerformance, c => c.AvgCollectingTimePerOrder).ToList(),
                "AvgCollectingTimePerLine" => collectorSortHelper.ApplySort(collectorPerformance, c => c.AvgCollectingTimePerLine).ToList(),
                "AvgCollectingTimePerItem" => collectorSortHelper.ApplySort(collectorPerformance, c => c.AvgCollectingTimePerItem).ToList(),
                _ => collectorPerformance
            };
        }

        /// <summary>
        /// Same pattern as collectors, with packing-time columns in place of collecting-time ones.
        /// </summary>
        private List<PackerPerformance> GetSortedPackers()
        {
            if (string.IsNullOrEmpty(packerSortHelper.SortColumn))
            {
                return packerPerformance;
            }

            return packerSortHelper.SortColumn switch
            {
                "PackerName" => packerSortHelper.ApplySort(packerPerformance, p => p.PackerName).ToList(),
                "OrderCount" => packerSortHelper.ApplySort(packerPerformance, p => p.OrderCount).ToList(),
                "TotalOrderLines" => packerSortHelper.ApplySort(packerPerformance, p => p.TotalOrderLines).ToList(),
                "TotalItems" => packerSortHelper.ApplySort(packerPerformance, p => p.TotalItems).ToList(),
                "TotalWeight" => packerSortHelper.ApplySort(packerPerformance, p => p.TotalWeight).ToList(),
                "AvgWeightPerOrder" => packerSortHelper.ApplySort(packerPerformance, p => p.AvgWeightPerOrder).ToList(),
                "TotalPackingTime" => packerSortHelper.ApplySort(packerPerformance, p => p.TotalPackingTime).ToList(),
                "AvgPackingTimePerOrder" => packerSortHelper.ApplySort(packerPerformance, p => p.AvgPackingTimePerOrder).ToList(),
                "AvgPackingTimePerLine" => packerSortHelper.ApplySort(packerPerformance, p => p.AvgPackingTimePerLine).ToList(),
                "AvgPackingTimePerItem" => packerSortHelper.ApplySort(packerPerformance, p => p.AvgPackingTimePerItem).ToList(),
                _ => packerPerformance
            };
        }

        /// <summary>
        /// Daily trends can be sorted only by date, order count and the two average times; other
        /// names leave the list unsorted.
        /// </summary>
        private List<DailyTrend> GetSortedDailyTrends()
        {
            if (string.IsNullOrEmpty(dailyTrendsSortHelper.SortColumn))
            {
                return dailyTrends;
            }

            return dailyTrendsSortHelper.SortColumn switch
            {
                "Date" => dailyTrendsSortHelper.ApplySort(dailyTrends, d => d.Date).ToList(),
                "OrderCount" => dailyTrendsSortHelper.ApplySort(dailyTrends, d => d.OrderCount).ToList(),
                "AvgCollectingTime" => dailyTrendsSortHelper.ApplySort(dailyTrends, d => d.AvgCollectingTime).ToList(),
                "AvgPackingTime" => dailyTrendsSortHelper.ApplySort(dailyTrends, d => d.AvgPackingTime).ToList(),
                _ => dailyTrends
            };
        }

        private string GetPeriodLabel()
        {
            // Any value other than weekly or monthly, including null, gives the daily label.
            return trendPeriod switch
            {
                "daily" => "Dziennie",
                "weekly" => "Tygodniowo",
                "monthly" => "Miesięcznie",
                _ => "Dziennie"
            };
        }

        private string GetTrendClass(double improvementPercent)
        {
            // Any positive value gives trend-up, values above -5 up to 0 are neutral, and -5 or
            // lower is trend-down; e.g. 3.2 is up, 0 is neutral, -5 is down.
            if (improvementPercent > 5)
                return "trend-up"; // Acceleration (faster)
            else if (improvementPercent > 0)
                return "trend-up";
            else if (improvementPercent > -5)
                return "trend-neutral";
            else
                return "trend-down"; // Deceleration (slower)
        }

        private string GetFirstHalfPeriod()
        {
            // Returns an empty label while no trend data is loaded.
            if (performanceTrend == null)
                return "";

            // These locals hide the page's startDate and endDate fields only within this method.
            var startDate = performanceTrend.FirstPeriodStartDate;
            var endDate = performanceTrend.FirstPeriodEndDate;

            // Produces text such as "03.05 08:00 - 03.05 12:30 (14 zam.)", day and month first
            // with a 24-hour time.
            return $"{startDate:dd.MM HH:mm} - {endDate:dd.MM HH:mm} ({performanceTrend.FirstPeriodOrderCount} zam.)";
        }

        /// <summary>
        /// Same format as the first half, for the second window of the collecting trend.
        /// </summary>
        private string GetSecondHalfPeriod()
        {
            if (performanceTrend == null)
                return "";

            var startDate = performanceTrend.SecondPeriodStartDate;
            var endDate = performanceTrend.SecondPeriodEndDate;

            return $"{startDate:dd.MM HH:mm} - {endDate:dd.MM HH:mm} ({performanceTrend.SecondPeriodOrderCount} zam.)";
        }

        /// <summary>
        /// Mirrors GetFirstHalfPeriod for packingPerformanceTrend, returning an empty label when it
        /// is null.
        /// </summary>
        private string GetPackingFirstHalfPeriod()
        {
            if (packingPerformanceTrend == null)
                return "";

            var startDate = packingPerformanceTrend.FirstPeriodStartDate;
            var endDate = packingPerformanceTrend.FirstPeriodEndDate;

            return $"{startDate:dd.MM HH:mm} - {endDate:dd.MM HH:mm} ({packingPerformanceTrend.FirstPeriodOrderCount} zam.)";
        }

        /// <summary>
        /// Second window of the packing trend, in the same format.
        /// </summary>
        private string GetPackingSecondHalfPeriod()
        {
            if (packingPerformanceTrend == null)
                return "";

            var startDate = packingPerformanceTrend.SecondPeriodStartDate;
            var endDate = packingPerformanceTrend.SecondPeriodEndDate;

            return $"{startDate:dd.MM HH:mm} - {endDate:dd.MM HH:mm} ({packingPerformanceTrend.SecondPeriodOrderCount} zam.)";
        }

        /// <summary>
        /// Redraws just the collector comparison chart directly, without going through the
        /// shouldRenderCharts flag that redraws all charts.
        /// </summary>
        private async Task UpdateCollectorChart()
        {
            await RenderCollectorComparisonChart();
        }

        /// <summary>
        /// The packer counterpart, redrawing only the packer comparison chart.
        /// </summary>
        private async Task UpdatePackerChart()
        {
            await RenderPackerComparisonChart();
        }
    }
}
