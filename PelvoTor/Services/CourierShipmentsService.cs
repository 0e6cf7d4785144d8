/*
 * Builds courier dashboard data from the database. GetSummaryAsync produces one tile per active
 * courier group with its pending and packed-today counts, and GetTileOrdersAsync lists one group's
 * orders for a detail view. Both read the settings through LoadRulesAsync and resolve the group's
 * dispatch window through ResolveWindow, which relies on ComputeWindow and the two schedule walks.
 * They then filter orders through the shared PendingOrders query. Each public call opens its own
 * database context from the factory and disposes it before returning, and pending rows are
 * deduplicated by OrderId after loading, keeping the first row in query order.
 */
using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

/// <summary>
/// Dashboard data for the courier tiles: per active group the current dispatch
/// window (previous cutoff .. today's cutoff or next pickup) and the orders still
/// waiting to be packed, plus today's packed counts. Overdue orders are those
/// whose shipping deadline lies before today.
/// </summary>
public class CourierShipmentsService
{
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public CourierShipmentsService(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    // Upper bound (in days) for the overdue cap and for the schedule walks.
    public const int MaxOverdueDays = 14;

    /// <summary>Pending-order row projected before deduplication.</summary>
    private sealed record PendingRow(long OrderId, DateTime? PlacedAt, string? LastStatus, DateTime? ShipDeadline);

    /// <summary>Resolved deadline mode and overdue cap.</summary>
    private sealed record PendingRules(bool UseDeadline, int OverdueDays);

    /// <summary>
    /// orderRows caps how many pending rows each tile carries for display. The default of zero
    /// gives every tile an empty list, while OrderCount still counts all pending orders.
    /// </summary>
    public async Task<CourierShipmentsSummary> GetSummaryAsync(DateTime now, int orderRows = 0,
        CancellationToken ct = default)
    {
        await using ApplicationDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        PendingRules rules = await LoadRulesAsync(db, ct);
        List<CourierGroup> groups = await db.CourierGroups.AsNoTracking()
            .Include(g => g.Schedules).Include(g => g.Shipments)
            .Where(g => g.IsActive)
            .ToListAsync(ct);
        // Today is the half-open range from midnight to the next midnight, so an order packed at
        // 23:59:59 counts and one packed at 00:00 the next day does not.
        DateTime todayStart = now.Date;
        DateTime todayEnd = todayStart.AddDays(1);
        // This total counts every order packed today, not only orders of the active groups'
        // shipments, so it can differ from the sum of the tiles' PackedTodayForGroup values.
        int packedToday = await db.OrderInfo.AsNoTracking()
            .CountAsync(o => o.PackingFinishedAt != null
                && o.PackingFinishedAt >= todayStart && o.PackingFinishedAt < todayEnd, ct);

        List<CourierTile> tiles = new();
        foreach (CourierGroup g in groups)
        {
            (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday, bool hasPickup)?
                win = ResolveWindow(g, now, rules);
            // A group without a resolvable window gets no tile at all.
            if (win is null)
            {
                continue;
            }
            (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday, bool hasPickup) = win.Value;
            // Example: pickup 16:00 with ShowForMinutesAfterPickup = 60 gives greyAt 17:00.
            DateTime greyAt = pickupAt.AddMinutes(g.ShowForMinutesAfterPickup);
            DateTime nextPickupDate = pickupAt.Date.AddDays(1);
            if (hasPickup && now > nextPickupDate)
            {
                continue; // past the day after the pickup
            }
            // A deadline-only tile (hasPickup false) is never marked past deadline. Otherwise,
            // after greyAt the tile is flagged and sorts after the others.
            bool isPastDeadline = hasPickup && now > greyAt;
            List<string> shipmentIds = g.Shipments.Select(s => s.SellasistShipmentId).ToList();
            List<PendingRow> pending = new();
            int packedTodayForGroup = 0;
            // A group with no shipment ids still gets a tile, with zero counts and no orders.
            if (shipmentIds.Count > 0)
            {
                // See PendingOrders for the overdue rule. Rows are deduplicated by OrderId.
                List<PendingRow> pendingAll = await PendingOrders(db.OrderInfo.AsNoTracking(),
                        shipmentIds, rules, windowStart, cutoffAt, todayStart)
                    .OrderBy(o => o.OrderPlacedAt == null).ThenBy(o => o.OrderPlacedAt).ThenBy(o => o.OrderId)
                    .Select(o => new PendingRow(o.OrderId, o.OrderPlacedAt, o.LastStatus, o.ShipDeadline))
                    .ToListAsync(ct);
                // DistinctBy keeps the first row per OrderId in query order. Rows without a
                // placement time sort last (false before true), the rest oldest first, and OrderId
                // breaks ties, so Take below starts with the oldest orders.
                pending = pendingAll.DistinctBy(r => r.OrderId).ToList();
                // Counts matching rows directly, without the OrderId deduplication applied to the
                // pending list.
                packedTodayForGroup = await db.OrderInfo.AsNoTracking()
                    .CountAsync(o => o.PackingFinishedAt != null
                               && o.PackingFinishedAt >= todayStart && o.PackingFinishedAt < todayEnd
                               && o.ShipmentId != null && shipmentIds.Contains(o.ShipmentId), ct);
            }
            // OverdueCount and each row's IsOverdue use the same test: a deadline strictly before
            // today's midnight. A deadline of today 00:00 is not overdue, but one of yesterday
            // 23:59 is.
            CourierTile tile = new()
            {
                GroupId = g.Id,
                Name = g.Name,
                SortOrder = g.SortOrder,
                LogoUrl = g.LogoUrl,
                LogoDataUrl = BuildLogoDataUrl(g.LogoData, g.LogoMimeType),
                OrderCount = pending.Count,
                OverdueCount = pending.Count(r => r.ShipDeadline is DateTime d && d < todayStart),
                CutoffAt = cutoffAt,
                PickupAt = pickupAt,
                HasPickup = hasPickup,
                GreyAt = greyAt,
                IsToday = isToday,
                IsPastDeadline = isPastDeadline,
                PackedTodayForGroup = packedTodayForGroup,
                Orders = orderRows > 0
                    ? pending.Take(orderRows).Select(r => new CourierTileOrderRow
                        {
                            OrderId = r.OrderId,
                            Status = string.IsNullOrWhiteSpace(r.LastStatus) ? null : r.LastStatus.Trim(),
                            IsOverdue = r.ShipDeadline is DateTime d && d < todayStart,
                        })
                        .ToList()
                    : []
            };
            tiles.Add(tile);
        }
        // Tiles not yet past their grey time come first, then by ascending PickupAt. Deadline-only
        // tiles carry the next midnight as PickupAt.
        return new CourierShipmentsSummary
        {
            GeneratedAt = now,
            PackedTodayTotal = packedToday,
            DeadlineFromSellasist = rules.UseDeadline,
            OverdueDays = rules.OverdueDays,
            Tiles = tiles.OrderBy(t => t.IsPastDeadline).ThenBy(t => t.PickupAt).ToList(),
        };
    }

    /// <summary>
    /// Pending orders of one registry inside the given window, in WHICHEVER mode is
    /// active (deadline vs pickup-only). Condition kept in one place so the per-tile
    /// count and the modal list never diverge.
    /// </summary>
    private static IQueryable<OrderInfo> PendingOrders(IQueryable<OrderInfo> source,
        List<string> shipmentIds, PendingRules rules, DateTime windowStart, DateTime cutoff, DateTime today)
    {
        // Both modes keep only uncancelled orders of the group's shipments. An order drops out as
        // soon as either PackingFinishedAt or WorkloadCountedAt is set.
        IQueryable<OrderInfo> q = source
            .Where(o => !o.IsCancelled
                     && o.ShipmentId != null
                     && shipmentIds.Contains(o.ShipmentId)
                     // neither packed nor counted yet
                     && o.PackingFinishedAt == null
                     && o.WorkloadCountedAt == null);
        // Window bounds are half-open. An order placed exactly at the cutoff belongs to the next
        // window, and one placed exactly at windowStart, the previous cutoff, belongs to this one.
        if (!rules.UseDeadline)
        {
            // Deadline mode OFF: pure pickup window.
            return q.Where(o => o.OrderPlacedAt != null
                             && o.OrderPlacedAt >= windowStart
                             && o.OrderPlacedAt < cutoff);
        }
        // Deadline mode ON: orders whose shipping deadline lies between today minus
        // OverdueDays and today; orders without a deadline fall back to the pickup window.
        DateTime oldestDeadline = today.AddDays(-rules.OverdueDays);
        // Example: today the 10th with OverdueDays 3 gives oldestDeadline the 7th 00:00, so
        // deadlines from the 7th 00:00 up to the 10th 00:00 inclusive qualify, and those before
        // the 10th count as overdue. With OverdueDays 0, only a deadline equal to today's midnight
        // passes the first branch.
        return q.Where(o => (o.ShipDeadline != null && o.ShipDeadline >= oldestDeadline
                             && o.ShipDeadline <= today)
                         || (o.ShipDeadline == null
                             && o.OrderPlacedAt != null
                             && o.OrderPlacedAt >= windowStart
                             && o.OrderPlacedAt < cutoff));
    }

    /// <summary>
    /// Reads the first AppSettings row. With no row, deadline mode is on and the cap is 3 days. The
    /// cap is clamped to 0..MaxOverdueDays, so 30 becomes 14 and -2 becomes 0.
    /// </summary>
    private static async Task<PendingRules> LoadRulesAsync(ApplicationDbContext db, CancellationToken ct)
    {
        var settings = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        bool useDeadline = settings?.CourierDeadlineFromSellasist ?? true;
        int overdueDays = Math.Clamp(settings?.CourierOverdueDays ?? 3,
            0, MaxOverdueDays);
        return new PendingRules(useDeadline, overdueDays);
    }

    /// <summary>
    /// A schedule window from ComputeWindow is used in either mode. Without one, pickup-only mode
    /// yields null, so the group gets no tile, while deadline mode substitutes a whole-day window
    /// with hasPickup false.
    /// </summary>
    private static (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday, bool hasPickup)? ResolveWindow(
        CourierGroup g, DateTime now, PendingRules rules)
    {
        (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday)? computed
            = ComputeWindow(g, now);
        if (computed is not null)
        {
            (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday) = computed.Value;
            return (windowStart, cutoffAt, pickupAt, isToday, hasPickup: true);
        }
        if (!rules.UseDeadline)
        {
            return null;
        }
        // This value is the midnight after now and serves as both window end and nominal pickup.
        // Example: now Tue 10:00 gives a window from Tue 00:00 to Wed 00:00.
        DateTime today = now.Date.AddDays(1);
        return (now.Date, today, today, isToday: true, hasPickup: false);
    }

    /// <summary>
    /// One tile's orders for the modal: the waiting orders inside the tile window
    /// (same resolution as GetSummaryAsync) or the orders packed today.
    /// </summary>
    public async Task<CourierTileOrders> GetTileOrdersAsync(int groupId, DateTime now,
        CourierTileListMode mode = CourierTileListMode.Waiting, CancellationToken ct = default)
    {
        // The group is looked up by id without the IsActive filter. Each early return below hands
        // back the result with only the fields set so far, so an unknown group, a group without a
        // window, or one without shipments produces no order list rather than an exception.
        await using ApplicationDbContext db = await _dbContextFactory.CreateDbContextAsync(ct);
        CourierGroup? g = await db.CourierGroups.AsNoTracking()
            .Include(x => x.Schedules).Include(x => x.Shipments)
            .FirstOrDefaultAsync(x => x.Id == groupId, ct);
        CourierTileOrders result = new() { GeneratedAt = now, GroupName = g?.Name ?? "", Mode = mode };
        if (g is null)
        {
            return result;
        }
        // The settings row is read here for the panel name, and LoadRulesAsync reads it again for
        // the rules.
        AppSettings? settings = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct);
        result.SellasistPanelName = settings?.SellasistPanelName ?? "";
        PendingRules rules = await LoadRulesAsync(db, ct);
        result.DeadlineFromSellasist = rules.UseDeadline;
        result.OverdueDays = rules.OverdueDays;
        (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday, bool hasPickup)? win
            = ResolveWindow(g, now, rules);
        if (win is null)
        {
            return result; // no cut-off/pickup schedule ⇒ tile not shown in Summary
        }
        (DateTime windowStart, DateTime cutoffAt, _, _, _) = win.Value;
        result.WindowStart = windowStart;
        result.CutoffAt = cutoffAt;
        List<string> shipmentIds = g.Shipments.Select(s => s.SellasistShipmentId).ToList();
        if (shipmentIds.Count == 0)
        {
            return result; // no shipments ⇒ no packed/pending either
        }
        List<OrderInfo> uniq;
        // PackedToday ignores the window and the cancelled flag and lists every order of the
        // group's shipments packed today, newest first. Grouping by OrderId after that sort keeps
        // each order's latest packing row.
        if (mode == CourierTileListMode.PackedToday)
        {
            DateTime dayStart = now.Date;
            DateTime dayEnd = dayStart.AddDays(1);
            List<OrderInfo> packed = await db.OrderInfo.AsNoTracking()
                .Where(o => o.ShipmentId != null && shipmentIds.Contains(o.ShipmentId)
                    && o.PackingFinishedAt != null && o.PackingFinishedAt >= dayStart && o.PackingFinishedAt < dayEnd)
                .OrderByDescending(o => o.PackingFinishedAt)
                .ToListAsync(ct);
            uniq = packed.GroupBy(o => o.OrderId).Select(x => x.First())
                .OrderByDescending(o => o.PackingFinishedAt).ToList();
        }
        else
        {
            // Waiting mode reuses PendingOrders and the summary's ordering with now's midnight as
            // today, so for the same now and data this list matches the tile's OrderCount.
            List<OrderInfo> raw = await PendingOrders(db.OrderInfo.AsNoTracking(), shipmentIds, rules,
                    windowStart, cutoffAt, now.Date)
                .OrderBy(o => o.OrderPlacedAt == null).ThenBy(o => o.OrderPlacedAt)
                .ThenBy(o => o.OrderId)
                .ToListAsync(ct); // materialize before the dedup pass
            uniq = raw.GroupBy(o => o.OrderId).Select(x => x.First()).ToList();
        }
        // Collector and packer ids are merged into one distinct list so that all names come from a
        // single query. An id without a mapping is shown as "User {id}".
        List<long> userIds = uniq.Where(o => o.CollectingUserId.HasValue).Select(o => o.CollectingUserId!.Value)
            .Concat(uniq.Where(o => o.PackingUserId.HasValue).Select(o => o.PackingUserId!.Value))
            .Distinct().ToList();
        Dictionary<long, string> users = await db.UserMappings.AsNoTracking()
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName, ct);
        DateTime today = now.Date;
        result.Orders = uniq
            .Select(o => new CourierTileOrder
                {
                    OrderId = o.OrderId,
                    PlacedAt = o.OrderPlacedAt,
                    IsOverdue = o.ShipDeadline is DateTime d && d < today,
                    ShipDeadline = o.ShipDeadline,
                    ShipmentName = o.ShipmentName,
                    LastStatus = o.LastStatus,
                    LastStatusAt = o.LastStatusAt,
                    CollectingFinishedAt = o.CollectingFinishedAt,
                    CollectorName = o.CollectingUserId is { } cu
                        ? (users.TryGetValue(cu, out string? cn) ? cn : $"User {cu}")
                        : null,
                    PackingStartedAt = o.PackingStartedAt,
                    PackedAt = o.PackingFinishedAt,
                    PackerName = o.PackingUserId is { } pu
                        ? (users.TryGetValue(pu, out string? pn) ? pn : $"User {pu}")
                        : null,
                    IsCancelled = o.IsCancelled,
                    ItemsCount = o.ItemsCount,
                    OrderLinesCount = o.OrderLinesCount,
                    TotalWeight = o.TotalWeight,
                })
            .ToList();
        return result;
    }

    /// <summary>
    /// The window starts at the previous active day's cutoff. With an active schedule
    /// today it ends at today's cutoff (pickup = today's pickup); otherwise it ends at
    /// the next active day's pickup. No active day ahead ⇒ no window.
    /// </summary>
    private static (DateTime windowStart, DateTime cutoffAt, DateTime pickupAt, bool isToday)?
        ComputeWindow(CourierGroup g, DateTime now)
    {
        DateTime today = now.Date;
        // Days are compared by their integer value, Sunday 0 through Saturday 6, so schedule rows
        // must use the same numbering.
        int todayDow = (int)now.DayOfWeek;
        CourierGroupSchedule? schedule = g.Schedules.FirstOrDefault(s => s.DayOfWeek == todayDow && s.IsActive);
        DateTime windowStart = WalkBackToPreviousActiveCutoff(g, now);
        if (schedule is not null)
        {
            // Schedule times are minutes after midnight: PickupMinutes 960 and CutoffMinutes 840
            // give 16:00 and 14:00 today. Today's window is kept even after its pickup has passed,
            // and the tile then greys out through GreyAt.
            DateTime pickupAt = today.AddMinutes(schedule.PickupMinutes);
            DateTime cutoffAt = today.AddMinutes(schedule.CutoffMinutes);
            return (windowStart, cutoffAt, pickupAt, true);
        }
        (DateTime day, CourierGroupSchedule row)? next = WalkForwardToNextActiveDay(g, now);
        if (next is null)
        {
            return null;
        }
        // With no active schedule today, the next active day's pickup serves as both cutoff and
        // pickup, so orders placed right up to that pickup count. isToday is false.
        DateTime nextPickup = next.Value.day.AddMinutes(next.Value.row.PickupMinutes);
        return (windowStart, nextPickup, nextPickup, false);
    }

    // Embed the group logo as a data URL; null when there are no logo bytes.
    private static string? BuildLogoDataUrl(byte[]? data, string? mime)
    {
        if (data is not { Length: > 0 })
        {
            return null;
        }

        // A blank MIME type falls back to image/png, giving for example "data:image/png;base64,"
        // followed by the encoded bytes.
        string type = string.IsNullOrWhiteSpace(mime) ? "image/png" : mime;
        return $"data:{type};base64,{Convert.ToBase64String(data)}";
    }

    // Cutoff of the nearest earlier day with an active schedule (up to MaxOverdueDays
    // back); today's midnight when none is found.
    private static DateTime WalkBackToPreviousActiveCutoff(CourierGroup g, DateTime now)
    {
        DateTime today = now.Date;
        // The search starts yesterday, so today's own schedule never supplies the window start.
        // Example: now Monday with only Friday active gives Friday's cutoff, three days back.
        for (int i = 1; i <= MaxOverdueDays; i++)
        {
            DateTime day = today.AddDays(-i);
            int dow = (int)day.DayOfWeek;
            CourierGroupSchedule? row = g.Schedules.FirstOrDefault(s => s.DayOfWeek == dow && s.IsActive);
            if (row is not null)
            {
                return day.AddMinutes(row.CutoffMinutes);
            }
        }
        // With no active day in the last MaxOverdueDays days, the window starts at today's
        // midnight.
        return today;
    }

    // Nearest later day with an active schedule (up to MaxOverdueDays ahead).
    private static (DateTime day, CourierGroupSchedule row)? WalkForwardToNextActiveDay(CourierGroup g, DateTime now)
    {
        DateTime today = now.Date;
        // The search starts tomorrow. Because schedules repeat by weekday, any active row is found
        // within seven steps, so null here means no row is active.
        for (int i = 1; i <= MaxOverdueDays; i++)
        {
            DateTime day = today.AddDays(i);
            int dow = (int)day.DayOfWeek;
            CourierGroupSchedule? row = g.Schedules.FirstOrDefault(s => s.DayOfWeek == dow && s.IsActive);
            if (row is not null)
            {
                return (day, row);
            }
        }
        return null;
    }
}
