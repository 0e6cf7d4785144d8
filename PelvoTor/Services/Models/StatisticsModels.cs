/*
 * Plain result classes for warehouse statistics: per-collector and per-packer totals and averages,
 * status-change counts per user, timed status transitions with per-user summaries, and daily,
 * weekly and monthly trends. None of them computes anything. Every total, average and label is set
 * by whoever builds the object, so nothing here keeps a total, an average or a label consistent
 * with the other properties.
 */
namespace PelvoTor.Services.Models;

/// <summary>
/// The averages are stored next to the totals rather than derived from them, so whoever builds the
/// object must set both.
/// </summary>
public class CollectorPerformance
{
    public string CollectorName { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
    public double TotalCollectingTime { get; set; }
    public double AvgCollectingTimePerOrder { get; set; }
    public double AvgCollectingTimePerLine { get; set; }
    public double AvgCollectingTimePerItem { get; set; }
}

public class PackerPerformance
{
    public string PackerName { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
    public double TotalPackingTime { get; set; }
    public double AvgPackingTimePerOrder { get; set; }
    public double AvgPackingTimePerLine { get; set; }
    public double AvgPackingTimePerItem { get; set; }
}

/// <summary>
/// The averages are nullable here, unlike in CollectingStatistics, so a missing average stays null
/// instead of reading as 0.
/// </summary>
public class UserStatistics
{
    public string CollectorName { get; set; } = "";
    public string PackerName { get; set; } = "";
    public string InitialStatus { get; set; } = "";
    public int OrderCount { get; set; }
    public double? AvgCollectingTimePerOrder { get; set; }
    public double? AvgCollectingTimePerLine { get; set; }
    public double? AvgCollectingTimePerItem { get; set; }
    public double? AvgPackingTimePerOrder { get; set; }
    public double? AvgPackingTimePerLine { get; set; }
    public int TotalItems { get; set; }
    public int TotalOrderLines { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
}

/// <summary>
/// The averages are non-nullable, so one never set reads as 0.
/// </summary>
public class CollectingStatistics
{
    public string CollectorName { get; set; } = "";
    public string InitialStatus { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
    public double AvgCollectingTimePerOrder { get; set; }
    public double AvgCollectingTimePerLine { get; set; }
    public double AvgCollectingTimePerItem { get; set; }
}

public class PackingStatistics
{
    public string PackerName { get; set; } = "";
    public string InitialStatus { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
    public double AvgPackingTimePerOrder { get; set; }
    public double AvgPackingTimePerLine { get; set; }
}

/// <summary>
/// A flat count of one user reaching one target status. UserStatusRow holds counts of the same
/// shape, keyed by status string.
/// </summary>
public class UserStatusChangeCount
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string ToStatus { get; set; } = string.Empty;
    public int Count { get; set; }
}

public class StatusChangeCountResult
{
    /// <summary>
    /// This list is separate from each row's dictionary keys, and nothing ties them together. A row
    /// may lack a listed status, so read counts with TryGetValue rather than the indexer, which
    /// throws KeyNotFoundException.
    /// </summary>
    public List<string> Statuses { get; set; } = [];
    public List<UserStatusRow> Users { get; set; } = [];
}

public class UserStatusRow
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// No comparer is given, so keys match case-sensitively and ordinally, and "Packed" and
    /// "packed" are two entries.
    /// </summary>
    public Dictionary<string, int> StatusCounts { get; set; } = [];
    /// <summary>
    /// Total is stored, not summed from StatusCounts. Counts of 3 and 2 give 5 only if the builder
    /// sets it.
    /// </summary>
    public int Total { get; set; }
}

public class StatusTransitionDetail
{
    public long OrderId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    /// <summary>
    /// Both timestamps should share the same DateTimeKind for their difference to mean anything.
    /// For example, 10:00:00 to 10:02:30 gives a DurationSeconds of 150 if that gap is what the
    /// builder stores.
    /// </summary>
    public DateTime EnteredFromStatus { get; set; }
    public DateTime ChangedToTarget { get; set; }
    public double DurationSeconds { get; set; }
}

public class UserTransitionSummary
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int Count { get; set; }
    public double AvgDurationSeconds { get; set; }
    public double MinDurationSeconds { get; set; }
    public double MaxDurationSeconds { get; set; }
    /// <summary>
    /// The median is stored separately from the average. For durations of 10, 20 and 60, the median
    /// is 20 and the average is 30.
    /// </summary>
    public double MedianDurationSeconds { get; set; }
}

public class StatusTransitionResult
{
    public string FromStatus { get; set; } = string.Empty;
    public string ToStatus { get; set; } = string.Empty;
    public List<UserTransitionSummary> UserSummaries { get; set; } = [];
    /// <summary>
    /// This is an independent int, not Details.Count.
    /// </summary>
    public int TotalTransitions { get; set; }
    /// <summary>
    /// With user A at 2 transitions averaging 100 and user B at 1 averaging 40, the
    /// transition-weighted average is 80, while a mean of the user averages is 70. Which one is
    /// stored depends on the builder.
    /// </summary>
    public double OverallAvgSeconds { get; set; }
    public List<StatusTransitionDetail> Details { get; set; } = [];
}

public class DailyTrend
{
    /// <summary>
    /// Time of day is not stripped here.
    /// </summary>
    public DateTime Date { get; set; }
    public int OrderCount { get; set; }
    public double AvgCollectingTime { get; set; }
    public double AvgPackingTime { get; set; }
}

public class CollectorDailyTrend
{
    public DateTime Date { get; set; }
    /// <summary>
    /// No user id is held, so rows are told apart only by Date and the name string.
    /// </summary>
    public string CollectorName { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public double AvgCollectingTime { get; set; }
}

public class PackerDailyTrend
{
    public DateTime Date { get; set; }
    /// <summary>
    /// As with collectors, rows are told apart only by Date and the name string.
    /// </summary>
    public string PackerName { get; set; } = "";
    public int OrderCount { get; set; }
    public int TotalOrderLines { get; set; }
    public int TotalItems { get; set; }
    public decimal TotalWeight { get; set; }
    public double AvgPackingTime { get; set; }
}

public class WeeklyTrend
{
    public int Year { get; set; }
    public int Week { get; set; }
    /// <summary>
    /// The label is not derived from Year and Week. Sort by Year, then Week, because string order
    /// puts "10" before "9".
    /// </summary>
    public string WeekLabel { get; set; } = "";
    public int OrderCount { get; set; }
    public double AvgCollectingTime { get; set; }
    public double AvgPackingTime { get; set; }
}

public class MonthlyTrend
{
    public int Year { get; set; }
    public int Month { get; set; }
    /// <summary>
    /// The label is independent of Year and Month, so sort numerically by Year, then Month.
    /// </summary>
    public string MonthLabel { get; set; } = "";
    public int OrderCount { get; set; }
    public double AvgCollectingTime { get; set; }
    public double AvgPackingTime { get; set; }
}
