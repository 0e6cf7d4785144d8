/*
 * A server-interactive Blazor page at /notes that lets a user pick a date range, load order notes
 * through OrderNotesService and view them as three count cards plus four tabs: notes grouped by
 * reporting user, by packer, by collector, and a flat list. OnInitializedAsync reads the stored
 * settings once to decide whether to show a "tracking disabled" warning. FetchData runs only when
 * the button is clicked. It fills allNotes and the three grouped lists, then sets dataLoaded.
 * BuildRenderTree reads those fields on every render, and the two RenderFragment helpers draw the
 * tables inside the tabs. The render tree is built by hand, so each element opened must be closed
 * in the same branch.
 */
using System.Globalization;
using PelvoTor.Data;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Components.Pages;

/// <summary>
/// Access requires the "notes" authorization policy. The nested ServerRenderModeAttribute makes the
/// page interactive on the server, which the onclick and onchange handlers below need in order to
/// run at all.
/// </summary>
[Authorize(Policy = "notes")]
[Route("/notes")]
[Notes.ServerRenderMode]
public class Notes : ComponentBase
{
    /// <summary>
    /// Used only in OnInitializedAsync, where a short-lived context is created and disposed for a
    /// single settings query.
    /// </summary>
    [Inject] private IDbContextFactory<ApplicationDbContext> DbContextFactory { get; set; } = null!;
    /// <summary>
    /// Supplies both the note query and the three grouping functions that FetchData calls.
    /// </summary>
    [Inject] private OrderNotesService NotesService { get; set; } = null!;

    /// <summary>
    /// DateTime.Today has a zero time of day, so the initial range runs from midnight seven days
    /// ago to midnight today. The date inputs edit only the date part.
    /// </summary>
    private DateTime startDate = DateTime.Today.AddDays(-7);
    private DateTime endDate = DateTime.Today;
    /// <summary>
    /// An empty string means no error alert is rendered. It is cleared at the start of each fetch
    /// and set only in FetchData's catch block.
    /// </summary>
    private string errorMessage = string.Empty;
    /// <summary>
    /// Starts true so the warning does not appear during the render that happens while the settings
    /// query is still pending. OnInitializedAsync then overwrites it.
    /// </summary>
    private bool noteTrackingEnabled = true;
    /// <summary>
    /// While true, the fetch button is disabled and shows a spinner instead of the search icon.
    /// </summary>
    private bool isLoading = false;
    /// <summary>
    /// Gates the whole results area. FetchData resets it to false before loading, so old results
    /// are hidden while a fetch runs, and it stays false after a failed fetch.
    /// </summary>
    private bool dataLoaded = false;

    /// <summary>
    /// The raw result of the last fetch. It feeds the count cards, the list tab and the three
    /// groupings.
    /// </summary>
    private List<NoteWithOrderContext> allNotes = new();
    /// <summary>
    /// The grouped lists are computed once per fetch rather than on every render, and each tab only
    /// reads them.
    /// </summary>
    private List<NoteGroupRow> byNoteUser = new();
    private List<NoteGroupRow> byPacker = new();
    private List<NoteGroupRow> byCollector = new();

    /// <summary>
    /// Selects the visible tab: 0 reporting user, 1 packer, 2 collector, 3 flat list. It is not
    /// reset by a new fetch.
    /// </summary>
    private int activeTab = 0;

    /// <summary>
    /// Sequence numbers are fixed per call site, not per element instance, so the renderer can
    /// match elements between renders. Numbers repeated inside loops are expected, and changing
    /// them only affects diffing, not output.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
        builder.AddMarkupContent(2, "<h3>📝 Śledzenie notatek</h3>");
        // The warning is informational only; the filters and fetch button below still render and
        // work.
        if (!noteTrackingEnabled)
        {
            builder.AddMarkupContent(3, "<div class=\"alert alert-warning mt-3\"><i class=\"bi bi-exclamation-triangle me-2\"></i>\r\n            Śledzenie notatek jest wyłączone. Włącz je w <a href=\"/settings\">Ustawieniach</a>.\r\n        </div>");
        }

