/*
 * Builds dashboard data for a date range. One database query loads every order with any collecting
 * or packing timestamp inside the range, and a second loads names for the users on those orders.
 * Six calculations then run in parallel over that same in-memory list, each re-filtering it by its
 * own timestamp, so an order fetched for one stage may be skipped by another. The calculations
 * only read the shared list and the user dictionary, and each writes a different property of one
 * HomeData, which is returned once all have finished.
 */
namespace PelvoTor.Services;

using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class OrderStatisticsService
{
	public async Task<HomeData> GetHomeDataAsync(System.DateTime startDate, System.DateTime endDate)
	{
		// The context is disposed when this method returns. Both queries complete before the
		// parallel work starts, and that work uses only materialized lists.
		using var db = _dbContextFactory.CreateDbContext();
		// The query below treats From as inclusive and To as exclusive for each of the four
		// timestamps, while the calculations later compare date parts against startDate and
		// endDate directly.
		var dayRange = Helpers.DayRange.Of(startDate, endDate);

		// Fetch all orders for users once
		var allOrders = await db.OrderInfo.Where(o =>
		(
			(o.CollectingStartedAt != null && o.CollectingStartedAt >= dayRange.From && o.CollectingStartedAt < dayRange.To) ||
		(o.PackingStartedAt != null && o.PackingStartedAt >= dayRange.From && o.PackingStartedAt < dayRange.To) ||
		(o.CollectingFinishedAt != null && o.CollectingFinishedAt >= dayRange.From && o.CollectingFinishedAt < dayRange.To) ||
		(o.PackingFinishedAt != null && o.PackingFinishedAt >= dayRange.From && o.PackingFinishedAt < dayRange.To)))
		.AsNoTracking()
		.OrderBy(o => o.Id)
		.ToListAsync();

		// Get distinct user ids involved
		var allUserIds = allOrders.SelectMany(o => new[] { o.CollectingUserId, o.PackingUserId })
		.Where(id => id.HasValue).Select(id => id!.Value).Distinct().ToList();

		// Fetch user names in one query
		var users = await db.UserMappings
		.Where(u => allUserIds.Contains(u.UserId))
		.AsNoTracking()
		.ToDictionaryAsync(u => u.UserId, u => u.UserName);

		// Each task below assigns a different property of this object, so it is complete only
		// after WhenAll has finished.
		var result = new HomeData();

		// Collecting statistics
		var collectingTask = Task.Run(() => result.CollectingStats = CalculateCollectingStatistics(allOrders, users, startDate, endDate));

		// Packing statistics
		var packingTask = Task.Run(() => result.PackingStats = CalculatePackingStatistics(allOrders, users, startDate, endDate));

		// KPI summary
		var kpiTask = Task.Run(() => result.KpiSummary = CalculateKpiSummary(allOrders, startDate, endDate));

		// Charts
		var collectingChartTask = Task.Run(() => result.CollectingChartData = CalculateCollectingChartData(allOrders, startDate, endDate));
		var packingChartTask = Task.Run(() => result.PackingChartData = CalculatePackingChartData(allOrders, startDate, endDate));
		var hourlyTask = Task.Run(() => result.HourlyActivity = CalculateHourlyActivity(allOrders, startDate, endDate));


		// If any calculation throws, awaiting WhenAll rethrows it and no HomeData is returned.
		await Task.WhenAll(collectingTask, packingTask, kpiTask, collectingChartTask, packingChartTask, hourlyTask);

		return result;
	}

	/// <summary>
	/// Groups orders by collector and initial status. An order counts only if its collecting start
	/// date falls within the range and it has a collector and a finish time. Per-line and per-item
	/// times divide summed durations by summed counts, so orders with more lines weigh more: 120
	/// and 60 seconds over 3 and 6 lines give 180 / 9 = 20 seconds per line, not the mean of 40 and
	/// 10. Missing durations count as 0 and still lower the averages.
	/// </summary>
	private List<CollectingStatistics> CalculateCollectingStatistics(
	List<Data.OrderInfo> allOrders,
	Dictionary<long, string> users,
	DateTime startDate,
	DateTime endDate)
	{
		// Group in memory - no DB round-trips
		var groupedData = allOrders
		.Where(o => o.CollectingStartedAt.HasValue &&
		o.CollectingStartedAt.Value.Date >= startDate &&
		o.CollectingStartedAt.Value.Date <= endDate &&
		o.CollectingUserId.HasValue &&
		o.CollectingFinishedAt.HasValue)
		.ToList()
		.GroupBy(o => new
		{
			CollectorId = o.CollectingUserId!.Value,
			InitialStatus = o.InitialCollectingStatus ?? "Nieznany"
		})
		.Select(g => new CollectingStatistics
		{
			CollectorName = users.TryGetValue(g.Key.CollectorId, out var name) ? name : $"User {g.Key.CollectorId}",
			InitialStatus = g.Key.InitialStatus,
			OrderCount = g.Count(),
			TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
			TotalItems = g.Sum(o => o.ItemsCount ?? 0),
			TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
			AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
			AvgCollectingTimePerOrder = g.Average(o => o.CollectingDurationPerOrderSeconds ?? 0),
			AvgCollectingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
		? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
		: 0,
			AvgCollectingTimePerItem = g.Sum(o => o.ItemsCount ?? 0) > 0
		? g.Sum(o => o.CollectingDurationPerOrderSeconds ?? 0) / g.Sum(o => o.ItemsCount ?? 0)
		: 0
		})
		.OrderBy(s => s.CollectorName)
		.ThenBy(s => s.InitialStatus)
		.ToList();

		return groupedData;
	}

	/// <summary>
	/// Follows the collecting statistics for the packing stage, using packing timestamps and the
	/// packer. It still groups by the collecting-stage initial status and has no per-item time. An
	/// id missing from users is shown as "User {id}".
	/// </summary>
	private List<PackingStatistics> CalculatePackingStatistics(List<Data.OrderInfo> allOrders, Dictionary<long, string> users, DateTime startDate, DateTime endDate)
	{
		var groupedData = allOrders
		.Where(o => o.PackingStartedAt.HasValue &&
		o.PackingStartedAt.Value.Date >= startDate &&
		o.PackingStartedAt.Value.Date <= endDate &&
		o.PackingUserId.HasValue &&
		o.PackingFinishedAt.HasValue)
		.ToList()
		.GroupBy(o => new
		{
			PackerId = o.PackingUserId!.Value,
			InitialStatus = o.InitialCollectingStatus ?? "Nieznany"
		})
		.Select(g => new PackingStatistics
		{
			PackerName = users.TryGetValue(g.Key.PackerId, out var name) ? name : $"User {g.Key.PackerId}",
			InitialStatus = g.Key.InitialStatus,
			OrderCount = g.Count(),
			TotalOrderLines = g.Sum(o => o.OrderLinesCount ?? 0),
			TotalItems = g.Sum(o => o.ItemsCount ?? 0),
			TotalWeight = g.Sum(o => o.TotalWeight ?? 0),
			AvgWeightPerOrder = g.Any() ? g.Sum(o => o.TotalWeight ?? 0) / g.Count() : 0,
			AvgPackingTimePerOrder = g.Average(o => o.PackingDurationSeconds ?? 0),
			AvgPackingTimePerLine = g.Sum(o => o.OrderLinesCount ?? 0) > 0
			? g.Sum(o => o.PackingDurationSeconds ?? 0) / g.Sum(o => o.OrderLinesCount ?? 0)
			: 0
		})
		.OrderBy(s => s.PackerName)
		.ThenBy(s => s.InitialStatus)
		.ToList();

		return groupedData;
	}


	/// <summary>
	/// Collected and packed counts use separate filters, so one order can be counted in both. Item,
	/// line and weight totals come from collected orders only. Averages fall back to 0 for an empty
	/// set, since Average throws on an empty sequence.
	/// </summary>
	private KpiSummary CalculateKpiSummary(List<Data.OrderInfo> allOrders, DateTime startDate, DateTime endDate)
	{
		var collectedOrders = allOrders
		.Where(o => o.CollectingStartedAt.HasValue &&
		o.CollectingStartedAt.Value.Date >= startDate &&
		o.CollectingStartedAt.Value.Date <= endDate &&
		o.CollectingFinishedAt.HasValue)
		.ToList();

		var packedOrders = allOrders
		.Where(o => o.PackingStartedAt.HasValue &&
		o.PackingStartedAt.Value.Date >= startDate &&
		o.PackingStartedAt.Value.Date <= endDate &&
		o.PackingFinishedAt.HasValue)
		.ToList();

		return new KpiSummary
		{
			TotalCollectedOrders = collectedOrders.Count,
			TotalPackedOrders = packedOrders.Count,
			AvgCollectingTime = collectedOrders.Any()
		? collectedOrders.Average(o => o.CollectingDurationPerOrderSeconds ?? 0)
		: 0,
			AvgPackingTime = packedOrders.Any()
		? packedOrders.Average(o => o.PackingDurationSeconds ?? 0)
		: 0,
			TotalItems = collectedOrders.Sum(o => o.ItemsCount ?? 0),
			TotalOrderLines = collectedOrders.Sum(o => o.OrderLinesCount ?? 0),
			TotalWeight = collectedOrders.Sum(o => o.TotalWeight ?? 0),
			AvgWeightPerCollectedOrder = collectedOrders.Any()
		? collectedOrders.Sum(o => o.TotalWeight ?? 0) / collectedOrders.Count
		: 0
		};
	}

	/// <summary>
	/// Counts orders per day of collecting finish. Only days with at least one finished order
	/// appear, so idle days get no zero entry. Labels and Data are parallel arrays in ascending
	/// date order: two orders on one day and one on the next give two labels with data [2, 1].
	/// </summary>
	private ChartData CalculateCollectingChartData(
	List<Data.OrderInfo> allOrders,
	DateTime startDate,
	DateTime endDate)
	{
		var groupedData = allOrders
		.Where(o => o.CollectingFinishedAt.HasValue &&
		o.CollectingFinishedAt.Value.Date >= startDate &&
		o.CollectingFinishedAt.Value.Date <= endDate)
		.ToList()
		.GroupBy(o => o.CollectingFinishedAt!.Value.Date)
		.Select(g => new { Date = g.Key, Count = g.Count() })
		.OrderBy(x => x.Date)
		.ToList();

		return new ChartData
		{
			Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
			Data = groupedData.Select(o => o.Count).ToArray()
		};
	}

	/// <summary>
	/// Same daily count as the collecting chart, keyed by the date packing finished.
	/// </summary>
	private ChartData CalculatePackingChartData(
	List<Data.OrderInfo> allOrders,
	DateTime startDate,
	DateTime endDate)
	{
		var groupedData = allOrders
		.Where(o => o.PackingFinishedAt.HasValue &&
		o.PackingFinishedAt.Value.Date >= startDate &&
		o.PackingFinishedAt.Value.Date <= endDate)
		.ToList()
		.GroupBy(o => o.PackingFinishedAt!.Value.Date)
		.Select(g => new { Date = g.Key, Count = g.Count() })
		.OrderBy(x => x.Date)
		.ToList();

		return new ChartData
		{
			Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
			Data = groupedData.Select(o => o.Count).ToArray()
		};
	}
}
