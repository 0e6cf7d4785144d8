/*
 * Plain data holders with no logic, carrying per-hour, per-user and two-period comparison figures
 * for collecting and packing, gathered under AnalyticsData as one result object.
 * UserHourlyAnalysis nests UserHourlyStats, which nest HourlyDailyDetail rows per date, so one
 * user's hour can be broken down day by day; HourlyPerformanceAnalysis nests HourlyStats the same
 * way. Every list and string starts as an empty instance, so readers can iterate without null
 * checks, while the four summary objects on AnalyticsData are nullable and stay null until
 * assigned.
 */
namespace PelvoTor.Services.Models;

public class HourlyStats
{
    public int Hour { get; set; } // 0-23
    public int OrderCount { get; set; }
    public double AvgCollectingTime { get; set; }
}

public class UserHourlyStats
{
    public string UserName { get; set; } = "";
    public int Hour { get; set; }
    public int OrderCount { get; set; }
    public double AvgTime { get; set; }
    public int TotalItems { get; set; }
    public int TotalOrderLines { get; set; }
    public decimal TotalWeight { get; set; }
    /// <summary>
    /// Starts as an empty list, not null, so a user-hour row with no daily detail still enumerates
    /// as zero entries.
    /// </summary>
    public List<HourlyDailyDetail> DailyBreakdown { get; set; } = new();
}

public class HourlyDailyDetail
{
    public DateTime Date { get; set; }
    public int OrderCount { get; set; }
    public double AvgTime { get; set; }
    public int TotalItems { get; set; }
    public int TotalOrderLines { get; set; }
    public decimal TotalWeight { get; set; }
}

/// <summary>
/// Each average is a separate stored field; nothing here derives one from another or from
/// HourlyStats, so whoever fills this object must keep them consistent.
/// </summary>
public class UserHourlyAnalysis
{
    public long UserId { get; set; }
    public string UserName { get; set; } = "";
    public int BestHour { get; set; }
    public int BestHourCount { get; set; }
    public int TotalOrders { get; set; }
    public double AvgOrdersPerHour { get; set; }
    public double AvgOrdersPerHourDailyWindow { get; set; }
    public double AvgOrdersPerHourActualTime { get; set; }
    public List<UserHourlyStats> HourlyStats { get; set; } = new();
}

/// <summary>
/// Each headline hour is stored beside its own figure (BestHour with BestHourAvgTime, BusiestHour
/// with BusiestHourCount); nothing here checks that these pairs match an entry in HourlyStats.
/// </summary>
public class HourlyPerformanceAnalysis
{
    public int BestHour { get; set; }
    public double BestHourAvgTime { get; set; }
    public int WorstHour { get; set; }
    public double WorstHourAvgTime { get; set; }
    public int BusiestHour { get; set; }
    public int BusiestHourCount { get; set; }
    public List<HourlyStats> HourlyStats { get; set; } = new();
}

/// <summary>
/// Both periods' dates, averages and counts are kept together with ImprovementPercent and
/// TrendDirection, which are stored values rather than computed here; TrendDirection is empty until
/// set.
/// </summary>
public class PerformanceTrendAnalysis
{
    public double FirstPeriodAvgTime { get; set; }
    public double SecondPeriodAvgTime { get; set; }
    public double ImprovementPercent { get; set; }
    public DateTime FirstPeriodStartDate { get; set; }
    public DateTime FirstPeriodEndDate { get; set; }
    public DateTime SecondPeriodStartDate { get; set; }
    public DateTime SecondPeriodEndDate { get; set; }
    public int FirstPeriodOrderCount { get; set; }
    public int SecondPeriodOrderCount { get; set; }
    public string TrendDirection { get; set; } = "";
}

public class UserCourierStats
{
    public long UserId { get; set; }
    public string UserName { get; set; } = "";
    /// <summary>
    /// Keys use the default ordinal, case-sensitive string comparer, so "A" and "a" would be
    /// counted under two separate entries.
    /// </summary>
    public Dictionary<string, int> CourierCounts { get; set; } = new();
}

public class AnalyticsData
{
    /// <summary>
    /// Unlike the lists below, these four may be null; read them only after a null check.
    /// </summary>
    public HourlyPerformanceAnalysis? HourlyAnalysis { get; set; }
    public HourlyPerformanceAnalysis? HourlyPackingAnalysis { get; set; }
    public PerformanceTrendAnalysis? PerformanceTrend { get; set; }
    public PerformanceTrendAnalysis? PackingPerformanceTrend { get; set; }
    public List<CollectorPerformance> CollectorPerformance { get; set; } = new();
    public List<PackerPerformance> PackerPerformance { get; set; } = new();
    public List<DailyTrend> DailyTrends { get; set; } = new();
    public List<WeeklyTrend> WeeklyTrends { get; set; } = new();
    public List<MonthlyTrend> MonthlyTrends { get; set; } = new();
    public List<CollectorDailyTrend> CollectorDailyTrends { get; set; } = new();
    public List<PackerDailyTrend> PackerDailyTrends { get; set; } = new();
    public List<UserHourlyAnalysis> CollectorHourlyAnalysis { get; set; } = new();
    public List<UserHourlyAnalysis> PackerHourlyAnalysis { get; set; } = new();
    public List<UserCourierStats> CollectorCourierStats { get; set; } = new();
    public List<UserCourierStats> PackerCourierStats { get; set; } = new();
}
