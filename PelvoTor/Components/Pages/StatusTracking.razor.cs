/*
 * Renders an authorized, server-interactive page that reports status activity for a chosen date
 * range in two tabs. The first tab is a per-user table of status change counts; the second shows
 * timing statistics for one configured pair of statuses. The configured status lists are loaded on
 * initialization and reloaded on every fetch. Counts are fetched only when the button is clicked,
 * and transition data only when a pair is picked from the dropdown. The render tree is built by
 * hand from component fields, and the event handlers change those fields, which triggers a
 * re-render. Sorting and paging of the transition tables are computed in memory from the last
 * result, on each render.
 */
using System.Globalization;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PelvoTor.Components.Pages
{
    /// <summary>
    /// Serves the page at /status-tracking for users who pass the "status-tracking" policy. The
    /// nested attribute declared at the bottom of the class gives the page server interactivity, so
    /// clicks and changes run the handlers below over the live connection.
    /// </summary>
    [Authorize(Policy = "status-tracking")]
    [Route("/status-tracking")]
    [StatusTracking.InteractiveServerRenderModeAttribute]
    public class StatusTracking : ComponentBase
    {
        #region Pola
        [Inject]
        private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; } = default!;

        /// <summary>
        /// Supplies the configured statuses and pairs as well as both kinds of query results. Every
        /// remote call in this page goes through it.
        /// </summary>
        [Inject]
        private StatusTrackingService TrackingService { get; set; } = default!;

        /// <summary>
        /// True only while FetchData runs. It disables the fetch button and swaps its search icon
        /// for a spinner.
        /// </summary>
        private bool isLoading = false;
        /// <summary>
        /// True only while OnTransitionSelected awaits the service. It shows the loading line in
        /// the second tab.
        /// </summary>
        private bool isLoadingTransition = false;
        /// <summary>
        /// Gates the whole tab area. It becomes true after the first FetchData that doesn't throw,
        /// and nothing shown here sets it back to false.
        /// </summary>
        private bool dataLoaded = false;

        /// <summary>
        /// Defaults to local midnight seven days before today. Both dates are passed to the service
        /// as they are, with no time-of-day adjustment.
        /// </summary>
        private DateTime startDate = DateTime.Today.AddDays(-7);
        private DateTime endDate = DateTime.Today;

        /// <summary>
        /// An empty string hides the warning alert. Any non-empty text is shown above the tabs.
        /// </summary>
        private string errorMessage = string.Empty;

        /// <summary>
        /// Status names and from→to pairs as returned by the service. A pair's position in this
        /// list is used as the option value in the pair dropdown.
        /// </summary>
        private List<string> configuredStatuses = new();
        private List<(string from, string to)> configuredTransitions = new();

        /// <summary>
        /// Null means counts have not been fetched yet, were skipped because no statuses are
        /// configured, or the fetch failed. Each case selects a different branch in the first tab.
        /// </summary>
        private StatusChangeCountResult? countResult;
        /// <summary>
        /// Null until a valid pair is selected. It is also cleared by each FetchData and by
        /// choosing the placeholder option.
        /// </summary>
        private StatusTransitionResult? transitionResult;

        /// <summary>
        /// 0 selects the counts tab and 1 selects the transitions tab. No other value is ever
        /// assigned.
        /// </summary>
        private int activeTab = 0;
        /// <summary>
        /// 1-based page of the transition details table, with pageSize rows per page.
        /// </summary>
        private int detailsPage = 1;
        private int pageSize = 50;

        /// <summary>
        /// The summary table starts sorted by Count, largest first, which matches the default
        /// SortSummaryBy gives numeric columns.
        /// </summary>
        private string summarySortColumn = "Count";
        private bool summarySortAscending = false;
        #endregion

        #region Renderowanie
        /// <summary>
        /// Builds the markup directly. Each sequence number is a fixed literal tied to its position
        /// in the code, and iterations of a loop reuse the same number, so the renderer's diff can
        /// match elements between renders. Keep them constant and unique per position when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
            // Static markup is emitted as one raw chunk. It is never diffed internally, so it must
            // not contain values that change.
            builder.AddMarkupContent(2, "<h3>📊 Śledzenie statusów</h3>\r\n\r\n    ");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "filter-section");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "row g-3 align-items-end");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "col-md-3 col-12");
            builder.AddMarkupContent(9, "<label for=\"startDate\" class=\"form-label\">Data początkowa</label>\r\n                ");
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "date");
            builder.AddAttribute(12, "id", "startDate");
            builder.AddAttribute(13, "class", "form-control");
            // HTML date inputs exchange values only as yyyy-MM-dd. The invariant culture keeps the
            // format independent of the server culture.
            builder.AddAttribute(14, "value", BindConverter.FormatValue(startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Parses the same format back on change and only stores it in startDate. Changing a
            // date does not refetch; the user must press the button.
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => startDate = value, startDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Tells the renderer that this onchange handler updates the value attribute, so the
            // DOM and the render tree stay in agreement after user edits.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n            ");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-md-3 col-12");
            builder.AddMarkupContent(19, "<label for=\"endDate\" class=\"form-label\">Data końcowa</label>\r\n                ");
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "type", "date");
            builder.AddAttribute(22, "id", "endDate");
            builder.AddAttribute(23, "class", "form-control");
            builder.AddAttribute(24, "value", BindConverter.FormatValue(endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Same binding as the start date. Nothing checks the order of the two dates here; they
            // are handed to the service as picked.
            builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => endDate = value, endDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(26, "\r\n            ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-md-3 col-12");
            builder.OpenElement(29, "button");
            // Runs FetchData. The handler is created through EventCallback so the component
            // re-renders after its first await and again when it completes.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FetchData));
            builder.AddAttribute(31, "class", "btn btn-primary w-100");
            // With a false value the renderer omits the attribute, so the button is enabled
            // whenever no fetch is running.
            builder.AddAttribute(32, "disabled", isLoading);
            if (isLoading)
                builder.AddMarkupContent(33, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
            else
                builder.AddMarkupContent(34, "<i class=\"bi bi-search me-2\"></i>");
            builder.AddMarkupContent(35, "                    Pobierz dane\r\n                ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Shared by both tabs. FetchData clears it at its start, and a failed pair lookup
            // writes into it as well.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "alert alert-warning mt-3");
                builder.AddMarkupContent(38, "<i class=\"bi bi-exclamation-triangle me-2\"></i>");
                builder.AddContent(39, errorMessage);
                builder.CloseElement();
            }

            // Tabs stay hidden until a fetch succeeds, so the no-statuses warning and the pair
            // dropdown appear only after the first click.
            if (dataLoaded)
            {
                builder.OpenElement(40, "ul");
                builder.AddAttribute(41, "class", "nav nav-tabs mt-4");
                builder.AddAttribute(42, "role", "tablist");

                builder.OpenElement(43, "li");
                builder.AddAttribute(44, "class", "nav-item");
                builder.AddAttribute(45, "role", "presentation");
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "nav-link " + (activeTab == 0 ? "active" : ""));
                // Switching tabs only changes activeTab. Results already held in the fields are
                // shown again without any new service call.
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 0));
                builder.AddMarkupContent(49, "<i class=\"bi bi-hash me-1\"></i>Zliczanie zmian statusów\r\n                ");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(50, "\r\n            ");
                builder.OpenElement(51, "li");
                builder.AddAttribute(52, "class", "nav-item");
                builder.AddAttribute(53, "role", "presentation");
                builder.OpenElement(54, "button");
                builder.AddAttribute(55, "class", "nav-link " + (activeTab == 1 ? "active" : ""));
                builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => activeTab = 1));
                builder.AddMarkupContent(57, "<i class=\"bi bi-stopwatch me-1\"></i>Czas przejścia między statusami\r\n                ");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "tab-content mt-3");

                // Only one pane is built per render. The inactive tab's markup does not exist at
                // all, so its select element is rebuilt whenever the user returns to it.
                if (activeTab == 0)
                {
                    builder.OpenElement(60, "div");
                    builder.AddAttribute(61, "class", "tab-pane active");

                    // Four outcomes. Users present gives the table. A result with zero users gives
                    // the info alert. No result and no configured statuses gives the settings
                    // warning. No result while statuses exist, for example after a failed fetch,
                    // leaves the pane empty.
                    if (countResult != null && countResult.Users.Count > 0)
                    {
                        builder.OpenElement(62, "div");
                        builder.AddAttribute(63, "class", "row g-3 mb-3");

                        builder.OpenElement(64, "div");
                        builder.AddAttribute(65, "class", "col-md-3");
                        builder.OpenElement(66, "div");
                        builder.AddAttribute(67, "class", "kpi-card");
                        builder.AddMarkupContent(68, "<div class=\"kpi-icon\">👥</div>\r\n                                    ");
                        builder.OpenElement(69, "div");
                        builder.AddAttribute(70, "class", "kpi-content");
                        builder.OpenElement(71, "div");
                        builder.AddAttribute(72, "class", "kpi-value");
                        // Number of user rows in the result.
                        builder.AddContent(73, countResult.Users.Count);
                        builder.CloseElement();
                        builder.AddMarkupContent(74, "\r\n                                        ");
                        builder.AddMarkupContent(75, "<div class=\"kpi-label\">Użytkowników</div>");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.AddMarkupContent(76, "\r\n                            ");
                        builder.OpenElement(77, "div");
                        builder.AddAttribute(78, "class", "col-md-3");
                        builder.OpenElement(79, "div");
                        builder.AddAttribute(80, "class", "kpi-card");
                        builder.AddMarkupContent(81, "<div class=\"kpi-icon\">🔄</div>\r\n                                    ");
                        builder.OpenElement(82, "div");
                        builder.AddAttribute(83, "class", "kpi-content");
                        builder.OpenElement(84, "div");
                        builder.AddAttribute(85, "class", "kpi-value");
                        // Sum of each user's Total. For totals 3, 5 and 2 it shows 10; the
                        // footer's last cell repeats the same sum.
                        builder.AddContent(86, countResult.Users.Sum(u => u.Total));
                        builder.CloseElement();
                        builder.AddMarkupContent(87, "\r\n                                        ");
                        builder.AddMarkupContent(88, "<div class=\"kpi-label\">Łącznie zmian</div>");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();

                        builder.OpenElement(89, "div");
                        builder.AddAttribute(90, "class", "table-responsive");
                        builder.OpenElement(91, "table");
                        builder.AddAttribute(92, "class", "table table-striped table-hover");

                        builder.OpenElement(93, "thead");
                        builder.AddAttribute(94, "class", "table-dark");
                        builder.OpenElement(95, "tr");
                        builder.AddMarkupContent(96, "<th>Użytkownik</th>");
                        // Column order follows countResult.Statuses from the returned result, not
                        // configuredStatuses. Body and footer loop over the same list, so the
                        // cells stay aligned.
                        foreach (var status in countResult.Statuses)
                        {
                            builder.OpenElement(97, "th");
                            builder.AddAttribute(98, "class", "text-center");
                            builder.AddContent(99, status);
                            builder.CloseElement();
                        }
                        builder.AddMarkupContent(100, "<th class=\"text-center\"><strong>Razem</strong></th>");
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.AddMarkupContent(101, "\r\n                                ");
                        builder.OpenElement(102, "tbody");
                        foreach (var user in countResult.Users)
                        {
                            builder.OpenElement(103, "tr");
                            builder.OpenElement(104, "td");
                            builder.AddContent(105, user.UserName);
                            builder.CloseElement();
                            foreach (var status in countResult.Statuses)
                            {
                                builder.OpenElement(106, "td");
                                builder.AddAttribute(107, "class", "text-center");
                                // A status missing from this user's counts shows 0 instead of
                                // throwing, so every row has one cell per column.
                                builder.AddContent(108, user.StatusCounts.GetValueOrDefault(status, 0));
                                builder.CloseElement();
                            }
                            builder.OpenElement(109, "td");
                            builder.AddAttribute(110, "class", "text-center");
                            builder.OpenElement(111, "strong");
                            // Taken from the user's Total as returned. It is not re-added from the
                            // cells in this row.
                            builder.AddContent(112, user.Total);
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();

                        builder.AddMarkupContent(113, "\r\n                                ");
                        builder.OpenElement(114, "tfoot");
                        builder.AddAttribute(115, "class", "table-secondary");
                        builder.OpenElement(116, "tr");
                        builder.AddMarkupContent(117, "<td><strong>Suma</strong></td>");
                        foreach (var status in countResult.Statuses)
                        {
                            builder.OpenElement(118, "td");
                            builder.AddAttribute(119, "class", "text-center");
                            builder.OpenElement(120, "strong");
                            // Column total across all users, with missing entries counted as 0.
                            // For one status with users at 2, absent and 4 this cell shows 6.
                            builder.AddContent(121, countResult.Users.Sum(u => u.StatusCounts.GetValueOrDefault(status, 0)));
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.OpenElement(122, "td");
                        builder.AddAttribute(123, "class", "text-center");
                        builder.OpenElement(124, "strong");
                        builder.AddContent(125, countResult.Users.Sum(u => u.Total));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();

                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else if (countResult != null)
                    {
                        // Fetch ran but returned no users, so no KPI cards or table are shown.
                        builder.AddMarkupContent(126, "<div class=\"alert alert-info\"><i class=\"bi bi-info-circle me-2\"></i>Brak danych o zmianach statusów w wybranym okresie.\r\n                        </div>");
                    }
                    else if (configuredStatuses.Count == 0)
                    {
                        // Reached only when countResult is null and no statuses are configured.
                        // FetchData skips the count query in that case.
                        builder.AddMarkupContent(127, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle me-2\"></i>Nie skonfigurowano statusów do zliczania. Przejdź do <a href=\"/settings\">Ustawień</a> aby wybrać statusy.\r\n                        </div>");
                    }

                    builder.CloseElement();
                }

                if (activeTab == 1)
                {
                    builder.OpenElement(128, "div");
                    builder.AddAttribute(129, "class", "tab-pane active");

                    // The dropdown exists only when pairs are configured. Otherwise the warning in
                    // the else branch is shown.
                    if (configuredTransitions.Count > 0)
                    {
                        builder.OpenElement(130, "div");
                        builder.AddAttribute(131, "class", "mb-3");
                        builder.AddMarkupContent(132, "<label class=\"form-label\">Wybierz parę statusów</label>\r\n                            ");
                        builder.OpenElement(133, "select");
                        builder.AddAttribute(134, "class", "form-select");
                        builder.AddAttribute(135, "style", "max-width: 400px;");
                        // No value binding is used. The browser keeps whichever option the user
                        // picked, and each change is handled by OnTransitionSelected.
                        builder.AddAttribute(136, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTransitionSelected));
                        builder.OpenElement(137, "option");
                        // The placeholder's value does not parse as an integer, so choosing it
                        // makes OnTransitionSelected clear the result.
                        builder.AddAttribute(138, "value");
                        builder.AddMarkupContent(139, "-- Wybierz parę --");
                        builder.CloseElement();
                        for (int i = 0; i < configuredTransitions.Count; i++)
                        {
                            var (fromStatus, toStatus) = configuredTransitions[i];
                            builder.OpenElement(140, "option");
                            // The option value is the pair's index in configuredTransitions.
                            // OnTransitionSelected looks the pair up again by index and
                            // bounds-checks it against the current list.
                            builder.AddAttribute(141, "value", i);
                            builder.AddContent(142, fromStatus);
                            builder.AddMarkupContent(143, " → ");
                            builder.AddContent(144, toStatus);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();

                        // transitionResult is not cleared before the lookup, so an earlier result
                        // stays visible below this spinner until the new one arrives.
                        if (isLoadingTransition)
                        {
                            builder.AddMarkupContent(145, "<div class=\"d-flex align-items-center my-3\"><span class=\"spinner-border spinner-border-sm me-2\"></span>\r\n                                <span>Ładowanie danych przejść...</span></div>");
                        }

                        if (transitionResult != null)
                        {
                            builder.OpenElement(146, "div");
                            builder.AddAttribute(147, "class", "row g-3 mb-3");

                            builder.OpenElement(148, "div");
                            builder.AddAttribute(149, "class", "col-md-3");
                            builder.OpenElement(150, "div");
                            builder.AddAttribute(151, "class", "kpi-card");
                            builder.AddMarkupContent(152, "<div class=\"kpi-icon\">🔄</div>\r\n                                        ");
                            builder.OpenElement(153, "div");
                            builder.AddAttribute(154, "class", "kpi-content");
                            builder.OpenElement(155, "div");
                            builder.AddAttribute(156, "class", "kpi-value");
                            // The KPI cards render for any non-null result, even one with no user
                            // summaries. They then sit above the no-transitions alert.
                            builder.AddContent(157, transitionResult.TotalTransitions);
                            builder.CloseElement();
                            builder.AddMarkupContent(158, "\r\n                                            ");
                            builder.AddMarkupContent(159, "<div class=\"kpi-label\">Przejść łącznie</div>");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.AddMarkupContent(160, "\r\n                                ");
                            builder.OpenElement(161, "div");
                            builder.AddAttribute(162, "class", "col-md-3");
                            builder.OpenElement(163, "div");
                            builder.AddAttribute(164, "class", "kpi-card");
                            builder.AddMarkupContent(165, "<div class=\"kpi-icon\">⏱\uFE0F</div>\r\n                                        ");
                            builder.OpenElement(166, "div");
                            builder.AddAttribute(167, "class", "kpi-content");
                            builder.OpenElement(168, "div");
                            builder.AddAttribute(169, "class", "kpi-value");
                            // Shown in seconds, minutes or hours depending on size; see
                            // FormatDuration.
                            builder.AddContent(170, FormatDuration(transitionResult.OverallAvgSeconds));
                            builder.CloseElement();
                            builder.AddMarkupContent(171, "\r\n                                            ");
                            builder.AddMarkupContent(172, "<div class=\"kpi-label\">Średni czas</div>");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.CloseElement();

                            // An empty summary list produces the no-transitions alert in the else
                            // branch, and the details table is skipped as well.
                            if (transitionResult.UserSummaries.Count > 0)
                            {
                                builder.AddMarkupContent(173, "<h5 class=\"mt-4\">Podsumowanie per użytkownik</h5>\r\n                                ");
                                builder.OpenElement(174, "div");
                                builder.AddAttribute(175, "class", "table-responsive");
                                builder.OpenElement(176, "table");
                                builder.AddAttribute(177, "class", "table table-striped table-hover");

                                builder.OpenElement(178, "thead");
                                builder.AddAttribute(179, "class", "table-dark");
                                builder.OpenElement(180, "tr");

                                builder.OpenElement(181, "th");
                                // Each header click goes through SortSummaryBy. The column keys
                                // must match the cases in sortedSummaries or the rows stay
                                // unsorted.
                                builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("UserName")));
                                builder.AddAttribute(183, "style", "cursor:pointer");
                                builder.AddMarkupContent(184, "\r\n                                                    Użytkownik ");
                                builder.AddContent(185, SortIcon("UserName"));
                                builder.CloseElement();

                                builder.AddMarkupContent(186, "\r\n                                                ");
                                builder.OpenElement(187, "th");
                                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("Count")));
                                builder.AddAttribute(189, "style", "cursor:pointer");
                                builder.AddAttribute(190, "class", "text-center");
                                builder.AddMarkupContent(191, "\r\n                                                    Ilość ");
                                builder.AddContent(192, SortIcon("Count"));
                                builder.CloseElement();

                                builder.AddMarkupContent(193, "\r\n                                                ");
                                builder.OpenElement(194, "th");
                                builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("Avg")));
                                builder.AddAttribute(196, "style", "cursor:pointer");
                                builder.AddAttribute(197, "class", "text-center");
                                builder.AddMarkupContent(198, "\r\n                                                    Średni czas ");
                                builder.AddContent(199, SortIcon("Avg"));
                                builder.CloseElement();

                                builder.AddMarkupContent(200, "\r\n                                                ");
                                builder.OpenElement(201, "th");
                                builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("Min")));
                                builder.AddAttribute(203, "style", "cursor:pointer");
                                builder.AddAttribute(204, "class", "text-center");
                                builder.AddMarkupContent(205, "\r\n                                                    Min ");
                                builder.AddContent(206, SortIcon("Min"));
                                builder.CloseElement();

                                builder.AddMarkupContent(207, "\r\n                                                ");
                                builder.OpenElement(208, "th");
                                builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("Max")));
                                builder.AddAttribute(210, "style", "cursor:pointer");
                                builder.AddAttribute(211, "class", "text-center");
                                builder.AddMarkupContent(212, "\r\n                                                    Max ");
                                builder.AddContent(213, SortIcon("Max"));
                                builder.CloseElement();

                                builder.AddMarkupContent(214, "\r\n                                                ");
                                builder.OpenElement(215, "th");
                                builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortSummaryBy("Median")));
                                builder.AddAttribute(217, "style", "cursor:pointer");
                                builder.AddAttribute(218, "class", "text-center");
                                builder.AddMarkupContent(219, "\r\n                                                    Mediana ");
                                builder.AddContent(220, SortIcon("Median"));
                                builder.CloseElement();

                                builder.CloseElement();
                                builder.CloseElement();

                                builder.AddMarkupContent(221, "\r\n                                        ");
                                builder.OpenElement(222, "tbody");
                                // Re-sorted from transitionResult on every render according to
                                // summarySortColumn and summarySortAscending.
                                foreach (var summary in sortedSummaries)
                                {
                                    builder.OpenElement(223, "tr");
                                    builder.OpenElement(224, "td");
                                    builder.AddContent(225, summary.UserName);
                                    builder.CloseElement();
                                    builder.AddMarkupContent(226, "\r\n                                                    ");
                                    builder.OpenElement(227, "td");
                                    builder.AddAttribute(228, "class", "text-center");
                                    builder.AddContent(229, summary.Count);
                                    builder.CloseElement();
                                    builder.AddMarkupContent(230, "\r\n                                                    ");
                                    builder.OpenElement(231, "td");
                                    builder.AddAttribute(232, "class", "text-center");
                                    // All four duration columns pass through FormatDuration, so
                                    // sorting uses the raw seconds while display uses rounded
                                    // units.
                                    builder.AddContent(233, FormatDuration(summary.AvgDurationSeconds));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(234, "\r\n                                                    ");
                                    builder.OpenElement(235, "td");
                                    builder.AddAttribute(236, "class", "text-center");
                                    builder.AddContent(237, FormatDuration(summary.MinDurationSeconds));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(238, "\r\n                                                    ");
                                    builder.OpenElement(239, "td");
                                    builder.AddAttribute(240, "class", "text-center");
                                    builder.AddContent(241, FormatDuration(summary.MaxDurationSeconds));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(242, "\r\n                                                    ");
                                    builder.OpenElement(243, "td");
                                    builder.AddAttribute(244, "class", "text-center");
                                    builder.AddContent(245, FormatDuration(summary.MedianDurationSeconds));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                                builder.CloseElement();

                                builder.CloseElement();
                                builder.CloseElement();

                                builder.AddMarkupContent(246, "<h5 class=\"mt-4\">Szczegóły przejść</h5>\r\n                                ");
                                builder.OpenElement(247, "div");
                                builder.AddAttribute(248, "class", "table-responsive");
                                builder.OpenElement(249, "table");
                                builder.AddAttribute(250, "class", "table table-striped table-sm");

                                builder.OpenElement(251, "thead");
                                builder.AddAttribute(252, "class", "table-dark");
                                builder.OpenElement(253, "tr");
                                builder.AddMarkupContent(254, "<th>Zamówienie</th>\r\n                                                ");
                                builder.AddMarkupContent(255, "<th>Użytkownik</th>\r\n                                                ");
                                builder.OpenElement(256, "th");
                                builder.AddAttribute(257, "class", "text-center");
                                builder.AddMarkupContent(258, "Wejście do ");
                                // Headers name the selected pair, so the two timestamp columns
                                // read as entry into the from-status and change to the to-status.
                                builder.AddContent(259, transitionResult.FromStatus);
                                builder.CloseElement();
                                builder.AddMarkupContent(260, "\r\n                                                ");
                                builder.OpenElement(261, "th");
                                builder.AddAttribute(262, "class", "text-center");
                                builder.AddContent(263, "Zmiana na ");
                                builder.AddContent(264, transitionResult.ToStatus);
                                builder.CloseElement();
                                builder.AddMarkupContent(265, "\r\n                                                ");
                                builder.AddMarkupContent(266, "<th class=\"text-center\">Czas</th>");
                                builder.CloseElement();
                                builder.CloseElement();

                                builder.AddMarkupContent(267, "\r\n                                        ");
                                builder.OpenElement(268, "tbody");
                                // Only the slice for detailsPage is rendered, at most pageSize
                                // rows.
                                foreach (var detail in pagedDetails)
                                {
                                    builder.OpenElement(269, "tr");
                                    builder.OpenElement(270, "td");
                                    builder.AddContent(271, detail.OrderId);
                                    builder.CloseElement();
                                    builder.AddMarkupContent(272, "\r\n                                                    ");
                                    builder.OpenElement(273, "td");
                                    builder.AddContent(274, detail.UserName);
                                    builder.CloseElement();
                                    builder.AddMarkupContent(275, "\r\n                                                    ");
                                    builder.OpenElement(276, "td");
                                    builder.AddAttribute(277, "class", "text-center");
                                    // Custom format with day first. The ':' separators follow the
                                    // current culture's time separator.
                                    builder.AddContent(278, detail.EnteredFromStatus.ToString("dd.MM.yyyy HH:mm:ss"));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(279, "\r\n                                                    ");
                                    builder.OpenElement(280, "td");
                                    builder.AddAttribute(281, "class", "text-center");
                                    builder.AddContent(282, detail.ChangedToTarget.ToString("dd.MM.yyyy HH:mm:ss"));
                                    builder.CloseElement();
                                    builder.AddMarkupContent(283, "\r\n                                                    ");
                                    builder.OpenElement(284, "td");
                                    builder.AddAttribute(285, "class", "text-center");
                                    builder.AddContent(286, FormatDuration(detail.DurationSeconds));
                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                                builder.CloseElement();

                                builder.CloseElement();
                                builder.CloseElement();

                                // Paging controls appear only when details exceed one page. With
                                // pageSize 50, 50 rows show no pager and 51 rows show two pages.
                                if (transitionResult.Details.Count > pageSize)
                                {
                                    builder.OpenElement(287, "nav");
                                    builder.OpenElement(288, "ul");
                                    builder.AddAttribute(289, "class", "pagination justify-content-center");

                                    builder.OpenElement(290, "li");
                                    // On the first page the item only gets Bootstrap's disabled
                                    // class. The click handler itself decrements detailsPage
                                    // unconditionally.
                                    builder.AddAttribute(291, "class", "page-item " + (detailsPage <= 1 ? "disabled" : ""));
                                    builder.OpenElement(292, "button");
                                    builder.AddAttribute(293, "class", "page-link");
                                    builder.AddAttribute(294, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailsPage--));
                                    builder.AddContent(295, "«");
                                    builder.CloseElement();
                                    builder.CloseElement();

                                    // One button per page. For 120 details that is pages 1, 2 and
                                    // 3.
                                    for (int i = 1; i <= totalDetailPages; i++)
                                    {
                                        // Copies the loop variable. The lambda would otherwise
                                        // capture the single i and, when clicked, see its final
                                        // value, totalDetailPages + 1.
                                        int pageNum = i;
                                        builder.OpenElement(296, "li");
                                        builder.AddAttribute(297, "class", "page-item " + (pageNum == detailsPage ? "active" : ""));
                                        builder.OpenElement(298, "button");
                                        builder.AddAttribute(299, "class", "page-link");
                                        builder.AddAttribute(300, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailsPage = pageNum));
                                        builder.AddContent(301, pageNum);
                                        builder.CloseElement();
                                        builder.CloseElement();
                                    }

                                    builder.OpenElement(302, "li");
                                    // The next button is styled as disabled on the last page,
                                    // mirroring the previous button.
                                    builder.AddAttribute(303, "class", "page-item " + (detailsPage >= totalDetailPages ? "disabled" : ""));
                                    builder.OpenElement(304, "button");
                                    builder.AddAttribute(305, "class", "page-link");
                                    builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => detailsPage++));
                                    builder.AddContent(307, "»");
                                    builder.CloseElement();
                                    builder.CloseElement();

                                    builder.CloseElement();
                                    builder.CloseElement();
                                }
                            }
                            else
                            {
                                // The result exists but has no user summaries, so the pair is
                                // echoed in the message.
                                builder.OpenElement(308, "div");
                                builder.AddAttribute(309, "class", "alert alert-info");
                                builder.AddMarkupContent(310, "<i class=\"bi bi-info-circle me-2\"></i>Brak przejść ");
                                builder.AddContent(311, transitionResult.FromStatus);
                                builder.AddMarkupContent(312, " → ");
                                builder.AddContent(313, transitionResult.ToStatus);
                                builder.AddMarkupContent(314, " w wybranym okresie.\r\n                                ");
                                builder.CloseElement();
                            }
                        }
                    }
                    else
                    {
                        // Without configured pairs there is nothing to select, so the pane directs
                        // the user to settings.
                        builder.AddMarkupContent(315, "<div class=\"alert alert-warning\"><i class=\"bi bi-exclamation-triangle me-2\"></i>Nie skonfigurowano par statusów do pomiaru czasu. Przejdź do <a href=\"/settings\">Ustawień</a> aby dodać pary.\r\n                        </div>");
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        #endregion

        #region Paginacja detali przejść
        /// <summary>
        /// Ceiling of details over pageSize, and never less than 1. With 120 details and 50 per
        /// page this gives 3. With a null result or zero details it gives 1.
        /// </summary>
        private int totalDetailPages =>
            transitionResult?.Details.Count > 0
                ? (int)Math.Ceiling((double)transitionResult.Details.Count / pageSize)
                : 1;

        /// <summary>
        /// Skips the earlier pages and takes one page. With detailsPage 3 and 120 details it skips
        /// 100 and returns the last 20. A null result yields an empty sequence.
        /// </summary>
        private IEnumerable<StatusTransitionDetail> pagedDetails =>
            transitionResult?.Details
                .Skip((detailsPage - 1) * pageSize)
                .Take(pageSize) ?? Enumerable.Empty<StatusTransitionDetail>();

        /// <summary>
        /// Recomputed on each access. LINQ ordering is stable, so users with equal values keep the
        /// service's order. An unknown column key returns the list unsorted.
        /// </summary>
        private IEnumerable<UserTransitionSummary> sortedSummaries
        {
            get
            {
                // Guards renders that happen while no result is held.
                if (transitionResult == null) return Enumerable.Empty<UserTransitionSummary>();
                var query = transitionResult.UserSummaries.AsEnumerable();
                return summarySortColumn switch
                {
                    "UserName" => summarySortAscending ? query.OrderBy(s => s.UserName) : query.OrderByDescending(s => s.UserName),
                    "Count" => summarySortAscending ? query.OrderBy(s => s.Count) : query.OrderByDescending(s => s.Count),
                    "Avg" => summarySortAscending ? query.OrderBy(s => s.AvgDurationSeconds) : query.OrderByDescending(s => s.AvgDurationSeconds),
                    "Min" => summarySortAscending ? query.OrderBy(s => s.MinDurationSeconds) : query.OrderByDescending(s => s.MinDurationSeconds),
                    "Max" => summarySortAscending ? query.OrderBy(s => s.MaxDurationSeconds) : query.OrderByDescending(s => s.MaxDurationSeconds),
                    "Median" => summarySortAscending ? query.OrderBy(s => s.MedianDurationSeconds) : query.OrderByDescending(s => s.MedianDurationSeconds),
                    _ => query
                };
            }
        }
        #endregion

        #region Cykl życia
        /// <summary>
        /// Loads the configured lists before the first interactive render finishes. Until it
        /// completes both lists are empty, which matters only once the tabs become visible.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            (configuredStatuses, configuredTransitions) = await TrackingService.GetConfiguredStatuses();
        }
        #endregion

        #region Logika biznesowa
        /// <summary>
        /// Clears both results and the error before the first await, so the first re-render already
        /// shows the spinner instead of stale data. A previously chosen pair must be picked again
        /// afterwards.
        /// </summary>
        private async Task FetchData()
        {
            isLoading = true;
            errorMessage = string.Empty;
            countResult = null;
            transitionResult = null;

            try
            {
                (configuredStatuses, configuredTransitions) = await TrackingService.GetConfiguredStatuses();

                // Zawsze pobieramy stan bieżący (pierwsza zakładka)
                if (configuredStatuses.Count > 0)
                {
                    // When no statuses are configured, countResult stays null and the first tab
                    // shows the settings warning.
                    countResult = await TrackingService.GetStatusChangeCounts(startDate, endDate, configuredStatuses);
                }

                // Set even when the count query was skipped, so the tabs appear whenever the
                // configuration loads.
                dataLoaded = true;
            }
            catch (Exception ex)
            {
                // The exception text goes into the top alert. dataLoaded keeps its previous value,
                // so tabs shown earlier remain visible with empty results.
                errorMessage = $"Błąd podczas pobierania danych: {ex.Message}";
            }
            finally
            {
                // Runs on success and failure alike, so the button is always re-enabled.
                isLoading = false;
            }
        }

        /// <summary>
        /// Handles the pair dropdown. The option value is an index into configuredTransitions, or
        /// empty for the placeholder.
        /// </summary>
        private async Task OnTransitionSelected(ChangeEventArgs e)
        {
            // Unparseable values, such as the placeholder's, and indexes outside the current list
            // clear the result and stop without a service call.
            if (!int.TryParse(e.Value?.ToString(), out int index) ||
                index < 0 || index >= configuredTransitions.Count)
            {
                transitionResult = null;
                return;
            }

            isLoadingTransition = true;
            // Every new pair starts at page 1, so a shorter result never opens on a page past its
            // end.
            detailsPage = 1;

            try
            {
                var (fromStatus, toStatus) = configuredTransitions[index];
                // Uses the dates currently in the inputs, even if they were changed after the last
                // FetchData.
                transitionResult = await TrackingService.GetStatusTransitionTimes(
                    startDate, endDate, fromStatus, toStatus);
            }
            catch (Exception ex)
            {
                // On failure transitionResult keeps whatever it held before, and the message
                // appears in the shared alert above the tabs.
                errorMessage = $"Błąd: {ex.Message}";
            }
            finally
            {
                isLoadingTransition = false;
            }
        }
        #endregion

        #region Sortowanie
        /// <summary>
        /// Clicking the active column flips its direction. Clicking another column selects it, with
        /// UserName ascending and numeric columns descending. Example: from Count descending,
        /// clicking Avg gives Avg descending, and clicking Avg again gives Avg ascending.
        /// </summary>
        private void SortSummaryBy(string column)
        {
            if (summarySortColumn == column)
                summarySortAscending = !summarySortAscending;
            else
            {
                summarySortColumn = column;
                summarySortAscending = column == "UserName";
            }
        }

        /// <summary>
        /// Only the active column gets an arrow, up for ascending and down for descending. Other
        /// headers get an empty markup string.
        /// </summary>
        private MarkupString SortIcon(string column) =>
            summarySortColumn == column
                ? new MarkupString(summarySortAscending ? " ▲" : " ▼")
                : new MarkupString("");
        #endregion

        #region Pomocnicze
        /// <summary>
        /// Picks a unit by magnitude. 45 gives "45s", 150 gives "2.5min" and 5400 gives "1.5h".
        /// Below 60 the value is rounded to whole seconds, so 59.6 shows "60s". Negative values
        /// also take the seconds branch, and the decimal separator follows the current culture.
        /// </summary>
        private static string FormatDuration(double seconds)
        {
            if (seconds < 60) return $"{seconds:F0}s";
            if (seconds < 3600) return $"{seconds / 60:F1}min";
            return $"{seconds / 3600:F1}h";
        }
        #endregion

        /// <summary>
        /// Lets the render mode be applied to the page class as an attribute. The class-level
        /// attribute at the top uses it.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
