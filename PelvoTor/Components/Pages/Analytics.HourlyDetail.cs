/*
 * Drives the hourly drill-down on the analytics page and declares the state the page works from:
 * injected services, filter values, result lists and sort helpers. When an hour cell with orders
 * is chosen, ShowHourlyDetail records which user, hour and role were picked. It then loads a
 * per-day breakdown, and optionally a per-courier breakdown, for the current date range from the
 * statistics service. Only after that data is in place does it raise the flag that shows the
 * modal. Closing, by method or Escape key, only lowers that flag, so the loaded data stays until
 * the next open replaces it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using PelvoTor.Data;
using PelvoTor.Helpers;
using ClosedXML.Excel;

namespace PelvoTor.Components.Pages;

[Authorize(Policy = "analytics")]
public partial class Analytics : ComponentBase
{
    // ─── Services ──────────────────────────────────────────────────────────────
    [Inject] private ApplicationDbContext DbContext { get; set; } = null!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private OrderStatisticsService StatisticsService { get; set; } = null!;

    // ─── View state ─────────────────────────────────────────────────────────────
    private string wu = "kg";
    private HashSet<string> hidden = new();

    // ─── Data collections ──────────────────────────────────────────────────────
    private List<CollectorPerformance> collectorPerformance = new();
    private List<PackerPerformance> packerPerformance = new();
    private List<DailyTrend> dailyTrends = new();
    private List<WeeklyTrend> weeklyTrends = new();
    private List<MonthlyTrend> monthlyTrends = new();
    private List<CollectorDailyTrend> collectorDailyTrends = new();
    private List<PackerDailyTrend> packerDailyTrends = new();
    private List<UserHourlyAnalysis> collectorHourlyAnalysis = new();
    private List<UserHourlyAnalysis> packerHourlyAnalysis = new();
    private List<UserCourierStats> collectorCourierStats = new();
    private List<UserCourierStats> packerCourierStats = new();

    // ─── Filters ───────────────────────────────────────────────────────────────
    private string trendPeriod = "daily";
    /// <summary>
    /// DateTime.Today has no time part, so the default range runs from midnight 30 days ago to
    /// midnight today.
    /// </summary>
    private DateTime startDate = DateTime.Today.AddDays(-30);
    private DateTime endDate = DateTime.Today;
    private string collectorTimeSeriesMetric = "orders";
    private string packerTimeSeriesMetric = "orders";
    private bool showCollectorOrdersLeft = true;
    private bool showCollectorTimeRight = true;
    private bool showPackerOrdersLeft = true;
    private bool showPackerTimeRight = true;

    // ─── Hourly detail modal state ──────────────────────────────────────────────
    private string hourlyDetailUserName = "";
    private string hourlyDetailType = "";
    private bool hourlyDetailIsCollector = true;
    private List<HourlyDailyDetail> hourlyDetailDays = new();
    private Dictionary<string, int> hourlyDetailCouriers = new();

    // ─── Sortable helpers ──────────────────────────────────────────────────────
    private SortHelper<CollectorPerformance> collectorSortHelper = new();
    private SortHelper<PackerPerformance> packerSortHelper = new();
    private SortHelper<DailyTrend> dailyTrendsSortHelper = new();

    // ─── Hourly detail methods ──────────────────────────────────────────────────
    private async Task ShowHourlyDetail(long userId, UserHourlyStats stats, bool isCollector)
    {
        // A zero-order hour has nothing to break down, so the modal stays closed and any earlier
        // modal state is left untouched.
        if (stats.OrderCount == 0) return;

        hourlyDetailUserName = stats.UserName;
        hourlyDetailUserId = userId;
        hourlyDetailHour = stats.Hour;
        hourlyDetailIsCollector = isCollector;
        // The label string is picked from the role flag, so it always matches
        // hourlyDetailIsCollector.
        hourlyDetailType = isCollector ? "zbierania" : "pakowania";

        // The dates are read at click time, so changing the filters while the modal is open does
        // not refresh its contents.
        hourlyDetailDays = await StatisticsService.GetHourlyDailyBreakdownAsync(
            startDate, endDate, userId, stats.Hour, isCollector);

        if (showCourierStats)
        {
            hourlyDetailCouriers = await StatisticsService.GetHourlyCourierBreakdownAsync(
                startDate, endDate, userId, stats.Hour, isCollector);
        }
        else
        {
            // Resetting to an empty map keeps couriers from a previous opening out of the modal
            // when courier stats are turned off.
            hourlyDetailCouriers = new();
        }

        // The flag is set only after both awaits finish. If a service call throws, the modal does
        // not open with half-loaded data.
        showHourlyDetail = true;
    }

    private void CloseHourlyDetail()
    {
        showHourlyDetail = false;
    }

    private void HandleHourlyDetailKeyDown(KeyboardEventArgs e)
    {
        // Every key other than Escape is ignored.
        if (e.Key == "Escape")
        {
            CloseHourlyDetail();
        }
    }

    // ─── Render mode ────────────────────────────────────────────────────────────
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        /// <summary>
        /// The nested attribute maps to the interactive server render mode.
        /// </summary>
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
