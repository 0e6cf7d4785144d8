/*
 * Plain data holders for per-user daily KPIs, order anomaly results and a summary with chart
 * arrays, with no behaviour of their own. DailyKpiData holds two lists of UserDailyKpi rows, one
 * for collectors and one for packers, bounded by a start and end date. AnomalyDetectionResult
 * bundles aggregate statistics with the flagged collecting and packing orders and the full
 * OrderDetails list. HomeData groups per-phase statistics lists, a KpiSummary and three chart
 * payloads. Every reference-typed property starts as an empty object, string or array, never null,
 * so a freshly created instance can be rendered as-is.
 */
namespace PelvoTor.Services.Models;

/// <summary>
/// One row per user per date; the separate order counts are independent fields, and nothing here
/// enforces any sum between TimedOrderCount, SimulatedOrderCount and OrderCount.
/// </summary>
public class UserDailyKpi
{
    public long UserId { get; set; }
    public string UserName { get; set; } = "";
    public DateTime Date { get; set; }
    public int OrderCount { get; set; }
    public int TimedOrderCount { get; set; }
    public int SimulatedOrderCount { get; set; }
    public int ItemsCount { get; set; }
    /// <summary>
    /// Weights and money use decimal so totals add up without binary rounding, while durations and
    /// the rate fields are double.
    /// </summary>
    public decimal TotalWeight { get; set; }
    public double ActualTimeHours { get; set; }
    public double ZamH { get; set; }
    public bool NormMet { get; set; }
    public bool BonusEligible { get; set; }
    public decimal BonusPln { get; set; }
    public string BonusBlockedReason { get; set; } = "";
}

public class DailyKpiData
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<UserDailyKpi> CollectorKpis { get; set; } = new();
    public List<UserDailyKpi> PackerKpis { get; set; } = new();
}

/// <summary>
/// The three lists are independent, so an order appearing among the anomalies may also appear in
/// AllOrders; no link between them is kept here.
/// </summary>
public class AnomalyDetectionResult
{
    public OrderAnomaliesStatistics Statistics { get; set; } = new();
    public List<CollectingAnomaly> CollectingAnomalies { get; set; } = new();
    public List<PackingAnomaly> PackingAnomalies { get; set; } = new();
    public List<OrderDetails> AllOrders { get; set; } = new();
}

public class OrderAnomaliesStatistics
{
    public int TotalOrders { get; set; }
    public double AvgCollectingTime { get; set; }
    public double AvgPackingTime { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerOrder { get; set; }
    public double ThresholdMultiplier { get; set; }
}

/// <summary>
/// The timestamps are nullable while CollectingTime is a plain double, so a stored duration can
/// exist even when either timestamp is missing; nothing here ties the three together or recomputes
/// DeviationPercent.
/// </summary>
public class CollectingAnomaly
{
    public long OrderId { get; set; }
    public DateTime? CollectingStartedAt { get; set; }
    public DateTime? CollectingFinishedAt { get; set; }
    public double CollectingTime { get; set; }
    public double AverageTime { get; set; }
    public double DeviationPercent { get; set; }
    public int OrderLinesCount { get; set; }
    public int ItemsCount { get; set; }
    public decimal TotalWeight { get; set; }
    public string CollectorName { get; set; } = "";
    public string FinalStatus { get; set; } = "";
}

/// <summary>
/// Same shape as CollectingAnomaly but for the packing phase, with the packer's name instead of the
/// collector's.
/// </summary>
public class PackingAnomaly
{
    public long OrderId { get; set; }
    public DateTime? PackingStartedAt { get; set; }
    public DateTime? PackingFinishedAt { get; set; }
    public double PackingTime { get; set; }
    public double AverageTime { get; set; }
    public double DeviationPercent { get; set; }
    public int OrderLinesCount { get; set; }
    public int ItemsCount { get; set; }
    public decimal TotalWeight { get; set; }
    public string PackerName { get; set; } = "";
}

/// <summary>
/// Carries both phases for one order, so a single row can hold collecting and packing times and
/// both workers' names.
/// </summary>
public class OrderDetails
{
    public long OrderId { get; set; }
    public DateTime? CollectingStartedAt { get; set; }
    public DateTime? CollectingFinishedAt { get; set; }
    public DateTime? PackingStartedAt { get; set; }
    public DateTime? PackingFinishedAt { get; set; }
    public double CollectingTime { get; set; }
    public double PackingTime { get; set; }
    public int OrderLinesCount { get; set; }
    public int ItemsCount { get; set; }
    public decimal TotalWeight { get; set; }
    public string CollectorName { get; set; } = "";
    public string PackerName { get; set; } = "";
    public string InitialStatus { get; set; } = "";
    public string FinalStatus { get; set; } = "";
    public string CartName { get; set; } = "";
}

public class HomeData
{
    public List<CollectingStatistics> CollectingStats { get; set; } = new();
    public List<PackingStatistics> PackingStats { get; set; } = new();
    public KpiSummary KpiSummary { get; set; } = new();
    public ChartData CollectingChartData { get; set; } = new();
    public ChartData PackingChartData { get; set; } = new();
    public HourlyActivityData HourlyActivity { get; set; } = new();
}

public class KpiSummary
{
    public int TotalCollectedOrders { get; set; }
    public int TotalPackedOrders { get; set; }
    public double AvgCollectingTime { get; set; }
    public double AvgPackingTime { get; set; }
    public int TotalItems { get; set; }
    public int TotalOrderLines { get; set; }
    public decimal TotalWeight { get; set; }
    public decimal AvgWeightPerCollectedOrder { get; set; }
}

/// <summary>
/// The three arrays are separate properties; this class does not keep their lengths equal.
/// </summary>
public class HourlyActivityData
{
    /// <summary>
    /// Array.Empty returns a shared zero-length array, so an unfilled chart yields no points rather
    /// than a null.
    /// </summary>
    public string[] Hours { get; set; } = Array.Empty<string>();
    public int[] CollectingData { get; set; } = Array.Empty<int>();
    public int[] PackingData { get; set; } = Array.Empty<int>();
}

/// <summary>
/// Labels and Data are likewise independent arrays with no enforced equal length.
/// </summary>
public class ChartData
{
    public string[] Labels { get; set; } = Array.Empty<string>();
    public int[] Data { get; set; } = Array.Empty<int>();
}
