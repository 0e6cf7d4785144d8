/*
 * Renders the authorized home dashboard, which shows order collecting and packing statistics for a
 * chosen date range as KPI cards, three charts and two sortable, paged tables. On initialization
 * it reads the first AppSettings row to get the points/weight mode, the unit label and the hidden
 * widget keys, then loads everything through one OrderStatisticsService call. FetchDataInternal
 * stores the lists, KPI summary and chart payloads, and sets shouldRenderCharts.
 * OnAfterRenderAsync then hands the chart payloads to JavaScript once the canvas elements exist.
 * Sorting and paging happen in memory on every render, and the Excel exports send the full
 * unsorted lists to ExcelExportService.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using PelvoTor.Data;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using PelvoTor.Helpers;
using PelvoTor.Components.Shared;

namespace PelvoTor.Components.Pages;

[Authorize(Policy = "home")]
[Route("/")]
[InteractiveServerRenderMode]
public class Home : ComponentBase
{
    /// <summary>
    /// Factory rather than a scoped context, so each load opens and disposes its own short-lived
    /// context instead of holding one for the life of the interactive circuit.
    /// </summary>
    [Inject] private IDbContextFactory<ApplicationDbContext> DbContextFactory { get; set; } = default!;
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ExcelExportService ExcelService { get; set; } = default!;
    [Inject] private OrderStatisticsService StatisticsService { get; set; } = default!;

    // --- Filter state ---
    private DateTime startDate = DateTime.Today.AddDays(-1);
    /// <summary>
    /// Both dates are bound to the date inputs through RenderDateInput, so the fetch button always
    /// queries with whatever the user last picked. The defaults cover yesterday through today.
    /// </summary>
    private DateTime endDate = DateTime.Today;

    // --- Display mode ---
    private bool pointsMode;
    /// <summary>
    /// Unit label appended to weight values and column titles. It comes from
    /// AppSettings.WeightUnit, falls back to "kg" when the setting or the whole row is null, and is
    /// shown as stored.
    /// </summary>
    private string wu = "kg";

    // --- Widget visibility ---
    private HashSet<string> hidden = new();
    /// <summary>
    /// Keys come from AppSettings.HiddenMetricKeys. A widget is shown unless its exact key is in
    /// the set, so an empty set shows everything.
    /// </summary>
    private bool Visible(string key) => !hidden.Contains(key);

    // --- KPI ---
    private KpiSummary? kpiSummary;

    // --- Pagination state ---
    private int collectingPage = 1;
    /// <summary>
    /// Pages are 1-based. GetPagedItems skips (page - 1) * pageSize rows, so page 1 starts at row
    /// 0.
    /// </summary>
    private int collectingPageSize = 50;
    private int packingPage = 1;
    private int packingPageSize = 50;

    // --- Sort helpers ---
    private SortHelper<CollectingStatistics> collectingSortHelper = new();
    /// <summary>
    /// The helpers keep the current sort column and direction between renders, and a new data fetch
    /// does not reset them.
    /// </summary>
    private SortHelper<PackingStatistics> packingSortHelper = new();

    // --- Data ---
    private List<CollectingStatistics> collectingStats = new();
    private List<PackingStatistics> packingStats = new();
    private bool shouldRenderCharts;
    /// <summary>
    /// Set on the first OnAfterRenderAsync call and never cleared. Together with shouldRenderCharts
    /// it keeps JavaScript chart calls from running before the component has rendered at least
    /// once.
    /// </summary>
    private bool firstRenderComplete;
    private string activeTab = "collecting"; // "collecting" or "packing"
    
    // Stored chart data for rendering after StateHasChanged
    private ChartData? _collectingChartData;
    private ChartData? _packingChartData;
    /// <summary>
    /// Chart payloads are held here between the fetch and the next after-render pass, because JS
    /// interop can only draw into canvases that are already in the DOM.
    /// </summary>
    private HourlyActivityData? _hourlyActivity;

    /// <summary>
    /// Sequence numbers are hard-coded constants that stay the same between renders, so the diff
    /// can match conditional blocks such as the KPI row or the tables. New elements need fresh
    /// numbers, not renumbered old ones. The helper methods open their own regions and start again
    /// at 0.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
        builder.AddMarkupContent(2, "<h3>Statystyki Zbierania i Pakowania Zamówień</h3>");

        // --- Filters ---
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "filter-section");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "row g-3 align-items-end");
        RenderDateInput(builder, 7, "startDate", "Data początkowa", startDate, value => startDate = value);
        RenderDateInput(builder, 8, "endDate", "Data końcowa", endDate, value => endDate = value);
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "col-md-4 col-12");
        builder.OpenElement(11, "button");
        // EventCallback re-renders this component after FetchData completes, so new KPI and table
        // content appears without extra work.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchData));
        builder.AddAttribute(13, "class", "btn btn-primary w-100");
        builder.AddMarkupContent(14, "<i class=\"bi bi-search me-2\"></i>Pobierz dane");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // --- KPI cards ---
        if (kpiSummary != null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "row g-3 my-4");
            // Each card is skipped entirely when its key is hidden, so the row can hold anywhere
            // from zero to six cards.
            RenderKpiCard(builder, 17, "home.kpi.collectedOrders", "📦",
                kpiSummary.TotalCollectedOrders.ToString(), "Zebrane zamówienia");
            RenderKpiCard(builder, 18, "home.kpi.avgCollectingTime", "⏱\uFE0F",
                kpiSummary.AvgCollectingTime.ToString("F1") + "s", "Śr. czas zbierania");
            RenderKpiCard(builder, 19, "home.kpi.packedOrders", "📮",
                kpiSummary.TotalPackedOrders.ToString(), "Spakowane zamówienia");
            RenderKpiCard(builder, 20, "home.kpi.avgPackingTime", "⏱\uFE0F",
                kpiSummary.AvgPackingTime.ToString("F1") + "s", "Śr. czas pakowania");
            // In points mode the same TotalWeight value is shown, but with a different icon and
            // label. Only the wording changes, not the number.
            RenderKpiCard(builder, 21, "home.kpi.totalWeight", pointsMode ? "🏅" : "⚖\uFE0F",
                kpiSummary.TotalWeight.ToString("F2") + " " + wu,
                pointsMode ? "Łączna ilość punktów" : "Łączna waga");
            RenderKpiCard(builder, 22, "home.kpi.avgWeightPerOrder", "📏",
                kpiSummary.AvgWeightPerCollectedOrder.ToString("F2") + " " + wu,
                pointsMode ? "Śr. ilość pkt / zamówienie" : "Śr. waga / zamówienie");
            builder.CloseElement();
        }

        // --- Charts ---
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row g-4 mb-4");
        // The collecting chart column is left out when collecting is hidden, and the packing
        // column below widens from half to full width to fill the row.
        if (Visible("home.collecting"))
        {
            // The canvas ids collectingChart, packingChart and hourlyActivityChart must match the
            // ids passed to JavaScript in RenderCharts, or the charts have nowhere to draw.
            builder.AddMarkupContent(25, "<div class=\"col-lg-6 col-12\"><div class=\"chart-container\"><div class=\"chart-title\">Liczba zebranych zamówień</div>"
                + "<canvas id=\"collectingChart\" style=\"max-height: 350px;\"></canvas></div></div>");
        }
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", Visible("home.collecting") ? "col-lg-6 col-12" : "col-12");
        builder.AddMarkupContent(28, "<div class=\"chart-container\"><div class=\"chart-title\">Liczba spakowanych zamówień</div>"
            + "<canvas id=\"packingChart\" style=\"max-height: 350px;\"></canvas></div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "<div class=\"row g-4 mb-4\"><div class=\"col-12\"><div class=\"chart-container\"><div class=\"chart-title\">Aktywność godzinowa (Zbieranie vs Pakowanie)</div>"
            + "<canvas id=\"hourlyActivityChart\" style=\"max-height: 400px;\"></canvas></div></div></div>");

        // --- Tabs ---
        if (collectingStats.Any() || packingStats.Any())
        {
            builder.AddMarkupContent(30, "<h4>Szczegółowe Statystyki</h4>");
            builder.OpenElement(31, "ul");
            builder.AddAttribute(32, "class", "nav nav-tabs mb-4");
            if (Visible("home.collecting"))
                RenderTab(builder, 33, "collecting", "📦 Zbieranie", collectingStats.Count);
            RenderTab(builder, 34, "packing", "📦 Pakowanie", packingStats.Count);
            builder.CloseElement();
        }

        // --- Collecting table ---
        if (activeTab == "collecting" && collectingStats.Any() && Visible("home.collecting"))
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "mb-4");
            RenderSectionHeader(builder, 37, "📦 Statystyki Zbierania", ExportCollectingToExcel);
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "table-responsive");
            builder.OpenElement(40, "table");
            builder.AddAttribute(41, "class", "table table-striped");
            builder.OpenElement(42, "thead");
            builder.OpenElement(43, "tr");
            // Each column name string must match a case in GetSortedCollectingStats. A name with
            // no matching case leaves the rows in service order.
            RenderSortHeader(builder, 44, collectingSortHelper.GetSortClass, "InitialStatus", "Status wejściowy", SortCollecting);
            RenderSortHeader(builder, 45, collectingSortHelper.GetSortClass, "CollectorName", "Zbieracz", SortCollecting);
            RenderSortHeader(builder, 46, collectingSortHelper.GetSortClass, "OrderCount", "Ilość zamówień", SortCollecting);
            RenderSortHeader(builder, 47, collectingSortHelper.GetSortClass, "TotalOrderLines", "Ilość pozycji", SortCollecting);
            RenderSortHeader(builder, 48, collectingSortHelper.GetSortClass, "TotalItems", "Ilość produktów", SortCollecting);
            RenderSortHeader(builder, 49, collectingSortHelper.GetSortClass, "TotalWeight", "Waga łącznie (" + wu + ")", SortCollecting);
            RenderSortHeader(builder, 50, collectingSortHelper.GetSortClass, "AvgWeightPerOrder", "Śr. waga / zamówienie (" + wu + ")", SortCollecting);
            RenderSortHeader(builder, 51, collectingSortHelper.GetSortClass, "AvgCollectingTimePerOrder", "Śr. czas/zamówienie (s)", SortCollecting);
            RenderSortHeader(builder, 52, collectingSortHelper.GetSortClass, "AvgCollectingTimePerLine", "Śr. czas/pozycję (s)", SortCollecting);
            RenderSortHeader(builder, 53, collectingSortHelper.GetSortClass, "AvgCollectingTimePerItem", "Śr. czas/produkt (s)", SortCollecting);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(54, "tbody");
            // Rows are sorted first and then sliced, so paging walks through the sorted order.
            // Both steps run again on every render.
            foreach (var d in GetPagedItems(GetSortedCollectingStats(), collectingPage, collectingPageSize))
            {
                // The first value goes into a bold cell. The rest are passed as objects in column
                // order and must line up with the headers above.
                RenderStatsRow(builder, 55, d.InitialStatus,
                    d.CollectorName,
                    d.OrderCount,
                    d.TotalOrderLines,
                    d.TotalItems,
                    d.TotalWeight.ToString("F2"),
                    d.AvgWeightPerOrder.ToString("F2"),
                    d.AvgCollectingTimePerOrder.ToString("F2"),
                    d.AvgCollectingTimePerLine.ToString("F2"),
                    d.AvgCollectingTimePerItem.ToString("F2"));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // TotalItems is the unsliced list count, so the pager can work out how many pages
            // there are.
            builder.OpenComponent<Pagination<CollectingStatistics>>(56);
            builder.AddComponentParameter(57, "CurrentPage", collectingPage);
            builder.AddComponentParameter(58, "PageSize", collectingPageSize);
            builder.AddComponentParameter(59, "TotalItems", collectingStats.Count);
            builder.AddComponentParameter(60, "OnPageChange",
                EventCallback.Factory.Create<int>(this, page => collectingPage = page));
            // The page is reset to 1 on a size change. For example, 300 rows on page 5 of 50
            // switched to a size of 200 would otherwise skip 800 rows and show nothing.
            builder.AddComponentParameter(61, "OnPageSizeChange",
                EventCallback.Factory.Create<int>(this, size =>
                {
                    collectingPageSize = size;
                    collectingPage = 1;
                }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // --- Packing table ---
        if (activeTab == "packing" && packingStats.Any())
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "mb-4");
            RenderSectionHeader(builder, 64, "📦 Statystyki Pakowania", ExportPackingToExcel);
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "table-responsive");
            builder.OpenElement(67, "table");
            builder.AddAttribute(68, "class", "table table-striped");
            builder.OpenElement(69, "thead");
            builder.OpenElement(70, "tr");
            RenderSortHeader(builder, 71, packingSortHelper.GetSortClass, "InitialStatus", "Status wejściowy", SortPacking);
            RenderSortHeader(builder, 72, packingSortHelper.GetSortClass, "PackerName", "Pakowacz", SortPacking);
            RenderSortHeader(builder, 73, packingSortHelper.GetSortClass, "OrderCount", "Ilość zamówień", SortPacking);
            RenderSortHeader(builder, 74, packingSortHelper.GetSortClass, "TotalOrderLines", "Ilość pozycji", SortPacking);
            RenderSortHeader(builder, 75, packingSortHelper.GetSortClass, "TotalItems", "Ilość produktów", SortPacking);
            // Points mode only swaps the header wording. The values and the unit label come from
            // the same fields.
            RenderSortHeader(builder, 76, packingSortHelper.GetSortClass, "TotalWeight",
                (pointsMode ? "Punkty łącznie" : "Waga łącznie") + " (" + wu + ")", SortPacking);
            RenderSortHeader(builder, 77, packingSortHelper.GetSortClass, "AvgWeightPerOrder",
                (pointsMode ? "Śr. pkt / zam." : "Śr. waga / zamówienie") + " (" + wu + ")", SortPacking);
            RenderSortHeader(builder, 78, packingSortHelper.GetSortClass, "AvgPackingTimePerOrder", "Śr. czas pakowania/zam. (s)", SortPacking);
            RenderSortHeader(builder, 79, packingSortHelper.GetSortClass, "AvgPackingTimePerLine", "Śr. czas pakowania/poz. (s)", SortPacking);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(80, "tbody");
            foreach (var p in GetPagedItems(GetSortedPackingStats(), packingPage, packingPageSize))
            {
                // Nine cells follow the bold status cell here, matching the nine headers. The
                // collecting row has one more time column.
                RenderStatsRow(builder, 81, p.InitialStatus,
                    p.PackerName,
                    p.OrderCount,
                    p.TotalOrderLines,
                    p.TotalItems,
                    p.TotalWeight.ToString("F2"),
                    p.AvgWeightPerOrder.ToString("F2"),
                    p.AvgPackingTimePerOrder.ToString("F2"),
                    p.AvgPackingTimePerLine.ToString("F2"));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<Pagination<PackingStatistics>>(82);
            builder.AddComponentParameter(83, "CurrentPage", packingPage);
            builder.AddComponentParameter(84, "PageSize", packingPageSize);
            builder.AddComponentParameter(85, "TotalItems", packingStats.Count);
            builder.AddComponentParameter(86, "OnPageChange",
                EventCallback.Factory.Create<int>(this, page => packingPage = page));
            builder.AddComponentParameter(87, "OnPageSizeChange",
                EventCallback.Factory.Create<int>(this, size =>
                {
                    packingPageSize = size;
                    packingPage = 1;
                }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // kpiSummary is only non-null after a fetch, so this notice appears only when a loaded
        // period returned no detailed rows.
        if (collectingStats.Count == 0 && packingStats.Count == 0 && kpiSummary != null)
        {
            builder.AddMarkupContent(88, "<div class=\"alert alert-info\" role=\"alert\"><i class=\"bi bi-info-circle me-2\"></i>"
                + "Brak szczegółowych statystyk dla wybranego okresu.</div>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The region isolates the inner sequence numbers, which lets both date inputs reuse 0 to 11
    /// under the caller's numbers 7 and 8.
    /// </summary>
    private void RenderDateInput(RenderTreeBuilder builder, int sequence, string id, string label, DateTime value, Action<DateTime> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4 col-12");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "for", id);
        builder.AddAttribute(4, "class", "form-label");
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.OpenElement(6, "input");
        builder.AddAttribute(7, "type", "date");
        builder.AddAttribute(8, "id", id);
        builder.AddAttribute(9, "class", "form-control");
        // The value is written as yyyy-MM-dd in the invariant culture, the format an HTML date
        // input expects, whatever the server culture is.
        builder.AddAttribute(10, "value", BindConverter.FormatValue(value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the changed text back with the same format and culture and passes the
        // parsed date to setter, which assigns startDate or endDate through the lambdas in
        // BuildRenderTree.
        builder.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that the onchange handler updates value, so the diff does not
        // overwrite what the browser already holds.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// key is checked against the hidden set before any markup is emitted, so a hidden card leaves
    /// no empty column behind.
    /// </summary>
    private void RenderKpiCard(RenderTreeBuilder builder, int sequence, string key, string icon, string value, string label)
    {
        if (!Visible(key))
            return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kpi-card");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "kpi-icon");
        builder.AddContent(6, icon);
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "kpi-content");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "kpi-value");
        builder.AddContent(11, value);
        builder.CloseElement();
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "kpi-label");
        builder.AddContent(14, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTab(RenderTreeBuilder builder, int sequence, string tab, string title, int count)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        // Adds "active" only to the tab whose key equals activeTab. The other tab keeps a trailing
        // space in its class string.
        builder.AddAttribute(3, "class", "nav-link " + (activeTab == tab ? "active" : ""));
        // The lambda captures tab, so each button switches to its own key. The re-render after the
        // callback then swaps which table is shown.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        builder.AddContent(5, $"{title} ({count})");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// export is wrapped in an EventCallback, so the component re-renders after the download task
    /// completes.
    /// </summary>
    private void RenderSectionHeader(RenderTreeBuilder builder, int sequence, string title, Func<Task> export)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.OpenElement(2, "h5");
        builder.AddContent(3, title);
        builder.CloseElement();
        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, export));
        builder.AddAttribute(6, "class", "btn btn-success");
        builder.AddMarkupContent(7, "<i class=\"bi bi-file-earmark-excel me-2\"></i>Eksportuj do Excel");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// sortClass is the helper's GetSortClass, called with the column name to pick the header's CSS
    /// class. sort is SortCollecting or SortPacking, which also resets the page.
    /// </summary>
    private void RenderSortHeader(RenderTreeBuilder builder, int sequence, Func<string, string> sortClass, string column, string title, Action<string> sort)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "th");
        builder.AddAttribute(1, "class", sortClass(column));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => sort(column)));
        builder.AddContent(3, title);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static because it only writes to the builder. Each cell goes through AddContent, which turns
    /// numbers and strings into text, so the callers format doubles with F2 and leave counts as
    /// they are.
    /// </summary>
    private static void RenderStatsRow(RenderTreeBuilder builder, int sequence, string initialStatus, params object[] cells)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, initialStatus);
        builder.CloseElement();
        builder.CloseElement();
        // Every cell reuses sequence numbers 4 and 5 inside the row's region. The diff handles
        // repeated numbers from a loop.
        foreach (var cell in cells)
        {
            builder.OpenElement(4, "td");
            builder.AddContent(5, cell);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Settings are read once per component instance, so changes to AppSettings only show up after
    /// the page is loaded again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        using var db = await DbContextFactory.CreateDbContextAsync();
        // Only the first row is used. When the table is empty, s is null and every setting below
        // falls back to its default.
        var s = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync();
        pointsMode = s?.PackerWorkloadEnabled ?? false;
        wu = s?.WeightUnit ?? "kg";
        hidden = (s?.HiddenMetricKeys ?? new()).ToHashSet();
        // Without this switch the page would open on a tab that cannot render when collecting is
        // hidden.
        if (!Visible("home.collecting")) activeTab = "packing";
        // No StateHasChanged is needed here, because the framework renders after
        // OnInitializedAsync finishes.
        await FetchDataInternal();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            firstRenderComplete = true;
            
        // The flag is cleared before the await, so a render triggered while the JavaScript calls
        // are running does not draw the charts again with the same data.
        if (shouldRenderCharts && firstRenderComplete)
        {
            shouldRenderCharts = false;
            await RenderCharts();
        }
    }

    /// <summary>
    /// Button handler. It reloads with the current dates and then asks for a render through
    /// InvokeAsync, so the render is scheduled on the component's dispatcher.
    /// </summary>
    private async Task FetchData()
    {
        await FetchDataInternal();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Replaces every piece of displayed data together, so the tables, KPIs and charts always come
    /// from the same fetch. Sort state is kept.
    /// </summary>
    private async Task FetchDataInternal()
    {
        // Fetch all data in one service call
        var data = await StatisticsService.GetHomeDataAsync(startDate, endDate);
        
        collectingStats = data.CollectingStats;
        packingStats = data.PackingStats;
        kpiSummary = data.KpiSummary;
        
        // Store chart data for rendering after render
        _collectingChartData = data.CollectingChartData;
        _packingChartData = data.PackingChartData;
        _hourlyActivity = data.HourlyActivity;
        
        // Reset pagination
        collectingPage = 1;
        // The pages go back to 1 because the new lists may be shorter than the old ones, and a
        // stale page could point past the end.
        packingPage = 1;
        
        // Mark that charts need to be rendered
        shouldRenderCharts = true;
    }
    
    private void SetActiveTab(string tab)
    {
        activeTab = tab;
    }
    
    /// <summary>
    /// The column name comes from the header click. The sort direction and toggling are handled by
    /// SortHelper.
    /// </summary>
    private void SortCollecting(string columnName)
    {
        collectingSortHelper.Sort(columnName);
        collectingPage = 1; // Reset to first page on sort
    }
    
    private void SortPacking(string columnName)
    {
        packingSortHelper.Sort(columnName);
        packingPage = 1; // Reset to first page on sort
    }
    
    /// <summary>
    /// Returns the stored list itself when nothing is sorted, and otherwise a new list each time.
    /// Because this runs on every render, the sorted copy is never cached.
    /// </summary>
    private List<CollectingStatistics> GetSortedCollectingStats()
    {
        if (string.IsNullOrEmpty(collectingSortHelper.SortColumn))
            return collectingStats;
        
        // Apply SortHelper's sorting manually based on current column and direction
        return collectingSortHelper.SortColumn switch
        {
            "InitialStatus" => collectingSortHelper.ApplySort(collectingStats, s => s.InitialStatus).ToList(),
            "CollectorName" => collectingSortHelper.ApplySort(collectingStats, s => s.CollectorName).ToList(),
            "OrderCount" => collectingSortHelper.ApplySort(collectingStats, s => s.OrderCount).ToList(),
            "TotalOrderLines" => collectingSortHelper.ApplySort(collectingStats, s => s.TotalOrderLines).ToList(),
            "TotalItems" => collectingSortHelper.ApplySort(collectingStats, s => s.TotalItems).ToList(),
            "TotalWeight" => collectingSortHelper.ApplySort(collectingStats, s => s.TotalWeight).ToList(),
            "AvgWeightPerOrder" => collectingSortHelper.ApplySort(collectingStats, s => s.AvgWeightPerOrder).ToList(),
            "AvgCollectingTimePerOrder" => collectingSortHelper.ApplySort(collectingStats, s => s.AvgCollectingTimePerOrder).ToList(),
            "AvgCollectingTimePerLine" => collectingSortHelper.ApplySort(collectingStats, s => s.AvgCollectingTimePerLine).ToList(),
            "AvgCollectingTimePerItem" => collectingSortHelper.ApplySort(collectingStats, s => s.AvgCollectingTimePerItem).ToList(),
            _ => collectingStats
        };
    }
    
    /// <summary>
    /// Mirrors GetSortedCollectingStats, but with packing columns. An unknown column name falls
    /// back to the stored order.
    /// </summary>
    private List<PackingStatistics> GetSortedPackingStats()
    {
        if (string.IsNullOrEmpty(packingSortHelper.SortColumn))
            return packingStats;
        
        return packingSortHelper.SortColumn switch
        {
            "InitialStatus" => packingSortHelper.ApplySort(packingStats, s => s.InitialStatus).ToList(),
            "PackerName" => packingSortHelper.ApplySort(packingStats, s => s.PackerName).ToList(),
            "OrderCount" => packingSortHelper.ApplySort(packingStats, s => s.OrderCount).ToList(),
            "TotalOrderLines" => packingSortHelper.ApplySort(packingStats, s => s.TotalOrderLines).ToList(),
            "TotalItems" => packingSortHelper.ApplySort(packingStats, s => s.TotalItems).ToList(),
            "TotalWeight" => packingSortHelper.ApplySort(packingStats, s => s.TotalWeight).ToList(),
            "AvgWeightPerOrder" => packingSortHelper.ApplySort(packingStats, s => s.AvgWeightPerOrder).ToList(),
            "AvgPackingTimePerOrder" => packingSortHelper.ApplySort(packingStats, s => s.AvgPackingTimePerOrder).ToList(),
            "AvgPackingTimePerLine" => packingSortHelper.ApplySort(packingStats, s => s.AvgPackingTimePerLine).ToList(),
            _ => packingStats
        };
    }

    private async Task RenderCharts()
    {
        try
        {
            // If any of the three payloads is missing, no chart is drawn at all, not even the two
            // that have data.
            if (_collectingChartData == null || _packingChartData == null || _hourlyActivity == null)
            {
                return;
            }

            // Render Collecting Chart
            var collectingChart = new
            {
                labels = _collectingChartData.Labels,
                datasets = new[]
                {
                    new
                    {
                        // Each anonymous object is serialized to JSON for the JavaScript call, so
                        // the property names here become the field names the script receives.
                        label = "Zebrane zamówienia",
                        data = _collectingChartData.Data,
                        backgroundColor = "rgba(54, 162, 235, 0.6)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 1
                    }
                }
            };

            // Render Packing Chart
            var packingChart = new
            {
                labels = _packingChartData.Labels,
                datasets = new[]
                {
                    new
                    {
                        label = "Spakowane zamówienia",
                        data = _packingChartData.Data,
                        backgroundColor = "rgba(75, 192, 192, 0.6)",
                        borderColor = "rgba(75, 192, 192, 1)",
                        borderWidth = 1
                    }
                }
            };

            // Render Hourly Activity Chart
            var hourlyChart = new
            {
                labels = _hourlyActivity.Hours,
                datasets = new[]
                {
                    new
                    {
                        // The collecting line reuses the collecting bar chart's colors, and the
                        // packing line below reuses the packing colors, so each series looks the
                        // same across charts.
                        label = "Zbieranie",
                        data = _hourlyActivity.CollectingData,
                        backgroundColor = "rgba(54, 162, 235, 0.6)",
                        borderColor = "rgba(54, 162, 235, 1)",
                        borderWidth = 2,
                        tension = 0.4
                    },
                    new
                    {
                        label = "Pakowanie",
                        data = _hourlyActivity.PackingData,
                        backgroundColor = "rgba(75, 192, 192, 0.6)",
                        borderColor = "rgba(75, 192, 192, 1)",
                        borderWidth = 2,
                        tension = 0.4
                    }
                }
            };

            // The same options object goes to all three calls.
            var chartOptions = new { stacked = true, fillColor = false };

            // The first argument is the canvas id rendered in BuildRenderTree. The calls run one
            // after another, so a failure in one skips the ones after it.
            await JSRuntime.InvokeVoidAsync("renderChart", "collectingChart", collectingChart, chartOptions);
            await JSRuntime.InvokeVoidAsync("renderChart", "packingChart", packingChart, chartOptions);
            await JSRuntime.InvokeVoidAsync("renderLineChart", "hourlyActivityChart", hourlyChart, chartOptions);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Example: page 3 with pageSize 50 skips 100 rows and takes up to 50. A page past the end
    /// returns an empty list.
    /// </summary>
    private List<T> GetPagedItems<T>(List<T> items, int page, int pageSize)
    {
        return items.Skip((page - 1) * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// Exports the whole collectingStats list in service order, not the sorted or paged view on
    /// screen.
    /// </summary>
    private async Task ExportCollectingToExcel()
    {
        var bytes = await ExcelService.ExportCollectingStatsToExcel(collectingStats);
        // The bytes are sent to the browser's downloadFile function with a fixed file name and the
        // standard xlsx MIME type.
        await JSRuntime.InvokeVoidAsync("downloadFile", 
            "StatystykiZbierania.xlsx", 
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", 
            bytes);
    }

    private async Task ExportPackingToExcel()
    {
        // Like the collecting export, this sends every packing row regardless of the current sort
        // or page.
        var bytes = await ExcelService.ExportPackingStatsToExcel(packingStats);
        await JSRuntime.InvokeVoidAsync("downloadFile", 
            "StatystykiPakowania.xlsx", 
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", 
            bytes);
    }

    /// <summary>
    /// Nested attribute type that the [InteractiveServerRenderMode] on Home resolves to. Its Mode
    /// makes the component render interactively on the server over the circuit.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
