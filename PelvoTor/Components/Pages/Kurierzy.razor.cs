/*
 * Renders a Blazor page of courier-group tiles for today's shipments. It builds the markup by hand
 * with RenderTreeBuilder rather than Razor templates. On initialization it loads a summary from
 * CourierShipmentsService, then a background loop refreshes it every 30 seconds until Dispose
 * cancels the loop. Clicking a tile, or its packed-today line, fills the shared modal fields:
 * OpenModalAsync sets them, ReloadModalAsync fetches the order list, and the BuildModal methods
 * render from them. Event callbacks re-render on their own, but changes made outside them, such as
 * the polling refresh, need an explicit StateHasChanged through InvokeAsync.
 */
using System.Linq;
using PelvoTor.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace PelvoTor.Components.Pages;

/// <summary>
/// Access requires the "kurierzy" authorization policy. The render mode comes from the nested
/// attribute at the bottom of the class, which returns InteractiveServer, so clicks and the polling
/// loop run over the server circuit.
/// </summary>
[Authorize(Policy = "kurierzy")]
[Route("/kurierzy")]
[Kurierzy.InteractiveServerRenderMode]
public class Kurierzy : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies both the page summary and the per-group order lists. Injected properties are set
    /// before OnInitializedAsync runs, so they can be used there.
    /// </summary>
    [Inject]
    private CourierShipmentsService Svc { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    [Inject]
    private ILogger<Kurierzy> Logger { get; set; } = default!;

    /// <summary>
    /// Stays null until the first successful refresh. While null, the tiles area shows the loading
    /// text, the footer stays empty and the header count shows 0. A failed refresh keeps the
    /// previous value.
    /// </summary>
    private CourierShipmentsSummary? summary;
    /// <summary>
    /// Created only after the first refresh completes; Dispose cancels it to stop the polling loop.
    /// </summary>
    private System.Threading.CancellationTokenSource? pollingCts;
    private Task? pollingTask;

    // ===== Stan modala (lista zamowien w kurierze) =====
    // null = modal zamkniety; inaczej id grupy kuriera
    private int? modalGroupId;
    /// <summary>
    /// Copied from the clicked tile's Name, so the modal header does not depend on summary, which
    /// can be replaced by polling while the modal is open.
    /// </summary>
    private string modalTitle = "";
    /// <summary>
    /// True while ReloadModalAsync is fetching; the body then shows the loading text instead of the
    /// table.
    /// </summary>
    private bool modalLoading;
    /// <summary>
    /// Chooses between the waiting list and the packed-today list. It changes the header subtitle,
    /// the empty-list message and the table columns.
    /// </summary>
    private CourierTileListMode modalMode = CourierTileListMode.Waiting;
    /// <summary>
    /// Null while loading, after a failed fetch and after closing. The body treats null the same as
    /// an empty list.
    /// </summary>
    private CourierTileOrders? modalData;
    /// <summary>
    /// Id of the last order copied to the clipboard, shown in the modal footer. It is reset
    /// whenever the modal is opened or closed.
    /// </summary>
    private long? copied;

    /// <summary>
    /// Each helper uses its own block of fixed sequence numbers: 0–1, 10–25, 30–38, 50–55, 100–263
    /// and 300. Blazor's diffing depends on these staying constant for the same source position, so
    /// new frames need unused numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "kurierzy-page");
        BuildHeader(builder);
        BuildTiles(builder);
        BuildFooter(builder);
        builder.CloseElement();

        // The modal is a sibling after the page div and uses a fixed-position backdrop. It renders
        // whenever a group id is set, even while modalData is still null during loading.
        if (modalGroupId is not null)
        {
            BuildModal(builder);
        }

        // The style block is emitted on every render, as the last frame.
        builder.AddMarkupContent(300, PageStyles);
    }

    /// <summary>
    /// Renders the title, the packed-today total from summary, and a manual refresh button.
    /// </summary>
    private void BuildHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "kurierzy-header");
        builder.AddMarkupContent(12,
            "<div><h1 class=\"mb-0\">Wysyłki — dzisiaj <i class=\"bi bi-calendar3\"></i></h1> " +
            "<div class=\"kurierzy-subtitle\">Przegląd zamówień do wysłania</div></div> ");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "d-flex gap-3 align-items-center");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "kurierzy-stat");
        builder.AddMarkupContent(17, "<span class=\"kurierzy-stat-label\">Spakowane dzisiaj</span> ");
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "kurierzy-stat-value");
        // Shows 0 until the first summary arrives.
        builder.AddContent(20, summary?.PackedTodayTotal ?? 0);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn btn-outline-secondary");
        // Uses the same RefreshAsync as the polling loop, so a failure is only logged and the old
        // data stays on screen.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        builder.AddAttribute(24, "title", "Odśwież");
        builder.AddMarkupContent(25, "<i class=\"bi bi-arrow-clockwise\"></i> Odśwież");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Has three states: no summary yet shows loading, an empty tile list shows the configuration
    /// hint, and otherwise the tiles render in two grids.
    /// </summary>
    private void BuildTiles(RenderTreeBuilder builder)
    {
        if (summary is null)
        {
            builder.AddMarkupContent(30, "<div class=\"text-center text-muted py-5\">Ładuję…</div>");
            return;
        }

        if (summary.Tiles.Count == 0)
        {
            builder.AddMarkupContent(31,
                "<div class=\"alert alert-info\">Brak grup kurierów do pokazania. Skonfiguruj w <strong>Ustawienia → Kurierzy</strong>: " +
                "włącz, dodaj grupę, zmapuj metody wysyłek z Sellasist, ustaw harmonogram.</div>");
            return;
        }

        // Najpierw kafle aktualne, potem te po godzinie podjazdu.
        var current = summary.Tiles.Where(t => !t.IsPastDeadline).ToList();
        var past = summary.Tiles.Where(t => t.IsPastDeadline).ToList();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "kurierzy-tiles");
        foreach (var t in current)
        {
            // RenderTile returns a fragment, so its sequence numbers 400–461 live in a separate
            // region and do not clash with this method's numbers. Tiles carry no key, so diffing
            // matches them by position.
            builder.AddContent(34, RenderTile(t, isPast: false));
        }
        builder.CloseElement();

        // The divider and the second grid appear only when at least one tile is past its pickup
        // deadline.
        if (past.Count > 0)
        {
            builder.AddMarkupContent(35, "<div class=\"kurierzy-past-divider\"><span>Po godzinie podjazdu</span></div>");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "kurierzy-tiles");
            foreach (var t in past)
            {
                builder.AddContent(38, RenderTile(t, isPast: true));
            }
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows when the summary was generated. The "co 30s" text only restates the delay hard-coded
    /// in PollLoopAsync, so change both together.
    /// </summary>
    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "kurierzy-footer text-muted small");
        if (summary is not null)
        {
            builder.OpenElement(52, "span");
            builder.AddContent(53, "Aktualizacja: ");
            // GeneratedAt comes from the service; the value shown is what it returned, not the
            // time the page rendered.
            builder.AddContent(54, summary.GeneratedAt.ToString("HH:mm:ss"));
            builder.AddContent(55, " · auto-odświeżanie co 30s");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// A click on the backdrop closes the modal.
    /// </summary>
    private void BuildModal(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "kurierzy-modal-backdrop");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "kurierzy-modal");
        // Stops clicks inside the dialog from bubbling to the backdrop. Without this, any click in
        // the table or on a button would also run CloseModal.
        builder.AddEventStopPropagationAttribute(105, "onclick", true);
        BuildModalHeader(builder);
        BuildModalBody(builder);
        BuildModalFooter(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the tile name, a mode phrase, a subtitle describing which orders are listed, and a
    /// close button.
    /// </summary>
    private void BuildModalHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "kurierzy-modal-header");
        builder.OpenElement(112, "div");
        builder.OpenElement(113, "h5");
        builder.AddAttribute(114, "class", "mb-0");
        builder.AddContent(115, modalTitle);
        builder.AddContent(116, " — ");
        builder.AddContent(117, modalMode == CourierTileListMode.PackedToday ? "spakowane dzisiaj" : "co czeka na wysyłkę");
        builder.CloseElement();

        // The subtitle needs the dates in modalData, so it is hidden while loading or after a
        // failed fetch.
        if (modalData != null)
        {
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "text-muted small");
            builder.OpenElement(120, "span");
            // There are three descriptions: packed today, by Sellasist deadline, and by a
            // placement time window. The deadline branch is chosen by the flag on the loaded data,
            // not on summary.
            if (modalMode == CourierTileListMode.PackedToday)
            {
                builder.AddContent(121, "zamówienia spakowane dzisiaj (");
                builder.AddContent(122, modalData.GeneratedAt.ToString("dd.MM"));
                builder.AddContent(123, ") — niezależnie od tego, kiedy zostały złożone");
            }
            else if (modalData.DeadlineFromSellasist)
            {
                builder.AddContent(124, "zamówienia z terminem wysyłki na dziś");
                // With OverdueDays = 3 this adds " i zaległe z ostatnich 3 dni". With 0 it adds an
                // empty string.
                builder.AddContent(125, modalData.OverdueDays > 0 ? $" i zaległe z ostatnich {modalData.OverdueDays} dni" : "");
                builder.AddContent(126, " (bez terminu w Sellasiście: złożone do ");
                builder.AddContent(127, modalData.CutoffAt.ToString("dd.MM HH:mm"));
                builder.AddContent(128, "), jeszcze niespakowane — od najstarszych");
            }
            else
            {
                builder.AddContent(129, "zamówienia złożone od ");
                builder.AddContent(130, modalData.WindowStart.ToString("dd.MM HH:mm"));
                builder.AddContent(131, " do ");
                builder.AddContent(132, modalData.CutoffAt.ToString("dd.MM HH:mm"));
                builder.AddContent(133, ", jeszcze niespakowane");
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(134, "button");
        builder.AddAttribute(135, "class", "btn-close");
        builder.AddAttribute(136, "aria-label", "Zamknij");
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The checks run in a fixed order: loading first, then null or no orders, then the table. A
    /// failed fetch sets modalData to null and so shows the same "nothing" message as an empty
    /// list.
    /// </summary>
    private void BuildModalBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "kurierzy-modal-body");

        if (modalLoading)
        {
            builder.AddMarkupContent(152, "<div class=\"text-center text-muted py-4\">Ładuję…</div>");
        }
        else if (modalData == null || modalData.Orders.Count == 0)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "text-center text-muted py-4");
            // The empty-list message follows the mode, so a group with nothing packed today reads
            // differently from one with nothing waiting.
            builder.AddContent(155, modalMode == CourierTileListMode.PackedToday
                ? "Dzisiaj nic jeszcze nie spakowano dla tego kuriera."
                : "Nic nie czeka — wszystko spakowane.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(156, "table");
            builder.AddAttribute(157, "class", "table table-sm table-hover align-middle mb-0");
            builder.OpenElement(158, "thead");
            builder.AddAttribute(159, "class", "table-light");
            builder.OpenElement(160, "tr");
            builder.AddMarkupContent(161, "<th>Zamówienie</th><th>Złożone</th>");
            // These headers must match the cells BuildOrderRow emits for each mode. PackedToday
            // adds two columns (packed time, packer), while Waiting adds one (stage). The shared
            // columns follow.
            if (modalMode == CourierTileListMode.PackedToday)
            {
                builder.AddMarkupContent(162, "<th>Spakowane</th><th>Pakował</th>");
            }
            else
            {
                builder.AddMarkupContent(163, "<th>Etap</th>");
            }
            builder.AddMarkupContent(164,
                "<th>Status</th><th>Dostawa</th><th class=\"text-end\">Poz.</th><th class=\"text-end\">Szt.</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(165, "tbody");
            // Every row reads modalMode directly, so all rows in one render use the same column
            // layout as the header.
            foreach (var o in modalData.Orders)
            {
                BuildOrderRow(builder, modalData, o);
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Emits one table row per order, with cells in the same order as the header built in
    /// BuildModalBody.
    /// </summary>
    private void BuildOrderRow(RenderTreeBuilder builder, CourierTileOrders data, CourierTileOrder o)
    {
        builder.OpenElement(170, "tr");

        builder.OpenElement(171, "td");
        builder.AddAttribute(172, "class", "text-nowrap");
        // OrderUrl can return null; the id is then shown as plain bold text without a link.
        var url = data.OrderUrl(o.OrderId);
        if (url != null)
        {
            builder.OpenElement(173, "a");
            builder.AddAttribute(174, "href", url);
            builder.AddAttribute(175, "target", "_blank");
            // Goes with target _blank, so the opened Sellasist tab gets no handle back to this
            // page.
            builder.AddAttribute(176, "rel", "noopener");
            builder.AddAttribute(177, "class", "kurierzy-order-link");
            builder.AddAttribute(178, "title", "Otwórz w Sellasiście");
            builder.OpenElement(179, "strong");
            builder.AddContent(180, o.OrderId);
            builder.CloseElement();
            builder.AddMarkupContent(181, " <i class=\"bi bi-box-arrow-up-right\"></i>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(182, "strong");
            builder.AddContent(183, o.OrderId);
            builder.CloseElement();
        }
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "class", "kurierzy-copy");
        builder.AddAttribute(186, "title", "Kopiuj numer");
        // The lambda captures this iteration's order, so each button copies its own order id.
        builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyAsync(o.OrderId)));
        builder.AddMarkupContent(188, "<i class=\"bi bi-clipboard\"></i>");
        builder.CloseElement();
        // The overdue badge needs both the IsOverdue flag and a ShipDeadline value; if either is
        // missing, no badge is shown.
        if (o.IsOverdue && o.ShipDeadline is { } dl)
        {
            builder.OpenElement(189, "span");
            builder.AddAttribute(190, "class", "kurierzy-badge kurierzy-badge-warn ms-1");
            builder.AddAttribute(191, "title", "Termin wysyłki minął");
            builder.AddContent(192, "zaległe · termin ");
            builder.AddContent(193, dl.ToString("dd.MM"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(194, "td");
        builder.AddAttribute(195, "class", "small");
        // Nullable timestamps fall back to an em dash here and in the other cells.
        builder.AddContent(196, o.PlacedAt?.ToString("dd.MM HH:mm") ?? "—");
        builder.CloseElement();

        if (modalMode == CourierTileListMode.PackedToday)
        {
            builder.OpenElement(197, "td");
            builder.AddAttribute(198, "class", "small");
            builder.AddContent(199, o.PackedAt?.ToString("HH:mm") ?? "—");
            // The "anulowane" badge appears only in packed mode, next to the packing time.
            if (o.IsCancelled)
            {
                builder.AddMarkupContent(200, "<span class=\"kurierzy-badge kurierzy-badge-warn ms-1\">anulowane</span>");
            }
            builder.CloseElement();

            builder.OpenElement(201, "td");
            builder.AddAttribute(202, "class", "small");
            builder.AddContent(203, o.PackerName ?? "—");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(204, "td");
            builder.AddAttribute(205, "class", "small");
            builder.OpenElement(206, "span");
            // EtapClass picks red, orange or green from the packing and collecting timestamps.
            builder.AddAttribute(207, "class", "kurierzy-badge " + EtapClass(o));
            builder.AddContent(208, o.Etap);
            builder.CloseElement();
            // The collector's name is appended only when present.
            if (o.CollectorName != null)
            {
                builder.OpenElement(209, "span");
                builder.AddAttribute(210, "class", "text-muted");
                builder.AddContent(211, " · ");
                builder.AddContent(212, o.CollectorName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(213, "td");
        builder.AddAttribute(214, "class", "small");
        builder.AddContent(215, o.LastStatus ?? "—");
        // The status timestamp goes on its own line below the status text.
        if (o.LastStatusAt is { } statusAt)
        {
            builder.OpenElement(216, "span");
            builder.AddAttribute(217, "class", "text-muted d-block");
            builder.AddContent(218, statusAt.ToString("dd.MM HH:mm"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(219, "td");
        builder.AddAttribute(220, "class", "small text-muted");
        builder.AddContent(221, o.ShipmentName ?? "—");
        builder.CloseElement();

        builder.OpenElement(222, "td");
        builder.AddAttribute(223, "class", "text-end small");
        // Line and item counts can be null; they then render as an em dash rather than 0.
        builder.AddContent(224, o.OrderLinesCount?.ToString() ?? "—");
        builder.CloseElement();

        builder.OpenElement(225, "td");
        builder.AddAttribute(226, "class", "text-end small");
        builder.AddContent(227, o.ItemsCount?.ToString() ?? "—");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the order count with its Polish plural, the data timestamp, the copy confirmation,
    /// and the refresh and close buttons.
    /// </summary>
    private void BuildModalFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(240, "div");
        builder.AddAttribute(241, "class", "kurierzy-modal-footer");

        builder.OpenElement(242, "span");
        builder.AddAttribute(243, "class", "text-muted small");
        if (modalData != null)
        {
            builder.OpenElement(244, "span");
            builder.AddContent(245, modalData.Orders.Count);
            builder.AddContent(246, " ");
            // For 22 orders this reads "22 zamówienia"; for 25 it reads "25 zamówień".
            builder.AddContent(247, CountLabel(modalData.Orders.Count));
            builder.AddContent(248, " · stan na ");
            builder.AddContent(249, modalData.GeneratedAt.ToString("HH:mm:ss"));
            builder.CloseElement();
        }
        if (copied != null)
        {
            builder.OpenElement(250, "span");
            builder.AddAttribute(251, "class", "text-success ms-2");
            builder.AddMarkupContent(252, "<i class=\"bi bi-check2\"></i> skopiowano ");
            builder.AddContent(253, copied);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "d-flex gap-2");
        builder.OpenElement(256, "button");
        builder.AddAttribute(257, "class", "btn btn-sm btn-outline-secondary");
        // Refetches for the same group and mode without resetting copied.
        builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReloadModalAsync));
        builder.AddMarkupContent(259, "<i class=\"bi bi-arrow-clockwise\"></i> Odśwież");
        builder.CloseElement();
        builder.OpenElement(260, "button");
        builder.AddAttribute(261, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(262, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        builder.AddContent(263, "Zamknij");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one tile. A tile counts as clickable only when it has waiting orders, and only then
    /// does it get the button role, tabindex, tooltip and hint.
    /// </summary>
    private RenderFragment RenderTile(CourierTile t, bool isPast) => builder =>
    {
        var cls = "kurierzy-tile";
        if (!t.IsToday) cls += " kurierzy-tile-future";
        if (isPast) cls += " kurierzy-tile-past";
        var clickable = t.OrderCount > 0;
        if (clickable) cls += " kurierzy-tile-clickable";
        // Preferuj lokalna kopie logo (data: URL); fallback do zewnetrznego URL,
        // a gdy nie ma zadnego logo — do nazwy kuriera.
        var logoSrc = !string.IsNullOrEmpty(t.LogoDataUrl) ? t.LogoDataUrl
            : !string.IsNullOrEmpty(t.LogoUrl) ? t.LogoUrl : null;

        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", cls);
        // Blazor omits attributes with a null value, so non-clickable tiles carry no role,
        // tabindex or title.
        builder.AddAttribute(402, "role", clickable ? "button" : null);
        builder.AddAttribute(403, "tabindex", clickable ? "0" : null);
        builder.AddAttribute(404, "title", clickable ? "Pokaż zamówienia" : null);
        // The handler is attached to every tile but does nothing unless the tile is clickable.
        builder.AddAttribute(405, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            if (clickable) OpenModalAsync(t);
        }));
        builder.AddAttribute(406, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            // Enter and space mirror native button behaviour for the button role set above.
            if (clickable && (e.Key == "Enter" || e.Key == " ")) OpenModalAsync(t);
        }));

        builder.OpenElement(407, "div");
        builder.AddAttribute(408, "class", "kurierzy-tile-logo");
        if (!string.IsNullOrEmpty(logoSrc))
        {
            builder.OpenElement(409, "img");
            builder.AddAttribute(410, "src", logoSrc);
            builder.AddAttribute(411, "alt", t.Name);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(412, "div");
            builder.AddAttribute(413, "class", "kurierzy-tile-name-fallback");
            builder.AddContent(414, t.Name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(415, "div");
        builder.AddAttribute(416, "class", "kurierzy-tile-count");
        builder.AddContent(417, t.OrderCount);
        builder.CloseElement();
        builder.OpenElement(418, "div");
        builder.AddAttribute(419, "class", "kurierzy-tile-count-label");
        builder.AddContent(420, CountLabel(t.OrderCount));
        builder.CloseElement();

        builder.OpenElement(421, "div");
        builder.AddAttribute(422, "class", "kurierzy-tile-info");
        builder.OpenElement(423, "div");
        builder.AddAttribute(424, "class", "small text-muted");
        builder.AddContent(425, "do wysłania ");
        // The "ddd" format gives a short day name in the server's current culture.
        builder.AddContent(426, t.IsToday ? "dzisiaj" : t.PickupAt.ToString("ddd"));
        builder.CloseElement();
        // The flag comes from the whole summary, so all tiles switch together between the deadline
        // text and the cutoff hour.
        if (summary?.DeadlineFromSellasist ?? false)
        {
            builder.AddMarkupContent(427, "<div class=\"small\">wg terminu wysyłki z Sellasista</div>");
            if (t.OverdueCount > 0)
            {
                builder.OpenElement(428, "div");
                builder.AddAttribute(429, "class", "small kurierzy-overdue");
                builder.AddContent(430, "w tym zaległe: ");
                builder.OpenElement(431, "strong");
                builder.AddContent(432, t.OverdueCount);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(433, "div");
            builder.AddAttribute(434, "class", "small");
            builder.AddContent(435, "złożone do godziny ");
            builder.OpenElement(436, "strong");
            builder.AddContent(437, t.CutoffAt.ToString("HH:mm"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(438, "div");
        builder.AddAttribute(439, "class", "kurierzy-tile-pickup");
        // Without a pickup schedule, the pickup time is replaced by the "no schedule" label.
        if (t.HasPickup)
        {
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "kurierzy-tile-pickup-label");
            builder.AddMarkupContent(442, "<i class=\"bi bi-truck\"></i> ");
            builder.AddContent(443, isPast ? "Podjazd minął" : "Podjazd kuriera");
            builder.CloseElement();
            builder.OpenElement(444, "div");
            builder.AddAttribute(445, "class", "kurierzy-tile-pickup-time");
            builder.AddContent(446, t.PickupAt.ToString("HH:mm"));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(447, "<div class=\"kurierzy-tile-pickup-label\"><i class=\"bi bi-truck\"></i> Brak harmonogramu podjazdów</div>");
        }
        builder.CloseElement();

        // This line opens the modal in PackedToday mode. It can appear even when the tile has no
        // waiting orders.
        if (t.PackedTodayForGroup > 0)
        {
            builder.OpenElement(448, "div");
            builder.AddAttribute(449, "class", "kurierzy-tile-packed kurierzy-tile-packed-clickable");
            builder.AddAttribute(450, "role", "button");
            builder.AddAttribute(451, "tabindex", "0");
            builder.AddAttribute(452, "title", "Pokaż spakowane dzisiaj");
            builder.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => OpenModalAsync(t, CourierTileListMode.PackedToday)));
            // Stops the click from reaching the tile. Otherwise a clickable tile would also open
            // the Waiting list, and both fetches would race for the modal fields.
            builder.AddEventStopPropagationAttribute(454, "onclick", true);
            builder.AddAttribute(455, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
            {
                if (e.Key == "Enter" || e.Key == " ") OpenModalAsync(t, CourierTileListMode.PackedToday);
            }));
            // The same applies to the keyboard, so Enter on this line does not also trigger the
            // tile's own keydown handler.
            builder.AddEventStopPropagationAttribute(456, "onkeydown", true);
            builder.AddContent(457, "spakowane dziś: ");
            builder.OpenElement(458, "strong");
            builder.AddContent(459, t.PackedTodayForGroup);
            builder.CloseElement();
            builder.AddMarkupContent(460, " <i class=\"bi bi-list-ul\"></i>");
            builder.CloseElement();
        }

        if (clickable)
        {
            builder.AddMarkupContent(461, "<div class=\"kurierzy-tile-hint\"><i class=\"bi bi-list-ul\"></i> kliknij, by zobaczyć</div>");
        }

        builder.CloseElement();
    };

    /// <summary>
    /// The first refresh is awaited, so the first render after initialization already has data, or
    /// still null if it failed. Only after that does polling start.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await RefreshAsync();
        pollingCts = new System.Threading.CancellationTokenSource();
        // The loop runs on the thread pool. Each refresh is marshalled back to the renderer
        // through InvokeAsync.
        pollingTask = Task.Run(() => PollLoopAsync(pollingCts.Token));
    }

    /// <summary>
    /// The loop waits 30 seconds before each refresh, so the first automatic refresh comes 30
    /// seconds after the initial one.
    /// </summary>
    private async Task PollLoopAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Cancelling the token ends this delay with TaskCanceledException. The outer catch
                // treats that as shutdown, and the loop exits.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                try
                {
                    await InvokeAsync(RefreshAsync);
                }
                catch (TaskCanceledException) { /* shutdown */ }
                catch (Exception ex)
                {
                    // Other errors are logged, and the loop continues to the next delay.
                    Logger?.LogError(ex, "Kurierzy poll error");
                }
            }
        }
        catch (TaskCanceledException) { /* shutdown */ }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Local time is passed in, so "today" and the deadlines follow the server clock. On an
            // exception, summary keeps its old value.
            summary = await Svc.GetSummaryAsync(DateTime.Now);
            // Goes through InvokeAsync because this method is also reached from the polling loop.
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Kurierzy refresh failed");
        }
    }

    /// <summary>Otwiera modal z lista zamowien danego kuriera.</summary>
    private async Task OpenModalAsync(CourierTile t, CourierTileListMode mode = CourierTileListMode.Waiting)
    {
        // All modal state is reset before fetching, so the previous group's orders and copy
        // confirmation never show under the new title.
        modalGroupId = t.GroupId;
        modalTitle = t.Name;
        modalMode = mode;
        modalData = null;
        copied = null;
        modalLoading = true;
        // Renders the loading state first; ReloadModalAsync then does the fetch.
        await InvokeAsync(StateHasChanged);
        await ReloadModalAsync();
    }

    private async Task ReloadModalAsync()
    {
        // Returns without doing anything if the modal was closed in the meantime.
        if (modalGroupId is not int gid) return;
        modalLoading = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // modalMode decides whether the service returns waiting orders or orders packed today.
            modalData = await Svc.GetTileOrdersAsync(gid, DateTime.Now, modalMode);
        }
        catch (Exception ex)
        {
            Logger?.LogError(ex, "Kurierzy: nie udalo sie pobrac listy zamowien dla grupy {GroupId}", gid);
            // A failed fetch clears the data, so the body shows the empty message rather than
            // stale rows.
            modalData = null;
        }
        finally
        {
            // Runs on success and failure alike, so the loading indicator is always cleared.
            modalLoading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// This has no StateHasChanged of its own; it is only called from event callbacks, which
    /// re-render after the handler returns.
    /// </summary>
    private void CloseModal()
    {
        modalGroupId = null;
        modalData = null;
        copied = null;
    }

    /// <summary>Kopiuje numer zamowienia do schowka (JS) i pokazuje badge "skopiowano".</summary>
    private async Task CopyAsync(long orderId)
    {
        try
        {
            // Calls the browser clipboard API through JS interop with the id as text. The browser
            // can reject the call, which lands in the catch below.
            await JSRuntime.InvokeVoidAsync("navigator.clipboard.writeText", orderId.ToString());
            // Set only after the write succeeds. The footer confirmation appears on the re-render
            // that follows the click callback.
            copied = orderId;
        }
        catch
        {
            // brak schowka (kontekst zatajony / brak uprawnien) — cicho ignorujemy,
            // numer i link i tak sa zaznaczone/klikalne
        }
    }

    /// <summary>Klasa CSS badge'a etapu: niepakowane=czerwony, w trakcie pakowania=pomaranczowy, pakowane=zielony.</summary>
    private static string EtapClass(CourierTileOrder o) =>
        o.PackingStartedAt is null
            ? (o.CollectingFinishedAt is null ? "kurierzy-badge-wait" : "kurierzy-badge-mid")
            : "kurierzy-badge-ok";

    /// <summary>Polska odmiana "zamowien" zalezna od liczby.</summary>
    private static string CountLabel(int n)
    {
        // For example, 1 gives "zamówienie"; 2, 3, 4 and 22 give "zamówienia"; 0, 5, 11, 12–14, 21
        // and 112 give "zamówień".
        if (n == 1) return "zamówienie";
        var mod10 = n % 10;
        var mod100 = n % 100;
        // This check must come before the mod10 check, so that 12–14 (and 112–114) are not taken
        // as the 2–4 case.
        if (mod100 is >= 12 and <= 14) return "zamówień";
        if (mod10 is >= 2 and <= 4) return "zamówienia";
        return "zamówień";
    }

    /// <summary>
    /// Blazor calls this when the component is removed or the circuit ends. Cancelling wakes the
    /// pending Task.Delay, so the loop stops before the token source is disposed.
    /// </summary>
    public void Dispose()
    {
        pollingCts?.Cancel();
        pollingCts?.Dispose();
    }

    /// <summary>
    /// Subclasses the render-mode attribute so that the class-level attribute can select
    /// interactive server rendering.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }

    /// <summary>
    /// The class names here must match those used in the render methods. The tile grid uses
    /// auto-fit columns with a 180px minimum, so the number of tiles per row follows the viewport
    /// width.
    /// </summary>
    private const string PageStyles = """
<style>
    .kurierzy-page { padding: 24px; background: #ffffff; min-height: 100vh; }
    .kurierzy-header { display: flex; justify-content: space-between; align-items: flex-end; margin-bottom: 24px; padding-bottom: 12px; border-bottom: 1px solid #e3e8ee; }
    .kurierzy-header h1 { font-size: 1.8rem; font-weight: 600; color: #1a2530; }
    .kurierzy-subtitle { color: #6c7785; font-size: 0.95rem; margin-top: 4px; }
    .kurierzy-stat { display: flex; flex-direction: column; align-items: flex-end; }
    .kurierzy-stat-label { color: #6c7785; font-size: 0.75rem; text-transform: uppercase; letter-spacing: 0.5px; }
    .kurierzy-stat-value { font-size: 1.6rem; font-weight: 700; color: #2e7d32; line-height: 1; }
    /* Tiles: 5 across on FullHD (~1920px - 200px nav - 48px page padding - gaps = ~325px each).
       Min 180px so they shrink gracefully on narrower viewports too. */
    .kurierzy-tiles { display: grid; grid-template-columns: repeat(auto-fit, minmax(180px, 1fr)); gap: 14px; }
    .kurierzy-tile { background: #ffffff; border: 1px solid #e3e8ee; border-radius: 10px; padding: 16px 12px; display: flex; flex-direction: column; align-items: center; box-shadow: 0 1px 3px rgba(0,0,0,.06); transition: transform .15s; }
    .kurierzy-tile:hover { transform: translateY(-2px); box-shadow: 0 4px 12px rgba(0,0,0,.1); }
    .kurierzy-tile-future { opacity: 0.7; border-style: dashed; }
    .kurierzy-tile-logo { height: 50px; display: flex; align-items: center; justify-content: center; margin-bottom: 8px; }
    .kurierzy-tile-logo img { max-height: 50px; max-width: 140px; object-fit: contain; }
    .kurierzy-tile-name-fallback { font-size: 1.1rem; font-weight: 700; color: #1a2530; text-align: center; }
    .kurierzy-tile-count { font-size: 3rem; font-weight: 700; line-height: 1; color: #1a2530; margin-bottom: 2px; }
    .kurierzy-tile-count-label { color: #6c7785; font-size: 0.85rem; margin-bottom: 10px; }
    .kurierzy-tile-info { text-align: center; margin-bottom: 12px; font-size: 0.78rem; }
    .kurierzy-tile-pickup { width: 100%; background: #f4f6f8; border-radius: 6px; padding: 8px; text-align: center; }
    .kurierzy-tile-pickup-label { color: #6c7785; font-size: 0.75rem; margin-bottom: 2px; }
    .kurierzy-tile-pickup-label i { color: #1a2530; }
    .kurierzy-tile-pickup-time { font-size: 1.7rem; font-weight: 700; color: #1a2530; line-height: 1; }
    .kurierzy-tile-packed { margin-top: 8px; font-size: 0.75rem; color: #2e7d32; }
    .kurierzy-overdue { color: var(--bs-danger); }
    .kurierzy-tile-packed-clickable { cursor: pointer; border-radius: 6px; padding: 2px 6px; transition: background .15s ease; }
    .kurierzy-tile-packed-clickable:hover,
    .kurierzy-tile-packed-clickable:focus-visible { background: #e8f5e9; outline: none; }
    .kurierzy-past-divider { display: flex; align-items: center; gap: 12px; margin: 28px 0 14px; color: #8a96a3; font-size: 0.85rem; text-transform: uppercase; letter-spacing: 0.5px; }
    .kurierzy-past-divider::before, .kurierzy-past-divider::after { content: ""; flex: 1; height: 1px; background: #d1d8e0; }
    .kurierzy-tile-past { opacity: 0.55; filter: grayscale(0.85); background: #f6f7f9; }
    .kurierzy-tile-past .kurierzy-tile-count { color: #6c7785; }
    .kurierzy-tile-past .kurierzy-tile-pickup { background: #ecedef; }
    .kurierzy-tile-past .kurierzy-tile-pickup-time { color: #6c7785; }
    .kurierzy-footer { margin-top: 24px; text-align: center; }

    /* Klikalny kafel — tylko gdy jest co pokazać */
    .kurierzy-tile-clickable { cursor: pointer; }
    .kurierzy-tile-clickable:hover { border-color: #b9c3cf; }
    .kurierzy-tile-clickable:focus-visible { outline: 2px solid #009244; outline-offset: 2px; }
    .kurierzy-tile-hint { margin-top: 6px; font-size: 0.7rem; color: #8a96a3; text-transform: uppercase; letter-spacing: .4px; }

    /* Modal — własny, bez zależności od bootstrapowego JS */
    .kurierzy-modal-backdrop { position: fixed; inset: 0; background: rgba(20,28,38,.55); display: flex; align-items: center; justify-content: center; z-index: 1080; padding: 20px; }
    .kurierzy-modal { background: #fff; border-radius: 12px; box-shadow: 0 12px 40px rgba(0,0,0,.25); width: min(1000px, 100%); max-height: 85vh; display: flex; flex-direction: column; }
    .kurierzy-modal-header { display: flex; justify-content: space-between; align-items: flex-start; gap: 12px; padding: 16px 20px; border-bottom: 1px solid #e3e8ee; }
    .kurierzy-modal-body { padding: 8px 20px 16px; overflow: auto; }
    .kurierzy-modal-footer { display: flex; justify-content: space-between; align-items: center; gap: 12px; padding: 12px 20px; border-top: 1px solid #e3e8ee; }
    .kurierzy-order-link { color: #1a2530; text-decoration: none; }
    .kurierzy-order-link:hover { color: #009244; text-decoration: underline; }
    .kurierzy-order-link i { font-size: .7rem; opacity: .55; }
    .kurierzy-copy { background: none; border: none; padding: 0 0 0 6px; color: #1a2530; cursor: pointer; }
    .kurierzy-copy:hover { color: #009244; }
    .kurierzy-copy i { font-size: .8rem; opacity: .45; }
    .kurierzy-badge { display: inline-block; padding: 1px 8px; border-radius: 999px; font-size: .72rem; font-weight: 600; }
    .kurierzy-badge-wait { background: #fdecea; color: #b3261e; }
    .kurierzy-badge-mid { background: #fff4e5; color: #92400e; }
    .kurierzy-badge-ok { background: #e8f5e9; color: #2e7d32; }
    .kurierzy-badge-warn { background: #fdecea; color: #b3261e; }

    @media (max-width: 768px) {
        .kurierzy-modal { max-height: 92vh; }
        .kurierzy-modal-body { padding: 8px 10px 12px; }
        .kurierzy-modal-body table { font-size: .8rem; }
    }
</style>
""";
}
