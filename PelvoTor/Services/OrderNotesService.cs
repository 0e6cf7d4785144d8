/*
 * Loads the order notes logged in a date range and adds to each one the order's collector and
 * packer, with display names for every user involved. It then groups that list in memory by note
 * author, packer or collector. GetNotes runs three queries on one short-lived context: the notes,
 * the order info for their orders, and the user mappings for all referenced users. The group
 * helpers only reshape GetNotes output and never touch the database, so callers can fetch once and
 * regroup as often as they like.
 */
using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;
using PelvoTor.Services.Models;
using Microsoft.Extensions.Logging;

namespace PelvoTor.Services;

public class OrderNotesService
{
    /// <summary>
    /// Each GetNotes call creates its own context from this factory and disposes it at the end, so
    /// the service keeps no context between calls.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public OrderNotesService(
        IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    // ============================================================
    // RAW FETCH
    // ============================================================

    // startDate/endDate from picker are bare dates (midnight-aligned, no time
    // component). >= startDate, < endDate+1 gives clean inclusive calendar-day
    // boundaries.
    public async Task<List<NoteWithOrderContext>> GetNotes(
        DateTime startDate, DateTime endDate)
    {
        using var db = _dbContextFactory.CreateDbContext();

        var notes = await db.OrderNoteLogs
            .AsNoTracking()
            .Where(n => n.AddedAt >= startDate && n.AddedAt < endDate.AddDays(1))
            .OrderByDescending(n => n.AddedAt)
            .ToListAsync();

        // With no notes in range, this skips the order and user queries entirely.
        if (notes.Count == 0)
            return [];

        var orderIds = notes.Select(n => n.OrderId).Distinct().ToList();

        var orderInfos = await db.OrderInfo
            .AsNoTracking()
            .Where(o => orderIds.Contains(o.OrderId))
            .ToListAsync();

        // OrderInfo can hold several rows for one OrderId. Only the row with the latest CreatedAt
        // is kept, so the collector and packer come from the newest row.
        var orderInfoDict = orderInfos
            .GroupBy(o => o.OrderId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderByDescending(o => o.CreatedAt).First());

        // Gathers the ids of note authors, collectors and packers so that a single query resolves
        // every name.
        var userIds = notes
            .Where(n => n.UserId.HasValue)
            .Select(n => n.UserId!.Value)
            .Union(orderInfos
                .Where(o => o.CollectingUserId.HasValue)
                .Select(o => o.CollectingUserId!.Value))
            .Union(orderInfos
                .Where(o => o.PackingUserId.HasValue)
                .Select(o => o.PackingUserId!.Value))
            .Distinct()
            .ToList();

        var users = await db.UserMappings
            .AsNoTracking()
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => u.UserId, u => u.UserName);

        // A null id yields the fallback. An id with no mapping yields a placeholder, so
        // UserName(7) without a mapping row returns "User #7".
        string UserName(long? userId, string fallback = "—")
        {
            if (!userId.HasValue) return fallback;
            return users.TryGetValue(userId.Value, out var name)
                ? name
                : $"User #{userId}";
        }

        return notes.Select(n =>
        {
            // A note whose order has no OrderInfo row gets a null order, so its collector and
            // packer ids are null and their names fall back to "—".
            orderInfoDict.TryGetValue(n.OrderId, out var order);

            return new NoteWithOrderContext
            {
                OrderId        = n.OrderId,
                NoteContent    = n.NoteContent,
                AddedAt        = n.AddedAt,
                NoteUserId     = n.UserId,
                NoteUserName   = UserName(n.UserId, "System"),
                CollectorUserId = order?.CollectingUserId,
                CollectorName   = UserName(order?.CollectingUserId),
                PackerUserId    = order?.PackingUserId,
                PackerName      = UserName(order?.PackingUserId),
            };
        }).ToList();
    }

    // ============================================================
    // GROUP HELPERS — pure LINQ over already-fetched data
    // ============================================================

    // All notes grouped by who wrote them (NoteUser dimension).
    public List<NoteGroupRow> GroupByNoteUser(List<NoteWithOrderContext> notes)
    {
        // Groups by display name, not id, so users with the same name merge and all author-less
        // notes share one "System" group. GroupUserId comes from the group's first note. Rows are
        // sorted by note count, largest first, and each row's notes run newest first.
        return notes
            .GroupBy(n => n.NoteUserName)
            .Select(g => new NoteGroupRow
            {
                GroupKey      = g.Key,
                GroupUserId   = g.First().NoteUserId,
                TotalNotes    = g.Count(),
                Notes         = g.OrderByDescending(n => n.AddedAt).ToList(),
            })
            .OrderByDescending(r => r.TotalNotes)
            .ToList();
    }

    // All notes grouped by the packer on the order — regardless of who wrote the note.
    public List<NoteGroupRow> GroupByPacker(List<NoteWithOrderContext> notes)
    {
        // Notes with no packer, or with no order info, gather in one "—" group whose GroupUserId
        // is null.
        return notes
            .GroupBy(n => n.PackerName)
            .Select(g => new NoteGroupRow
            {
                GroupKey    = g.Key,
                GroupUserId = g.First().PackerUserId,
                TotalNotes  = g.Count(),
                Notes       = g.OrderByDescending(n => n.AddedAt).ToList(),
            })
            .OrderByDescending(r => r.TotalNotes)
            .ToList();
    }

    // All notes grouped by the collector on the order — regardless of who wrote the note.
    public List<NoteGroupRow> GroupByCollector(List<NoteWithOrderContext> notes)
    {
        // Works like GroupByPacker but uses the collector fields.
        return notes
            .GroupBy(n => n.CollectorName)
            .Select(g => new NoteGroupRow
            {
                GroupKey    = g.Key,
                GroupUserId = g.First().CollectorUserId,
                TotalNotes  = g.Count(),
                Notes       = g.OrderByDescending(n => n.AddedAt).ToList(),
            })
            .OrderByDescending(r => r.TotalNotes)
            .ToList();
    }
}