        // Filters
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "filter-section");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row g-3 align-items-end");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-md-3 col-12");
        builder.AddMarkupContent(10, "<label for=\"startDate\" class=\"form-label\">Data początkowa</label>\r\n                ");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "date");
        builder.AddAttribute(13, "id", "startDate");
        builder.AddAttribute(14, "class", "form-control");
        // The HTML date input requires yyyy-MM-dd, so the value is formatted with the invariant
        // culture rather than the user's culture.
        builder.AddAttribute(15, "value", BindConverter.FormatValue(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses the input back with the same format and culture.
        // SetUpdatesAttributeName on the next line tells the renderer that this handler updates
        // "value", keeping the DOM and field in step. Changing a date does not trigger a fetch.
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => startDate = value, startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n            ");

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-md-3 col-12");
        builder.AddMarkupContent(20, "<label for=\"endDate\" class=\"form-label\">Data końcowa</label>\r\n                ");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "date");
        builder.AddAttribute(23, "id", "endDate");
        builder.AddAttribute(24, "class", "form-control");
        builder.AddAttribute(25, "value", BindConverter.FormatValue(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(26, "onchange", EventCallback.Factory.CreateBinder(this, value => endDate = value, endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, "\r\n            ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "col-md-3 col-12");
        builder.OpenElement(30, "button");
        // Because the callback targets this component, the page re-renders after FetchData's first
        // await yields, which shows the spinner, and again when the task completes.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchData));
        builder.AddAttribute(32, "class", "btn btn-primary w-100");
        // A false bool omits the disabled attribute entirely, so the button is re-enabled once
        // isLoading goes back to false.
        builder.AddAttribute(33, "disabled", isLoading);
        if (isLoading)
            builder.AddMarkupContent(34, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
        else
            builder.AddMarkupContent(35, "<i class=\"bi bi-search me-2\"></i>");
        builder.AddMarkupContent(36, "                    Pobierz dane\r\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // AddContent encodes the text, so an exception message is displayed literally and not
        // parsed as markup.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "alert alert-warning mt-3");
            builder.AddMarkupContent(39, "<i class=\"bi bi-exclamation-triangle me-2\"></i>");
            builder.AddContent(40, errorMessage);
            builder.CloseElement();
        }

        if (dataLoaded)
        {
            // KPI cards
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "row g-3 mb-4 mt-2");

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "col-md-3 col-6");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "kpi-card");
            builder.AddMarkupContent(47, "<div class=\"kpi-icon\">📝</div>\r\n                    ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "kpi-content");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "kpi-value");
            builder.AddContent(52, allNotes.Count);
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n                        ");
            builder.AddMarkupContent(54, "<div class=\"kpi-label\">Notatek łącznie</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n            ");

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-md-3 col-6");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "kpi-card");
            builder.AddMarkupContent(60, "<div class=\"kpi-icon\">👤</div>\r\n                    ");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "kpi-content");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "kpi-value");
            // Counts distinct non-null reporting users, so notes without a user are left out. For
            // example, ids 5, 5, null and 8 give 2.
            builder.AddContent(65, allNotes.Where(n => n.NoteUserId.HasValue).Select(n => n.NoteUserId).Distinct().Count());
            builder.CloseElement();
            builder.AddMarkupContent(66, "\r\n                        ");
            builder.AddMarkupContent(67, "<div class=\"kpi-label\">Zgłaszających</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(68, "\r\n            ");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "col-md-3 col-6");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "kpi-card");
            builder.AddMarkupContent(73, "<div class=\"kpi-icon\">📦</div>\r\n                    ");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "kpi-content");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "kpi-value");
            // Counts distinct orders. For example, three notes on order 10 and one on order 11
            // give 2.
            builder.AddContent(78, allNotes.Select(n => n.OrderId).Distinct().Count());
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                        ");
            builder.AddMarkupContent(80, "<div class=\"kpi-label\">Zamówień z notatkami</div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Tabs
            builder.OpenElement(81, "ul");
            builder.AddAttribute(82, "class", "nav nav-tabs");
            builder.AddAttribute(83, "role", "tablist");

            builder.OpenElement(84, "li");
            builder.AddAttribute(85, "class", "nav-item");
            builder.AddAttribute(86, "role", "presentation");
            builder.OpenElement(87, "button");
            // The trailing space in "nav-link " separates the classes, giving "nav-link active"
            // for the selected tab and "nav-link " for the others.
            builder.AddAttribute(88, "class", "nav-link " + (activeTab == 0 ? "active" : ""));
            // Only changes the selected tab. The resulting re-render shows the other pane from
            // data already in memory, with no new fetch.
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 0));
            builder.AddMarkupContent(90, "<i class=\"bi bi-person me-1\"></i>Zgłaszający\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, "\r\n            ");

            builder.OpenElement(92, "li");
            builder.AddAttribute(93, "class", "nav-item");
            builder.AddAttribute(94, "role", "presentation");
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "nav-link " + (activeTab == 1 ? "active" : ""));
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 1));
            builder.AddMarkupContent(98, "<i class=\"bi bi-box me-1\"></i>Pakujący\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(99, "\r\n            ");

            builder.OpenElement(100, "li");
            builder.AddAttribute(101, "class", "nav-item");
            builder.AddAttribute(102, "role", "presentation");
            builder.OpenElement(103, "button");
            builder.AddAttribute(104, "class", "nav-link " + (activeTab == 2 ? "active" : ""));
            builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 2));
            builder.AddMarkupContent(106, "<i class=\"bi bi-cart me-1\"></i>Zbierający\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(107, "\r\n            ");

            builder.OpenElement(108, "li");
            builder.AddAttribute(109, "class", "nav-item");
            builder.AddAttribute(110, "role", "presentation");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "nav-link " + (activeTab == 3 ? "active" : ""));
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 3));
            builder.AddMarkupContent(114, "<i class=\"bi bi-list-ul me-1\"></i>Lista\r\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "tab-content mt-3");

            // Only the active pane is added to the tree; inactive panes are not rendered at all.
            // The if blocks are exclusive because activeTab holds one value.
            if (activeTab == 0)
            {
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "tab-pane active");
                // An empty grouping produces the info alert instead of an empty list of groups.
                if (byNoteUser.Count == 0)
                {
                    builder.AddMarkupContent(119, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>Brak notatek w wybranym okresie.</div>");
                }
                else
                {
                    foreach (var group in byNoteUser)
                    {
                        builder.OpenElement(120, "div");
                        builder.AddAttribute(121, "class", "note-group mb-4");
                        builder.OpenElement(122, "div");
                        builder.AddAttribute(123, "class", "note-group-header");
                        builder.OpenElement(124, "span");
                        builder.AddAttribute(125, "class", "fw-bold");
                        // The reporting-user header shows the key alone, while the packer and
                        // collector tabs prefix it with a label.
                        builder.AddContent(126, group.GroupKey);
                        builder.CloseElement();
                        builder.AddMarkupContent(127, "\r\n                                    ");
                        builder.OpenElement(128, "span");
                        builder.AddAttribute(129, "class", "badge bg-primary ms-2");
                        builder.AddContent(130, group.TotalNotes);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(131, "\r\n                                ");
                        // NoteSummaryTable returns a fragment with its own sequence numbering,
                        // inserted here as child content of the group container.
                        builder.AddContent(132, NoteSummaryTable(group.Notes));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            if (activeTab == 1)
            {
                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "tab-pane active");
                if (byPacker.Count == 0)
                {
                    builder.AddMarkupContent(135, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>Brak notatek w wybranym okresie.</div>");
                }
                else
                {
                    foreach (var group in byPacker)
                    {
                        builder.OpenElement(136, "div");
                        builder.AddAttribute(137, "class", "note-group mb-4");
                        builder.OpenElement(138, "div");
                        builder.AddAttribute(139, "class", "note-group-header");
                        builder.OpenElement(140, "span");
                        builder.AddAttribute(141, "class", "fw-bold");
                        builder.AddMarkupContent(142, "Pakujący: ");
                        builder.AddContent(143, group.GroupKey);
                        builder.CloseElement();
                        builder.AddMarkupContent(144, "\r\n                                    ");
                        builder.OpenElement(145, "span");
                        builder.AddAttribute(146, "class", "badge bg-primary ms-2");
                        builder.AddContent(147, group.TotalNotes);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(148, "\r\n                                ");
                        builder.AddContent(149, NoteSummaryTable(group.Notes));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            if (activeTab == 2)
            {
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "tab-pane active");
                if (byCollector.Count == 0)
                {
                    builder.AddMarkupContent(152, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>Brak notatek w wybranym okresie.</div>");
                }
                else
                {
                    foreach (var group in byCollector)
                    {
                        builder.OpenElement(153, "div");
                        builder.AddAttribute(154, "class", "note-group mb-4");
                        builder.OpenElement(155, "div");
                        builder.AddAttribute(156, "class", "note-group-header");
                        builder.OpenElement(157, "span");
                        builder.AddAttribute(158, "class", "fw-bold");
                        builder.AddMarkupContent(159, "Zbierający: ");
                        builder.AddContent(160, group.GroupKey);
                        builder.CloseElement();
                        builder.AddMarkupContent(161, "\r\n                                    ");
                        builder.OpenElement(162, "span");
                        builder.AddAttribute(163, "class", "badge bg-primary ms-2");
                        builder.AddContent(164, group.TotalNotes);
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(165, "\r\n                                ");
                        builder.AddContent(166, NoteSummaryTable(group.Notes));
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
            }

            if (activeTab == 3)
            {
                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "tab-pane active");
                // The list tab checks allNotes directly because it shows ungrouped notes.
                if (allNotes.Count == 0)
                    builder.AddMarkupContent(169, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>Brak notatek w wybranym okresie.</div>");
                else
                    builder.AddContent(170, NoteTable(allNotes));
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reads the first AppSettings row. If no row exists, tracking counts as disabled and the
    /// warning is shown.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        using var db = await DbContextFactory.CreateDbContextAsync();
        var settings = await db.AppSettings.FirstOrDefaultAsync();
        noteTrackingEnabled = settings?.NoteTrackingEnabled ?? false;
    }

    /// <summary>
    /// Clears the previous error and hides old results before awaiting, so the first render during
    /// the call shows only the spinner.
    /// </summary>
    private async Task FetchData()
    {
        isLoading = true;
        errorMessage = string.Empty;
        dataLoaded = false;

        try
        {
            // The three groupings are computed synchronously from this same list, so all tabs
            // reflect one consistent query.
            allNotes = await NotesService.GetNotes(startDate, endDate);
            byNoteUser = NotesService.GroupByNoteUser(allNotes);
            byPacker = NotesService.GroupByPacker(allNotes);
            byCollector = NotesService.GroupByCollector(allNotes);
            // Set only after the query and all three groupings succeed. Any exception skips this
            // line and leaves the results hidden.
            dataLoaded = true;
        }
        catch (Exception ex)
        {
            // The fields may already hold new or partly updated lists at this point, but
            // dataLoaded stays false, so they are not displayed.
            errorMessage = $"Błąd pobierania danych: {ex.Message}";
        }
        finally
        {
            // Runs on both success and failure, so the button is always re-enabled.
            isLoading = false;
        }
    }

    /// <summary>
    /// Groups notes by exact NoteContent text, counts each group and sorts by count, highest first.
    /// For example, contents "A", "B", "A" give the rows A 2 and B 1. OrderByDescending is stable,
    /// so equal counts keep their first-seen order. The summary is recomputed each time the
    /// fragment renders.
    /// </summary>
    private RenderFragment NoteSummaryTable(List<NoteWithOrderContext> notes) => builder =>
    {
        var summary = notes
            .GroupBy(n => n.NoteContent)
            .Select(g => (Content: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count)
            .ToList();

        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table table-sm table-striped table-hover");
        builder.AddMarkupContent(2, "<thead class=\"table-light\"><tr><th>Treść notatki</th>\r\n                    <th class=\"text-end\" style=\"width:100px\">Ilość</th></tr></thead>\r\n            ");
        builder.OpenElement(3, "tbody");
        // Deconstructs the named tuple built above into one table row per distinct note text.
        foreach (var (content, count) in summary)
        {
            builder.OpenElement(4, "tr");
            builder.OpenElement(5, "td"); builder.AddContent(6, content); builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n                        ");
            builder.OpenElement(8, "td");
            builder.AddAttribute(9, "class", "text-end");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "badge bg-secondary");
            builder.AddContent(12, count);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Renders one row per note in the order the list already has; no sorting is applied here.
    /// </summary>
    private RenderFragment NoteTable(List<NoteWithOrderContext> notes) => builder =>
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "table table-sm table-striped table-hover");

        // Header
        builder.AddMarkupContent(2, "<thead class=\"table-dark\"><tr><th>Zamówienie</th>\r\n                    <th>Treść notatki</th>\r\n                    <th>Zgłaszający</th>\r\n                    <th>Zbierający</th>\r\n                    <th>Pakujący</th>\r\n                    <th>Data</th></tr></thead>\r\n            ");

        builder.OpenElement(3, "tbody");
        foreach (var n in notes)
        {
            builder.OpenElement(4, "tr");
            builder.OpenElement(5, "td"); builder.AddContent(6, n.OrderId); builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n                        ");
            builder.OpenElement(8, "td"); builder.AddContent(9, n.NoteContent); builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n                        ");
            builder.OpenElement(11, "td"); builder.AddContent(12, n.NoteUserName); builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n                        ");
            builder.OpenElement(14, "td"); builder.AddContent(15, n.CollectorName); builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n                        ");
            builder.OpenElement(17, "td"); builder.AddContent(18, n.PackerName); builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n                        ");
            // Shows day.month.year and 24-hour hours:minutes. The colon is the current culture's
            // time separator, while the dots are literal.
            builder.OpenElement(20, "td"); builder.AddContent(21, n.AddedAt.ToString("dd.MM.yyyy HH:mm")); builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Referenced as [Notes.ServerRenderMode] on the class. It returns InteractiveServer, so event
    /// handlers run over the server connection.
    /// </summary>
    private sealed class ServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
