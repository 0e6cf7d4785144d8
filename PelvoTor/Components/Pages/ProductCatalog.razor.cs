/*
 * Renders the product catalog page as a server-interactive Blazor component, building its markup
 * directly on a RenderTreeBuilder. On first load it reads the settings row to decide which
 * features are on and, if any is on, loads every product into a detached in-memory list. Each
 * render recomputes the filtered and paged view from that list and the current filter fields, so
 * the search box, group filter, checkboxes and pager only set fields and leave the redrawing to
 * the next render. Edits (hiding, excluding from counting, group and subgroup assignment) each
 * open a fresh DbContext, load and save the targeted rows, then apply the same change to the
 * in-memory list and its counters instead of reloading. Group and subgroup choices travel through
 * option values written by PairEncode and read back by PairDecode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvoTor.Data;
using PelvoTor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Components.Pages
{
    /// <summary>
    /// The page answers at /product-catalog only for users who satisfy the "product-catalog"
    /// authorization policy, and the nested attribute below gives it interactive server rendering
    /// so its event handlers run over a live connection.
    /// </summary>
    [Authorize(Policy = "product-catalog")]
    [Route("/product-catalog")]
    [ProductCatalog.InteractiveServerMode]
    public class ProductCatalog : ComponentBase
    {
        /// <summary>
        /// Used only by the manual sync button; its result supplies the alert text and whether the
        /// alert is styled as success.
        /// </summary>
        [Inject] ProductCatalogSyncService Sync { get; set; } = default!;
        /// <summary>
        /// Read only when the catalog is empty, as the fallback source for the last-sync timestamp.
        /// </summary>
        [Inject] ProductMinutesCache PointsCache { get; set; } = default!;
        /// <summary>
        /// Each load or write creates its own short-lived context from this factory, so no context
        /// outlives a single handler.
        /// </summary>
        [Inject] IDbContextFactory<ApplicationDbContext> DbContextFactory { get; set; } = default!;

        /// <summary>
        /// Loaded with AsNoTracking, so changing these objects never writes to the database; every
        /// write goes through a fresh context and is then copied onto this list by hand.
        /// </summary>
        List<Product> products = new();
        /// <summary>
        /// enabled is true when either feature flag is on; groupsEnabled adds the group and
        /// subgroup columns and controls, packerEnabled adds the points column and card.
        /// </summary>
        bool enabled, packerEnabled, groupsEnabled;
        /// <summary>
        /// Counters shown in the KPI cards and pager; ReloadProductsAsync recomputes all of them,
        /// while SetFlagAsync recomputes only hiddenCount and excludedCount and
        /// PersistCategoryAsync only withGroup.
        /// </summary>
        int total, withPoints, withGroup, hiddenCount, excludedCount;
        DateTime? lastSync;

        /// <summary>
        /// Group names from settings; they fill the filter, bulk-assign and per-row selects, so a
        /// product's category appears as an option only if it is listed here or is that row's own
        /// current value.
        /// </summary>
        List<string> settingsGroups = new();
        /// <summary>
        /// Passed unchanged to ProductGroupTree, which decides which subgroups belong to which
        /// group and whether a group/subgroup pair is allowed.
        /// </summary>
        List<string> settingsSubgroups = new();
        string _search = "";
        string _groupFilter = "";
        /// <summary>
        /// Sentinel option value for the "Bez grupy" filter; Filtered treats it as "category
        /// empty", while the empty string means "no group filter".
        /// </summary>
        private const string NoGroupFilter = "__none__";
        bool _showHidden = false;
        bool _onlyExcluded = false;
        /// <summary>
        /// One-based page requested by the pager; it can exceed the real page count after
        /// filtering, so reads go through CurrentPage, which clamps it.
        /// </summary>
        int page = 1;
        /// <summary>
        /// Holds the page-size select value as text: "50", "100", "200" or "all".
        /// </summary>
        string _pageSizeStr = "100";
        /// <summary>
        /// Product IDs picked across pages and filters; a selected product stays selected when
        /// filtering hides it, so bulk actions also reach rows the user cannot currently see.
        /// </summary>
        readonly HashSet<long> selectedIds = new();
        /// <summary>
        /// Empty string means "clear group and subgroup"; any other value is a PairEncode string
        /// from the bulk-assign select.
        /// </summary>
        string bulkTarget = "";

        /// <summary>
        /// Set while a manual sync runs, which disables the sync button and swaps its icon for a
        /// spinner.
        /// </summary>
        bool syncing = false;
        bool syncOk = false;
        string syncMessage = "";

        // Ustawiamy filtry wraz ze stroną na 1, żeby nie zgubić się za końcem listy
        string search       { get => _search;       set { _search        = value; page = 1; } }
        string groupFilter  { get => _groupFilter;  set { _groupFilter   = value; page = 1; } }
        bool   showHidden   { get => _showHidden;   set { _showHidden    = value; page = 1; } }
        bool   onlyExcluded { get => _onlyExcluded; set { _onlyExcluded  = value; page = 1; } }
        string pageSizeStr  { get => _pageSizeStr;  set { _pageSizeStr   = value; page = 1; } }

        /// <summary>
        /// "all" turns into int.MaxValue, which TotalPages and PagedProducts treat as a single page
        /// holding everything; the other values come only from the select's numeric options.
        /// </summary>
        int pageSize => _pageSizeStr == "all" ? int.MaxValue : int.Parse(_pageSizeStr);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals because Blazor's diff matches frames by them
            // across renders; new markup needs its own unused number, not a shifted or reused one.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container-fluid px-4 py-3");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2");
            builder.AddMarkupContent(4, "<h3 class=\"mb-0\">Katalog produktów</h3>");
            // The sync button is drawn only when a feature is on, since the catalog is not loaded
            // otherwise.
            if (enabled)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "btn btn-gradient-success");
                // During the awaits in ForceSyncAsync Blazor re-renders, so the disabled state and
                // spinner appear while the sync runs and clear when it finishes.
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ForceSyncAsync));
                builder.AddAttribute(9, "disabled", syncing);
                if (syncing)
                {
                    builder.AddMarkupContent(10, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
                    builder.AddMarkupContent(11, "<span>Pobieranie…</span>");
                }
                else
                {
                    builder.AddMarkupContent(12, "<i class=\"bi bi-cloud-download me-1\"></i>");
                    builder.AddMarkupContent(13, "<span>Pobierz teraz</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The alert stays until the user closes it or another sync replaces the message;
            // closing only empties syncMessage, which hides the alert on the next render.
            if (!string.IsNullOrEmpty(syncMessage))
            {
                builder.OpenElement(14, "div");
                // syncOk comes from the sync result's Ran flag, and an exception forces it false,
                // so failures and skipped runs both use the info style.
                builder.AddAttribute(15, "class", "alert " + (syncOk ? "alert-success" : "alert-info") + " alert-dismissible py-2");
                builder.AddContent(16, syncMessage);
                builder.AddMarkupContent(17, "\r\n            ");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "btn-close");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { syncMessage = string.Empty; }));
                builder.CloseElement();
                builder.CloseElement();
            }

            // With both feature flags off no products were loaded, so the page shows only the hint
            // pointing to settings.
            if (!enabled)
            {
                builder.AddMarkupContent(22, "<div class=\"alert alert-warning\">\r\n            Katalog produktów nie jest aktywny. Włącz <strong>Grupy produktów</strong> lub\r\n            <strong>Tryb bez WMS</strong> w <a href=\"/settings\">Ustawieniach</a>.\r\n        </div>");
            }
            else
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "row g-3 mb-4");

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "col-md-3");
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "kpi-card");
                builder.AddMarkupContent(29, "<div class=\"kpi-icon\">📦</div>\r\n                    ");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "kpi-content");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "kpi-value");
                builder.AddContent(34, total);
                builder.CloseElement();
                builder.AddMarkupContent(35, "\r\n                        ");
                builder.AddMarkupContent(36, "<div class=\"kpi-label\">Produktów w katalogu</div>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The cards appear in a fixed order and some are optional, so the row holds two to
                // four cards.
                if (groupsEnabled)
                {
                    builder.OpenElement(37, "div");
                    builder.AddAttribute(38, "class", "col-md-3");
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "kpi-card");
                    builder.AddMarkupContent(41, "<div class=\"kpi-icon\">🏷\uFE0F</div>\r\n                        ");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "kpi-content");
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "kpi-value");
                    builder.AddContent(46, withGroup);
                    builder.CloseElement();
                    builder.AddMarkupContent(47, "\r\n                            ");
                    builder.AddMarkupContent(48, "<div class=\"kpi-label\">Z przypisaną grupą</div>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (packerEnabled)
                {
                    builder.OpenElement(49, "div");
                    builder.AddAttribute(50, "class", "col-md-3");
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "kpi-card");
                    builder.AddMarkupContent(53, "<div class=\"kpi-icon\">🏅</div>\r\n                        ");
                    builder.OpenElement(54, "div");
                    builder.AddAttribute(55, "class", "kpi-content");
                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "kpi-value");
                    builder.AddContent(58, withPoints);
                    builder.CloseElement();
                    builder.AddMarkupContent(59, "\r\n                            ");
                    builder.AddMarkupContent(60, "<div class=\"kpi-label\">Z wpisanymi punktami</div>");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "col-md-3");
                builder.OpenElement(63, "div");
                builder.AddAttribute(64, "class", "kpi-card");
                builder.AddMarkupContent(65, "<div class=\"kpi-icon\">🕒</div>\r\n                    ");
                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "kpi-content");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "kpi-value");
                builder.AddAttribute(70, "style", "font-size:1.1rem;");
                // lastSync is null only when the catalog is empty and the cache has no refresh
                // time either, in which case the placeholder text is shown.
                builder.AddContent(71, lastSync?.ToString("yyyy-MM-dd HH:mm") ?? "— jeszcze nie pobrano —");
                builder.CloseElement();
                builder.AddMarkupContent(72, "\r\n                        ");
                builder.AddMarkupContent(73, "<div class=\"kpi-label\">Ostatnia synchronizacja</div>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // With an empty catalog the filters, bulk bar, table and pager are all skipped, so
                // the selection and paging code never sees an empty product list here.
                if (total == 0)
                {
                    builder.AddMarkupContent(74, "<div class=\"alert alert-info\">\r\n                Katalog jest pusty — pierwsza synchronizacja jeszcze się nie zakończyła. Kliknij\r\n                <strong>Pobierz teraz</strong>, aby pobrać listę produktów z Sellasista.\r\n            </div>");
                }
                else
                {
                    BuildFilters(builder);
                    BuildBulkBar(builder);
                    BuildTable(builder);
                    BuildPager(builder);
                }
            }

            builder.CloseElement();
        }

        void BuildFilters(RenderTreeBuilder builder)
        {
            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "class", "filter-section mb-2 d-flex flex-wrap gap-2 align-items-center");

            builder.OpenElement(77, "input");
            builder.AddAttribute(78, "type", "text");
            builder.AddAttribute(79, "class", "form-control");
            builder.AddAttribute(80, "style", "max-width:360px;");
            builder.AddAttribute(81, "placeholder", "Szukaj: symbol / EAN / nazwa...");
            builder.AddAttribute(82, "value", BindConverter.FormatValue(search));
            // oninput goes through the search property, so every keystroke resets the page to 1
            // and the table filters live.
            builder.AddAttribute(83, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => search = v, search));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // The group filter appears only when groups are on; with groups off, _groupFilter
            // keeps whatever value it last had and still applies in Filtered.
            if (groupsEnabled)
            {
                builder.OpenElement(84, "select");
                builder.AddAttribute(85, "class", "form-select");
                builder.AddAttribute(86, "style", "max-width:240px;");
                builder.AddAttribute(87, "value", BindConverter.FormatValue(groupFilter));
                // The first option sends "" (all groups), the second the NoGroupFilter sentinel
                // (products with no category), the rest exact group names compared in Filtered.
                builder.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => groupFilter = v, groupFilter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(89, "option");
                builder.AddAttribute(90, "value");
                builder.AddMarkupContent(91, "— wszystkie grupy —");
                builder.CloseElement();
                builder.AddMarkupContent(92, "\r\n                        ");
                builder.OpenElement(93, "option");
                builder.AddAttribute(94, "value", NoGroupFilter);
                builder.AddContent(95, "Bez grupy");
                builder.CloseElement();
                foreach (var group in settingsGroups)
                {
                    builder.OpenElement(96, "option");
                    builder.AddAttribute(97, "value", group);
                    builder.AddContent(98, group);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "form-check form-check-inline ms-2 mb-0");
            builder.OpenElement(101, "input");
            builder.AddAttribute(102, "class", "form-check-input");
            builder.AddAttribute(103, "type", "checkbox");
            builder.AddAttribute(104, "id", "chkShowHidden");
            builder.AddAttribute(105, "checked", BindConverter.FormatValue(showHidden));
            // The checkbox goes through the showHidden property, so toggling it resets paging as
            // well as revealing hidden rows, which the table then dims.
            builder.AddAttribute(106, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => showHidden = v, showHidden));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(107, "\r\n                    ");
            builder.AddMarkupContent(108, "<label class=\"form-check-label\" for=\"chkShowHidden\">Pokaż ukryte</label>");
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                ");

            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "form-check form-check-inline mb-0");
            builder.OpenElement(112, "input");
            builder.AddAttribute(113, "class", "form-check-input");
            builder.AddAttribute(114, "type", "checkbox");
            builder.AddAttribute(115, "id", "chkOnlyExcluded");
            builder.AddAttribute(116, "checked", BindConverter.FormatValue(onlyExcluded));
            builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => onlyExcluded = v, onlyExcluded));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(118, "\r\n                    ");
            builder.AddMarkupContent(119, "<label class=\"form-check-label\" for=\"chkOnlyExcluded\">Tylko wykluczone z liczenia</label>");
            builder.CloseElement();

            builder.CloseElement();

            // Shown when groups are on but none are defined in settings, because then the table
            // shows only read-only badges and the bulk-assign controls are not drawn.
            if (groupsEnabled && settingsGroups.Count == 0)
            {
                builder.AddMarkupContent(120, "<div class=\"alert alert-warning py-2\">\r\n                    Nie masz jeszcze zdefiniowanych grup. Dodaj je w\r\n                    <a href=\"/settings\">Ustawienia → Grupy produktów</a>, potem przypisz tutaj.\r\n                </div>");
            }
        }

        void BuildBulkBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "d-flex align-items-center flex-wrap gap-2 mb-3 p-2 rounded bg-light border");

            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "fw-semibold");
            builder.AddMarkupContent(125, "\r\n                    Zaznaczono: ");
            builder.OpenElement(126, "span");
            builder.AddAttribute(127, "class", "badge text-bg-primary");
            // Counts every selected ID, including products outside the current filter or page.
            builder.AddContent(128, selectedIds.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n\r\n                ");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "btn-group btn-group-sm");
            builder.AddAttribute(132, "role", "group");
            builder.AddAttribute(133, "aria-label", "Widoczność");
            builder.OpenElement(134, "button");
            builder.AddAttribute(135, "type", "button");
            builder.AddAttribute(136, "class", "btn btn-outline-secondary");
            // Both visibility buttons and both counting buttons share SetFlagAsync, which changes
            // every selected product, whether or not it is visible right now.
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHiddenAsync(true)));
            builder.AddAttribute(138, "disabled", selectedIds.Count == 0);
            builder.AddAttribute(139, "title", "Ukryj zaznaczone z listy katalogu");
            builder.AddMarkupContent(140, "<i class=\"bi bi-eye-slash me-1\"></i>Ukryj\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n                    ");
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "type", "button");
            builder.AddAttribute(144, "class", "btn btn-outline-secondary");
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHiddenAsync(false)));
            builder.AddAttribute(146, "disabled", selectedIds.Count == 0);
            builder.AddAttribute(147, "title", "Przywróć widoczność zaznaczonych");
            builder.AddMarkupContent(148, "<i class=\"bi bi-eye me-1\"></i>Odkryj\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n\r\n                ");

            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "btn-group btn-group-sm");
            builder.AddAttribute(152, "role", "group");
            builder.AddAttribute(153, "aria-label", "Liczenie");
            builder.OpenElement(154, "button");
            builder.AddAttribute(155, "type", "button");
            builder.AddAttribute(156, "class", "btn btn-outline-warning");
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetExcludedAsync(true)));
            builder.AddAttribute(158, "disabled", selectedIds.Count == 0);
            builder.AddAttribute(159, "title", "Wyklucz zaznaczone ze Statystyk produktów");
            builder.AddMarkupContent(160, "<i class=\"bi bi-calculator me-1\"></i>Wyklucz z liczenia\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(161, "\r\n                    ");
            builder.OpenElement(162, "button");
            builder.AddAttribute(163, "type", "button");
            builder.AddAttribute(164, "class", "btn btn-outline-warning");
            builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetExcludedAsync(false)));
            builder.AddAttribute(166, "disabled", selectedIds.Count == 0);
            builder.AddAttribute(167, "title", "Przywróć zaznaczone do liczenia");
            builder.AddMarkupContent(168, "<i class=\"bi bi-check2 me-1\"></i>Wlicz\r\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            // Bulk assignment needs at least one defined group, so with groups on but the list
            // empty only the visibility and counting buttons remain.
            if (groupsEnabled && settingsGroups.Count > 0)
            {
                builder.AddMarkupContent(169, "<span class=\"vr d-none d-md-block\"></span>\r\n                    ");
                builder.AddMarkupContent(170, "<label class=\"mb-0\">Przypisz do:</label>");
                builder.OpenElement(171, "select");
                builder.AddAttribute(172, "class", "form-select");
                builder.AddAttribute(173, "style", "max-width: 280px;");
                builder.AddAttribute(174, "value", BindConverter.FormatValue(bulkTarget));
                builder.AddAttribute(175, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => bulkTarget = v, bulkTarget));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(176, "option");
                // An empty value means "clear": AssignSelectedAsync sets both category and
                // subcategory to null.
                builder.AddAttribute(177, "value");
                builder.AddMarkupContent(178, "— bez grupy (wyczyść) —");
                builder.CloseElement();
                foreach (var group in settingsGroups)
                {
                    // A group with no subgroups gets a single option; one with subgroups gets an
                    // optgroup holding a "group only" option plus one option per group/subgroup
                    // pair.
                    var subs = ProductGroupTree.SubgroupsOf(settingsSubgroups, group);
                    if (subs.Count == 0)
                    {
                        builder.OpenElement(179, "option");
                        // With no subgroup the value is just the length-prefixed group, e.g. group
                        // "Tools" gives "5:Tools", which PairDecode reads back as ("Tools", null).
                        builder.AddAttribute(180, "value", PairEncode(group, null));
                        builder.AddContent(181, group);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(182, "optgroup");
                        builder.AddAttribute(183, "label", group);
                        builder.OpenElement(184, "option");
                        builder.AddAttribute(185, "value", PairEncode(group, null));
                        builder.AddContent(186, group);
                        builder.AddMarkupContent(187, " — bez podgrupy");
                        builder.CloseElement();
                        foreach (var sub in subs)
                        {
                            builder.OpenElement(188, "option");
                            // Group "Tools" with subgroup "Saws" gives "5:ToolsSaws"; the length
                            // prefix lets PairDecode split them even when a name contains a colon.
                            builder.AddAttribute(189, "value", PairEncode(group, sub));
                            builder.AddContent(190, group);
                            builder.AddMarkupContent(191, " → ");
                            builder.AddContent(192, sub);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(193, "\r\n                    ");
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "type", "button");
                builder.AddAttribute(196, "class", "btn btn-gradient-success btn-sm");
                builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AssignSelectedAsync));
                builder.AddAttribute(198, "disabled", selectedIds.Count == 0);
                builder.AddMarkupContent(199, "<i class=\"bi bi-check2-all me-1\"></i>Przypisz zaznaczonym\r\n                    ");
                builder.CloseElement();
            }

            // The clear button is drawn only while something is selected.
            if (selectedIds.Count > 0)
            {
                builder.OpenElement(200, "button");
                builder.AddAttribute(201, "type", "button");
                builder.AddAttribute(202, "class", "btn btn-outline-secondary btn-sm");
                builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
                builder.AddMarkupContent(204, "\r\n                        Wyczyść zaznaczenie\r\n                    ");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        void BuildTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "table-responsive");
            builder.OpenElement(207, "table");
            builder.AddAttribute(208, "class", "table table-striped align-middle");

            builder.OpenElement(209, "thead");
            builder.OpenElement(210, "tr");
            builder.OpenElement(211, "th");
            builder.AddAttribute(212, "style", "width:auto; white-space:nowrap;");
            builder.OpenElement(213, "div");
            builder.AddAttribute(214, "class", "d-flex flex-column gap-1");

            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "form-check mb-0");
            builder.AddAttribute(217, "title", "Zaznacz produkty widoczne na tej stronie");
            builder.OpenElement(218, "input");
            builder.AddAttribute(219, "type", "checkbox");
            builder.AddAttribute(220, "class", "form-check-input");
            builder.AddAttribute(221, "id", "chkSelPage");
            // The header checkboxes show their state from the current selection: "Strona" is
            // checked when every row on this page is selected, "Wszystkie" when every row that
            // passes the filters is, and both stay unchecked when there are no rows.
            builder.AddAttribute(222, "checked", AllPageSelected);
            // A checkbox change event carries a bool value, so the cast reads the new checked
            // state directly.
            builder.AddAttribute(223, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { ToggleSelectPage((bool)e.Value!); }));
            builder.CloseElement();
            builder.AddMarkupContent(224, "\r\n                                        ");
            builder.AddMarkupContent(225, "<label class=\"form-check-label small\" for=\"chkSelPage\">Strona</label>");
            builder.CloseElement();
            builder.AddMarkupContent(226, "\r\n                                    ");

            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "form-check mb-0");
            builder.AddAttribute(229, "title", "Zaznacz wszystkie pasujące (wszystkie strony)");
            builder.OpenElement(230, "input");
            builder.AddAttribute(231, "type", "checkbox");
            builder.AddAttribute(232, "class", "form-check-input");
            builder.AddAttribute(233, "id", "chkSelAll");
            builder.AddAttribute(234, "checked", AllFilteredSelected);
            builder.AddAttribute(235, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { ToggleSelectAll((bool)e.Value!); }));
            builder.CloseElement();
            builder.AddMarkupContent(236, "\r\n                                        ");
            builder.AddMarkupContent(237, "<label class=\"form-check-label small\" for=\"chkSelAll\">Wszystkie</label>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(238, "\r\n                            ");
            builder.AddMarkupContent(239, "<th>Symbol</th>\r\n                            ");
            builder.AddMarkupContent(240, "<th>Nazwa</th>\r\n                            ");
            builder.AddMarkupContent(241, "<th>EAN</th>\r\n                            ");
            builder.AddMarkupContent(242, "<th>Waga</th>");
            if (groupsEnabled)
            {
                builder.AddMarkupContent(243, "<th style=\"min-width:180px;\">Grupa</th>\r\n                                ");
                builder.AddMarkupContent(244, "<th style=\"min-width:160px;\">Podgrupa</th>");
            }
            if (packerEnabled)
            {
                builder.AddMarkupContent(245, "<th>Punkty / szt.</th>");
            }
            builder.AddMarkupContent(246, "<th style=\"min-width:120px;\">Status</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(247, "\r\n                    ");

            builder.OpenElement(248, "tbody");
            // PagedProducts reruns the filter over the in-memory list on this render, so the rows
            // reflect the latest filter fields and the latest local edits.
            foreach (var p in PagedProducts())
            {
                builder.OpenElement(249, "tr");
                // Hidden rows reach the table only while "Pokaż ukryte" is on, and are dimmed so
                // they stand out.
                builder.AddAttribute(250, "style", p.Hidden ? "opacity:.6" : null);
                // Rows are keyed by ProductId, so after filtering or paging Blazor matches each
                // row to its product and not to its position.
                builder.SetKey(p.ProductId);

                builder.OpenElement(251, "td");
                builder.OpenElement(252, "input");
                builder.AddAttribute(253, "type", "checkbox");
                builder.AddAttribute(254, "class", "form-check-input");
                builder.AddAttribute(255, "checked", selectedIds.Contains(p.ProductId));
                // The foreach variable is a fresh variable on every iteration, so each row's
                // handler captures its own product.
                builder.AddAttribute(256, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { ToggleSelect(p.ProductId, (bool)e.Value!); }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(257, "\r\n                                ");

                builder.OpenElement(258, "td");
                builder.OpenElement(259, "strong");
                builder.AddContent(260, p.Sku);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(261, "\r\n                                ");

                builder.OpenElement(262, "td");
                builder.AddContent(263, p.Name);
                builder.CloseElement();
                builder.AddMarkupContent(264, "\r\n                                ");

                builder.OpenElement(265, "td");
                builder.AddContent(266, p.Ean);
                builder.CloseElement();
                builder.AddMarkupContent(267, "\r\n                                ");

                builder.OpenElement(268, "td");
                // Weight shows up to two decimals, e.g. 1.5 as "1.5" and 2.0 as "2"; a null weight
                // leaves the cell empty.
                builder.AddContent(269, p.Weight?.ToString("0.##"));
                builder.CloseElement();

                if (groupsEnabled)
                {
                    builder.OpenElement(270, "td");
                    // Without defined groups the category is shown as a read-only badge, or not at
                    // all when it is empty.
                    if (settingsGroups.Count > 0)
                    {
                        builder.OpenElement(271, "select");
                        builder.AddAttribute(272, "class", "form-select form-select-sm");
                        // The select is not two-way bound: it shows the stored category, and a
                        // change goes straight to AssignSingleAsync, which saves it and updates
                        // the local row.
                        builder.AddAttribute(273, "value", p.Category ?? "");
                        // Picking "— bez grupy —" sends "", which Normalize turns into null, so
                        // the category is cleared.
                        builder.AddAttribute(274, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AssignSingleAsync(p.ProductId, (string?)e.Value)));
                        builder.OpenElement(275, "option");
                        builder.AddAttribute(276, "value");
                        builder.AddMarkupContent(277, "— bez grupy —");
                        builder.CloseElement();
                        foreach (var group in settingsGroups)
                        {
                            builder.OpenElement(278, "option");
                            builder.AddAttribute(279, "value", group);
                            builder.AddContent(280, group);
                            builder.CloseElement();
                        }
                        // A category that is not in the settings list gets its own extra option,
                        // so the select can still display the stored value instead of falling back
                        // to the first option.
                        if (!string.IsNullOrEmpty(p.Category) && !settingsGroups.Contains(p.Category))
                        {
                            builder.OpenElement(281, "option");
                            builder.AddAttribute(282, "value", p.Category);
                            builder.AddContent(283, p.Category);
                            builder.AddMarkupContent(284, " (spoza słownika)");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else if (!string.IsNullOrEmpty(p.Category))
                    {
                        builder.OpenElement(285, "span");
                        builder.AddAttribute(286, "class", "badge text-bg-secondary");
                        builder.AddContent(287, p.Category);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(288, "\r\n                                    ");

                    builder.OpenElement(289, "td");
                    // Subgroup editing needs at least one defined subgroup; otherwise the cell
                    // shows a muted hint.
                    if (settingsSubgroups.Count > 0)
                    {
                        builder.OpenElement(290, "select");
                        builder.AddAttribute(291, "class", "form-select form-select-sm");
                        // The current value is the encoded pair, or "" when either part is empty,
                        // which selects the "— bez podgrupy —" option.
                        builder.AddAttribute(292, "value", SubgroupPairValue(p));
                        // Picking a pair also sets the product's category to that pair's group, so
                        // choosing a subgroup from another group moves the product to that group.
                        builder.AddAttribute(293, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AssignSubgroupPairAsync(p.ProductId, (string?)e.Value)));
                        builder.OpenElement(294, "option");
                        builder.AddAttribute(295, "value");
                        builder.AddMarkupContent(296, "— bez podgrupy —");
                        builder.CloseElement();
                        foreach (var group in settingsGroups)
                        {
                            // Only groups that have subgroups get an optgroup here; there is no
                            // "group only" option, because this column picks only the subgroup.
                            var subs = ProductGroupTree.SubgroupsOf(settingsSubgroups, group);
                            if (subs.Count > 0)
                            {
                                builder.OpenElement(297, "optgroup");
                                builder.AddAttribute(298, "label", group);
                                foreach (var sub in subs)
                                {
                                    builder.OpenElement(299, "option");
                                    builder.AddAttribute(300, "value", PairEncode(group, sub));
                                    builder.AddContent(301, group);
                                    builder.AddMarkupContent(302, " → ");
                                    builder.AddContent(303, sub);
                                    builder.CloseElement();
                                }
                                builder.CloseElement();
                            }
                        }
                        // A stored pair that ProductGroupTree.Contains does not accept gets an
                        // extra "(spoza listy)" option, so the select can still show it.
                        if (!string.IsNullOrEmpty(p.Category) && !string.IsNullOrEmpty(p.Subcategory)
                            && !ProductGroupTree.Contains(settingsSubgroups, p.Category, p.Subcategory))
                        {
                            builder.OpenElement(304, "option");
                            builder.AddAttribute(305, "value", SubgroupPairValue(p));
                            builder.AddContent(306, p.Category);
                            builder.AddMarkupContent(307, " → ");
                            builder.AddContent(308, p.Subcategory);
                            builder.AddContent(309, " (spoza listy)");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(310, "<span class=\"text-muted small fst-italic\" title=\"Dodaj podgrupy do grup w Ustawieniach → Grupy produktów\">brak podgrup</span>");
                    }
                    builder.CloseElement();
                }

                if (packerEnabled)
                {
                    builder.OpenElement(311, "td");
                    // Points is nullable; a null compares as not greater than 0, so both null and
                    // 0 show the grey 0 badge, and .Value below runs only for a positive value.
                    if (p.Points > 0)
                    {
                        builder.OpenElement(312, "span");
                        builder.AddAttribute(313, "class", "badge text-bg-success");
                        builder.AddContent(314, p.Points.Value.ToString("0.##"));
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(315, "<span class=\"badge text-bg-secondary\" title=\"Pole niewypełnione — używana wartość domyślna\">0</span>");
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(316, "td");
                // The two badges are independent, so a product can show both, one or neither.
                if (p.Hidden)
                {
                    builder.AddMarkupContent(317, "<span class=\"badge text-bg-secondary me-1\" title=\"Ukryty z listy katalogu\"><i class=\"bi bi-eye-slash\"></i> Ukryty\r\n                                        </span>");
                }
                if (p.ExcludedFromCounting)
                {
                    builder.AddMarkupContent(318, "<span class=\"badge text-bg-warning text-dark\" title=\"Nie liczy się w Statystykach produktów\"><i class=\"bi bi-calculator\"></i> Nieliczony\r\n                                        </span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(319, "\r\n            ");
        }

        void BuildPager(RenderTreeBuilder builder)
        {
            builder.OpenElement(320, "div");
            builder.AddAttribute(321, "class", "d-flex flex-wrap justify-content-between align-items-center gap-2 mt-2");

            builder.OpenElement(322, "small");
            builder.AddAttribute(323, "class", "text-muted");
            // FilteredCount reruns the filters; the count in brackets is the whole catalog, and
            // the hidden and not-counted parts are added only when non-zero.
            builder.AddContent(324, FilteredCount);
            builder.AddMarkupContent(325, " pasujących (");
            builder.AddContent(326, total);
            builder.AddContent(327, " w katalogu");
            builder.AddContent(328, hiddenCount > 0 ? $", {hiddenCount} ukrytych" : "");
            builder.AddContent(329, excludedCount > 0 ? $", {excludedCount} nieliczonych" : "");
            builder.AddMarkupContent(330, ")\r\n                ");
            builder.CloseElement();
            builder.AddMarkupContent(331, "\r\n                ");

            builder.OpenElement(332, "div");
            builder.AddAttribute(333, "class", "d-flex align-items-center gap-2");

            builder.OpenElement(334, "select");
            builder.AddAttribute(335, "class", "form-select form-select-sm");
            builder.AddAttribute(336, "style", "width:auto;");
            builder.AddAttribute(337, "value", BindConverter.FormatValue(pageSizeStr));
            // Changing the page size goes through the property, which resets to page 1, so the
            // pager never starts past the end.
            builder.AddAttribute(338, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => pageSizeStr = v, pageSizeStr));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(339, "option");
            builder.AddAttribute(340, "value", "50");
            builder.AddMarkupContent(341, "50 / stronę");
            builder.CloseElement();
            builder.AddMarkupContent(342, "\r\n                        ");
            builder.OpenElement(343, "option");
            builder.AddAttribute(344, "value", "100");
            builder.AddMarkupContent(345, "100 / stronę");
            builder.CloseElement();
            builder.AddMarkupContent(346, "\r\n                        ");
            builder.OpenElement(347, "option");
            builder.AddAttribute(348, "value", "200");
            builder.AddMarkupContent(349, "200 / stronę");
            builder.CloseElement();
            builder.AddMarkupContent(350, "\r\n                        ");
            builder.OpenElement(351, "option");
            builder.AddAttribute(352, "value", "all");
            builder.AddContent(353, "Wszystkie");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(354, "\r\n                    ");

            builder.OpenElement(355, "button");
            builder.AddAttribute(356, "type", "button");
            builder.AddAttribute(357, "class", "btn btn-sm btn-outline-secondary");
            // GoPage clamps, and the buttons are also disabled at the ends, e.g. with 3 pages
            // "previous" is off on page 1 and "next" on page 3.
            builder.AddAttribute(358, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GoPage(CurrentPage - 1); }));
            builder.AddAttribute(359, "disabled", CurrentPage <= 1);
            builder.AddMarkupContent(360, "<i class=\"bi bi-chevron-left\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(361, "\r\n                    ");

            builder.OpenElement(362, "span");
            builder.AddAttribute(363, "class", "small text-nowrap");
            builder.AddContent(364, "Strona ");
            builder.AddContent(365, CurrentPage);
            builder.AddContent(366, " z ");
            builder.AddContent(367, TotalPages);
            builder.CloseElement();
            builder.AddMarkupContent(368, "\r\n                    ");

            builder.OpenElement(369, "button");
            builder.AddAttribute(370, "type", "button");
            builder.AddAttribute(371, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(372, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { GoPage(CurrentPage + 1); }));
            builder.AddAttribute(373, "disabled", CurrentPage >= TotalPages);
            builder.AddMarkupContent(374, "<i class=\"bi bi-chevron-right\"></i>");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Settings are read once per component instance; with no settings row both flags become
        /// false and the page shows only the activation hint.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await using var db = await DbContextFactory.CreateDbContextAsync();
            var s = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync();
            packerEnabled = s?.PackerWorkloadEnabled == true;
            groupsEnabled = s?.ProductGroupsEnabled == true;
            enabled = packerEnabled || groupsEnabled;
            // Null lists in settings become empty lists, so the render code can loop over them and
            // check their counts without null checks.
            settingsGroups = s?.ProductGroups ?? new List<string>();
            settingsSubgroups = s?.ProductSubgroups ?? new List<string>();
            // The same context is passed on so the products load without opening a second
            // connection during initialization.
            if (enabled)
                await ReloadProductsAsync(db);
        }

        /// <summary>
        /// Loads every product sorted by Sku and recomputes all counters from the list; this is the
        /// only method that recomputes all five at once.
        /// </summary>
        async Task ReloadProductsAsync(ApplicationDbContext db)
        {
            products = await db.Products.AsNoTracking().OrderBy(p => p.Sku).ToListAsync();
            total = products.Count;
            withPoints = products.Count(p => p.Points > 0);
            withGroup = products.Count(p => !string.IsNullOrEmpty(p.Category));
            hiddenCount = products.Count(p => p.Hidden);
            excludedCount = products.Count(p => p.ExcludedFromCounting);
            // The newest UpdatedAt among the products stands in for the last sync time, e.g. rows
            // updated at 10:00 and 10:05 show 10:05; an empty catalog falls back to the cache's
            // refresh time.
            lastSync = products.Count > 0
                ? products.Max(p => p.UpdatedAt)
                : PointsCache.LastRefreshedAt;
        }

        /// <summary>
        /// The service's result decides the message and its style; the catalog is reloaded only on
        /// the success path, so after an exception the old list and selection stay.
        /// </summary>
        async Task ForceSyncAsync()
        {
            syncing = true;
            syncMessage = "";
            try
            {
                var r = await Sync.SyncNowAsync(true);
                syncOk = r.Ran;
                syncMessage = r.Message;
                // A new context is opened after the sync returns, so the reload reads the rows as
                // the sync left them.
                await using var db = await DbContextFactory.CreateDbContextAsync();
                await ReloadProductsAsync(db);
                // The selection is emptied after the reload, so bulk actions cannot reach IDs
                // picked from the old list.
                selectedIds.Clear();
            }
            catch (Exception ex)
            {
                syncOk = false;
                syncMessage = $"Błąd synchronizacji: {ex.Message}";
            }
            finally
            {
                // Resetting in finally re-enables the button whether the sync returned or threw.
                syncing = false;
            }
        }

        /// <summary>
        /// Builds a lazy query over the in-memory list that runs again on each enumeration; filters
        /// apply in order hidden, only-excluded, group, then search, and each narrows the previous
        /// result.
        /// </summary>
        IEnumerable<Product> Filtered()
        {
            IEnumerable<Product> q = products;
            if (!_showHidden) q = q.Where(p => !p.Hidden);
            if (_onlyExcluded) q = q.Where(p => p.ExcludedFromCounting);

            // The sentinel keeps products with a null or empty category; any other non-empty value
            // needs an exact, case-sensitive category match.
            if (_groupFilter == NoGroupFilter) q = q.Where(p => string.IsNullOrEmpty(p.Category));
            else if (!string.IsNullOrEmpty(_groupFilter)) q = q.Where(p => p.Category == _groupFilter);

            // Search trims the text, then matches a case-insensitive substring in Sku, Ean or
            // Name; e.g. " ab " becomes "ab" and matches Sku "XAB-1". A null field never matches,
            // and input that is only whitespace applies no search at all.
            if (!string.IsNullOrWhiteSpace(_search))
            {
                var s = _search.Trim();
                q = q.Where(p => (p.Sku?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                              || (p.Ean?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false)
                              || (p.Name?.Contains(s, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            return q;
        }
        
        int FilteredCount => Filtered().Count();
        /// <summary>
        /// E.g. 250 matches at 100 per page gives ceil(2.5) = 3 pages; 0 matches still gives 1
        /// page, so the pager reads "Strona 1 z 1".
        /// </summary>
        int TotalPages => pageSize == int.MaxValue ? 1 : Math.Max(1, (int)Math.Ceiling((double)FilteredCount / pageSize));
        /// <summary>
        /// Keeps the displayed page within 1..TotalPages even when page points past the end, e.g.
        /// after hiding rows leaves fewer pages than before.
        /// </summary>
        int CurrentPage => Math.Min(Math.Max(1, page), TotalPages);
        
        /// <summary>
        /// E.g. page 3 at 100 per page skips 200 rows and takes the next 100; "all" returns the
        /// whole filtered sequence.
        /// </summary>
        IEnumerable<Product> PagedProducts() =>
            pageSize == int.MaxValue
                ? Filtered()
                : Filtered().Skip((CurrentPage - 1) * pageSize).Take(pageSize);

        /// <summary>
        /// Clamps the target the same way as CurrentPage, so page is never stored below 1 or above
        /// the current page count.
        /// </summary>
        void GoPage(int p) => page = Math.Min(Math.Max(1, p), TotalPages);

        /// <summary>
        /// Materializes the filtered list once and is false when it is empty, so the "Wszystkie"
        /// box is unchecked when nothing matches.
        /// </summary>
        bool AllFilteredSelected
        {
            get
            {
                var f = Filtered().ToList();
                return f.Count > 0 && f.All(p => selectedIds.Contains(p.ProductId));
            }
        }

        bool AllPageSelected  { get { var list = PagedProducts().ToList(); return list.Count > 0 && list.All(p => selectedIds.Contains(p.ProductId)); } }

        /// <summary>
        /// Adding an ID already in the set or removing one that is absent changes nothing, so
        /// repeated events are harmless.
        /// </summary>
        void ToggleSelect(long productId, bool isChecked)
        {
            if (isChecked) selectedIds.Add(productId);
            else selectedIds.Remove(productId);
        }

        /// <summary>
        /// Changes only products that pass the current filters across all pages; selections outside
        /// the filter are left as they are.
        /// </summary>
        void ToggleSelectAll(bool isChecked)
        {
            var ids = Filtered().ToList();
            if (isChecked) foreach (var p in ids) selectedIds.Add(p.ProductId);
            else foreach (var p in ids) selectedIds.Remove(p.ProductId);
        }

        /// <summary>
        /// Same as ToggleSelectAll but limited to the rows on the current page.
        /// </summary>
        void ToggleSelectPage(bool isChecked)
        {
            var ids = PagedProducts().ToList();
            if (isChecked) foreach (var p in ids) selectedIds.Add(p.ProductId);
            else foreach (var p in ids) selectedIds.Remove(p.ProductId);
        }

        void ClearSelection() => selectedIds.Clear();

        /// <summary>
        /// Both actions pass a setter to SetFlagAsync, which applies it first to the database rows
        /// and then to the local copies.
        /// </summary>
        Task SetHiddenAsync(bool hidden) => SetFlagAsync(p => p.Hidden = hidden);
        Task SetExcludedAsync(bool excluded) => SetFlagAsync(p => p.ExcludedFromCounting = excluded);

        async Task SetFlagAsync(Action<Product> apply)
        {
            // Nothing is opened or saved when the selection is empty; the buttons are disabled
            // then anyway.
            if (selectedIds.Count == 0) return;
            // The IDs are copied to a list so the database query can turn Contains into an IN
            // filter.
            var ids = selectedIds.ToList();

            await using var db = await DbContextFactory.CreateDbContextAsync();
            // Loaded without AsNoTracking, so the changes made by apply are tracked and written by
            // SaveChangesAsync.
            var targets = await db.Products.Where(p => ids.Contains(p.ProductId)).ToListAsync();
            foreach (var p in targets) apply(p);
            await db.SaveChangesAsync();

            // The same change is then applied to the in-memory list, keeping the table and
            // counters in line with the database without a reload; hidden rows drop out of view on
            // the next render unless "Pokaż ukryte" is on.
            foreach (var p in products.Where(p => ids.Contains(p.ProductId))) apply(p);
            hiddenCount = products.Count(p => p.Hidden);
            excludedCount = products.Count(p => p.ExcludedFromCounting);

            // The selection is emptied after every flag change.
            selectedIds.Clear();
        }
        
        /// <summary>
        /// Prefixes the group with its length so a decoder can cut it out exactly; a null sub adds
        /// nothing, e.g. ("Tools", null) gives "5:Tools".
        /// </summary>
        static string PairEncode(string group, string? sub) => $"{group.Length}:{group}{sub ?? ""}";

        /// <summary>
        /// Reverses PairEncode: reads the digits before the first colon as the group length and
        /// splits the rest there, e.g. "5:ToolsSaws" gives ("Tools", "Saws"). A value with no
        /// colon, a leading colon, a non-numeric prefix or a length longer than the rest is taken
        /// whole as the group, e.g. "Tools" gives ("Tools", null); "" and null give (null, null).
        /// </summary>
        static (string? Group, string? Sub) PairDecode(string? value)
        {
            if (string.IsNullOrEmpty(value)) return (null, null);
            var sep = value.IndexOf(':');
            if (sep <= 0
                || !int.TryParse(value.AsSpan(0, sep), out var gLen)
                || gLen > value.Length - sep - 1)
            {
                return (Normalize(value), null);
            }
            var rest = value[(sep + 1)..];
            var group = rest[..gLen];
            var sub = rest[gLen..];
            // Both parts go through Normalize, so whitespace-only names become null and others are
            // trimmed; an empty remainder means "no subgroup".
            return (Normalize(group), sub.Length == 0 ? null : Normalize(sub));
        }

        /// <summary>
        /// Gives "" unless both category and subcategory are set, so the row's subgroup select
        /// shows "— bez podgrupy —" in that case.
        /// </summary>
        static string SubgroupPairValue(Product p)
            => string.IsNullOrEmpty(p.Category) || string.IsNullOrEmpty(p.Subcategory)
                ? ""
                : PairEncode(p.Category, p.Subcategory);

        /// <summary>
        /// Changing only the group leaves the subgroup decision to PersistCategoryAsync, which
        /// keeps the old subcategory only if ProductGroupTree.Contains accepts it under the new
        /// group and clears it otherwise.
        /// </summary>
        async Task AssignSingleAsync(long productId, string? group)
            => await PersistCategoryAsync(new[] { productId }, Normalize(group), subgroup: null, subgroupAuthoritative: false);

        /// <summary>
        /// An empty choice decodes to a null group and clears only the subcategory, keeping the
        /// category; a pair sets both group and subgroup.
        /// </summary>
        async Task AssignSubgroupPairAsync(long productId, string? encoded)
        {
            var (group, sub) = PairDecode(encoded);
            if (group is null)
                await PersistSubcategoryAsync(new[] { productId }, null);
            else
                await PersistCategoryAsync(new[] { productId }, group, sub, subgroupAuthoritative: true);
        }

        /// <summary>
        /// Applies the bulk target to every selected product, including those hidden by filters or
        /// paging, then empties the selection.
        /// </summary>
        async Task AssignSelectedAsync()
        {
            if (selectedIds.Count == 0) return;
            var ids = selectedIds.ToList();
            // An empty target clears the category, and because the subgroup passed is null, the
            // subcategory ends up null as well.
            if (string.IsNullOrEmpty(bulkTarget))
                await PersistCategoryAsync(ids, null, null, subgroupAuthoritative: true);
            else
            {
                var (group, sub) = PairDecode(bulkTarget);
                await PersistCategoryAsync(ids, group, sub, subgroupAuthoritative: true);
            }
            selectedIds.Clear();
        }

        /// <summary>
        /// Turns null, empty or whitespace into null and trims everything else, e.g. "  Tools "
        /// becomes "Tools".
        /// </summary>
        static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// Sets the category on every given product and picks the subcategory in one of two ways:
        /// when subgroupAuthoritative is true, the passed subgroup is stored only if
        /// ProductGroupTree.Contains accepts it for the new category; otherwise the product's
        /// current subcategory is checked the same way and kept or cleared.
        /// </summary>
        async Task PersistCategoryAsync(IReadOnlyCollection<long> ids, string? category, string? subgroup, bool subgroupAuthoritative)
        {
            if (ids.Count == 0) return;

            await using var db = await DbContextFactory.CreateDbContextAsync();
            // Tracked entities, so the assignments below are saved by SaveChangesAsync.
            var targets = await db.Products.Where(p => ids.Contains(p.ProductId)).ToListAsync();
            foreach (var p in targets)
            {
                p.Category = category;
                p.Subcategory = subgroupAuthoritative
                    ? (ProductGroupTree.Contains(settingsSubgroups, category, subgroup) ? subgroup : null)
                    : (ProductGroupTree.Contains(settingsSubgroups, category, p.Subcategory) ? p.Subcategory : null);
            }
            await db.SaveChangesAsync();

            // The subcategory is read back from the saved rows so the local copy gets exactly what
            // the database pass decided, instead of repeating the check.
            var saved = targets.ToDictionary(r => r.ProductId);
            foreach (var p in products.Where(p => ids.Contains(p.ProductId)))
            {
                p.Category = category;
                p.Subcategory = saved[p.ProductId].Subcategory;
            }

            // Only withGroup can change here; the other counters do not depend on category.
            withGroup = products.Count(p => !string.IsNullOrEmpty(p.Category));
        }

        /// <summary>
        /// Changes only the subcategory and keeps each product's category; a subgroup not accepted
        /// by ProductGroupTree.Contains for that category, or a null subgroup, stores null.
        /// </summary>
        async Task PersistSubcategoryAsync(IReadOnlyCollection<long> ids, string? subgroup)
        {
            if (ids.Count == 0) return;

            await using var db = await DbContextFactory.CreateDbContextAsync();
            var targets = await db.Products.Where(p => ids.Contains(p.ProductId)).ToListAsync();
            foreach (var p in targets)
                p.Subcategory = ProductGroupTree.Contains(settingsSubgroups, p.Category, subgroup) ? subgroup : null;
            await db.SaveChangesAsync();

            // As in PersistCategoryAsync, the local rows take their subcategory from the saved
            // rows so the table and database agree.
            var saved = targets.ToDictionary(r => r.ProductId);
            foreach (var p in products.Where(p => ids.Contains(p.ProductId)))
                p.Subcategory = saved[p.ProductId].Subcategory;
        }

        /// <summary>
        /// Nested attribute applied to the component above; it fixes the render mode to interactive
        /// server so clicks, changes and binders run on the server.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
