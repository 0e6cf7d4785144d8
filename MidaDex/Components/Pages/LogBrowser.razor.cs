/*
 * Renders a log browser page by building its markup by hand, gated by an authorization check that
 * runs before any data is loaded. Toolbar, chip and pager events change filter or cursor fields,
 * then call LoadAsync, which packs them into a LogQueryParams request to the injected reader and
 * stores the returned page, total and error. Text inputs reach LoadAsync through a 350 ms
 * debounce, while checkboxes, buttons and chips reload at once. Keyset paging keeps a stack of
 * cursor ids, and an optional five-second timer reloads quietly. A details modal shows one entry,
 * and a settings modal reads and writes a single retention row through a fresh database context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MidaDex.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace MidaDex.Components.Pages;

/// <summary>
/// Implements IDisposable so the auto-refresh timer and the pending debounce token are released
/// when the component is removed.
/// </summary>
public class LogBrowser : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies the app name, required UI roles, retention interval and the configured property
    /// columns.
    /// </summary>
    [Inject] private IOptions<MidaDexOptions> Options { get; set; } = null!;
    /// <summary>
    /// Performs all log queries: the current page, 24-hour stats, the source list and the app list.
    /// </summary>
    [Inject] private LogReader Reader { get; set; } = null!;
    /// <summary>
    /// Used only by the settings modal; each open and each save creates its own short-lived
    /// context.
    /// </summary>
    [Inject] private IDbContextFactory<LogDbContext> DbFactory { get; set; } = null!;

    /// <summary>
    /// The order here is the order of the level chips in the toolbar. LoadAsync treats six selected
    /// levels as "all levels", so that check must change if this array changes.
    /// </summary>
    private static readonly string[] Levels = new[] { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" };

    /// <summary>
    /// Verbose and Debug start unchecked, so the first load sends these four levels as an explicit
    /// filter.
    /// </summary>
    private HashSet<string> activeLevels = new() { "Information", "Warning", "Error", "Fatal" };
    /// <summary>
    /// Starts at 60, which matches the "1 godz" entry in QuickRanges, so that chip is the one
    /// highlighted on first render.
    /// </summary>
    private int rangeMinutes = 60;
    private string search = "";
    private string sourceFilter = "";
    /// <summary>
    /// Must equal one of the page-size options (50, 100, 200, 500); otherwise the select shows no
    /// matching choice.
    /// </summary>
    private int pageSize = 100;

    private List<LogEntry> entries = new();
    private bool loading;
    /// <summary>
    /// Count of rows matching the current filters, as reported by the reader, independent of
    /// paging.
    /// </summary>
    private long filteredTotal;
    /// <summary>
    /// When non-null, the details modal is rendered for this entry. Clicking a row sets it; the
    /// close button or Escape clears it.
    /// </summary>
    private LogEntry? selected;

    /// <summary>
    /// Keys are property names from the configured columns, compared case-insensitively. A key is
    /// removed when its input is cleared, and only non-blank values are sent to the reader.
    /// </summary>
    private readonly Dictionary<string, string> propFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty string means no app filter. Otherwise the value goes to the reader as a one-element
    /// array.
    /// </summary>
    private string appFilter = "";
    private List<string> apps = new();
    private bool autoRefresh;
    /// <summary>
    /// Non-null only while auto-refresh is on. It is replaced or disposed on every toggle and on
    /// Dispose.
    /// </summary>
    private System.Threading.Timer? autoTimer;

    /// <summary>
    /// Holds the BeforeId cursor of each page after the first, with the current page's cursor on
    /// top. An empty stack means page one, and the count plus one is the page number shown.
    /// </summary>
    private readonly Stack<long?> cursorStack = new();
    /// <summary>
    /// Null requests the newest page. Otherwise it is the Id of the last row of the previous page.
    /// </summary>
    private long? currentBeforeId;

    private List<string> sources = new();
    /// <summary>
    /// total mirrors filteredTotal after each load. errors, warnings, infos and dbSizeMb come from
    /// the background stats call and keep their old values if that call fails.
    /// </summary>
    private long total, errors, warnings, infos, dbSizeMb;
    private bool showSettings;
    /// <summary>
    /// Edited copy of the retention settings. It is rebuilt from the database on each open, so
    /// Cancel simply drops it.
    /// </summary>
    private SettingsDraft? settingsDraft;
    private string? loadError;
    /// <summary>
    /// Cancels the previous pending delayed reload each time a text filter changes.
    /// </summary>
    private System.Threading.CancellationTokenSource? reloadDebounce;

    /// <summary>
    /// Returns a new empty list when none are configured, so callers can always use Count and
    /// foreach.
    /// </summary>
    private List<MidaDexOptions.PropertyColumn> PropertyColumns =>
        Options.Value.PropertyColumns ?? new List<MidaDexOptions.PropertyColumn>();

    /// <summary>
    /// May be null when the host provides no authentication state. CheckAuthorizationAsync handles
    /// that case separately.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState>? AuthState { get; set; }
    private bool authChecked;
    private bool authorized;
    private ElementReference detailsOverlayRef;
    private ElementReference settingsOverlayRef;
    /// <summary>
    /// These flags make OnAfterRenderAsync focus each overlay only once per opening, not on every
    /// re-render.
    /// </summary>
    private bool detailsFocused;
    private bool settingsFocused;

    /// <summary>
    /// Sequence numbers are fixed per source position, and loop bodies reuse the same numbers on
    /// every iteration, as the render tree diff expects. Changing them per iteration or reordering
    /// them would break diffing of repeated elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Logi — MidaDex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<HeadContent>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(head => head.AddMarkupContent(6, "<link rel=\"stylesheet\" href=\"_content/MidaDex/midadex.css\">")));
        builder.CloseComponent();

        // Until OnInitializedAsync has finished the role check, only a loading placeholder is
        // shown, so neither the page nor the access-denied message flashes.
        if (!authChecked)
        {
            builder.AddMarkupContent(7, "<div class=\"midadex-shell\"><div class=\"midadex-hero\"><div><p>Ładowanie…</p></div></div></div>");
            return;
        }

        if (!authorized)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "midadex-shell");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "midadex-hero");
            builder.OpenElement(12, "div");
            builder.AddMarkupContent(13, "<h1>🔒 Brak dostępu</h1>\n");
            builder.OpenElement(14, "p");
            builder.AddContent(15, "Ten widok wymaga roli: ");
            builder.OpenElement(16, "strong");
            // Shows the configured role list. When none is configured, access is denied only
            // because the user is not authenticated, so a generic "logged-in user" text is shown
            // instead.
            builder.AddContent(17, string.IsNullOrWhiteSpace(Options.Value.UiRoles) ? "zalogowany użytkownik" : Options.Value.UiRoles);
            builder.CloseElement();
            builder.AddContent(18, ".");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "midadex-shell");

        // Nagłówek ze statystykami
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "midadex-hero");
        builder.OpenElement(23, "div");
        builder.AddMarkupContent(24, "<h1>🪵 Logi aplikacji</h1>\n");
        builder.OpenElement(25, "p");
        builder.AddContent(26, Options.Value.AppName);
        builder.AddMarkupContent(27, " · plik ");
        builder.AddContent(28, $"{dbSizeMb} MB");
        builder.AddMarkupContent(29, " · ");
        // After a load this equals filteredTotal, so the header shows rows matching the filters
        // rather than the total row count.
        builder.AddContent(30, total);
        builder.AddContent(31, " wierszy");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "midadex-stats");
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "stat");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "num error");
        builder.AddContent(39, errors);
        builder.CloseElement();
        builder.AddMarkupContent(40, "<span class=\"lbl\">błędy 24h</span>");
        builder.CloseElement();
        builder.AddMarkupContent(41, "\n");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "stat");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "num warn");
        builder.AddContent(46, warnings);
        builder.CloseElement();
        builder.AddMarkupContent(47, "<span class=\"lbl\">ostrzeż. 24h</span>");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "stat");
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "num");
        builder.AddContent(53, infos);
        builder.CloseElement();
        builder.AddMarkupContent(54, "<span class=\"lbl\">info 24h</span>");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "settings-btn");
        // Opening settings loads the stored retention row first. The modal appears only after that
        // query completes.
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSettings));
        builder.AddAttribute(59, "title", "Ustawienia retencji");
        builder.AddMarkupContent(60, "⚙");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(61, "\n\n");

        // Pasek narzędzi: poziomy, zakres czasu, wyszukiwanie
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "midadex-toolbar");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "midadex-filters");
        // Each chip's handler captures its own lvl, because foreach declares a fresh variable per
        // iteration.
        foreach (var lvl in Levels)
        {
            builder.OpenElement(66, "label");
            builder.AddAttribute(67, "class", "lvl-chip " + lvl.ToLowerInvariant() + " " + (activeLevels.Contains(lvl) ? "active" : ""));
            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "type", "checkbox");
            builder.AddAttribute(70, "checked", activeLevels.Contains(lvl));
            // The checkbox change event delivers a bool in args.Value. The cast assumes that, and
            // the result decides whether the level is added or removed.
            builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ToggleLevel(lvl, (bool)args.Value!)));
            builder.CloseElement();
            builder.AddMarkupContent(72, "\n");
            builder.OpenElement(73, "span");
            builder.AddContent(74, lvl);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "midadex-time");
        foreach (var (label, mins) in QuickRanges)
        {
            builder.OpenElement(78, "button");
            // The chip whose minutes equal rangeMinutes gets the "active" class. A range set to a
            // value not in QuickRanges highlights no chip.
            builder.AddAttribute(79, "class", "time-chip " + (rangeMinutes == mins ? "active" : ""));
            builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange(mins)));
            builder.AddContent(81, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "midadex-search");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "type", "text");
        builder.AddAttribute(87, "placeholder", "szukaj w treści…");
        builder.AddAttribute(88, "value", BindConverter.FormatValue(search));
        // Every keystroke updates search immediately, but the reload is debounced through
        // OnFilterChanged, so only the last keystroke within 350 ms triggers a query.
        builder.AddAttribute(89, "oninput", EventCallback.Factory.CreateBinder(this, value => { search = value ?? ""; OnFilterChanged(); }, search));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n");
        builder.OpenElement(91, "select");
        builder.AddAttribute(92, "class", "src-select");
        builder.AddAttribute(93, "value", BindConverter.FormatValue(sourceFilter));
        builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, value => { sourceFilter = value ?? ""; OnFilterChanged(); }, sourceFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(95, "option");
        // The empty value maps to an empty sourceFilter, which LoadAsync sends as null, meaning
        // every source.
        builder.AddAttribute(96, "value");
        builder.AddMarkupContent(97, "— wszystkie źródła —");
        builder.CloseElement();
        foreach (var src in sources)
        {
            builder.OpenElement(98, "option");
            builder.AddAttribute(99, "value", src);
            builder.AddContent(100, src);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(101, "\n");
        builder.OpenElement(102, "label");
        builder.AddAttribute(103, "class", "auto-refresh");
        builder.OpenElement(104, "input");
        builder.AddAttribute(105, "type", "checkbox");
        builder.AddAttribute(106, "checked", autoRefresh);
        // Toggling restarts the timer logic. Unchecking disposes the timer, and checking creates a
        // new one.
        builder.AddAttribute(107, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => { autoRefresh = value; OnAutoRefreshChange(); }, autoRefresh));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n");
        builder.AddMarkupContent(109, "<span>Auto</span>");
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n");
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "reload-btn");
        // Reloads the current page without resetting the cursor stack, so the page number is kept.
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(LoadAsync)));
        builder.AddAttribute(114, "title", "Odśwież");
        builder.AddMarkupContent(115, "↻");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Filtry aplikacji i właściwości
        if (PropertyColumns.Count > 0 || apps.Count > 1)
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "midadex-toolbar midadex-prop-toolbar");
            if (apps.Count > 1)
            {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "prop-filter");
                builder.AddMarkupContent(120, "<label class=\"prop-lbl\">Aplikacja</label>\n");
                builder.OpenElement(121, "select");
                builder.AddAttribute(122, "class", "prop-select");
                builder.AddAttribute(123, "value", BindConverter.FormatValue(appFilter));
                builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, value => { appFilter = value ?? ""; OnFilterChanged(); }, appFilter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(125, "option");
                builder.AddAttribute(126, "value");
                builder.AddMarkupContent(127, "— wszystkie —");
                builder.CloseElement();
                foreach (var app in apps)
                {
                    builder.OpenElement(128, "option");
                    builder.AddAttribute(129, "value", app);
                    builder.AddContent(130, app);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            foreach (var col in PropertyColumns)
            {
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "prop-filter");
                builder.OpenElement(133, "label");
                builder.AddAttribute(134, "class", "prop-lbl");
                builder.AddContent(135, col.Header);
                builder.CloseElement();
                builder.AddMarkupContent(136, "\n");
                builder.OpenElement(137, "input");
                builder.AddAttribute(138, "type", "text");
                builder.AddAttribute(139, "class", "prop-input");
                builder.AddAttribute(140, "placeholder", "filtr " + col.Header.ToLowerInvariant() + "…");
                // The input has no binder. Its value is read back from propFilters on each render,
                // and changes flow in through OnPropertyFilter.
                builder.AddAttribute(141, "value", propFilters.TryGetValue(col.Property, out var current) ? current : "");
                builder.AddAttribute(142, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnPropertyFilter(col.Property, args.Value?.ToString())));
                builder.CloseElement();
                builder.CloseElement();
            }
            // The clear button appears only when some property filter is non-blank or an app is
            // selected, and it clears both.
            if (propFilters.Any(kv => !string.IsNullOrWhiteSpace(kv.Value)) || !string.IsNullOrEmpty(appFilter))
            {
                builder.OpenElement(143, "button");
                builder.AddAttribute(144, "class", "prop-clear");
                builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPropertyFilters));
                builder.AddAttribute(146, "title", "Wyczyść filtry właściwości");
                builder.AddMarkupContent(147, "✕ wyczyść");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Lista wpisów
        builder.OpenElement(148, "div");
        builder.AddAttribute(149, "class", "midadex-body");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "midadex-list-wrap");
        // Display order is error first, then the loading text, then the empty message, then the
        // list. A failed load therefore hides any stale loading state.
        if (!string.IsNullOrEmpty(loadError))
        {
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "empty");
            builder.AddAttribute(154, "style", "color:#dc2626;white-space:pre-wrap;text-align:left;padding:1rem;font-family:monospace;font-size:0.85rem;");
            builder.AddMarkupContent(155, "<strong>Błąd ładowania logów:</strong>\n");
            builder.AddContent(156, loadError);
            builder.CloseElement();
        }
        else if (loading)
        {
            builder.AddMarkupContent(157, "<div class=\"empty\">Ładowanie…</div>");
        }
        else if (entries.Count == 0)
        {
            builder.AddMarkupContent(158, "<div class=\"empty\">Brak logów dla wybranych filtrów.</div>");
        }
        else
        {
            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "midadex-list");
            // Exposes the property column count to the stylesheet as a CSS variable.
            builder.AddAttribute(161, "style", "--prop-cols: " + PropertyColumns.Count);
            if (PropertyColumns.Count > 0)
            {
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "log-row log-header");
                // The header row is rendered only when property columns exist. It uses the same
                // grid template as the rows so its cells line up.
                builder.AddAttribute(164, "style", "grid-template-columns: " + ComputeGridTemplate() + ";");
                builder.AddMarkupContent(165, "<div class=\"log-time\">Czas</div>\n");
                builder.AddMarkupContent(166, "<div class=\"log-level\">Poziom</div>\n");
                builder.AddMarkupContent(167, "<div class=\"log-source\">Źródło</div>");
                foreach (var col in PropertyColumns)
                {
                    builder.OpenElement(168, "div");
                    builder.AddAttribute(169, "class", "log-prop log-prop-header");
                    builder.AddContent(170, col.Header);
                    builder.CloseElement();
                }
                builder.AddMarkupContent(171, "<div class=\"log-msg\">Wiadomość</div>\n<div class=\"log-exc\"></div>");
                builder.CloseElement();
            }
            foreach (var e in entries)
            {
                builder.OpenElement(172, "div");
                // The "selected" class is compared by Id, so it still matches after a reload
                // replaces the entry objects.
                builder.AddAttribute(173, "class", "log-row " + e.Level.ToLowerInvariant() + " " + (selected?.Id == e.Id ? "selected" : ""));
                builder.AddAttribute(174, "style", "grid-template-columns: " + ComputeGridTemplate() + ";");
                builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(e)));
                // Keying by Id lets the diff keep row elements for entries that survive a reload
                // or auto-refresh, instead of matching rows by position.
                builder.SetKey(e.Id);
                builder.OpenElement(176, "div");
                builder.AddAttribute(177, "class", "log-time");
                // The timestamp is shown in the local time zone without the year. The details
                // modal adds the year.
                builder.AddContent(178, e.Timestamp.ToLocalTime().ToString("MM-dd HH:mm:ss.fff"));
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n");
                builder.OpenElement(180, "div");
                builder.AddAttribute(181, "class", "log-level");
                builder.OpenElement(182, "span");
                builder.AddAttribute(183, "class", "lvl-badge " + e.Level.ToLowerInvariant());
                builder.AddContent(184, LevelShort(e.Level));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(185, "\n");
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "log-source");
                builder.AddAttribute(188, "title", e.SourceContext);
                builder.AddContent(189, DisplaySource(e));
                builder.CloseElement();
                foreach (var col in PropertyColumns)
                {
                    // Parses the entry's Properties JSON once per cell. A missing, null or
                    // unparsable value renders an empty cell with no chip and no tooltip.
                    var value = ExtractProperty(e.Properties, col);
                    builder.OpenElement(190, "div");
                    builder.AddAttribute(191, "class", "log-prop");
                    builder.AddAttribute(192, "title", string.IsNullOrEmpty(value) ? "" : col.Header + ": " + value);
                    if (!string.IsNullOrEmpty(value))
                    {
                        builder.OpenElement(193, "span");
                        builder.AddAttribute(194, "class", "prop-chip");
                        // Stops the click from reaching the row, so clicking a chip filters by its
                        // value without opening the details modal.
                        builder.AddEventStopPropagationAttribute(195, "onclick", true);
                        // Filters by the value as displayed, so with a Short8 or Short12 format
                        // the filter uses the shortened text, not the full property value.
                        builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPropertyFilter(col.Property, value)));
                        builder.AddContent(197, value);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "log-msg");
                builder.AddContent(200, e.Message);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(e.Exception))
                {
                    builder.AddMarkupContent(201, "<div class=\"log-exc\">⚠</div>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // Stronicowanie kursorem
            builder.OpenElement(202, "div");
            builder.AddAttribute(203, "class", "midadex-pager");
            builder.OpenElement(204, "button");
            builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToFirst));
            // Both back buttons are disabled on page one, when the stack is empty.
            builder.AddAttribute(206, "disabled", cursorStack.Count == 0);
            builder.AddAttribute(207, "title", "Pierwsza strona");
            builder.AddMarkupContent(208, "«");
            builder.CloseElement();
            builder.AddMarkupContent(209, "\n");
            builder.OpenElement(210, "button");
            builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToPrev));
            builder.AddAttribute(212, "disabled", cursorStack.Count == 0);
            builder.AddAttribute(213, "title", "Poprzednia");
            builder.AddMarkupContent(214, "‹");
            builder.CloseElement();
            builder.AddMarkupContent(215, "\n");
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "pager-info");
            builder.AddContent(218, "Strona ");
            builder.OpenElement(219, "strong");
            // An empty stack shows page 1, and each Next push adds one.
            builder.AddContent(220, cursorStack.Count + 1);
            builder.CloseElement();
            builder.AddMarkupContent(221, " · ");
            builder.AddContent(222, filteredTotal);
            builder.AddMarkupContent(223, " wpisów w filtrach");
            builder.CloseElement();
            builder.AddMarkupContent(224, "\n");
            builder.OpenElement(225, "button");
            builder.AddAttribute(226, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToNext));
            // Next is disabled only when the page came back with fewer rows than pageSize. A full
            // page is treated as possibly having more rows.
            builder.AddAttribute(227, "disabled", entries.Count < pageSize);
            builder.AddAttribute(228, "title", "Następna");
            builder.AddMarkupContent(229, "›");
            builder.CloseElement();
            builder.AddMarkupContent(230, "\n");
            builder.OpenElement(231, "select");
            builder.AddAttribute(232, "class", "page-size");
            builder.AddAttribute(233, "value", BindConverter.FormatValue(pageSize));
            // Changing the page size returns to page one, because cursors from the old page size
            // no longer line up with page boundaries.
            builder.AddAttribute(234, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { pageSize = value; OnPageSizeChange(); }, pageSize));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(235, "option");
            builder.AddAttribute(236, "value", "50");
            builder.AddContent(237, "50/str");
            builder.CloseElement();
            builder.AddMarkupContent(238, "\n");
            builder.OpenElement(239, "option");
            builder.AddAttribute(240, "value", "100");
            builder.AddContent(241, "100/str");
            builder.CloseElement();
            builder.AddMarkupContent(242, "\n");
            builder.OpenElement(243, "option");
            builder.AddAttribute(244, "value", "200");
            builder.AddContent(245, "200/str");
            builder.CloseElement();
            builder.AddMarkupContent(246, "\n");
            builder.OpenElement(247, "option");
            builder.AddAttribute(248, "value", "500");
            builder.AddContent(249, "500/str");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Okno szczegółów wpisu
        if (selected is not null)
        {
            builder.OpenElement(250, "div");
            builder.AddAttribute(251, "class", "midadex-modal-overlay");
            // tabindex -1 makes the overlay focusable from code, so it can receive keydown and
            // close on Escape.
            builder.AddAttribute(252, "tabindex", "-1");
            builder.AddAttribute(253, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDetailsKeyDown));
            // The captured reference is focused in OnAfterRenderAsync once the overlay exists in
            // the DOM.
            builder.AddElementReferenceCapture(254, r => detailsOverlayRef = r);
            builder.OpenElement(255, "div");
            builder.AddAttribute(256, "class", "midadex-modal-dialog");
            builder.AddAttribute(257, "style", "max-width: 1200px; width: min(95vw, 1200px);");
            builder.OpenElement(258, "div");
            builder.AddAttribute(259, "class", "midadex-modal-header");
            builder.OpenElement(260, "h2");
            builder.OpenElement(261, "span");
            builder.AddAttribute(262, "class", "lvl-badge " + selected.Level.ToLowerInvariant());
            builder.AddAttribute(263, "style", "margin-right:0.5rem;");
            builder.AddContent(264, selected.Level);
            builder.CloseElement();
            builder.AddMarkupContent(265, " Szczegóły wpisu");
            builder.CloseElement();
            builder.AddMarkupContent(266, "\n");
            builder.OpenElement(267, "button");
            builder.AddAttribute(268, "class", "midadex-modal-close");
            builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selected = null; }));
            builder.AddMarkupContent(270, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(271, "\n");
            builder.OpenElement(272, "div");
            builder.AddAttribute(273, "class", "midadex-modal-body");
            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "detail-time");
            builder.AddContent(276, selected.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff"));
            builder.CloseElement();
            // The Source row is shown only when DisplaySource produced something other than the
            // placeholder and it differs from the full type name, which already has its own Type
            // row.
            var displaySource = DisplaySource(selected);
            var sameAsType = string.Equals(displaySource, selected.SourceContext, StringComparison.Ordinal);
            if (!string.IsNullOrEmpty(displaySource) && displaySource != "—" && !sameAsType)
            {
                builder.OpenElement(277, "div");
                builder.AddAttribute(278, "class", "detail-row");
                builder.AddMarkupContent(279, "<span class=\"lbl\">Źródło</span>");
                builder.AddContent(280, displaySource);
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(selected.SourceContext))
            {
                builder.OpenElement(281, "div");
                builder.AddAttribute(282, "class", "detail-row");
                builder.AddMarkupContent(283, "<span class=\"lbl\">Typ</span>");
                builder.OpenElement(284, "code");
                builder.AddContent(285, selected.SourceContext);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "detail-row");
            builder.AddMarkupContent(288, "<span class=\"lbl\">Aplikacja</span>");
            builder.AddContent(289, selected.App);
            builder.CloseElement();
            builder.AddMarkupContent(290, "\n");
            builder.OpenElement(291, "div");
            builder.AddAttribute(292, "class", "detail-msg");
            builder.AddContent(293, selected.Message);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(selected.Exception))
            {
                builder.OpenElement(294, "div");
                builder.AddAttribute(295, "class", "detail-section");
                builder.AddMarkupContent(296, "<div class=\"lbl\">Wyjątek</div>\n");
                builder.OpenElement(297, "pre");
                builder.AddContent(298, selected.Exception);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(selected.Properties))
            {
                builder.OpenElement(299, "div");
                builder.AddAttribute(300, "class", "detail-section");
                builder.AddMarkupContent(301, "<div class=\"lbl\">Właściwości</div>\n");
                builder.OpenElement(302, "pre");
                // Invalid JSON is shown as stored, because PrettyJson falls back to the raw
                // string.
                builder.AddContent(303, PrettyJson(selected.Properties));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(304, "\n");
            builder.OpenElement(305, "div");
            builder.AddAttribute(306, "class", "midadex-modal-footer");
            builder.OpenElement(307, "button");
            builder.AddAttribute(308, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { selected = null; }));
            builder.AddContent(310, "Zamknij");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Okno ustawień retencji
        if (showSettings && settingsDraft is not null)
        {
            builder.OpenElement(311, "div");
            builder.AddAttribute(312, "class", "midadex-modal-overlay");
            builder.AddAttribute(313, "tabindex", "-1");
            builder.AddAttribute(314, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSettingsKeyDown));
            builder.AddElementReferenceCapture(315, r => settingsOverlayRef = r);
            builder.OpenElement(316, "div");
            builder.AddAttribute(317, "class", "midadex-modal-dialog");
            builder.AddAttribute(318, "style", "max-width: 560px;");
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "midadex-modal-header");
            builder.AddMarkupContent(321, "<h2>⚙ Retencja logów</h2>\n");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "class", "midadex-modal-close");
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSettings = false; }));
            builder.AddMarkupContent(325, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(326, "\n");
            builder.OpenElement(327, "div");
            builder.AddAttribute(328, "class", "midadex-modal-body");
            builder.OpenElement(329, "p");
            builder.AddAttribute(330, "style", "margin-top:0; color: var(--ab-pal6); font-size: 0.9rem;");
            builder.AddMarkupContent(331, "\nKażdy limit działa niezależnie. Wpisz ");
            builder.AddMarkupContent(332, "<strong>0</strong> aby wyłączyć dany limit. Czyszczenie odpala się co\n");
            // Shows how often cleanup runs, read from configuration, not from the editable draft.
            builder.AddContent(333, Options.Value.Retention.IntervalMinutes);
            builder.AddMarkupContent(334, " minut.\n");
            builder.CloseElement();
            builder.AddMarkupContent(335, "\n");
            builder.OpenElement(336, "div");
            builder.AddAttribute(337, "class", "form-grid");

            builder.OpenElement(338, "div");
            builder.AddAttribute(339, "class", "form-field");
            builder.AddMarkupContent(340, "<label class=\"form-label-modern\">Maks. wiek (dni)</label>\n");
            builder.OpenElement(341, "input");
            builder.AddAttribute(342, "class", "modern-input");
            builder.AddAttribute(343, "type", "number");
            builder.AddAttribute(344, "min", "0");
            builder.AddAttribute(345, "value", BindConverter.FormatValue(settingsDraft.Days, CultureInfo.InvariantCulture));
            // Parses with invariant culture to match the value formatted above it, so the number
            // round-trips the same way under any UI culture.
            builder.AddAttribute(346, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => { settingsDraft!.Days = value; }, settingsDraft.Days, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(347, "\n");

            builder.OpenElement(348, "div");
            builder.AddAttribute(349, "class", "form-field");
            builder.AddMarkupContent(350, "<label class=\"form-label-modern\">Maks. liczba wierszy</label>\n");
            builder.OpenElement(351, "input");
            builder.AddAttribute(352, "class", "modern-input");
            builder.AddAttribute(353, "type", "number");
            builder.AddAttribute(354, "min", "0");
            builder.AddAttribute(355, "value", BindConverter.FormatValue(settingsDraft.MaxRows, CultureInfo.InvariantCulture));
            builder.AddAttribute(356, "onchange", EventCallback.Factory.CreateBinder(this, (long value) => { settingsDraft!.MaxRows = value; }, settingsDraft.MaxRows, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(357, "\n");

            builder.OpenElement(358, "div");
            builder.AddAttribute(359, "class", "form-field");
            builder.AddMarkupContent(360, "<label class=\"form-label-modern\">Maks. rozmiar pliku (MB)</label>\n");
            builder.OpenElement(361, "input");
            builder.AddAttribute(362, "class", "modern-input");
            builder.AddAttribute(363, "type", "number");
            builder.AddAttribute(364, "min", "0");
            builder.AddAttribute(365, "value", BindConverter.FormatValue(settingsDraft.MaxMegabytes, CultureInfo.InvariantCulture));
            builder.AddAttribute(366, "onchange", EventCallback.Factory.CreateBinder(this, (long value) => { settingsDraft!.MaxMegabytes = value; }, settingsDraft.MaxMegabytes, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(367, "\n");
            builder.OpenElement(368, "div");
            builder.AddAttribute(369, "class", "info-banner");
            builder.AddAttribute(370, "style", "margin-top: 1rem; font-size: 0.85rem;");
            builder.AddMarkupContent(371, "<strong>Aktualnie:</strong> ");
            builder.AddContent(372, total);
            builder.AddMarkupContent(373, " wierszy · plik ");
            builder.AddContent(374, dbSizeMb);
            builder.AddMarkupContent(375, " MB\n");
            builder.CloseElement();
            builder.AddMarkupContent(376, "\n");
            builder.AddMarkupContent(377, "<div class=\"info-banner\" style=\"margin-top: 0.5rem; font-size: 0.85rem; background: #f1f5f9;\">\n💡 Poziomy logowania (Default + per-source overrides) konfigurujesz w <code>appsettings.json</code> w sekcji\n<code>MidaDex</code>. Zmiany w pliku są podchwytywane na żywo (bez restartu apki).\n</div>");
            builder.CloseElement();
            builder.AddMarkupContent(378, "\n");
            builder.OpenElement(379, "div");
            builder.AddAttribute(380, "class", "midadex-modal-footer");
            builder.OpenElement(381, "button");
            builder.AddAttribute(382, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(383, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { showSettings = false; }));
            builder.AddContent(384, "Anuluj");
            builder.CloseElement();
            builder.AddMarkupContent(385, "\n");
            builder.OpenElement(386, "button");
            builder.AddAttribute(387, "class", "modern-btn btn-gradient-success");
            // Persists the draft and closes the modal. The header figures are not reloaded by
            // this.
            builder.AddAttribute(388, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
            builder.AddMarkupContent(389, "💾 Zapisz");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Authorization must finish and authChecked must be set before any query, so unauthorized
    /// users never trigger a load. The source and app lists are started without awaiting, so the
    /// first table render does not wait for them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await CheckAuthorizationAsync();
        authChecked = true;
        if (!authorized) return;
        await LoadAsync();             // tabela danych
        LoadSourcesInBackgroundAsync(); // lekkie, nie blokuje UI
    }

    /// <summary>
    /// Decides access from UiRoles and the cascaded auth state. With no auth state, access depends
    /// only on whether roles are required. Otherwise the user must be authenticated and, if roles
    /// are listed, be in at least one of them. Example: UiRoles "Admin, Ops" splits and trims to
    /// Admin and Ops, and a user in Ops passes.
    /// </summary>
    private async Task CheckAuthorizationAsync()
    {
        var required = Options.Value.UiRoles;
        var hasRoleRequirement = !string.IsNullOrWhiteSpace(required);

        if (AuthState is null)
        {
            // With no authentication in the host, the page is open only when no role is
            // configured. Any role requirement denies access.
            authorized = !hasRoleRequirement; // brak providera uwierzytelnienia w hoście
            return;
        }

        var state = await AuthState;
        if (state.User.Identity?.IsAuthenticated != true)
        {
            authorized = false;
            return;
        }

        if (!hasRoleRequirement)
        {
            authorized = true;
            return;
        }

        // Empty entries are dropped, so "Admin,,Ops," still yields two roles. Role names are
        // trimmed of surrounding spaces.
        var roles = required!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        authorized = roles.Any(r => state.User.IsInRole(r));
    }

    /// <summary>
    /// Runs after the first load without being awaited. Either list falls back to empty on failure,
    /// and the component re-renders through InvokeAsync because this may complete outside a render.
    /// All exceptions are swallowed, since nothing awaits this task.
    /// </summary>
    private async Task LoadSourcesInBackgroundAsync()
    {
        try
        {
            await LoadSourcesAsync();
            try { apps = await Reader.GetAppsAsync(); } catch { apps = new List<string>(); }
            await InvokeAsync(StateHasChanged);
        }
        catch { }
    }

    /// <summary>
    /// Started after every successful LoadAsync. It updates the header counters and re-renders, and
    /// it leaves the previous values in place on any error.
    /// </summary>
    private async Task LoadStatsInBackgroundAsync()
    {
        try
        {
            var s = await Reader.GetStatsAsync();
            errors   = s.Errors24h;
            warnings = s.Warnings24h;
            infos    = s.Infos24h;
            dbSizeMb = s.DbSizeMb;
            await InvokeAsync(StateHasChanged);
        }
        catch { /* część dashboardowa — best effort */ }
    }

    /// <summary>
    /// Level chips reload immediately with no debounce, starting again from page one.
    /// </summary>
    private void ToggleLevel(string lvl, bool on)
    {
        if (on) activeLevels.Add(lvl); else activeLevels.Remove(lvl);
        ResetCursor();
        _ = LoadAsync();
    }

    private void SetRange(int minutes)
    {
        rangeMinutes = minutes;
        ResetCursor();
        _ = LoadAsync();
    }

    /// <summary>
    /// Shared by the text search, source select and app select. It drops to page one at once, then
    /// waits out the debounce before querying.
    /// </summary>
    private void OnFilterChanged()
    {
        ResetCursor();
        ScheduleReload();
    }

    private void OnPageSizeChange() { ResetCursor(); _ = LoadAsync(); }

    /// <summary>
    /// Every filter change calls this, because cursor ids from the previous result set would skip
    /// or repeat rows under new filters.
    /// </summary>
    private void ResetCursor()
    {
        cursorStack.Clear();
        currentBeforeId = null;
    }

    private void GoToFirst() { ResetCursor(); _ = LoadAsync(); }

    /// <summary>
    /// Pops the current page's cursor, then uses the one below it. Example: after two Next clicks
    /// the stack holds B on top of A and the cursor is B. Prev pops B and loads with A (page 2),
    /// and a second Prev empties the stack and loads with null (page 1).
    /// </summary>
    private void GoToPrev()
    {
        if (cursorStack.Count == 0) return;
        cursorStack.Pop();
        currentBeforeId = cursorStack.Count > 0 ? cursorStack.Peek() : null;
        _ = LoadAsync();
    }

    /// <summary>
    /// The Id of the last row shown is pushed and becomes the BeforeId of the next request. The
    /// stack then grows by one, which advances the page number.
    /// </summary>
    private void GoToNext()
    {
        if (entries.Count < pageSize) return; // brak kolejnej strony
        var lastId = entries[^1].Id;
        cursorStack.Push(lastId);
        currentBeforeId = lastId;
        _ = LoadAsync();
    }

    /// <summary>
    /// Each call cancels the previous pending reload and starts a new 350 ms wait. Example: three
    /// keystrokes 100 ms apart cancel the first two waits, so one query runs 350 ms after the last
    /// keystroke.
    /// </summary>
    private void ScheduleReload()
    {
        reloadDebounce?.Cancel();
        reloadDebounce = new();
        var ct = reloadDebounce.Token;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(350, ct); }
            catch (TaskCanceledException) { return; }
            // The delay runs on the thread pool, so LoadAsync is marshalled back to the
            // component's dispatcher. The second token check covers cancellation that happens just
            // as the delay ends.
            if (!ct.IsCancellationRequested) await InvokeAsync(LoadAsync);
        });
    }

    private async Task LoadSourcesAsync()
    {
        try { sources = await Reader.GetSourcesAsync(); }
        catch { sources = new(); }
    }

    /// <summary>
    /// The default, non-quiet load shows the loading text and clears any previous error before
    /// querying.
    /// </summary>
    private Task LoadAsync() => LoadAsync(quiet: false);

    // quiet — odświeżenie w tle (auto-refresh): bez migania ekranu i bez resetu strony
    private async Task LoadAsync(bool quiet)
    {
        if (!quiet) { loading = true; loadError = null; StateHasChanged(); }
        try
        {
            // The window is recomputed from the current UTC time on every call, so auto-refresh
            // slides the range forward.
            var from = DateTime.UtcNow.AddMinutes(-rangeMinutes);
            // An empty selection and a full selection of all six levels both send no level filter.
            // Unchecking every level therefore shows every level rather than nothing.
            var levelsFilter = activeLevels.Count == 0 || activeLevels.Count == 6
                ? null
                : activeLevels.ToList();

            // Blank property filters are skipped, and values are trimmed here rather than when
            // typed. So "  abc " is stored as typed but queried as "abc".
            var propPairs = propFilters
                .Where(kv => !string.IsNullOrWhiteSpace(kv.Value))
                .Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.Trim()))
                .ToList();

            var result = await Reader.GetPageAsync(new LogQueryParams(
                Since: from,
                Levels: levelsFilter,
                Search: string.IsNullOrWhiteSpace(search) ? null : search,
                SourceFilter: string.IsNullOrWhiteSpace(sourceFilter) ? null : sourceFilter,
                BeforeId: currentBeforeId,
                PageSize: pageSize,
                AppFilters: string.IsNullOrEmpty(appFilter) ? null : new[] { appFilter },
                PropertyFilters: propPairs.Count == 0 ? null : propPairs));

            filteredTotal = result.FilteredTotal;
            entries = result.Entries;
            loadError = null;
            // "total" w nagłówku = liczba rekordów w trybie zapytania
            total = filteredTotal;

            // Statystyki 24h nie blokują tabeli
            _ = LoadStatsInBackgroundAsync();
        }
        catch (Exception ex)
        {
            // On failure the list is emptied and the exception type, message and stack trace are
            // kept for display in the list area.
            entries = new List<LogEntry>();
            loadError = $"{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
        }
        finally
        {
            // A quiet load never set loading, so it leaves it alone. StateHasChanged always runs,
            // so results or the error appear in both modes.
            if (!quiet) loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Closes the settings modal so at most one modal is open at a time.
    /// </summary>
    private void Select(LogEntry e)
    {
        showSettings = false;
        selected = e;
    }

    private void OnDetailsKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") selected = null;
    }

    private void OnSettingsKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") showSettings = false;
    }

    /// <summary>
    /// Focuses each overlay once after it first appears, so Escape works without a click, and
    /// resets the flag when it closes so the next opening focuses again. Errors are swallowed
    /// because the reference may not be attached yet.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            if (selected is not null && !detailsFocused)
            {
                await detailsOverlayRef.FocusAsync();
                detailsFocused = true;
            }
            else if (selected is null)
            {
                detailsFocused = false;
            }

            if (showSettings && !settingsFocused)
            {
                await settingsOverlayRef.FocusAsync();
                settingsFocused = true;
            }
            else if (!showSettings)
            {
                settingsFocused = false;
            }
        }
        catch { /* FocusAsync nie powodzi się, gdy element nie jest jeszcze w DOM */ }
    }

    /// <summary>
    /// Always disposes the old timer first, so toggling never leaves two timers running. The new
    /// timer fires every five seconds after a five-second delay and runs a quiet load on the
    /// dispatcher, keeping the current page and filters.
    /// </summary>
    private void OnAutoRefreshChange()
    {
        autoTimer?.Dispose();
        autoTimer = null;
        if (autoRefresh)
            autoTimer = new System.Threading.Timer(
                _ => InvokeAsync(() => LoadAsync(quiet: true)),
                null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Clears any open details first. When no settings row exists, the draft defaults to 30 days,
    /// 100 000 rows and 0 MB, which per the modal text disables the size limit.
    /// </summary>
    private async Task OpenSettings()
    {
        selected = null;
        await using var db = await DbFactory.CreateDbContextAsync();
        var row = await db.UstawieniaAsync();
        settingsDraft = new()
        {
            Days = row?.Days ?? 30,
            MaxRows = row?.MaxRows ?? 100_000,
            MaxMegabytes = row?.MaxMegabytes ?? 0
        };
        showSettings = true;
    }

    /// <summary>
    /// Loads or creates the single settings row with Id 1, copies the draft with negatives clamped
    /// to 0, and stamps UpdatedAt in UTC. Example: a draft of -5 days is stored as 0, which the
    /// modal text describes as disabling that limit.
    /// </summary>
    private async Task SaveSettings()
    {
        if (settingsDraft is null) return;
        await using var db = await DbFactory.CreateDbContextAsync();
        var row = await db.UstawieniaAsync();
        if (row is null)
        {
            row = new LogSettings { Id = 1 };
            db.LogSettings.Add(row);
        }
        row.Days = Math.Max(0, settingsDraft.Days);
        row.MaxRows = Math.Max(0, settingsDraft.MaxRows);
        row.MaxMegabytes = Math.Max(0, settingsDraft.MaxMegabytes);
        row.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        showSettings = false;
    }

    /// <summary>
    /// Maps the six known levels to three-letter badges. Any other level string is shown unchanged.
    /// </summary>
    private static string LevelShort(string level) => level switch
    {
        "Verbose" => "VRB",
        "Debug" => "DBG",
        "Information" => "INF",
        "Warning" => "WRN",
        "Error" => "ERR",
        "Fatal" => "FTL",
        _ => level
    };

    // Skrócony wyświetlacz klasy źródła (np. "App.Logic.Services.Core.MailService" → "Core.MailService")
    private static string ShortSource(string s)
    {
        var parts = s.Split('.');
        return parts.Length > 2 ? string.Join('.', parts[^2..]) : s;
    }

    // Źródło widoczne dla operatora: metoda biznesowa [LogSource] (zapisana w bazie),
    // potem rejestr mapy klas, na końcu skrócony wpis techniczny źródła logu.
    private static string DisplaySource(LogEntry e)
    {
        if (!string.IsNullOrEmpty(e.LogSource)) return e.LogSource;
        var resolved = LogSourceRegistry.Resolve(e.SourceContext);
        if (!string.IsNullOrEmpty(resolved)) return resolved;
        if (!string.IsNullOrEmpty(e.SourceContext)) return ShortSource(e.SourceContext);
        return "—";
    }

    // Wyciąga wartość właściwości z JSON i stosuje format skracania.
    private static string ExtractProperty(string properties, MidaDexOptions.PropertyColumn col)
    {
        if (string.IsNullOrEmpty(properties) || string.IsNullOrEmpty(col.Property))
            return "";
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(properties);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                return "";

            doc.RootElement.TryGetProperty(col.Property, out var el);
            var val = el.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => el.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => el.ToString(),
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => el.ToString(),
                System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => "",
                _ => el.GetRawText()
            };
            if (string.IsNullOrEmpty(val))
                return "";

            return col.Format switch
            {
                "Short8" => val.Length >= 8 ? val[..8] : val,
                "Short12" => val.Length >= 12 ? val[..12] : val,
                "Truncate30" => val.Length > 30 ? val[..30] + "…" : val,
                _ => val
            };
        }
        catch { return ""; }
    }

    // Buduje szablon kolumn grid dla wierszy: 130px Czas | 50px Poz | 200px Źródło | N × 100px Props | 1fr Msg | 20px Exc
    private string ComputeGridTemplate()
    {
        var props = string.Join(" ", Enumerable.Repeat("100px", PropertyColumns.Count));
        return string.IsNullOrEmpty(props) ? "130px 50px 200px 1fr 20px" : $"130px 50px 200px {props} 1fr 20px";
    }

    /// <summary>
    /// A blank input removes the key, so it no longer counts toward the clear button or the query.
    /// Like the other text inputs, it goes through the debounce.
    /// </summary>
    private void OnPropertyFilter(string property, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) propFilters.Remove(property);
        else propFilters[property] = value;
        ResetCursor();
        ScheduleReload();
    }

    private void SetPropertyFilter(string property, string value)
    {
        propFilters[property] = value;
        ResetCursor();
        _ = LoadAsync();   // kliknięcie chipu filtruje natychmiast, bez debounce
    }

    /// <summary>
    /// Also clears the app selection, matching the clear button's condition, then reloads page one
    /// immediately.
    /// </summary>
    private void ClearPropertyFilters()
    {
        propFilters.Clear();
        appFilter = "";
        ResetCursor();
        _ = LoadAsync();
    }

    /// <summary>
    /// Re-serializes with indentation for the details modal. Text that is not valid JSON is
    /// returned unchanged.
    /// </summary>
    private static string PrettyJson(string raw)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        }
        catch { return raw; }
    }

    /// <summary>
    /// Stops the auto-refresh timer and cancels any pending debounced reload, so neither can call
    /// back into the removed component.
    /// </summary>
    public void Dispose()
    {
        autoTimer?.Dispose();
        reloadDebounce?.Cancel();
        reloadDebounce?.Dispose();
    }

    /// <summary>
    /// Minutes per chip: 1440 is 24 × 60, 10080 is 7 × 1440, and 43200 is 30 × 1440.
    /// </summary>
    private static readonly (string Label, int Minutes)[] QuickRanges = new[]
    {
        ("5 min", 5),
        ("1 godz", 60),
        ("24 godz", 1440),
        ("7 dni", 10080),
        ("30 dni", 43200)
    };

    /// <summary>
    /// Mutable holder for the three retention limits while the modal is open. The database row
    /// changes only in SaveSettings.
    /// </summary>
    private sealed class SettingsDraft
    {
        public int Days { get; set; }
        public long MaxRows { get; set; }
        public long MaxMegabytes { get; set; }
    }
}
