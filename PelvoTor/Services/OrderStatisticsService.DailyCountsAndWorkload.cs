/*
 * Counts orders per day by packing-finish date for a chart, and turns packing events into
 * OrderInfo rows for packer workload, optionally with shipment names. Both methods filter on
 * DayRange.Of bounds as From inclusive and To exclusive. GetDailyOrderCounts creates and disposes
 * its own context, while the workload loader uses the caller's context.
 */
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

public partial class OrderStatisticsService
{
    public async Task<ChartData> GetDailyOrderCounts(DateTime startDate, DateTime endDate)
    {
        var range = DayRange.Of(startDate, endDate);
        using var db = _dbContextFactory.CreateDbContext();

        // Grouping is by calendar date, so days with no finished orders get no label at all rather
        // than a zero count.
        var rows = await db.OrderInfo
            .Where(o => o.PackingFinishedAt != null && o.PackingFinishedAt >= range.From && o.PackingFinishedAt < range.To)
            .GroupBy(o => o.PackingFinishedAt!.Value.Date)
            .Select(g => new { Date = g.Key, Count = g.Count() })
            .OrderBy(x => x.Date)
            .ToListAsync();

        return new ChartData
        {
            Labels = rows.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
            Data = rows.Select(o => o.Count).ToArray(),
        };
    }

    public async Task<List<OrderInfo>> LoadPackerWorkloadOrdersAsync(ApplicationDbContext db, DateTime startDate, DateTime endDate, bool includeShipment = false)
    {
        var range = DayRange.Of(startDate, endDate);

        var events = await db.PackingEvents.AsNoTracking()
            .Where(e => e.StartedAt >= range.From && e.StartedAt < range.To)
            .OrderBy(e => e.Id)
            .ToListAsync();

        // Returning early skips the shipment query when there are no events.
        if (events.Count == 0) return [];

        var shipmentByOrder = new Dictionary<long, string?>();
        if (includeShipment)
        {
            var orderIdSet = events.Select(e => e.OrderId).ToHashSet();
            // All orders with a shipment name are loaded, then filtered in memory to the event
            // order ids; for duplicate order ids the first name is kept.
            var shipmentPairs = await db.OrderInfo.AsNoTracking()
                .Where(o => o.ShipmentName != null)
                .Select(o => new { o.OrderId, o.ShipmentName })
                .ToListAsync();
            shipmentByOrder = shipmentPairs
                .Where(x => orderIdSet.Contains(x.OrderId))
                .GroupBy(x => x.OrderId)
                .ToDictionary(g => g.Key, g => g.First().ShipmentName);
        }

        // Each packing event becomes its own row, so an order packed twice yields two rows. Id
        // holds the event id, and orders without a shipment name get null.
        return events.Select(e => new OrderInfo
        {
            Id = e.Id,
            OrderId = e.OrderId,
            PackingUserId = e.PackerUserId,
            PackingStartedAt = e.StartedAt,
            PackingFinishedAt = e.FinishedAt,
            ItemsCount = e.ItemsCount,
            OrderLinesCount = e.OrderLinesCount,
            TotalWeight = e.TotalWeight,
            PackingTimeSimulated = e.Simulated,
            ShipmentName = shipmentByOrder.GetValueOrDefault(e.OrderId),
        }).ToList();
    }
}
