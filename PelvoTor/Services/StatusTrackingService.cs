/*
 * Builds per-user status reports from status change logs, opening and disposing a fresh database
 * context in each public method. GetConfiguredStatuses reads a list of statuses and "from|to"
 * transition pairs from the first settings row, matching the parameters of the two report methods.
 * GetStatusChangeCounts counts logs per user and target status. GetStatusTransitionTimes pairs,
 * within each order, an entry into one status with the next move from it to a target status and
 * times the gap. Both reports look up user names in UserMappings and fall back to "User #id".
 */
using PelvoTor.Data;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public class StatusTrackingService
{
    /// <summary>
    /// Each method creates its own context from this factory and disposes it before returning, so
    /// no context is held between calls.
    /// </summary>
    private readonly IDbContextFactory<ApplicationDbContext> _dbContextFactory;

    public StatusTrackingService(IDbContextFactory<ApplicationDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Get count of status changes per user for a date range and set of statuses (COUNTED statuses from settings).
    /// </summary>
    public async Task<StatusChangeCountResult> GetStatusChangeCounts(
        DateTime startDate, DateTime endDate, List<string> statuses)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // The upper bound is endDate plus one day, exclusive, so a midnight endDate takes in the
        // whole of that day. Despite its name, userIds holds one row per user and target status
        // with that pair's count.
        var userIds = await dbContext.StatusChangeLogs
            .Where(s => s.ChangedAt >= startDate && s.ChangedAt < endDate.AddDays(1))
            .Where(s => statuses.Contains(s.ToStatus))
            .GroupBy(s => new { s.UserId, s.ToStatus })
            .Select(g => new UserStatusChangeCount
            {
                UserId = g.Key.UserId,
                ToStatus = g.Key.ToStatus,
                Count = g.Count()
            })
            .ToListAsync();

        // Get distinct user IDs that have changes
        var changedUserIds = userIds.Select(u => (long)u.UserId).Distinct().ToList();

        // Get user names
        var users = await dbContext.UserMappings
            .Where(u => changedUserIds.Contains(u.UserId))
            .ToDictionaryAsync(u => (int)u.UserId, u => u.UserName);

        // Statuses is copied onto the result so the table columns keep the caller's order.
        var result = new StatusChangeCountResult { Statuses = statuses };

        // Users are ordered by their total across all counted statuses, highest first.
        foreach (var userGroup in userIds.GroupBy(u => u.UserId).OrderByDescending(g => g.Sum(x => x.Count)))
        {
            var row = new UserStatusRow
            {
                UserId = userGroup.Key,
                UserName = users.GetValueOrDefault(userGroup.Key, $"User #{userGroup.Key}")
            };

            foreach (var status in statuses)
            {
                // A status this user never reached gets 0, so every row has a key for each
                // requested status.
                var count = userGroup.FirstOrDefault(u => u.ToStatus == status)?.Count ?? 0;
                row.StatusCounts[status] = count;
            }

            row.Total = userGroup.Sum(u => u.Count);
            result.Users.Add(row);
        }

        return result;
    }

    /// <summary>
    /// Calculate transition times: time between entering fromStatus and reaching toStatus.
    /// </summary>
    public async Task<StatusTransitionResult> GetStatusTransitionTimes(
        DateTime startDate, DateTime endDate, string fromStatus, string toStatus)
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // Get all relevant status change logs in the date range
        var logs = await dbContext.StatusChangeLogs
            .Where(s => s.ChangedAt >= startDate && s.ChangedAt < endDate.AddDays(1))
            .Where(s => s.ToStatus == fromStatus || (s.FromStatus == fromStatus && s.ToStatus == toStatus))
            .OrderBy(s => s.OrderId)
            .ThenBy(s => s.ChangedAt)
            .ToListAsync();

        // Only entries and exits that both fall inside the date range can be paired, because logs
        // outside it were filtered out by the query.
        var details = new List<StatusTransitionDetail>();

        // Group by order to track sequence
        foreach (var orderGroup in logs.GroupBy(s => s.OrderId))
        {
            // The query sorted by order then time, so each group's logs are already chronological.
            var orderLogs = orderGroup.ToList();

            // Find entry into fromStatus (ToStatus == fromStatus)
            foreach (var entry in orderLogs.Where(e => e.ToStatus == fromStatus).ToList())
            {
                // Find next transition to toStatus after this entry
                var exit = orderLogs
                    .Where(e => e.FromStatus == fromStatus && e.ToStatus == toStatus && e.ChangedAt > entry.ChangedAt)
                    .OrderBy(e => e.ChangedAt)
                    .FirstOrDefault();

                // A pair counts only if no other entry into fromStatus lies between entry and
                // exit; with entries at 10:00 and 10:05 and one exit at 10:20, the 10:00 entry is
                // skipped and only the 10:05 pair is kept (900 seconds), so re-entries are not
                // counted twice.
                if (exit != null && !orderLogs.Any(e => e.ToStatus == fromStatus && e.ChangedAt > entry.ChangedAt && e.ChangedAt < exit.ChangedAt))
                {
                    // The transition is credited to the user who made the exit change, not the one
                    // who made the entry.
                    details.Add(new StatusTransitionDetail
                    {
                        OrderId = orderGroup.Key,
                        UserId = exit.UserId,
                        EnteredFromStatus = entry.ChangedAt,
                        ChangedToTarget = exit.ChangedAt,
                        DurationSeconds = (exit.ChangedAt - entry.ChangedAt).TotalSeconds
                    });
                }
            }
        }

        // Get user names for transitions
        var userIds = details.Select(d => (long)d.UserId).Distinct().ToList();
        // Names are fetched in one query for all users in the details; users without a mapping get
        // "User #id" below.
        var users = await dbContext.UserMappings
            .Where(u => userIds.Contains(u.UserId))
            .ToDictionaryAsync(u => (int)u.UserId, u => u.UserName);

        foreach (var detail in details)
        {
            detail.UserName = users.GetValueOrDefault(detail.UserId, $"User #{detail.UserId}");
        }

        // Group by user for summary
        var userSummaries = details
            .GroupBy(d => d.UserId)
            .Select(g =>
            {
                // Durations are sorted ascending because GetMedian relies on sorted input.
                var durations = g.Select(d => d.DurationSeconds).OrderBy(d => d).ToList();
                // Each group holds at least one detail, so Average, Min and Max never see an empty
                // list here.
                return new UserTransitionSummary
                {
                    UserId = g.Key,
                    UserName = users.GetValueOrDefault(g.Key, $"User #{g.Key}"),
                    Count = durations.Count,
                    AvgDurationSeconds = durations.Average(),
                    MinDurationSeconds = durations.Min(),
                    MaxDurationSeconds = durations.Max(),
                    MedianDurationSeconds = GetMedian(durations)
                };
            })
            .OrderByDescending(s => s.Count)
            .ToList();

        // Details are listed newest exit first, and the overall average is 0 when there are no
        // transitions because Average throws on an empty sequence.
        return new StatusTransitionResult
        {
            FromStatus = fromStatus,
            ToStatus = toStatus,
            UserSummaries = userSummaries,
            Details = details.OrderByDescending(d => d.ChangedToTarget).ToList(),
            OverallAvgSeconds = details.Count > 0 ? details.Average(d => d.DurationSeconds) : 0,
            TotalTransitions = details.Count
        };
    }

    /// <summary>
    /// Get the COUNTED statuses from settings (used for change count table).
    /// </summary>
    public async Task<(List<string> Statuses, List<(string From, string To)> Transitions)> GetConfiguredStatuses()
    {
        await using var dbContext = _dbContextFactory.CreateDbContext();

        // Only the first settings row is read; with no row, both returned lists are empty.
        var settings = await dbContext.AppSettings.FirstOrDefaultAsync();
        var statuses = settings?.CountedStatuses ?? new List<string>();
        var transitions = (settings?.TimedTransitions ?? new List<string>())
            .Select(t =>
            {
                var parts = t.Split('|');
                // Entries without exactly one '|' become an empty pair and are dropped by the next
                // filter, so "A", "A|B|C" and "A|" all disappear.
                return parts.Length == 2 ? (parts[0], parts[1]) : ("", "");
            })
            .Where(t => !string.IsNullOrEmpty(t.Item1) && !string.IsNullOrEmpty(t.Item2))
            .ToList();

        return (statuses, transitions);
    }

    /// <summary>
    /// Expects the list sorted ascending and returns 0 for an empty list.
    /// </summary>
    private static double GetMedian(List<double> sorted)
    {
        if (sorted.Count == 0) return 0;
        int mid = sorted.Count / 2;
        // An odd count returns the middle element; an even count averages the two middle ones, so
        // [2, 4, 6, 8] gives mid 2 and (4 + 6) / 2 = 5.
        return sorted.Count % 2 != 0 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }
}
