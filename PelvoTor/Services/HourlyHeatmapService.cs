/*
 * Builds a per-user, per-hour productivity heatmap for either collecting or packing. It loads
 * finished, non-simulated order timings in the date window and resolves user names. Each order
 * becomes a seconds-per-order value, and these are grouped into 24 hourly cells rated in orders
 * per hour. Users with fewer than 10 orders are dropped, and the remaining rows are sorted by
 * order count. A 5th–95th percentile range of non-empty cell rates is returned for colour scaling,
 * and each call opens and disposes its own context.
 */
using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public class HourlyHeatmapService
{
    public enum Process { Collecting = 1, Packing = 2 }

    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public HourlyHeatmapService(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Per-user × per-hour cell using the same "average zamowienie cyklu" metric as Raport effektywności:
    /// seconds-with-one-order = session_duration / count_of_orders_in_session.
    /// Null CartSessionId (compat) treats session as 1 order.
    /// Hour = finishedAt.Hour (server local timezone, matching PPC Raport).
    /// </summary>
    public async Task<HeatmapReport> GetReportAsync(DateTime from, DateTime to, Process process)
    {
        // The context lives only for this call, and every query uses AsNoTracking because the
        // report only reads data.
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Stage 1 — pull raw per-order cells
        List<RawCell> raw;
        if (process == Process.Collecting)
        {
            // The `to` day is included whole: with `< to.AddDays(1)`, a midnight `to` of the 5th
            // admits orders finished up to the end of the 5th. A null OrdersInCartSession becomes
            // 0, which Stage 2 treats as a single order.
            raw = await db.OrderInfo.AsNoTracking()
                .Where(o => o.CollectingStartedAt != null && o.CollectingFinishedAt != null
                         && o.CollectingFinishedAt >= from && o.CollectingFinishedAt < to.AddDays(1)
                         && o.CollectingUserId != null && !o.CollectingTimeSimulated)
                .OrderBy(o => o.Id)
                .Select(o => new RawCell
                {
                    UserId = o.CollectingUserId!.Value,
                    StartedAt = o.CollectingStartedAt!.Value,
                    FinishedAt = o.CollectingFinishedAt!.Value,
                    OrdersInCartSession = o.OrdersInCartSession ?? 0,
                    HasCartSession = o.CartSessionId != null && o.CartSessionId != "",
                })
                .ToListAsync();
        }
        else
        {
            // Packing has no cart sessions, so each order keeps its full start-to-finish duration.
            raw = await db.OrderInfo.AsNoTracking()
                .Where(o => o.PackingStartedAt != null && o.PackingFinishedAt != null
                         && o.PackingFinishedAt >= from && o.PackingFinishedAt < to.AddDays(1)
                         && o.PackingUserId != null && !o.PackingTimeSimulated)
                .OrderBy(o => o.Id)
                .Select(o => new RawCell
                {
                    UserId = o.PackingUserId!.Value,
                    StartedAt = o.PackingStartedAt!.Value,
                    FinishedAt = o.PackingFinishedAt!.Value,
                    OrdersInCartSession = 1,
                    HasCartSession = false,
                })
                .ToListAsync();
        }

        // All names come from one query; users without a mapping are later shown as "User {id}".
        var userIds = raw.Select(r => r.UserId).Distinct().ToList();
        var users = await db.UserMappings.AsNoTracking()
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // Stage 2 — per user × hour aggregation.
        var bucketed = raw
            .Select(r =>
            {
                // Example: a 600 s cart session holding 4 orders gives 150 s per order.
                var durationSec = (r.FinishedAt - r.StartedAt).TotalSeconds;
                var perOrder = r.HasCartSession && r.OrdersInCartSession > 0
                    ? durationSec / r.OrdersInCartSession
                    : durationSec;
                // Orders whose per-order time is zero or negative are filtered out after this
                // projection, so they never count toward totals or rates.
                return new
                {
                    r.UserId,
                    UserName = users.TryGetValue(r.UserId, out var n) ? n : $"User {r.UserId}",
                    Hour = r.FinishedAt.Hour,
                    PerOrderSeconds = perOrder,
                };
            })
            .Where(x => x.PerOrderSeconds > 0)
            .ToList();

        // TotalOrders counts all of a user's kept orders across every hour, and the 10-order
        // cut-off below is applied to that total.
        var rows = bucketed
            .GroupBy(x => new { x.UserId, x.UserName })
            .Select(g => new HeatmapRow
            {
                UserId = g.Key.UserId,
                UserName = g.Key.UserName,
                TotalOrders = g.Count(),
                Cells = Enumerable.Range(0, 24).Select(h =>
                {
                    // The cell hour is the finish time's Hour, taken as stored with no time-zone
                    // conversion.
                    var cellOrders = g.Where(x => x.Hour == h).ToList();
                    if (cellOrders.Count == 0)
                        return new HeatmapCell { Hour = h };
                    // ZamH is orders per hour, computed as count × 3600 / summed seconds. For
                    // example, 3 orders totalling 540 s give 20.
                    var sumSec = cellOrders.Sum(x => x.PerOrderSeconds);
                    return new HeatmapCell
                    {
                        Hour = h,
                        OrderCount = cellOrders.Count,
                        ZamH = sumSec > 0 ? cellOrders.Count * 3600.0 / sumSec : 0,
                    };
                }).ToList(),
            })
            // Drop the spammy collectors / packers with little real activity. Exclude = anyone with
            // fewer than 10 attributed orders in the selected window.
            .Where(r => r.TotalOrders >= 10)
            .OrderByDescending(r => r.TotalOrders)
            .ToList();

        // Compute global min/max ZAM/H across non-empty cells (for colour scale)
        var allValues = rows.SelectMany(r => r.Cells).Where(c => c.ZamH > 0).Select(c => c.ZamH).OrderBy(z => z).ToList();
        double minZ = 0, maxZ = 0;
        if (allValues.Count > 0)
        {
            // Percentiles are picked by truncated index from the sorted list. With 40 values, min
            // is index 2 and max is index 38. With a single value, both are that value.
            minZ = allValues[(int)(allValues.Count * 0.05)];
            maxZ = allValues[Math.Min(allValues.Count - 1, (int)(allValues.Count * 0.95))];
        }

        return new HeatmapReport
        {
            From = from, To = to, Process = process,
            Rows = rows, MinZamH = minZ, MaxZamH = maxZ,
        };
    }

    // Internal raw per-order projection.
    private sealed class RawCell
    {
        public long UserId { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        /// <summary>
        /// A value of 0 here means the session's order count is unknown.
        /// </summary>
        public int OrdersInCartSession { get; set; }
        public bool HasCartSession { get; set; }
    }
}
