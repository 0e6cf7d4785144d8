/*
 * Blazor page for reviewing order timings over a date range, drawn with a hand-written render tree
 * instead of Razor markup. A click on the fetch button calls FetchData, which passes the chosen
 * dates and threshold to OrderStatisticsService and keeps the returned statistics, the two anomaly
 * lists and the full order list in fields that every render method reads. Each of the three tables
 * sorts its whole list through its SortHelper, then cuts out the current page. Clicking edit on a
 * row turns that row into a form bound to the shared edit fields, and SaveEdit validates, stores
 * and reloads. Both Excel exports send the in-memory lists to ExcelExportService and hand the
 * bytes to a JavaScript download function.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using PelvoTor.Components.Shared;
using PelvoTor.Helpers;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelvoTor.Components.Pages;

/// <summary>
/// Only users who satisfy the "anomalies" authorization policy reach this page; the nested
/// attribute at the bottom of the class gives it interactive server rendering.
/// </summary>
[Authorize(Policy = "anomalies")]
[Route("/anomalies")]
[Anomalies.InteractiveServerRenderMode]
public class Anomalies : ComponentBase
{
    [Inject]
    private IJSRuntime JSRuntime { get; set; } = null!;

    [Inject]
    private ExcelExportService ExcelService { get; set; } = null!;

    [Inject]
    private OrderStatisticsService StatisticsService { get; set; } = null!;

    /// <summary>
    /// The default range covers the last seven days up to today; both values are rebound from the
    /// date inputs in RenderFilters.
    /// </summary>
    private DateTime startDate = DateTime.Today.AddDays(-7);
    private DateTime endDate = DateTime.Today;
    /// <summary>
    /// Held as a percent, as typed by the user; FetchData divides it by 100, so the default 200 is
    /// sent as a ratio of 2.0 and shown in headings as "2.0x".
    /// </summary>
    private double thresholdPercent = 200;

    /// <summary>
    /// wu holds the suffix printed after weight figures: "pkt" when the service reports packer
    /// workload enabled, otherwise "kg".
    /// </summary>
    private string wu = "kg";
    /// <summary>
    /// Stays null until the first successful fetch; BuildRenderTree uses null to show the start
    /// hint and to hide the summary, the tabs and the export buttons.
    /// </summary>
    private OrderAnomaliesStatistics? statistics = null;
    private List<CollectingAnomaly> collectingAnomalies = new List<CollectingAnomaly>();
    private List<PackingAnomaly> packingAnomalies = new List<PackingAnomaly>();
    private List<OrderDetails> allOrders = new List<OrderDetails>();

    // Wszystkie zamówienia - paginacja
    private int allOrdersPage = 1;
    /// <summary>
    /// Each table has its own page number and page size, so moving around in one tab leaves the
    /// others' position alone.
    /// </summary>
    private int allOrdersPageSize = 50;

    // Edycja zamówień
    private long? editingOrderId = null;
    /// <summary>
    /// Editable copies of one order's timestamps. Only one row is edited at a time, and it is the
    /// one whose OrderId equals editingOrderId; SaveEdit sends these four values.
    /// </summary>
    private DateTime? editCollectingStarted = null;
    private DateTime? editCollectingFinished = null;
    private DateTime? editPackingStarted = null;
    private DateTime? editPackingFinished = null;
    private string? editMessage = null;
    /// <summary>
    /// isSaving disables the Save and Cancel buttons; isExporting disables both export buttons
    /// together, whichever export is running.
    /// </summary>
    private bool isSaving = false;
    private bool isExporting = false;

    // Paginacja dla sekcji anomalii
    private int collectingPage = 1;
    private int collectingPageSize = 50;
    private int packingPage = 1;
    private int packingPageSize = 50;
    /// <summary>
    /// Only the three listed strings are used; any other value leaves the tables hidden.
    /// </summary>
    private string activeTab = "all"; // "all", "collecting", "packing"

    // Sortowanie
    private SortHelper<OrderDetails> allOrdersSortHelper = new();
    private SortHelper<CollectingAnomaly> collectingAnomaliesSortHelper = new();
    private SortHelper<PackingAnomaly> packingAnomaliesSortHelper = new();

    // Helper properties dla edycji
    private string? EditCollectingStartedString
    {
        // Formats to the value layout a datetime-local input expects; seconds are dropped, so a
        // stored time of 08:15:42 is shown and saved again as 08:15.
        get => editCollectingStarted?.ToString("yyyy-MM-ddTHH:mm");
        // An empty string from a cleared input sets the field to null instead of being parsed.
        set => editCollectingStarted = string.IsNullOrEmpty(value) ? null : DateTime.Parse(value);
    }

    private string? EditCollectingFinishedString
    {
        get => editCollectingFinished?.ToString("yyyy-MM-ddTHH:mm");
        set => editCollectingFinished = string.IsNullOrEmpty(value) ? null : DateTime.Parse(value);
    }

    private string? EditPackingStartedString
    {
        get => editPackingStarted?.ToString("yyyy-MM-ddTHH:mm");
        set => editPackingStarted = string.IsNullOrEmpty(value) ? null : DateTime.Parse(value);
    }

    private string? EditPackingFinishedString
    {
        get => editPackingFinished?.ToString("yyyy-MM-ddTHH:mm");
        set => editPackingFinished = string.IsNullOrEmpty(value) ? null : DateTime.Parse(value);
    }

    /// <summary>
    /// Loads once, before the first render, only to choose the weight unit; the order data waits
    /// for the user to press the fetch button.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var isPackerWorkloadEnabled = await StatisticsService.IsPackerWorkloadEnabledAsync();
        wu = isPackerWorkloadEnabled ? "pkt" : "kg";
    }

    /// <summary>
    /// Calls the JavaScript function initTableScroll after re-renders while the all-orders table is
    /// on screen.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // These are the same conditions under which RenderAllOrders writes the sticky-scrollbar
        // markup, so the script runs only when that markup exists; the first render is skipped
        // because no data has been fetched yet.
        if (!firstRender && activeTab == "all" && allOrders.Any())
        {
            await JSRuntime.InvokeVoidAsync("initTableScroll");
        }
    }

    /// <summary>
    /// Replaces all four data fields with one service result, so the summary, tabs and tables
    /// always describe the same fetch.
    /// </summary>
    private async Task FetchData()
    {
        // The threshold goes to the service as a ratio: 200 percent becomes 2.0.
        var result = await StatisticsService.DetectAnomalies(startDate, endDate, thresholdPercent / 100.0);
        statistics = result.Statistics;
        collectingAnomalies = result.CollectingAnomalies;
        packingAnomalies = result.PackingAnomalies;
        allOrders = result.AllOrders;
        // A new list may be shorter than the old one, so every table goes back to page 1 rather
        // than keeping a page that may now be empty.
        ResetAllPagination();
        // Closes any open edit form, since its row may not be in the new data.
        CancelEdit();
    }

    /// <summary>
    /// Builds the full report from the data already on screen; it does nothing before the first
    /// fetch.
    /// </summary>
    private async Task ExportToExcel()
    {
        if (statistics == null)
            return;

        // Setting the flag and calling StateHasChanged before the await lets the spinner and
        // disabled state show while the workbook is produced.
        isExporting = true;
        StateHasChanged();

        try
        {
            // Packs the current fields back into the service's result type so the exporter gets
            // exactly what the page shows, with no new query.
            var result = new AnomalyDetectionResult
            {
                Statistics = statistics,
                CollectingAnomalies = collectingAnomalies,
                PackingAnomalies = packingAnomalies,
                AllOrders = allOrders
            };

            // Unlike DetectAnomalies, the exporter receives the threshold as the raw percent, e.g.
            // 200 rather than 2.0.
            var excelBytes = await ExcelService.ExportAnomaliesReportToExcel(result, startDate, endDate, thresholdPercent);
            var fileName = $"Raport_Anomalii_{startDate:yyyy-MM-dd}_{endDate:yyyy-MM-dd}.xlsx";

            // The bytes are passed to the page's downloadFile function together with the file name
            // and the xlsx MIME type.
            await JSRuntime.InvokeVoidAsync("downloadFile", fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excelBytes);
        }
        catch (Exception ex)
        {
            // A failed export is only written to the error console; the user sees the button
            // return to normal with no message.
            Console.Error.WriteLine($"Error exporting to Excel: {ex.Message}");
        }
        finally
        {
            // Runs on success and on failure, so the buttons are always enabled again.
            isExporting = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Exports only the full order list, without statistics or anomalies; an empty list returns at
    /// once.
    /// </summary>
    private async Task ExportOrdersToExcel()
    {
        if (!allOrders.Any())
            return;

        isExporting = true;
        StateHasChanged();

        try
        {
            // The file name carries the chosen range, so the file matches the current filter even
            // though the list itself was loaded by the last fetch.
            var excelBytes = await ExcelService.ExportAllOrdersToExcel(allOrders);
            var fileName = $"Zamowienia_{startDate:yyyy-MM-dd}_{endDate:yyyy-MM-dd}.xlsx";

            await JSRuntime.InvokeVoidAsync("downloadFile", fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", excelBytes);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error exporting orders to Excel: {ex.Message}");
        }
        finally
        {
            isExporting = false;
            StateHasChanged();
        }
    }

    private void SetActiveTab(string tab)
    {
        activeTab = tab;
    }

    /// <summary>
    /// Called after each fetch; sorting and page-size changes reset only their own table.
    /// </summary>
    private void ResetAllPagination()
    {
        allOrdersPage = 1;
        collectingPage = 1;
        packingPage = 1;
    }

    /// <summary>
    /// Copies all four timestamps, because the all-orders edit row shows both the collecting and
    /// the packing inputs.
    /// </summary>
    private void StartEdit(OrderDetails order)
    {
        editingOrderId = order.OrderId;
        editCollectingStarted = order.CollectingStartedAt;
        editCollectingFinished = order.CollectingFinishedAt;
        editPackingStarted = order.PackingStartedAt;
        editPackingFinished = order.PackingFinishedAt;
        editMessage = null;
    }

    /// <summary>
    /// The packing pair is set to null here, so a save from the collecting tab sends null for the
    /// packing times.
    /// </summary>
    private void StartEditAnomaly(CollectingAnomaly anomaly)
    {
        editingOrderId = anomaly.OrderId;
        editCollectingStarted = anomaly.CollectingStartedAt;
        editCollectingFinished = anomaly.CollectingFinishedAt;
        editPackingStarted = null;
        editPackingFinished = null;
        editMessage = null;
    }

    /// <summary>
    /// Mirror of StartEditAnomaly: the collecting pair is set to null and only the packing times
    /// are filled.
    /// </summary>
    private void StartEditPackingAnomaly(PackingAnomaly anomaly)
    {
        editingOrderId = anomaly.OrderId;
        editCollectingStarted = null;
        editCollectingFinished = null;
        editPackingStarted = anomaly.PackingStartedAt;
        editPackingFinished = anomaly.PackingFinishedAt;
        editMessage = null;
    }

    /// <summary>
    /// Clears every edit field and the saving flag; with editingOrderId null, no row matches and
    /// all tables show normal rows again.
    /// </summary>
    private void CancelEdit()
    {
        editingOrderId = null;
        editCollectingStarted = null;
        editCollectingFinished = null;
        editPackingStarted = null;
        editPackingFinished = null;
        editMessage = null;
        // Resetting isSaving here matters because SaveEdit's success path relies on this method to
        // enable the buttons again.
        isSaving = false;
    }

    /// <summary>
    /// Checks the entered times, sends them to the service, and on success reloads the data;
    /// validation failures and service errors are shown as editMessage inside the open edit row.
    /// </summary>
    private async Task SaveEdit()
    {
        if (editingOrderId == null)
            return;

        // Walidacja
        if (editCollectingStarted.HasValue && editCollectingFinished.HasValue)
        {
            // Only checked when both ends of a pair are set; equal times pass because the test is
            // strictly greater, and a pair with one null side is not checked at all.
            if (editCollectingStarted.Value > editCollectingFinished.Value)
            {
                editMessage = "❌ Data zakończenia zbierania musi być późniejsza niż rozpoczęcia!";
                return;
            }
        }

        if (editPackingStarted.HasValue && editPackingFinished.HasValue)
        {
            if (editPackingStarted.Value > editPackingFinished.Value)
            {
                editMessage = "❌ Data zakończenia pakowania musi być późniejsza niż rozpoczęcia!";
                return;
            }
        }

        // Disables the buttons and shows the spinner before the service call starts.
        isSaving = true;
        StateHasChanged();

        try
        {
            // All four values are sent, including the nulls set by the anomaly-specific edit
            // methods.
            var success = await StatisticsService.UpdateOrderTimestamps(
                editingOrderId.Value,
                editCollectingStarted,
                editCollectingFinished,
                editPackingStarted,
                editPackingFinished
            );

            // On success FetchData reloads every list, and its CancelEdit call resets the edit
            // state; after a two-second pause CancelEdit runs again.
            if (success)
            {
                editMessage = "✅ Zapisano pomyślnie!";
                await FetchData();

                // Usuń komunikat po 2 sekundach
                await Task.Delay(2000);
                CancelEdit();
            }
            else
            {
                // On a false result the form stays open with the entered values, and the buttons
                // are enabled again so the user can retry or cancel.
                editMessage = "❌ Błąd podczas zapisywania!";
                isSaving = false;
            }
        }
        catch (Exception ex)
        {
            // An exception is shown in the row with its message and, as with a false result,
            // leaves the form open.
            editMessage = $"❌ Błąd: {ex.Message}";
            isSaving = false;
        }

        // Needed because this method continues after awaits; it pushes the final message or the
        // closed form to the screen.
        StateHasChanged();
    }

    /// <summary>
    /// Sorting changes the whole order of rows, so the table goes back to the first page.
    /// </summary>
    private void SortAllOrders(string columnName)
    {
        allOrdersSortHelper.Sort(columnName);
        allOrdersPage = 1;
    }

    private void SortCollectingAnomalies(string columnName)
    {
        collectingAnomaliesSortHelper.Sort(columnName);
        collectingPage = 1;
    }

    private void SortPackingAnomalies(string columnName)
    {
        packingAnomaliesSortHelper.Sort(columnName);
        packingPage = 1;
    }

    /// <summary>
    /// With no sort column, the list comes back in the order the service gave it.
    /// </summary>
    private List<OrderDetails> GetSortedAllOrders()
    {
        if (string.IsNullOrEmpty(allOrdersSortHelper.SortColumn))
            return allOrders;

        // Maps each header key to a property; keys not listed fall through to the unsorted list.
        // Every branch builds a new list, so allOrders itself is never reordered.
        return allOrdersSortHelper.SortColumn switch
        {
            "OrderId" => allOrdersSortHelper.ApplySort(allOrders, o => o.OrderId).ToList(),
            "CollectorName" => allOrdersSortHelper.ApplySort(allOrders, o => o.CollectorName).ToList(),
            "CollectingStartedAt" => allOrdersSortHelper.ApplySort(allOrders, o => o.CollectingStartedAt).ToList(),
            "CollectingFinishedAt" => allOrdersSortHelper.ApplySort(allOrders, o => o.CollectingFinishedAt).ToList(),
            "CollectingTime" => allOrdersSortHelper.ApplySort(allOrders, o => o.CollectingTime).ToList(),
            "PackerName" => allOrdersSortHelper.ApplySort(allOrders, o => o.PackerName).ToList(),
            "PackingStartedAt" => allOrdersSortHelper.ApplySort(allOrders, o => o.PackingStartedAt).ToList(),
            "PackingFinishedAt" => allOrdersSortHelper.ApplySort(allOrders, o => o.PackingFinishedAt).ToList(),
            "PackingTime" => allOrdersSortHelper.ApplySort(allOrders, o => o.PackingTime).ToList(),
            "OrderLinesCount" => allOrdersSortHelper.ApplySort(allOrders, o => o.OrderLinesCount).ToList(),
            "ItemsCount" => allOrdersSortHelper.ApplySort(allOrders, o => o.ItemsCount).ToList(),
            "TotalWeight" => allOrdersSortHelper.ApplySort(allOrders, o => o.TotalWeight).ToList(),
            "FinalStatus" => allOrdersSortHelper.ApplySort(allOrders, o => o.FinalStatus).ToList(),
            _ => allOrders
        };
    }

    /// <summary>
    /// Until the user picks a column, anomalies are shown with the largest deviation first, e.g.
    /// +620% before +340%; once a column is chosen, the SortHelper order applies instead.
    /// </summary>
    private List<CollectingAnomaly> GetSortedCollectingAnomalies()
    {
        List<CollectingAnomaly> result;

        if (string.IsNullOrEmpty(collectingAnomaliesSortHelper.SortColumn))
            result = collectingAnomalies.OrderByDescending(a => a.DeviationPercent).ToList();
        else
        {
            result = collectingAnomaliesSortHelper.SortColumn switch
            {
                "OrderId" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.OrderId).ToList(),
                "CollectorName" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.CollectorName).ToList(),
                "CollectingStartedAt" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.CollectingStartedAt).ToList(),
                "CollectingFinishedAt" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.CollectingFinishedAt).ToList(),
                "CollectingTime" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.CollectingTime).ToList(),
                "DeviationPercent" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.DeviationPercent).ToList(),
                "OrderLinesCount" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.OrderLinesCount).ToList(),
                "ItemsCount" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.ItemsCount).ToList(),
                "TotalWeight" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.TotalWeight).ToList(),
                "FinalStatus" => collectingAnomaliesSortHelper.ApplySort(collectingAnomalies, a => a.FinalStatus).ToList(),
                _ => collectingAnomalies
            };
        }

        return result;
    }

    /// <summary>
    /// Same scheme as the collecting list; this switch has no FinalStatus key, matching the packing
    /// table header, which has no status column.
    /// </summary>
    private List<PackingAnomaly> GetSortedPackingAnomalies()
    {
        List<PackingAnomaly> result;

        if (string.IsNullOrEmpty(packingAnomaliesSortHelper.SortColumn))
            result = packingAnomalies.OrderByDescending(a => a.DeviationPercent).ToList();
        else
        {
            result = packingAnomaliesSortHelper.SortColumn switch
            {
                "OrderId" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.OrderId).ToList(),
                "PackerName" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.PackerName).ToList(),
                "PackingStartedAt" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.PackingStartedAt).ToList(),
                "PackingFinishedAt" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.PackingFinishedAt).ToList(),
                "PackingTime" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.PackingTime).ToList(),
                "DeviationPercent" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.DeviationPercent).ToList(),
                "OrderLinesCount" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.OrderLinesCount).ToList(),
                "ItemsCount" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.ItemsCount).ToList(),
                "TotalWeight" => packingAnomaliesSortHelper.ApplySort(packingAnomalies, a => a.TotalWeight).ToList(),
                _ => packingAnomalies
            };
        }

        return result;
    }

    /// <summary>
    /// Pages are counted from 1. Example: page 3 with size 50 skips 100 items and returns items 101
    /// to 150; a page past the end returns an empty list.
    /// </summary>
    private List<T> GetPagedItems<T>(List<T> items, int page, int pageSize)
    {
        return items.Skip((page - 1) * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// Colour bands are fixed and do not depend on the chosen threshold: 650 gives "table-danger",
    /// 450 gives "table-warning", 250 gives no class.
    /// </summary>
    private string GetAnomalyClass(double deviationPercent)
    {
        // 500%+ = danger, 300-499% = warning
        var baseClass = deviationPercent >= 500 ? "table-danger" :
                        deviationPercent >= 300 ? "table-warning" :
                        "";

        return baseClass;
    }

    /// <summary>
    /// Top-level render; each helper is given one sequence number and opens its own region, so the
    /// numbers inside a helper only need to be unique within that helper.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
        builder.AddMarkupContent(2, "<h3>📋 Szczegóły Zamówień i Analiza Anomalii</h3>");

        // The filter bar is always drawn, including before the first fetch.
        RenderFilters(builder, 3);

        // The summary cards and the tabs appear only after a fetch has set the statistics.
        if (statistics != null)
        {
            RenderSummary(builder, 4, statistics);
            RenderTabs(builder, 5);
        }

        // At most one table is drawn, chosen by activeTab; a tab with an empty list draws nothing
        // here.
        if (activeTab == "all" && allOrders.Any())
            RenderAllOrders(builder, 6);

        if (activeTab == "collecting" && collectingAnomalies.Any())
            RenderCollectingAnomalies(builder, 7);

        if (activeTab == "packing" && packingAnomalies.Any())
            RenderPackingAnomalies(builder, 8);

        // Shown on either anomaly tab when both anomaly lists are empty; the ratio in the text
        // uses the current threshold field, which may have been changed since the last fetch.
        if (statistics != null && !collectingAnomalies.Any() && !packingAnomalies.Any() && activeTab != "all")
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-success");
            builder.AddAttribute(11, "role", "alert");
            builder.AddMarkupContent(12, "<h4 class=\"alert-heading\">✅ Brak anomalii!</h4>");
            builder.OpenElement(13, "p");
            builder.AddContent(14, $"Nie znaleziono zamówień z czasem przekraczającym {thresholdPercent / 100.0:F1}x średnią.");
            builder.CloseElement();
            builder.AddMarkupContent(15, "<hr>");
            builder.AddMarkupContent(16, "<p class=\"mb-0\">Spróbuj obniżyć próg odchylenia lub wybrać inny okres.</p>");
            builder.CloseElement();
        }

        // Before the first fetch all three are empty, so this hint asks the user to pick a range
        // and fetch.
        if (statistics == null && collectingAnomalies.Count == 0 && packingAnomalies.Count == 0)
        {
            builder.AddMarkupContent(17, "<div class=\"alert alert-info\" role=\"alert\"><i class=\"bi bi-info-circle me-2\"></i>Wybierz okres i kliknij \"Pobierz dane\" aby rozpocząć analizę.</div>");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the date range inputs, the threshold input, the fetch button and, after a fetch, the
    /// two export buttons.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "filter-section");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row g-3 align-items-end");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-md-3 col-12");
        builder.AddMarkupContent(6, "<label for=\"startDate\" class=\"form-label\">Data początkowa</label>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "type", "date");
        builder.AddAttribute(9, "id", "startDate");
        builder.AddAttribute(10, "class", "form-control");
        // Date inputs exchange values as yyyy-MM-dd, so the value is formatted with that pattern
        // and the invariant culture to stay independent of the server's culture.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the input's string with the same pattern and culture, then assigns
        // startDate; a new range takes effect only at the next fetch.
        builder.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => startDate = value, startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Tells the renderer that this onchange handler updates the value attribute, so the
        // input's value is kept in step as with a normal two-way binding.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "col-md-3 col-12");
        builder.AddMarkupContent(15, "<label for=\"endDate\" class=\"form-label\">Data końcowa</label>");
        builder.OpenElement(16, "input");
        builder.AddAttribute(17, "type", "date");
        builder.AddAttribute(18, "id", "endDate");
        builder.AddAttribute(19, "class", "form-control");
        builder.AddAttribute(20, "value", BindConverter.FormatValue(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(21, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => endDate = value, endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-md-2 col-12");
        builder.AddMarkupContent(24, "<label for=\"threshold\" class=\"form-label\">Próg odchylenia (%)</label>");
        builder.OpenElement(25, "input");
        builder.AddAttribute(26, "type", "number");
        builder.AddAttribute(27, "id", "threshold");
        builder.AddAttribute(28, "class", "form-control");
        // min, max and step are only attributes on the input element; the binder below assigns
        // whatever number it parses.
        builder.AddAttribute(29, "min", "50");
        builder.AddAttribute(30, "max", "500");
        builder.AddAttribute(31, "step", "10");
        builder.AddAttribute(32, "value", BindConverter.FormatValue(thresholdPercent, CultureInfo.InvariantCulture));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.CreateBinder(this, (double value) => thresholdPercent = value, thresholdPercent, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-md-2 col-12");
        builder.OpenElement(36, "button");
        // The fetch button calls FetchData; EventCallback re-renders the component when the task
        // completes.
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchData));
        builder.AddAttribute(38, "class", "btn btn-primary w-100");
        builder.AddMarkupContent(39, "<i class=\"bi bi-search me-2\"></i>Pobierz dane");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-md-2 col-12");
        // The column div is written even when empty so the grid layout stays the same before and
        // after a fetch.
        if (statistics != null)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "d-grid gap-2");
            RenderExportButton(builder, 44, "btn btn-success w-100", ExportToExcel, "<i class=\"bi bi-file-earmark-excel me-2\"></i>", "Eksport raportu");
            RenderExportButton(builder, 45, "btn btn-outline-success w-100", ExportOrdersToExcel, "<i class=\"bi bi-table me-2\"></i>", "Eksport zamówień");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one export button; the spinner and the icon use different sequence numbers because
    /// they are different frames in the two branches.
    /// </summary>
    private void RenderExportButton(RenderTreeBuilder builder, int sequence, string cssClass, Func<Task> onClick, string iconMarkup, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(2, "class", cssClass);
        // Both export buttons read the same flag, so starting one export disables the other too.
        builder.AddAttribute(3, "disabled", isExporting);
        if (isExporting)
            builder.AddMarkupContent(4, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
        else
            builder.AddMarkupContent(5, iconMarkup);
        builder.AddContent(6, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Counts come from the lists held on the page, while averages and totals come from the
    /// statistics object and are printed with one or two decimals plus the wu suffix.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, int sequence, OrderAnomaliesStatistics stats)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-3 my-4");
        RenderKpiCard(builder, 2, "📦", allOrders.Count.ToString(), "Wszystkie zamówienia");
        RenderKpiCard(builder, 3, "⚠\uFE0F", collectingAnomalies.Count.ToString(), "Anomalie zbierania");
        RenderKpiCard(builder, 4, "📦", packingAnomalies.Count.ToString(), "Anomalie pakowania");
        RenderKpiCard(builder, 5, "⏱\uFE0F", $"{stats.AvgCollectingTime:F1}s", "Śr. czas zbierania");
        RenderKpiCard(builder, 6, "⚖\uFE0F", $"{stats.TotalWeight:F2} {wu}", "Łączna waga");
        RenderKpiCard(builder, 7, "📏", $"{stats.AvgWeightPerOrder:F2} {wu}", "Śr. waga / zamówienie");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Icon and label are inserted as raw markup, while value goes through AddContent as text; only
    /// literal strings from RenderSummary are passed as icon and label.
    /// </summary>
    private static void RenderKpiCard(RenderTreeBuilder builder, int sequence, string icon, string value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "kpi-card");
        builder.AddMarkupContent(4, $"<div class=\"kpi-icon\">{icon}</div>");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "kpi-content");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "kpi-value");
        builder.AddContent(9, value);
        builder.CloseElement();
        builder.AddMarkupContent(10, $"<div class=\"kpi-label\">{label}</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each tab title carries the count of its list, e.g. 3 collecting anomalies give "(3)" in that
    /// tab.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "ul");
        builder.AddAttribute(1, "class", "nav nav-tabs mb-4");
        RenderTab(builder, 2, "all", $"📋 Wszystkie zamówienia ({allOrders.Count})");
        RenderTab(builder, 3, "collecting", $"⚠\uFE0F Anomalie zbierania ({collectingAnomalies.Count})");
        RenderTab(builder, 4, "packing", $"📦 Anomalie pakowania ({packingAnomalies.Count})");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Marks the tab as active when it matches activeTab; the click lambda captures this call's tab
    /// string, so each button switches to its own tab.
    /// </summary>
    private void RenderTab(RenderTreeBuilder builder, int sequence, string tab, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", "nav-link " + (activeTab == tab ? "active" : ""));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveTab(tab)));
        builder.AddContent(5, title);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the full order table: header with sort handlers, the current page of sorted rows, then
    /// the pagination component.
    /// </summary>
    private void RenderAllOrders(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.AddMarkupContent(0, "<h4>📋 Wszystkie Zamówienia</h4>");
        // This empty sticky-scrollbar element is the markup present whenever OnAfterRenderAsync
        // calls initTableScroll.
        builder.AddMarkupContent(1, "<div class=\"sticky-scrollbar-top\"><div class=\"sticky-scrollbar-content\"></div></div>");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "table-responsive table-wide mb-3");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "table table-striped table-hover");

        // Thirteen sortable columns; RenderHeaderRow adds an Akcje column, giving 14 in all.
        RenderHeaderRow(builder, 6, column => allOrdersSortHelper.GetSortClass(column), SortAllOrders,
            ("OrderId", "ID Zamówienia"),
            ("CollectorName", "Zbieracz"),
            ("CollectingStartedAt", "Rozpoczęcie zbierania"),
            ("CollectingFinishedAt", "Zakończenie zbierania"),
            ("CollectingTime", "Czas zbierania (s)"),
            ("PackerName", "Pakowacz"),
            ("PackingStartedAt", "Rozpoczęcie pakowania"),
            ("PackingFinishedAt", "Zakończenie pakowania"),
            ("PackingTime", "Czas pakowania (s)"),
            ("OrderLinesCount", "Pozycje"),
            ("ItemsCount", "Produkty"),
            ("TotalWeight", $"Waga ({wu})"),
            ("FinalStatus", "Status"));

        builder.OpenElement(7, "tbody");
        // Sorting runs over the whole list before paging, so page 2 holds rows 51 to 100 of the
        // sorted order, not a sorted slice of the raw list.
        foreach (var order in GetPagedItems(GetSortedAllOrders(), allOrdersPage, allOrdersPageSize))
        {
            if (editingOrderId == order.OrderId)
            {
                // The edit row replaces the normal row; its colspan of 14 matches the 13 data
                // columns plus the actions column, and both timestamp pairs are editable.
                RenderEditRow(builder, 8, "table-info", "14", $"✏\uFE0F Edycja zamówienia #{order.OrderId}", true, true, "col-md-3");
            }
            else
            {
                builder.OpenElement(9, "tr");
                RenderStrongCell(builder, 10, order.OrderId.ToString());
                RenderCell(builder, 11, order.CollectorName);
                RenderCell(builder, 12, FormatDate(order.CollectingStartedAt));
                RenderCell(builder, 13, FormatDate(order.CollectingFinishedAt));
                RenderTimeCell(builder, 14, order.CollectingTime);
                RenderCell(builder, 15, order.PackerName);
                RenderCell(builder, 16, FormatDate(order.PackingStartedAt));
                RenderCell(builder, 17, FormatDate(order.PackingFinishedAt));
                RenderTimeCell(builder, 18, order.PackingTime);
                RenderCell(builder, 19, order.OrderLinesCount.ToString());
                RenderCell(builder, 20, order.ItemsCount.ToString());
                RenderCell(builder, 21, order.TotalWeight.ToString("F2"));
                RenderBadgeCell(builder, 22, "badge bg-secondary", order.FinalStatus);
                RenderEditButtonCell(builder, 23, () => StartEdit(order));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The pager is given the full count, not the page count, so it can work out how many pages
        // exist.
        builder.OpenComponent<Pagination<OrderDetails>>(24);
        builder.AddComponentParameter(25, "CurrentPage", allOrdersPage);
        builder.AddComponentParameter(26, "PageSize", allOrdersPageSize);
        builder.AddComponentParameter(27, "TotalItems", allOrders.Count);
        // These callbacks only set fields; EventCallback re-renders the component afterwards. A
        // new page size starts over at page 1.
        builder.AddComponentParameter(28, "OnPageChange", EventCallback.Factory.Create<int>(this, page => allOrdersPage = page));
        builder.AddComponentParameter(29, "OnPageSizeChange", EventCallback.Factory.Create<int>(this, size =>
        {
            allOrdersPageSize = size;
            allOrdersPage = 1;
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same layout as the all-orders table, limited to collecting columns and coloured per row by
    /// deviation.
    /// </summary>
    private void RenderCollectingAnomalies(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h4");
        builder.AddContent(1, $"⚠\uFE0F Anomalie Zbierania (czas > {thresholdPercent / 100.0:F1}x średnia)");
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "table-responsive table-wide mb-3");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "table table-striped");

        // Ten sortable columns plus the actions column give the colspan of 11 used by the edit row
        // below.
        RenderHeaderRow(builder, 6, column => collectingAnomaliesSortHelper.GetSortClass(column), SortCollectingAnomalies,
            ("OrderId", "ID Zamówienia"),
            ("CollectorName", "Zbieracz"),
            ("CollectingStartedAt", "Data rozpoczęcia"),
            ("CollectingFinishedAt", "Data zakończenia"),
            ("CollectingTime", "Czas zbierania (s)"),
            ("DeviationPercent", "Odchylenie od średniej"),
            ("OrderLinesCount", "Liczba pozycji"),
            ("ItemsCount", "Liczba produktów"),
            ("TotalWeight", $"Waga ({wu})"),
            ("FinalStatus", "Status"));

        builder.OpenElement(7, "tbody");
        foreach (var anomaly in GetPagedItems(GetSortedCollectingAnomalies(), collectingPage, collectingPageSize))
        {
            if (editingOrderId == anomaly.OrderId)
            {
                // Keeps the deviation colour and adds "table-info"; only the collecting timestamps
                // are offered, in two half-width columns.
                RenderEditRow(builder, 8, GetAnomalyClass(anomaly.DeviationPercent) + " table-info", "11", $"✏\uFE0F Edycja anomalii #{anomaly.OrderId}", true, false, "col-md-6");
            }
            else
            {
                builder.OpenElement(9, "tr");
                // An empty class string is written when the deviation is under 300, leaving the
                // row with the table's striping only.
                builder.AddAttribute(10, "class", GetAnomalyClass(anomaly.DeviationPercent));
                RenderStrongCell(builder, 11, anomaly.OrderId.ToString());
                RenderCell(builder, 12, anomaly.CollectorName);
                RenderCell(builder, 13, FormatDate(anomaly.CollectingStartedAt));
                RenderCell(builder, 14, FormatDate(anomaly.CollectingFinishedAt));
                RenderStrongCell(builder, 15, anomaly.CollectingTime.ToString("F1"));
                RenderBadgeCell(builder, 16, "badge bg-danger", $"+{anomaly.DeviationPercent:F0}%");
                RenderCell(builder, 17, anomaly.OrderLinesCount.ToString());
                RenderCell(builder, 18, anomaly.ItemsCount.ToString());
                RenderCell(builder, 19, anomaly.TotalWeight.ToString("F2"));
                RenderBadgeCell(builder, 20, "badge bg-secondary", anomaly.FinalStatus);
                RenderEditButtonCell(builder, 21, () => StartEditAnomaly(anomaly));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Paged over the full anomaly count in the same way as the all-orders pager.
        builder.OpenComponent<Pagination<CollectingAnomaly>>(22);
        builder.AddComponentParameter(23, "CurrentPage", collectingPage);
        builder.AddComponentParameter(24, "PageSize", collectingPageSize);
        builder.AddComponentParameter(25, "TotalItems", collectingAnomalies.Count);
        builder.AddComponentParameter(26, "OnPageChange", EventCallback.Factory.Create<int>(this, page => collectingPage = page));
        builder.AddComponentParameter(27, "OnPageSizeChange", EventCallback.Factory.Create<int>(this, size =>
        {
            collectingPageSize = size;
            collectingPage = 1;
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Packing counterpart of RenderCollectingAnomalies; its nine columns plus actions give the
    /// colspan of 10, and its edit row offers only the packing timestamps.
    /// </summary>
    private void RenderPackingAnomalies(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "h4");
        builder.AddContent(1, $"📦 Anomalie Pakowania (czas > {thresholdPercent / 100.0:F1}x średnia)");
        builder.CloseElement();
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "table-responsive table-wide mb-3");
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "table table-striped");

        RenderHeaderRow(builder, 6, column => packingAnomaliesSortHelper.GetSortClass(column), SortPackingAnomalies,
            ("OrderId", "ID Zamówienia"),
            ("PackerName", "Pakowacz"),
            ("PackingStartedAt", "Data rozpoczęcia"),
            ("PackingFinishedAt", "Data zakończenia"),
            ("PackingTime", "Czas pakowania (s)"),
            ("DeviationPercent", "Odchylenie od średniej"),
            ("OrderLinesCount", "Liczba pozycji"),
            ("ItemsCount", "Liczba produktów"),
            ("TotalWeight", $"Waga ({wu})"));

        builder.OpenElement(7, "tbody");
        foreach (var anomaly in GetPagedItems(GetSortedPackingAnomalies(), packingPage, packingPageSize))
        {
            if (editingOrderId == anomaly.OrderId)
            {
                RenderEditRow(builder, 8, GetAnomalyClass(anomaly.DeviationPercent) + " table-info", "10", $"✏\uFE0F Edycja anomalii pakowania #{anomaly.OrderId}", false, true, "col-md-6");
            }
            else
            {
                builder.OpenElement(9, "tr");
                builder.AddAttribute(10, "class", GetAnomalyClass(anomaly.DeviationPercent));
                RenderStrongCell(builder, 11, anomaly.OrderId.ToString());
                RenderCell(builder, 12, anomaly.PackerName);
                RenderCell(builder, 13, FormatDate(anomaly.PackingStartedAt));
                RenderCell(builder, 14, FormatDate(anomaly.PackingFinishedAt));
                RenderStrongCell(builder, 15, anomaly.PackingTime.ToString("F1"));
                RenderBadgeCell(builder, 16, "badge bg-danger", $"+{anomaly.DeviationPercent:F0}%");
                RenderCell(builder, 17, anomaly.OrderLinesCount.ToString());
                RenderCell(builder, 18, anomaly.ItemsCount.ToString());
                RenderCell(builder, 19, anomaly.TotalWeight.ToString("F2"));
                RenderEditButtonCell(builder, 20, () => StartEditPackingAnomaly(anomaly));
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<Pagination<PackingAnomaly>>(21);
        builder.AddComponentParameter(22, "CurrentPage", packingPage);
        builder.AddComponentParameter(23, "PageSize", packingPageSize);
        builder.AddComponentParameter(24, "TotalItems", packingAnomalies.Count);
        builder.AddComponentParameter(25, "OnPageChange", EventCallback.Factory.Create<int>(this, page => packingPage = page));
        builder.AddComponentParameter(26, "OnPageSizeChange", EventCallback.Factory.Create<int>(this, size =>
        {
            packingPageSize = size;
            packingPage = 1;
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Writes one clickable header cell per (key, title) pair; the key goes to the sort callback
    /// and to the SortHelper for the header's CSS class.
    /// </summary>
    private void RenderHeaderRow(RenderTreeBuilder builder, int sequence, Func<string, string> getSortClass, Action<string> sort, params (string Column, string Title)[] columns)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "thead");
        builder.OpenElement(1, "tr");
        // Every header cell reuses the same sequence numbers; this is allowed inside a loop, and
        // the region keeps them apart from the caller's numbers.
        foreach (var (column, title) in columns)
        {
            builder.OpenElement(2, "th");
            builder.AddAttribute(3, "class", getSortClass(column));
            // Each foreach iteration has its own column variable, so each lambda sorts by its own
            // header's key.
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => sort(column)));
            builder.AddContent(5, title);
            builder.CloseElement();
        }
        // The fixed actions header is added after the sortable ones and has no click handler.
        builder.AddMarkupContent(6, "<th style=\"width: 100px;\">Akcje</th>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws the inline form that replaces a table row; the flags choose which timestamp pairs
    /// appear and colspan must equal the calling table's column count.
    /// </summary>
    private void RenderEditRow(RenderTreeBuilder builder, int sequence, string rowClass, string colspan, string title, bool editCollecting, bool editPacking, string columnClass)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "tr");
        builder.AddAttribute(1, "class", rowClass);
        builder.OpenElement(2, "td");
        builder.AddAttribute(3, "colspan", colspan);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "p-3");
        builder.OpenElement(6, "h6");
        builder.AddAttribute(7, "class", "mb-3");
        builder.AddContent(8, title);
        builder.CloseElement();

        if (!string.IsNullOrEmpty(editMessage))
        {
            builder.OpenElement(9, "div");
            // The alert colour depends only on whether the message starts with the check mark that
            // SaveEdit's success text begins with; every other message is shown as an error.
            builder.AddAttribute(10, "class", "alert alert-sm " + (editMessage.StartsWith("✅") ? "alert-success" : "alert-danger") + " mb-3");
            builder.AddContent(11, editMessage);
            builder.CloseElement();
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row g-3");
        // The sequence numbers 14 to 17 are fixed per input, so switching flags between renders
        // never lets one input take another's frame.
        if (editCollecting)
        {
            RenderDateTimeInput(builder, 14, columnClass, "🔽 Rozpoczęcie zbierania", EditCollectingStartedString, value => EditCollectingStartedString = value);
            RenderDateTimeInput(builder, 15, columnClass, "✅ Zakończenie zbierania", EditCollectingFinishedString, value => EditCollectingFinishedString = value);
        }
        if (editPacking)
        {
            RenderDateTimeInput(builder, 16, columnClass, "📦 Rozpoczęcie pakowania", EditPackingStartedString, value => EditPackingStartedString = value);
            RenderDateTimeInput(builder, 17, columnClass, "✅ Zakończenie pakowania", EditPackingFinishedString, value => EditPackingFinishedString = value);
        }
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "mt-3");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-success me-2");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveEdit));
        // Save and Cancel are both disabled while a save is running, so the edit state cannot be
        // cleared halfway through a save.
        builder.AddAttribute(23, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(24, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></span>");
        }
        builder.AddMarkupContent(25, "<i class=\"bi bi-check-lg me-1\"></i>Zapisz");
        builder.CloseElement();
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "class", "btn btn-secondary");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
        builder.AddAttribute(29, "disabled", isSaving);
        builder.AddMarkupContent(30, "<i class=\"bi bi-x-lg me-1\"></i>Anuluj");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one datetime-local input whose string value goes through the matching Edit...String
    /// property, so parsing and null handling live in those setters.
    /// </summary>
    private void RenderDateTimeInput(RenderTreeBuilder builder, int sequence, string columnClass, string label, string? value, Action<string?> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, $"<label class=\"form-label fw-bold\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "datetime-local");
        builder.AddAttribute(5, "class", "form-control");
        builder.AddAttribute(6, "value", value);
        // oninput fires on each change, so the edit field is updated right away rather than on
        // blur; a null event value reaches the setter as null and clears the field.
        builder.AddAttribute(7, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => setValue(e.Value?.ToString())));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The action is the caller's lambda, which already captured the row's order or anomaly.
    /// </summary>
    private void RenderEditButtonCell(RenderTreeBuilder builder, int sequence, Action onEdit)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "button");
        builder.AddAttribute(2, "class", "btn btn-sm btn-outline-primary");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onEdit));
        builder.AddMarkupContent(4, "<i class=\"bi bi-pencil\"></i> Edytuj");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null text produces an empty cell, as happens for a missing date from FormatDate.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.AddContent(1, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderStrongCell(RenderTreeBuilder builder, int sequence, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "strong");
        builder.AddContent(2, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderBadgeCell(RenderTreeBuilder builder, int sequence, string badgeClass, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", badgeClass);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Only positive times are printed with one decimal; zero or a negative value shows "N/A", e.g.
    /// 0 shows "N/A" and 42.35 shows "42.4".
    /// </summary>
    private static void RenderTimeCell(RenderTreeBuilder builder, int sequence, double time)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "td");
        if (time > 0)
        {
            builder.OpenElement(1, "strong");
            builder.AddContent(2, time.ToString("F1"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(3, "<span class=\"text-muted\">N/A</span>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Formats with minutes precision for display; a null date gives null, which leaves the cell
    /// empty.
    /// </summary>
    private static string? FormatDate(DateTime? value)
    {
        return value?.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Private attribute class used at the top of the page; it supplies
    /// RenderMode.InteractiveServer as the component's render mode.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
