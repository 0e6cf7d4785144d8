/*
 * Shows a per-worker, per-day KPI grid for either collecting or packing, as orders per hour or as
 * bonus amounts. On start it reads the first AppSettings row and the bonus rate history, then
 * LoadData asks OrderStatisticsService for daily KPIs over the applied date range, limited to
 * bonus-program users from UserMappings. The render tree is built by hand: BuildRenderTree calls
 * the toolbar, filter, table and modal helpers, and they all read the same fields (process, mode,
 * filters, selection, loaded data). Date inputs change only pending dates, which take effect when
 * Wczytaj or a quick-date button triggers a reload. Process, mode, worker and search changes only
 * re-filter the data already loaded. Exports write the grid to XLSX or CSV and pass the result to
 * the JS functions downloadFile or downloadTextFile.
 */
using PelvoTor.Data;
using PelvoTor.Services;
using PelvoTor.Services.Models;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace PelvoTor.Components.Pages
{
    /// <summary>
    /// Only users who satisfy the "kpi" authorization policy can open the page. The nested
    /// ServerRenderMode attribute makes the page interactive on the server, which the event
    /// callbacks below depend on.
    /// </summary>
    [Authorize(Policy = "kpi")]
    [Route("/kpi")]
    [ServerRenderMode]
    public class KpiCalendar : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to each element built with OpenElement, and also written
        /// literally inside every markup string. If it changes, every occurrence must change with
        /// it, or the static and dynamic parts will match different style rules.
        /// </summary>
        private const string Scope = "b-bsx7kz2eod";

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private BonusRateHistoryService RateHistoryService { get; set; } = default!;
        [Inject] private OrderStatisticsService StatsService { get; set; } = default!;
        /// <summary>
        /// Both OnInitializedAsync and LoadData query through this context. Inside LoadData,
        /// loadLock serializes the queries.
        /// </summary>
        [Inject] private ApplicationDbContext DbContext { get; set; } = default!;

        /// <summary>
        /// Stays null until OnInitializedAsync reads the first AppSettings row. While it is null
        /// the page shows only the spinner, NormaForProcess returns 0, and LoadData does nothing.
        /// </summary>
        private AppSettings? settings;
        /// <summary>
        /// Holds the collector and packer lists together. That is why switching process re-filters
        /// without reloading. It stays null until a load succeeds, and the null state is what shows
        /// the "Wybierz zakres dat" prompt.
        /// </summary>
        private DailyKpiData? kpiData;
        private bool isLoading;
        /// <summary>
        /// The user id picked in the worker dropdown. Null means every worker is shown.
        /// </summary>
        private long? workerFilter;
        /// <summary>
        /// Holds "today", "week", "month" or null, and only controls which quick-date button is
        /// highlighted. Editing either date input resets it to null.
        /// </summary>
        private string? activeQuickDate;
        /// <summary>
        /// The modal appears only when showModal is true and selectedKpi is set. selectedKpi can be
        /// a real daily record or a period total built by ShowPeriodSummary; isPeriodSummary tells
        /// the two apart.
        /// </summary>
        private bool showModal;
        private UserDailyKpi? selectedKpi;
        private DateTime selectedDate;
        /// <summary>
        /// The rates in effect on selectedDate, looked up from rateHistory in ShowDetail.
        /// ShowPeriodSummary sets it to null, so the rates block is hidden for period totals.
        /// </summary>
        private BonusRateHistory? selectedRates;
        private bool isPeriodSummary;

        /// <summary>
        /// Lets only one LoadData run at a time. A second trigger waits for the first to finish
        /// instead of overlapping it on the shared DbContext.
        /// </summary>
        private readonly SemaphoreSlim loadLock = new(1, 1);
        private List<BonusRateHistory> rateHistory = new();
        /// <summary>
        /// The applied range, inclusive at both ends. The default of today minus 13 days through
        /// today gives 14 day columns.
        /// </summary>
        private DateTime startDate = DateTime.Today.AddDays(-13);
        private DateTime endDate = DateTime.Today;
        /// <summary>
        /// The values shown in the date inputs. They are copied into startDate and endDate only by
        /// ApplyDatesAndLoad; the quick-date setters assign both pairs together.
        /// </summary>
        private DateTime pendingStartDate = DateTime.Today.AddDays(-13);
        private DateTime pendingEndDate = DateTime.Today;
        /// <summary>
        /// Either "collecting" or "packing". ActiveKpis and NormaForProcess treat any value other
        /// than "collecting" as packing.
        /// </summary>
        private string activeProcess = "collecting";
        /// <summary>
        /// Either "wydajnosc" (orders per hour) or "premia" (bonus). Rendering and export compare
        /// against these exact strings.
        /// </summary>
        private string activeMode = "wydajnosc";
        /// <summary>
        /// searchQuery is the filter actually applied. searchInput follows every keystroke and is
        /// copied into searchQuery only by ApplySearch.
        /// </summary>
        private string searchQuery = "";
        private string searchInput = "";
        private string selectedUserName = "";

        /// <summary>
        /// A string view of workerFilter for binding the dropdown. An empty or non-numeric value
        /// clears the filter; for example "42" becomes 42 and "" becomes null.
        /// </summary>
        private string workerFilterStr
        {
            get => workerFilter?.ToString() ?? "";
            set => workerFilter = !string.IsNullOrEmpty(value) && long.TryParse(value, out var id) ? id : null;
        }

        /// <summary>
        /// Selects the picking or packing norm from the current settings. A result of 0 (no
        /// settings, or no norm configured) turns off red/green cell colouring, the legend and the
        /// modal's norm row.
        /// </summary>
        private decimal NormaForProcess =>
            activeProcess == "collecting"
                ? settings?.NormaPickingZamH ?? 0m
                : settings?.NormaPackingZamH ?? 0m;

        /// <summary>
        /// Re-evaluated on every access. Returns the loaded list for the active process, or a fresh
        /// empty list before any data is loaded, so callers never receive null.
        /// </summary>
        private List<UserDailyKpi> ActiveKpis
        {
            get
            {
                if (kpiData == null)
                    return new List<UserDailyKpi>();
                return activeProcess == "collecting" ? kpiData.CollectorKpis : kpiData.PackerKpis;
            }
        }

        /// <summary>
        /// Lists every day from startDate to endDate inclusive; for example, the 1st to the 14th
        /// gives (13) + 1 = 14 dates. ApplyDatesAndLoad and the quick-date setters keep startDate
        /// no later than endDate, which keeps the count at least 1.
        /// </summary>
        private IEnumerable<DateTime> DateRange =>
            Enumerable.Range(0, (endDate - startDate).Days + 1).Select(i => startDate.AddDays(i));

        /// <summary>
        /// Every user with at least one record in the active process, sorted by the name on that
        /// user's first record. This order sets the P-numbers from GetWorkerId, the dropdown order
        /// and the export row order.
        /// </summary>
        private IEnumerable<long> UserIds =>
            ActiveKpis.Select(k => k.UserId)
                .Distinct()
                .OrderBy(id => ActiveKpis.FirstOrDefault(k => k.UserId == id)?.UserName ?? "");

        /// <summary>
        /// The rows the table shows. A user appears only if they pass both the worker filter and a
        /// case-insensitive substring match of the applied search. The dropdown and the exports use
        /// UserIds instead and ignore both filters.
        /// </summary>
        private IEnumerable<long> DisplayedUserIds =>
            UserIds.Where(id =>
                (!workerFilter.HasValue || id == workerFilter.Value) &&
                (string.IsNullOrEmpty(searchQuery) || GetUserName(id).Contains(searchQuery, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Renders three states: a loading spinner while settings are null, a notice when KPIs are
        /// disabled in settings, or the filters and grid. Sequence numbers are fixed for each call
        /// site and unique across all the helper methods, because Blazor uses them to match
        /// elements between renders. New elements need numbers that are not already used.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid px-4 py-3");
            builder.AddAttribute(2, Scope);
            builder.AddMarkupContent(3, "<div class=\"d-flex justify-content-between align-items-center mb-2\" b-bsx7kz2eod><h3 class=\"mb-0\" b-bsx7kz2eod>💰 Premie / Kalendarz KPI</h3></div>\r\n\r\n    ");
            builder.AddMarkupContent(4, "<details class=\"alert alert-info py-2 mb-3 kpi-time-info\" b-bsx7kz2eod><summary b-bsx7kz2eod><i class=\"bi bi-info-circle me-2\" b-bsx7kz2eod></i>\r\n            <strong b-bsx7kz2eod>Jak jest liczony czas?</strong> Wydajność (zam./h) bazuje na <em b-bsx7kz2eod>faktycznym</em> czasie pracy — bez przerw między zamówieniami.\r\n            <span class=\"text-muted small ms-2\" b-bsx7kz2eod>(rozwiń przykład)</span></summary>\r\n        <div class=\"mt-2 ps-4 small\" b-bsx7kz2eod><p class=\"mb-2\" b-bsx7kz2eod>\r\n                Sumowane są wyłącznie okresy realnego zbierania/pakowania poszczególnych zamówień\r\n                (od „Rozpoczęcie\" do „Zakończenie\" każdej operacji). Idle time — przerwy między\r\n                kolejnymi zamówieniami, kawa, oczekiwanie na koszyk — nie wlicza się do mianownika.\r\n                Dlatego ZamH na tej stronie pokazuje <strong b-bsx7kz2eod>tempo pracy</strong>, a nie obecność.\r\n            </p>\r\n            <p class=\"mb-1\" b-bsx7kz2eod><strong b-bsx7kz2eod>Przykład:</strong></p>\r\n            <ul class=\"mb-2\" b-bsx7kz2eod><li b-bsx7kz2eod>09:00–09:03 — zbieranie zamówienia A (<strong b-bsx7kz2eod>3 min</strong>)</li>\r\n                <li b-bsx7kz2eod>09:03–09:10 — przerwa, brak aktywności (7 min — <em b-bsx7kz2eod>nie liczy się</em>)</li>\r\n                <li b-bsx7kz2eod>09:10–09:14 — zbieranie zamówienia B (<strong b-bsx7kz2eod>4 min</strong>)</li></ul>\r\n            <p class=\"mb-1\" b-bsx7kz2eod>Czas faktyczny: <strong b-bsx7kz2eod>7 minut</strong> (3 + 4), nie 14.</p>\r\n            <p class=\"mb-2\" b-bsx7kz2eod>Wydajność: 2 zam. / (7/60 h) ≈ <strong b-bsx7kz2eod>17 zam./h</strong>.</p>\r\n            <p class=\"mb-0 text-muted\" b-bsx7kz2eod>\r\n                Ta sama logika obowiązuje w kolumnie „Śr./godz. (czas fakt.)\" na\r\n                <a href=\"/analytics\" b-bsx7kz2eod>/analityka</a>. Pozwala to porównywać tempo niezależnie od długości\r\n                zmiany — pracownik 8h w magazynie, który faktycznie zbierał 4h, ma realną wydajność z 4h.\r\n            </p></div></details>\r\n\r\n    ");

            RenderToolbar(builder);

            // When the KPI feature is disabled, the filters and table are not rendered. The
            // toolbar above is still shown.
            if (settings != null && !settings.ShowNormsAndBonuses)
            {
                builder.AddMarkupContent(72, "<div class=\"alert alert-info\" b-bsx7kz2eod><i class=\"bi bi-info-circle me-2\" b-bsx7kz2eod></i>\r\n            Funkcja KPI jest wyłączona. Włącz ją w <a href=\"settings\" b-bsx7kz2eod>Ustawieniach</a> (sekcja \"Normy i Premie\").\r\n        </div>");
            }
            else if (settings != null)
            {
                RenderFilters(builder);

                // kpiData is null before the first successful load. It also stays null when the
                // feature is off or the range was reversed, because LoadData returns early in
                // those cases.
                if (kpiData == null)
                {
                    builder.AddMarkupContent(171, "<div class=\"text-center py-5 text-muted\" b-bsx7kz2eod>Wybierz zakres dat i kliknij Wczytaj.</div>");
                }
                else if (!ActiveKpis.Any())
                {
                    builder.AddMarkupContent(172, "<div class=\"alert alert-secondary\" b-bsx7kz2eod>Brak danych w wybranym zakresie.</div>");
                }
                else
                {
                    RenderKpiTable(builder);
                }
            }
            else
            {
                builder.AddMarkupContent(272, "<div class=\"spinner-border\" role=\"status\" b-bsx7kz2eod><span class=\"visually-hidden\" b-bsx7kz2eod>Ładowanie...</span></div>");
            }
            builder.CloseElement();

            // The modal is emitted after the page's root div closes, so it sits beside the page
            // content as a full-screen overlay.
            if (showModal && selectedKpi != null)
            {
                RenderDetailModal(builder, selectedKpi);
            }
        }

        /// <summary>
        /// Date inputs write only the pending dates. Wczytaj applies them and reloads, and it is
        /// disabled while a load is running. Quick-date buttons apply and reload immediately.
        /// Export buttons appear only when the active process has records.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "d-flex gap-2 align-items-center flex-wrap mb-3");
            builder.AddAttribute(7, Scope);

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex align-items-center gap-1");
            builder.AddAttribute(10, Scope);
            builder.AddMarkupContent(11, "<label class=\"form-label mb-0 me-1 text-nowrap\" b-bsx7kz2eod>Od:</label>\r\n            ");
            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "type", "date");
            builder.AddAttribute(14, "class", "form-control form-control-sm");
            // Date inputs exchange values in yyyy-MM-dd format, so the pending date is formatted
            // that way.
            builder.AddAttribute(15, "value", pendingStartDate.ToString("yyyy-MM-dd"));
            // Uses a plain change handler rather than two-way binding, so OnStartDateChanged can
            // ignore values that do not parse.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnStartDateChanged));
            builder.AddAttribute(17, "style", "width:140px;");
            builder.AddAttribute(18, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            ");
            builder.AddMarkupContent(20, "<label class=\"form-label mb-0 mx-1 text-nowrap\" b-bsx7kz2eod>Do:</label>\r\n            ");
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "type", "date");
            builder.AddAttribute(23, "class", "form-control form-control-sm");
            builder.AddAttribute(24, "value", pendingEndDate.ToString("yyyy-MM-dd"));
            builder.AddAttribute(25, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEndDateChanged));
            builder.AddAttribute(26, "style", "width:140px;");
            builder.AddAttribute(27, Scope);
            builder.CloseElement();
            builder.AddMarkupContent(28, "\r\n            ");
            builder.OpenElement(29, "button");
            builder.AddAttribute(30, "class", "btn btn-primary btn-sm ms-1");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyDatesAndLoad));
            // Disabling the button during a load keeps repeated clicks from queuing more loads
            // behind loadLock.
            builder.AddAttribute(32, "disabled", isLoading);
            builder.AddAttribute(33, Scope);
            if (isLoading)
            {
                builder.AddMarkupContent(34, "<span class=\"spinner-border spinner-border-sm me-1\" b-bsx7kz2eod></span>");
            }
            builder.AddMarkupContent(35, "                Wczytaj\r\n            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n        ");

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "btn-group btn-group-sm");
            builder.AddAttribute(39, "role", "group");
            builder.AddAttribute(40, Scope);
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "btn " + (activeQuickDate == "today" ? "btn-secondary" : "btn-outline-secondary"));
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetToday));
            builder.AddAttribute(45, Scope);
            builder.AddMarkupContent(46, "Dziś");
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n            ");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "btn " + (activeQuickDate == "week" ? "btn-secondary" : "btn-outline-secondary"));
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetThisWeek));
            builder.AddAttribute(52, Scope);
            builder.AddMarkupContent(53, "Ten tydzień");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\r\n            ");
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "class", "btn " + (activeQuickDate == "month" ? "btn-secondary" : "btn-outline-secondary"));
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SetThisMonth));
            builder.AddAttribute(59, Scope);
            builder.AddMarkupContent(60, "Ten miesiąc");
            builder.CloseElement();
            builder.CloseElement();

            // The export buttons follow the active process, because both exports read ActiveKpis.
            if (kpiData != null && ActiveKpis.Any())
            {
                builder.OpenElement(61, "button");
                builder.AddAttribute(62, "class", "btn btn-outline-success btn-sm");
                builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportExcel));
                builder.AddAttribute(64, Scope);
                builder.AddMarkupContent(65, "<i class=\"bi bi-file-earmark-excel me-1\" b-bsx7kz2eod></i>Eksportuj Excel\r\n            ");
                builder.CloseElement();
                builder.AddMarkupContent(66, "\r\n            ");
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportCsv));
                builder.AddAttribute(70, Scope);
                builder.AddMarkupContent(71, "<i class=\"bi bi-file-earmark-spreadsheet me-1\" b-bsx7kz2eod></i>CSV\r\n            ");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the process and mode toggles, then the worker dropdown and search box (only once
        /// data is loaded), then the norm legend and an informational link.
        /// </summary>
        private void RenderFilters(RenderTreeBuilder builder)
        {
            const string toggleStyle = "min-width:110px; height:32px; padding-top:0; padding-bottom:0;";

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "card mb-3");
            builder.AddAttribute(75, Scope);
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "card-body py-2");
            builder.AddAttribute(78, Scope);
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "d-flex gap-2 align-items-center flex-wrap");
            builder.AddAttribute(81, Scope);

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "d-flex");
            builder.AddAttribute(84, "style", "height:32px; flex-shrink:0;");
            builder.AddAttribute(85, Scope);

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "btn-group btn-group-sm me-2");
            builder.AddAttribute(88, "role", "group");
            builder.AddAttribute(89, "style", "height:32px;");
            builder.AddAttribute(90, Scope);
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "type", "button");
            builder.AddAttribute(93, "class", "btn " + (activeProcess == "collecting" ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(94, "style", toggleStyle);
            // Each toggle passes its own literal to SetProcess. SetProcess also clears the worker
            // filter and search.
            builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetProcess("collecting")));
            builder.AddAttribute(96, Scope);
            builder.AddMarkupContent(97, "🧺 Zbieranie");
            builder.CloseElement();
            builder.AddMarkupContent(98, "\r\n                        ");
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "type", "button");
            builder.AddAttribute(101, "class", "btn " + (activeProcess == "packing" ? "btn-primary" : "btn-outline-primary"));
            builder.AddAttribute(102, "style", toggleStyle);
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetProcess("packing")));
            builder.AddAttribute(104, Scope);
            builder.AddMarkupContent(105, "📦 Pakowanie");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n                    ");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "btn-group btn-group-sm");
            builder.AddAttribute(109, "role", "group");
            builder.AddAttribute(110, "style", "height:32px;");
            builder.AddAttribute(111, Scope);
            builder.OpenElement(112, "button");
            builder.AddAttribute(113, "type", "button");
            builder.AddAttribute(114, "class", "btn " + (activeMode == "wydajnosc" ? "btn-success" : "btn-outline-success"));
            builder.AddAttribute(115, "style", toggleStyle);
            builder.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode("wydajnosc")));
            builder.AddAttribute(117, Scope);
            builder.AddMarkupContent(118, "📊 Wydajność");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n                        ");
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "class", "btn " + (activeMode == "premia" ? "btn-warning" : "btn-outline-warning"));
            builder.AddAttribute(123, "style", toggleStyle);
            builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode("premia")));
            builder.AddAttribute(125, Scope);
            builder.AddMarkupContent(126, "💰 Premia");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (kpiData != null)
            {
                builder.OpenElement(127, "select");
                builder.AddAttribute(128, "class", "form-select form-select-sm");
                builder.AddAttribute(129, "style", "width:auto;");
                // The dropdown is bound through workerFilterStr. CreateBinder writes the chosen
                // value back, and SetUpdatesAttributeName tells the renderer that "value" is the
                // attribute this change event updates.
                builder.AddAttribute(130, "value", BindConverter.FormatValue(workerFilterStr));
                builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, value => { workerFilterStr = value ?? ""; }, workerFilterStr));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(132, Scope);
                builder.OpenElement(133, "option");
                // The option with an empty value maps to a null workerFilter, meaning all workers.
                builder.AddAttribute(134, "value");
                builder.AddAttribute(135, Scope);
                builder.AddContent(136, "Wszyscy pracownicy");
                builder.CloseElement();
                // Lists every user in the active process regardless of the search text. Choosing
                // one the search hides therefore gives an empty table body.
                foreach (var userId in UserIds)
                {
                    builder.OpenElement(137, "option");
                    builder.AddAttribute(138, "value", userId);
                    builder.AddAttribute(139, Scope);
                    builder.AddContent(140, GetUserName(userId));
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(141, "\r\n                        ");

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "input-group input-group-sm");
                builder.AddAttribute(144, "style", "width:230px;");
                builder.AddAttribute(145, Scope);
                builder.OpenElement(146, "input");
                builder.AddAttribute(147, "type", "search");
                builder.AddAttribute(148, "class", "form-control");
                builder.AddAttribute(149, "placeholder", "Szukaj pracownika...");
                // Pressing Enter applies the search. Typing only updates searchInput through
                // oninput and does not filter until then.
                builder.AddAttribute(150, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
                builder.AddAttribute(151, "value", BindConverter.FormatValue(searchInput));
                builder.AddAttribute(152, "oninput", EventCallback.Factory.CreateBinder(this, value => { searchInput = value ?? ""; }, searchInput));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(153, Scope);
                builder.CloseElement();
                builder.AddMarkupContent(154, "\r\n                            ");
                builder.OpenElement(155, "button");
                builder.AddAttribute(156, "class", "btn btn-outline-secondary");
                builder.AddAttribute(157, "type", "button");
                builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplySearch));
                builder.AddAttribute(159, Scope);
                builder.AddMarkupContent(160, "🔍");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Uses the same condition as GetCellClass for red/green colouring, so the legend
            // appears exactly when the colours mean something.
            if (activeMode == "wydajnosc" && NormaForProcess > 0m)
            {
                builder.OpenElement(161, "small");
                builder.AddAttribute(162, "class", "text-muted");
                builder.AddAttribute(163, Scope);
                builder.AddMarkupContent(164, "\r\n                            Norma: ");
                builder.OpenElement(165, "strong");
                builder.AddAttribute(166, Scope);
                builder.AddContent(167, NormaForProcess.ToString("0.##"));
                builder.AddContent(168, " zam./h");
                builder.CloseElement();
                builder.AddMarkupContent(169, "\r\n                            &nbsp;🟢 ≥ norma &nbsp;🔴 &lt; norma &nbsp;⬜ brak danych\r\n                        ");
                builder.CloseElement();
            }

            builder.AddMarkupContent(170, "<small class=\"text-muted ms-auto d-flex align-items-center gap-2\" b-bsx7kz2eod><span title=\"Pracownik może mieć dane w obu procesach, jeśli pełnił obie role tego samego dnia.\" b-bsx7kz2eod>ℹ\uFE0F Ten sam pracownik może pojawiać się w zbieraniu i pakowaniu</span>\r\n                        <a href=\"/user-mapping\" class=\"text-decoration-none\" b-bsx7kz2eod>👥 Zarządzaj programem premii</a></small>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Draws one column per day in DateRange and one row per displayed user, plus a summary
        /// column and a team footer. Every rate here is total orders divided by total actual hours,
        /// not a mean of daily ZamH. For example, 10 orders in 1 h and 10 orders in 4 h give 20 / 5
        /// = 4.0, while averaging the daily rates 10 and 2.5 would give 6.25.
        /// </summary>
        private void RenderKpiTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "table-responsive kpi-table-wrapper");
            builder.AddAttribute(175, Scope);
            builder.OpenElement(176, "table");
            builder.AddAttribute(177, "class", "table table-sm table-bordered kpi-table");
            builder.AddAttribute(178, Scope);

            builder.OpenElement(179, "thead");
            builder.AddAttribute(180, "class", "table-dark");
            builder.AddAttribute(181, Scope);
            builder.OpenElement(182, "tr");
            builder.AddAttribute(183, Scope);
            builder.AddMarkupContent(184, "<th class=\"sticky-col\" b-bsx7kz2eod>Pracownik</th>");
            foreach (var day in DateRange)
            {
                builder.OpenElement(185, "th");
                builder.AddAttribute(186, "class", "text-center day-col");
                builder.AddAttribute(187, Scope);
                builder.OpenElement(188, "div");
                builder.AddAttribute(189, Scope);
                builder.AddContent(190, day.ToString("dd.MM"));
                builder.CloseElement();
                builder.AddMarkupContent(191, "\r\n                                    ");
                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "day-name");
                builder.AddAttribute(194, Scope);
                builder.AddContent(195, GetDayName(day));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(196, "th");
            builder.AddAttribute(197, "class", "text-center summary-col");
            builder.AddAttribute(198, Scope);
            builder.AddContent(199, activeMode == "premia" ? "Suma premii" : "Śr. ZamH");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(200, "\r\n                    ");

            builder.OpenElement(201, "tbody");
            builder.AddAttribute(202, Scope);
            foreach (var userId in DisplayedUserIds)
            {
                // Captured once so the day-cell and summary-cell click handlers show the same name
                // as the row.
                var userName = GetUserName(userId);
                builder.OpenElement(203, "tr");
                builder.AddAttribute(204, Scope);
                builder.OpenElement(205, "td");
                builder.AddAttribute(206, "class", "sticky-col user-name-cell");
                builder.AddAttribute(207, Scope);
                builder.OpenElement(208, "span");
                builder.AddAttribute(209, "class", "worker-id");
                builder.AddAttribute(210, Scope);
                builder.AddContent(211, GetWorkerId(userId));
                builder.CloseElement();
                builder.AddContent(212, userName);
                builder.CloseElement();

                foreach (var day in DateRange)
                {
                    var kpi = GetKpi(userId, day);
                    builder.OpenElement(213, "td");
                    builder.AddAttribute(214, "class", "text-center kpi-cell " + GetCellClass(kpi));
                    // The lambda captures this iteration's kpi, userName and day, so each cell
                    // opens its own record. Cells with no record are still clickable, but
                    // ShowDetail ignores a null kpi.
                    builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowDetail(kpi, userName, day)));
                    builder.AddAttribute(216, "style", "cursor: pointer;");
                    builder.AddAttribute(217, Scope);
                    if (kpi != null)
                    {
                        if (activeMode == "wydajnosc")
                        {
                            builder.OpenElement(218, "span");
                            builder.AddAttribute(219, "class", "kpi-value");
                            builder.AddAttribute(220, Scope);
                            // Shows the record's ZamH to one decimal place. The colour class above
                            // compares that record's norm result.
                            builder.AddContent(221, kpi.ZamH.ToString("0.#"));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(222, "span");
                            builder.AddAttribute(223, "class", "kpi-value");
                            builder.AddAttribute(224, Scope);
                            builder.AddContent(225, kpi.BonusPln.ToString("0.00"));
                            builder.AddMarkupContent(226, " zł");
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        builder.AddMarkupContent(227, "<span class=\"text-muted kpi-empty\" b-bsx7kz2eod>—</span>");
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(228, "td");
                builder.AddAttribute(229, "class", "text-center summary-col kpi-cell");
                // Opens a summary built from all of this user's records in the loaded range.
                builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowPeriodSummary(userId, userName)));
                builder.AddAttribute(231, "style", "cursor: pointer;");
                builder.AddAttribute(232, Scope);
                // GetUserKpis is not filtered by date, but every loaded record belongs to the
                // applied range.
                var userKpis = GetUserKpis(userId);
                if (activeMode == "wydajnosc")
                {
                    // An integer divided by a double gives a double rate. When there are zero
                    // hours the rate is 0, not infinity.
                    int orders = userKpis.Sum(k => k.OrderCount);
                    double hours = userKpis.Sum(k => k.ActualTimeHours);
                    double rate = hours > 0 ? orders / hours : 0;
                    builder.OpenElement(233, "strong");
                    builder.AddAttribute(234, Scope);
                    builder.AddContent(235, rate.ToString("0.#"));
                    builder.CloseElement();
                }
                else
                {
                    decimal bonus = userKpis.Sum(k => k.BonusPln);
                    builder.OpenElement(236, "strong");
                    builder.AddAttribute(237, Scope);
                    builder.AddContent(238, bonus.ToString("0.00"));
                    builder.AddMarkupContent(239, " zł");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(240, "\r\n                    ");

            builder.OpenElement(241, "tfoot");
            builder.AddAttribute(242, "class", "table-secondary");
            builder.AddAttribute(243, Scope);
            builder.OpenElement(244, "tr");
            builder.AddAttribute(245, Scope);
            builder.OpenElement(246, "td");
            builder.AddAttribute(247, "class", "sticky-col fw-bold");
            builder.AddAttribute(248, Scope);
            builder.AddContent(249, activeMode == "premia" ? "Suma zespołu" : "Średnia zespołu");
            builder.CloseElement();
            foreach (var day in DateRange)
            {
                // Footer totals come from ActiveKpis, so they include every user in the process,
                // not only the rows that remain after the worker or search filters.
                var dayKpis = GetDayKpis(day);
                builder.OpenElement(250, "td");
                builder.AddAttribute(251, "class", "text-center");
                builder.AddAttribute(252, Scope);
                if (activeMode == "wydajnosc")
                {
                    int orders = dayKpis.Sum(k => k.OrderCount);
                    double hours = dayKpis.Sum(k => k.ActualTimeHours);
                    double rate = hours > 0 ? orders / hours : 0;
                    // A day with zero hours or zero orders gives a rate of 0 and shows a dash.
                    if (rate > 0)
                    {
                        builder.OpenElement(253, "small");
                        builder.AddAttribute(254, Scope);
                        builder.AddContent(255, rate.ToString("0.#"));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(256, "<small class=\"text-muted\" b-bsx7kz2eod>—</small>");
                    }
                }
                else
                {
                    decimal bonus = dayKpis.Sum(k => k.BonusPln);
                    // A day whose bonus total is zero or less shows a dash instead of an amount.
                    if (bonus > 0m)
                    {
                        builder.OpenElement(257, "small");
                        builder.AddAttribute(258, Scope);
                        builder.AddContent(259, bonus.ToString("0.00"));
                        builder.AddMarkupContent(260, " zł");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(261, "<small class=\"text-muted\" b-bsx7kz2eod>—</small>");
                    }
                }
                builder.CloseElement();
            }
            builder.OpenElement(262, "td");
            builder.AddAttribute(263, "class", "text-center");
            builder.AddAttribute(264, Scope);
            if (activeMode == "wydajnosc")
            {
                // The overall footer value combines every loaded record for the process. It is
                // ignored by the display filters in the same way as the daily footer cells.
                int orders = ActiveKpis.Sum(k => k.OrderCount);
                double hours = ActiveKpis.Sum(k => k.ActualTimeHours);
                double rate = hours > 0 ? orders / hours : 0;
                builder.OpenElement(265, "strong");
                builder.AddAttribute(266, Scope);
                builder.AddContent(267, rate.ToString("0.#"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(268, "strong");
                builder.AddAttribute(269, Scope);
                builder.AddContent(270, ActiveKpis.Sum(k => k.BonusPln).ToString("0.00"));
                builder.AddMarkupContent(271, " zł");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A click on the dimmed overlay closes the modal. The inner dialog stops click
        /// propagation, so clicks inside the dialog do not reach the overlay handler. The body
        /// shows the passed record's figures, the norm verdict, the bonus or the reason it was
        /// blocked, and, for a single day, the rates that applied.
        /// </summary>
        private void RenderDetailModal(RenderTreeBuilder builder, UserDailyKpi kpi)
        {
            builder.OpenElement(273, "div");
            builder.AddAttribute(274, "class", "modal fade show d-block");
            builder.AddAttribute(275, "tabindex", "-1");
            builder.AddAttribute(276, "style", "background: rgba(0,0,0,0.5);");
            builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(278, Scope);
            builder.OpenElement(279, "div");
            builder.AddAttribute(280, "class", "modal-dialog");
            // Without this, every click inside the dialog would bubble up to the overlay and call
            // CloseModal.
            builder.AddEventStopPropagationAttribute(281, "onclick", true);
            builder.AddAttribute(282, Scope);
            builder.OpenElement(283, "div");
            builder.AddAttribute(284, "class", "modal-content");
            builder.AddAttribute(285, Scope);

            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "modal-header");
            builder.AddAttribute(288, Scope);
            builder.OpenElement(289, "h5");
            builder.AddAttribute(290, "class", "modal-title");
            builder.AddAttribute(291, Scope);
            builder.AddContent(292, selectedUserName);
            builder.AddMarkupContent(293, " —\r\n");
            // A period summary shows the applied range, not the pending dates in the inputs.
            if (isPeriodSummary)
            {
                builder.OpenElement(294, "span");
                builder.AddAttribute(295, Scope);
                builder.AddContent(296, "okres ");
                builder.AddContent(297, startDate.ToString("dd.MM.yyyy"));
                builder.AddMarkupContent(298, " – ");
                builder.AddContent(299, endDate.ToString("dd.MM.yyyy"));
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(300, "span");
                builder.AddAttribute(301, Scope);
                builder.AddContent(302, selectedDate.ToString("dd.MM.yyyy"));
                builder.CloseElement();
            }
            builder.AddContent(303, activeProcess == "collecting" ? " 🧺 Zbieranie" : " 📦 Pakowanie");
            builder.CloseElement();
            builder.AddMarkupContent(304, "\r\n                    ");
            builder.OpenElement(305, "button");
            builder.AddAttribute(306, "type", "button");
            builder.AddAttribute(307, "class", "btn-close");
            builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(309, Scope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(310, "\r\n                ");

            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "modal-body");
            builder.AddAttribute(313, Scope);
            builder.OpenElement(314, "dl");
            builder.AddAttribute(315, "class", "row mb-0");
            builder.AddAttribute(316, Scope);

            builder.AddMarkupContent(317, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Zamówienia</dt>\r\n                        ");
            builder.OpenElement(318, "dd");
            builder.AddAttribute(319, "class", "col-sm-6");
            builder.AddAttribute(320, Scope);
            builder.AddContent(321, kpi.OrderCount);
            builder.CloseElement();
            builder.AddMarkupContent(322, "\r\n                        ");

            builder.AddMarkupContent(323, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Sztuki</dt>\r\n                        ");
            builder.OpenElement(324, "dd");
            builder.AddAttribute(325, "class", "col-sm-6");
            builder.AddAttribute(326, Scope);
            builder.AddContent(327, kpi.ItemsCount);
            builder.CloseElement();
            builder.AddMarkupContent(328, "\r\n                        ");

            builder.AddMarkupContent(329, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Waga</dt>\r\n                        ");
            builder.OpenElement(330, "dd");
            builder.AddAttribute(331, "class", "col-sm-6");
            builder.AddAttribute(332, Scope);
            // The unit text comes from settings, with "kg" when there are no settings.
            builder.AddContent(333, kpi.TotalWeight.ToString("0.##"));
            builder.AddContent(334, " ");
            builder.AddContent(335, settings?.WeightUnit ?? "kg");
            builder.CloseElement();
            builder.AddMarkupContent(336, "\r\n                        ");

            builder.AddMarkupContent(337, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Czas faktyczny</dt>\r\n                        ");
            builder.OpenElement(338, "dd");
            builder.AddAttribute(339, "class", "col-sm-6");
            builder.AddAttribute(340, Scope);
            // Shows actual working time as hours, minutes and seconds rather than a decimal number
            // of hours.
            builder.AddContent(341, FormatHours(kpi.ActualTimeHours));
            builder.CloseElement();
            builder.AddMarkupContent(342, "\r\n                        ");

            builder.AddMarkupContent(343, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Zam./h (czas faktyczny)</dt>\r\n                        ");
            builder.OpenElement(344, "dd");
            builder.AddAttribute(345, "class", "col-sm-6");
            builder.AddAttribute(346, Scope);
            builder.OpenElement(347, "strong");
            builder.AddAttribute(348, Scope);
            builder.AddContent(349, kpi.ZamH.ToString("0.##"));
            builder.CloseElement();
            builder.CloseElement();

            // The norm figure shown is the current setting from NormaForProcess. The block further
            // down shows the historical rates for the selected day.
            if (NormaForProcess > 0m)
            {
                builder.AddMarkupContent(350, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Norma</dt>\r\n                            ");
                builder.OpenElement(351, "dd");
                builder.AddAttribute(352, "class", "col-sm-6 " + (kpi.NormMet ? "text-success" : "text-danger"));
                builder.AddAttribute(353, Scope);
                builder.AddContent(354, NormaForProcess.ToString("0.##"));
                builder.AddMarkupContent(355, " zam./h\r\n                                ");
                builder.AddContent(356, kpi.NormMet ? " ✓ Osiągnięta" : " ✗ Nie osiągnięta");
                builder.CloseElement();
            }

            builder.AddMarkupContent(357, "<dt class=\"col-sm-6\" b-bsx7kz2eod>Premia</dt>\r\n                        ");
            builder.OpenElement(358, "dd");
            builder.AddAttribute(359, "class", "col-sm-6");
            builder.AddAttribute(360, Scope);
            // Daily records carry eligibility and a blocked reason from the statistics service.
            // Period summaries set eligibility to whether the summed bonus is positive.
            if (kpi.BonusEligible)
            {
                builder.OpenElement(361, "span");
                builder.AddAttribute(362, "class", "text-success fw-bold");
                builder.AddAttribute(363, Scope);
                builder.AddContent(364, kpi.BonusPln.ToString("0.00"));
                builder.AddMarkupContent(365, " zł");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(366, "span");
                builder.AddAttribute(367, "class", "text-muted");
                builder.AddAttribute(368, Scope);
                builder.AddMarkupContent(369, "0.00 zł (");
                builder.AddContent(370, kpi.BonusBlockedReason);
                builder.AddContent(371, ")");
                builder.CloseElement();
            }
            builder.CloseElement();

            // This only picks a label. SimulatedOrdersMode 3 reads as counted in the time; any
            // other value, or missing settings (treated as 2), reads as excluded.
            if (kpi.SimulatedOrderCount > 0)
            {
                string simulatedNote = (settings?.SimulatedOrdersMode ?? 2) == 3 ? "wliczone w czas" : "wykluczone z czasu";
                builder.AddMarkupContent(372, "<dt class=\"col-sm-6 text-warning\" b-bsx7kz2eod>Zamówienia z symul. czasem</dt>\r\n                            ");
                builder.OpenElement(373, "dd");
                builder.AddAttribute(374, "class", "col-sm-6 text-warning");
                builder.AddAttribute(375, Scope);
                builder.AddContent(376, kpi.SimulatedOrderCount);
                builder.AddContent(377, " (");
                builder.AddContent(378, simulatedNote);
                builder.AddContent(379, ")");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Shown only for single-day records, because ShowPeriodSummary clears selectedRates
            // and a range can span several rate periods.
            if (selectedRates != null && !isPeriodSummary)
            {
                builder.AddMarkupContent(380, "<hr class=\"my-2\" b-bsx7kz2eod>\r\n                        ");
                builder.OpenElement(381, "div");
                builder.AddAttribute(382, "class", "text-muted small");
                builder.AddAttribute(383, Scope);
                builder.OpenElement(384, "strong");
                builder.AddAttribute(385, Scope);
                builder.AddMarkupContent(386, "Stawki użyte do wyliczenia (");
                builder.AddContent(387, selectedRates.EffectiveFrom.ToString("dd.MM.yyyy"));
                builder.AddMarkupContent(388, "\r\n                            ");
                // A rate period with no end date is shown as open-ended with a "+".
                builder.AddContent(389, selectedRates.EffectiveTo.HasValue
                    ? $" – {selectedRates.EffectiveTo.Value:dd.MM.yyyy}"
                    : "+");
                builder.AddContent(390, "):");
                builder.CloseElement();
                // Shows only the picking rates or only the packing rates, matching the active
                // process.
                if (activeProcess == "collecting")
                {
                    builder.OpenElement(391, "div");
                    builder.AddAttribute(392, Scope);
                    builder.AddContent(393, "Norma: ");
                    builder.AddContent(394, selectedRates.NormaPickingZamH.ToString("0.##"));
                    builder.AddMarkupContent(395, " zam./h &nbsp;|&nbsp;\r\n                                    Za zam.: ");
                    builder.AddContent(396, selectedRates.PickingBonusPerOrder.ToString("0.##"));
                    builder.AddMarkupContent(397, " zł &nbsp;|&nbsp;\r\n                                    Za szt.: ");
                    builder.AddContent(398, selectedRates.PickingBonusPerItem.ToString("0.##"));
                    builder.AddMarkupContent(399, " zł &nbsp;|&nbsp;\r\n                                    Za ");
                    builder.AddContent(400, settings?.WeightUnit ?? "kg");
                    builder.AddContent(401, ": ");
                    builder.AddContent(402, selectedRates.PickingBonusPerKg.ToString("0.##"));
                    builder.AddMarkupContent(403, " zł");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(404, "div");
                    builder.AddAttribute(405, Scope);
                    builder.AddContent(406, "Norma: ");
                    builder.AddContent(407, selectedRates.NormaPackingZamH.ToString("0.##"));
                    builder.AddMarkupContent(408, " zam./h &nbsp;|&nbsp;\r\n                                    Za zam.: ");
                    builder.AddContent(409, selectedRates.PackingBonusPerOrder.ToString("0.##"));
                    builder.AddMarkupContent(410, " zł &nbsp;|&nbsp;\r\n                                    Za szt.: ");
                    builder.AddContent(411, selectedRates.PackingBonusPerItem.ToString("0.##"));
                    builder.AddMarkupContent(412, " zł &nbsp;|&nbsp;\r\n                                    Za ");
                    builder.AddContent(413, settings?.WeightUnit ?? "kg");
                    builder.AddContent(414, ": ");
                    builder.AddContent(415, selectedRates.PackingBonusPerKg.ToString("0.##"));
                    builder.AddMarkupContent(416, " zł");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(417, "\r\n                ");

            builder.OpenElement(418, "div");
            builder.AddAttribute(419, "class", "modal-footer");
            builder.AddAttribute(420, Scope);
            builder.OpenElement(421, "button");
            builder.AddAttribute(422, "type", "button");
            builder.AddAttribute(423, "class", "btn btn-secondary");
            builder.AddAttribute(424, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
            builder.AddAttribute(425, Scope);
            builder.AddContent(426, "Zamknij");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Builds a label "P" plus the user's one-based position in UserIds, padded to three
        /// digits; the third user becomes P003, and an id that is not found becomes P???. The
        /// number depends on name order within the active process and the loaded range, so the same
        /// person can get a different label after a process switch or a reload.
        /// </summary>
        private string GetWorkerId(long userId)
        {
            int index = UserIds.ToList().IndexOf(userId);
            if (index < 0)
                return "P???";
            return $"P{index + 1:D3}";
        }

        /// <summary>
        /// Reads the first AppSettings row and the rate history, then loads the default 14-day
        /// range. If the feature is disabled, LoadData returns immediately and kpiData stays null.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var s = await DbContext.AppSettings.FirstOrDefaultAsync();
            settings = s;
            rateHistory = await RateHistoryService.GetHistoryAsync();
            await LoadData();
        }

        /// <summary>
        /// Returns early, leaving kpiData unchanged, when settings are missing, the feature is
        /// disabled, or startDate is after endDate. Otherwise it takes loadLock, sets isLoading,
        /// builds the set of user ids marked IncludeInBonusProgram, refreshes the rate history and
        /// replaces kpiData. The finally block clears isLoading and releases the lock even if a
        /// query throws. The exception still propagates to the caller.
        /// </summary>
        private async Task LoadData()
        {
            if (settings == null || !settings.ShowNormsAndBonuses)
                return;
            if (startDate > endDate)
                return;

            await loadLock.WaitAsync();
            isLoading = true;
            try
            {
                var mappings = await DbContext.UserMappings.AsNoTracking().ToListAsync();
                // The service receives this as a HashSet of user ids, so repeated mappings for one
                // user collapse into a single entry.
                var bonusUserIds = mappings
                    .Where(u => u.IncludeInBonusProgram)
                    .Select(u => u.UserId)
                    .ToHashSet();
                // Reloaded on every load, so ShowDetail looks up rates in the same history the
                // KPIs were calculated from.
                rateHistory = await RateHistoryService.GetHistoryAsync();
                kpiData = await StatsService.GetDailyKpiWithHistoryAsync(startDate, endDate, rateHistory, settings, bonusUserIds);
            }
            finally
            {
                isLoading = false;
                loadLock.Release();
            }
        }

        /// <summary>
        /// Matches on exact DateTime equality. This works because the DateRange days and the record
        /// dates are both midnight values, and returns the first matching record.
        /// </summary>
        private UserDailyKpi? GetKpi(long userId, DateTime date) =>
            ActiveKpis.FirstOrDefault(k => k.UserId == userId && k.Date == date);

        private IEnumerable<UserDailyKpi> GetUserKpis(long userId) =>
            ActiveKpis.Where(k => k.UserId == userId);

        private IEnumerable<UserDailyKpi> GetDayKpis(DateTime date) =>
            ActiveKpis.Where(k => k.Date == date);

        /// <summary>
        /// Takes the name from the user's first record in the active process, or "User {id}" if
        /// there is none.
        /// </summary>
        private string GetUserName(long userId) =>
            ActiveKpis.FirstOrDefault(k => k.UserId == userId)?.UserName ?? $"User {userId}";

        /// <summary>
        /// The checks run in order: no record gives cell-empty; performance mode with a positive
        /// norm gives green or red from NormMet; bonus mode gives green for a positive bonus.
        /// Remaining cases are neutral if the record has orders and empty otherwise. For example,
        /// in bonus mode a day with 5 orders and 0 zł becomes cell-neutral.
        /// </summary>
        private string GetCellClass(UserDailyKpi? kpi)
        {
            if (kpi == null)
                return "cell-empty";

            if (activeMode == "wydajnosc" && NormaForProcess > 0m)
                return kpi.NormMet ? "cell-green" : "cell-red";

            if (activeMode == "premia")
            {
                if (kpi.BonusPln > 0m)
                    return "cell-green";
                return kpi.OrderCount > 0 ? "cell-neutral" : "cell-empty";
            }

            return kpi.OrderCount > 0 ? "cell-neutral" : "cell-empty";
        }

        /// <summary>
        /// Polish short weekday names for the header's second line. The default arm returns an
        /// empty string for any value outside the seven defined days.
        /// </summary>
        private string GetDayName(DateTime date) => date.DayOfWeek switch
        {
            DayOfWeek.Monday => "Pon",
            DayOfWeek.Tuesday => "Wt",
            DayOfWeek.Wednesday => "Śr",
            DayOfWeek.Thursday => "Czw",
            DayOfWeek.Friday => "Pt",
            DayOfWeek.Saturday => "Sob",
            DayOfWeek.Sunday => "Nd",
            _ => ""
        };

        /// <summary>
        /// Rounds to whole seconds, then splits into parts. For example, 1.5125 h is 5445 s, which
        /// gives 1 h, 1845 s remaining, 30 min and 45 s, shown as "1h 30min 45s". Zero-valued
        /// trailing parts are left out, and 0 hours prints "0s".
        /// </summary>
        private string FormatHours(double hours)
        {
            int totalSeconds = (int)Math.Round(hours * 3600);
            int h = totalSeconds / 3600;
            int m = totalSeconds % 3600 / 60;
            int s = totalSeconds % 60;

            if (h > 0)
                return s > 0 ? $"{h}h {m}min {s}s" : $"{h}h {m}min";
            if (m > 0)
                return s > 0 ? $"{m}min {s}s" : $"{m}min";
            return $"{s}s";
        }

        /// <summary>
        /// Does nothing for an empty cell. Otherwise it stores the record, name and date, and looks
        /// up the rates in effect on that date from the loaded history for the modal's rates block.
        /// </summary>
        private void ShowDetail(UserDailyKpi? kpi, string userName, DateTime date)
        {
            if (kpi == null)
                return;

            selectedKpi = kpi;
            selectedUserName = userName;
            selectedDate = date;
            selectedRates = BonusRateHistoryService.GetRatesForDate(rateHistory, date);
            isPeriodSummary = false;
            showModal = true;
        }

        /// <summary>
        /// Builds a synthetic UserDailyKpi by adding up all of the user's records for the active
        /// process. ZamH is total orders over total hours; for example, 30 orders in 2.5 h gives
        /// 12. NormMet compares that rate with the current NormaForProcess. The Date field is left
        /// at its default, because the modal header shows the range instead.
        /// </summary>
        private void ShowPeriodSummary(long userId, string userName)
        {
            var userKpis = GetUserKpis(userId).ToList();
            if (userKpis.Count == 0)
                return;

            int orders = userKpis.Sum(k => k.OrderCount);
            double hours = userKpis.Sum(k => k.ActualTimeHours);
            decimal bonus = userKpis.Sum(k => k.BonusPln);
            // Zero total hours gives a rate of 0 instead of dividing by zero.
            double zamH = hours > 0 ? orders / hours : 0;

            // The bonus counts as eligible whenever the summed bonus is positive, and the blocked
            // reason is left empty.
            selectedKpi = new UserDailyKpi
            {
                UserId = userId,
                UserName = userName,
                OrderCount = orders,
                TimedOrderCount = userKpis.Sum(k => k.TimedOrderCount),
                SimulatedOrderCount = userKpis.Sum(k => k.SimulatedOrderCount),
                ItemsCount = userKpis.Sum(k => k.ItemsCount),
                TotalWeight = userKpis.Sum(k => k.TotalWeight),
                ActualTimeHours = hours,
                ZamH = zamH,
                NormMet = NormaForProcess > 0m && (decimal)zamH >= NormaForProcess,
                BonusEligible = bonus > 0m,
                BonusPln = bonus,
                BonusBlockedReason = ""
            };
            selectedUserName = userName;
            selectedRates = null;
            isPeriodSummary = true;
            showModal = true;
        }

        /// <summary>
        /// Hides the modal but leaves selectedKpi and the other selection fields set. The next
        /// ShowDetail or ShowPeriodSummary call overwrites them.
        /// </summary>
        private void CloseModal()
        {
            showModal = false;
            isPeriodSummary = false;
        }

        /// <summary>
        /// Clears the worker filter and search because each process has its own user list. A worker
        /// id chosen under collecting may have no rows under packing.
        /// </summary>
        private void SetProcess(string process)
        {
            activeProcess = process;
            workerFilter = null;
            searchQuery = "";
            searchInput = "";
        }

        /// <summary>
        /// Changes only how the loaded data is displayed. Nothing is reloaded.
        /// </summary>
        private void SetMode(string mode)
        {
            activeMode = mode;
        }

        /// <summary>
        /// Copies the typed text into the applied filter, which DisplayedUserIds reads on the next
        /// render.
        /// </summary>
        private void ApplySearch()
        {
            searchQuery = searchInput;
        }

        private void OnSearchKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
                ApplySearch();
        }

        /// <summary>
        /// If the pending start is after the pending end, the end moves up to the start before
        /// applying. For example, a start on the 10th and an end on the 5th both become the 10th, a
        /// one-day range. activeQuickDate is not touched here; editing a date input already cleared
        /// it.
        /// </summary>
        private async Task ApplyDatesAndLoad()
        {
            if (pendingStartDate > pendingEndDate)
                pendingEndDate = pendingStartDate;

            startDate = pendingStartDate;
            endDate = pendingEndDate;
            await LoadData();
        }

        /// <summary>
        /// Sets both the applied and the pending dates to today. Blazor renders when an async
        /// handler reaches its first incomplete await, so the 150 ms delay lets the highlighted
        /// button and the updated inputs appear before loading starts.
        /// </summary>
        private async Task SetToday()
        {
            startDate = endDate = DateTime.Today;
            pendingStartDate = pendingEndDate = DateTime.Today;
            activeQuickDate = "today";
            await Task.Delay(150);
            await LoadData();
        }

        /// <summary>
        /// Treats Monday as the first day of the week. DayOfWeek gives Sunday as 0, so it is
        /// remapped to 7. On a Wednesday (3) the start is today minus 2, the Monday; on a Sunday
        /// the start is today minus 6.
        /// </summary>
        private async Task SetThisWeek()
        {
            var today = DateTime.Today;
            int dayOfWeek = (int)today.DayOfWeek;
            if (dayOfWeek == 0)
                dayOfWeek = 7;

            startDate = today.AddDays(1 - dayOfWeek);
            endDate = today;
            pendingStartDate = startDate;
            pendingEndDate = endDate;
            activeQuickDate = "week";
            await Task.Delay(150);
            await LoadData();
        }

        /// <summary>
        /// Runs from the first day of the current month through today. On the 1st this is a single
        /// day.
        /// </summary>
        private async Task SetThisMonth()
        {
            var today = DateTime.Today;
            startDate = new DateTime(today.Year, today.Month, 1);
            endDate = today;
            pendingStartDate = startDate;
            pendingEndDate = endDate;
            activeQuickDate = "month";
            await Task.Delay(150);
            await LoadData();
        }

        /// <summary>
        /// Writes one sheet named KPI. Row 1 holds the worker header, one column per day and the
        /// summary column; each following row is one user in UserIds order, without applying the
        /// worker or search filters. Cells hold numeric values in the current mode. The workbook is
        /// saved to memory and the bytes are passed to the JS downloadFile function with a file
        /// name built from the process and the applied range.
        /// </summary>
        private async Task ExportExcel()
        {
            if (kpiData == null)
                return;

            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("KPI");
            var days = DateRange.ToList();
            var userIds = UserIds.ToList();
            string summaryHeader = activeMode == "premia" ? "Suma premii" : "Śr. ZamH";

            sheet.Cell(1, 1).Value = "Pracownik";
            for (int col = 0; col < days.Count; col++)
            {
                sheet.Cell(1, col + 2).Value = days[col].ToString("dd.MM.yyyy");
            }
            sheet.Cell(1, days.Count + 2).Value = summaryHeader;

            var headerRow = sheet.Row(1);
            headerRow.Style.Font.Bold = true;
            // The header row is styled as a dark bar with bold white text.
            headerRow.Style.Fill.BackgroundColor = XLColor.FromHtml("#343a40");
            headerRow.Style.Font.FontColor = XLColor.White;

            for (int i = 0; i < userIds.Count; i++)
            {
                int row = i + 2;
                long userId = userIds[i];
                sheet.Cell(row, 1).Value = GetUserName(userId);

                for (int col = 0; col < days.Count; col++)
                {
                    // In the Excel export a day without a record is written as 0, whereas the
                    // table shows a dash and the CSV leaves the field empty.
                    var kpi = GetKpi(userId, days[col]);
                    if (activeMode == "wydajnosc")
                        sheet.Cell(row, col + 2).Value = kpi?.ZamH ?? 0;
                    else
                        sheet.Cell(row, col + 2).Value = (double)(kpi?.BonusPln ?? 0m);
                }

                var userKpis = GetUserKpis(userId).ToList();
                if (activeMode == "wydajnosc")
                {
                    double hours = userKpis.Sum(k => k.ActualTimeHours);
                    int orders = userKpis.Sum(k => k.OrderCount);
                    // Uses the same total-orders-over-total-hours rate as the table's summary
                    // column, with 0 when there are no hours.
                    sheet.Cell(row, days.Count + 2).Value = hours > 0 ? orders / hours : 0;
                }
                else
                {
                    // The decimal bonus total is converted to double before it is stored in the
                    // cell.
                    sheet.Cell(row, days.Count + 2).Value = (double)userKpis.Sum(k => k.BonusPln);
                }
            }

            // Column widths are fitted once, after all the values are written.
            sheet.Columns().AdjustToContents();

            using var stream = new MemoryStream();
            workbook.SaveAs(stream);
            var bytes = stream.ToArray();
            var fileName = $"kpi-{activeProcess}-{startDate:yyyyMMdd}-{endDate:yyyyMMdd}.xlsx";
            // The whole file is sent to the browser through JS interop as a byte array.
            await JS.InvokeVoidAsync("downloadFile", fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", bytes);
        }

        /// <summary>
        /// Builds semicolon-separated text: a byte-order mark, a header row with ID, worker, each
        /// date and the summary, then one line per user in UserIds order. Values are formatted with
        /// the same patterns the table uses. The text is passed to the JS downloadTextFile
        /// function.
        /// </summary>
        private async Task ExportCsv()
        {
            if (kpiData == null)
                return;

            var sb = new StringBuilder();
            // The text begins with the U+FEFF byte-order mark character.
            sb.Append('\uFEFF');
            sb.Append("ID;Pracownik;");
            foreach (var day in DateRange)
            {
                sb.Append($"{day:dd.MM.yyyy};");
            }
            // This header text differs slightly from the on-screen header: "Sr." instead of "Śr.".
            sb.AppendLine(activeMode == "premia" ? "Suma premii" : "Sr. ZamH");

            var userIds = UserIds.ToList();
            for (int i = 0; i < userIds.Count; i++)
            {
                long userId = userIds[i];
                // The ID comes from the loop index over the same UserIds list that GetWorkerId
                // uses, so it matches the P-number shown in the table.
                sb.Append($"P{i + 1:D3};{GetUserName(userId)};");

                foreach (var day in DateRange)
                {
                    // A missing record writes only the separator, so every line has the same
                    // number of fields.
                    var kpi = GetKpi(userId, day);
                    if (activeMode == "wydajnosc")
                        sb.Append(kpi != null ? $"{kpi.ZamH:0.#};" : ";");
                    else
                        sb.Append(kpi != null ? $"{kpi.BonusPln:0.00};" : ";");
                }

                var userKpis = GetUserKpis(userId).ToList();
                if (activeMode == "wydajnosc")
                {
                    double hours = userKpis.Sum(k => k.ActualTimeHours);
                    int orders = userKpis.Sum(k => k.OrderCount);
                    // A user with zero hours gets "0" instead of a division by zero.
                    sb.AppendLine(hours > 0 ? $"{orders / hours:0.#}" : "0");
                }
                else
                {
                    sb.AppendLine($"{userKpis.Sum(k => k.BonusPln):0.00}");
                }
            }

            var fileName = $"kpi-{activeProcess}-{startDate:yyyyMMdd}-{endDate:yyyyMMdd}.csv";
            // Unlike the Excel export, the CSV is passed to JS as a string, not as bytes.
            await JS.InvokeVoidAsync("downloadTextFile", fileName, sb.ToString());
        }

        /// <summary>
        /// A value that does not parse, such as the empty string from a cleared input, is ignored
        /// and the previous pending date is kept. A valid value clears the quick-date highlight but
        /// does not trigger a reload.
        /// </summary>
        private void OnStartDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var date))
            {
                pendingStartDate = date;
                activeQuickDate = null;
            }
        }

        /// <summary>
        /// Mirrors OnStartDateChanged for the end date. Start and end are not compared until
        /// ApplyDatesAndLoad.
        /// </summary>
        private void OnEndDateChanged(ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var date))
            {
                pendingEndDate = date;
                activeQuickDate = null;
            }
        }

        /// <summary>
        /// A page-level attribute that reports InteractiveServer as the render mode. It is applied
        /// to the class above.
        /// </summary>
        private sealed class ServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
