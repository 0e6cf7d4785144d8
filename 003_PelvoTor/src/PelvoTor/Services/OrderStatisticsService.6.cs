using Microsoft.EntityFrameworkCore;
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services.Models;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        // ==================== PACKING TIME ====================

        public async Task<ChartData> GetPackingTimeChartDataAsync(DateTime startDate, DateTime endDate)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            var groupedData = await context.OrderInfo
                .Where(o => o.CollectingFinishedAt != null
                         && o.CollectingFinishedAt >= r.From
                         && o.CollectingFinishedAt < r.To)
                .GroupBy(o => o.CollectingFinishedAt!.Value.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .OrderBy(x => x.Date)
                .ToListAsync();

            return new ChartData
            {
                Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
                Data = groupedData.Select(o => o.Count).ToArray()
            };
        }

        public async Task<HourlyActivityData> GetHourlyActivityDataAsync(DateTime startDate, DateTime endDate)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            // Data kompletace po hodinách
            var collectingData = await context.OrderInfo
                .Where(o => o.CollectingFinishedAt != null
                         && o.CollectingFinishedAt >= r.From
                         && o.CollectingFinishedAt < r.To)
                .GroupBy(o => o.CollectingFinishedAt!.Value.Hour)
                .Select(g => new { Hour = g.Key, Count = g.Count() })
                .OrderBy(x => x.Hour)
                .ToListAsync();

            // Data balení po hodinách
            var packingData = await context.OrderInfo
                .Where(o => o.PackingFinishedAt != null
                         && o.PackingFinishedAt >= r.From
                         && o.PackingFinishedAt < r.To)
                .GroupBy(o => o.PackingFinishedAt!.Value.Hour)
                .Select(g => new { Hour = g.Key, Count = g.Count() })
                .OrderBy(x => x.Hour)
                .ToListAsync();

            // Vytvoření kompletních 24h dat
            var hours = Enumerable.Range(0, 24).Select(h => $"{h:D2}:00").ToArray();
            var collecting = new int[24];
            var packing = new int[24];

            foreach (var item in collectingData)
            {
                collecting[item.Hour] = item.Count;
            }

            foreach (var item in packingData)
            {
                packing[item.Hour] = item.Count;
            }

            return new HourlyActivityData
            {
                Hours = hours,
                CollectingData = collecting,
                PackingData = packing
            };
        }

        public async Task<ChartData> GetPackingSpeedChartDataAsync(DateTime startDate, DateTime endDate)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            var groupedData = await context.OrderInfo
                .Where(o => o.PackingFinishedAt != null
                         && o.PackingFinishedAt >= r.From
                         && o.PackingFinishedAt < r.To)
                .GroupBy(o => o.PackingFinishedAt!.Value.Date)
                .Select(g => new { Date = g.Key, Count = g.Count() })
                .OrderBy(x => x.Date)
                .ToListAsync();

            return new ChartData
            {
                Labels = groupedData.Select(o => o.Date.ToString("yyyy-MM-dd")).ToArray(),
                Data = groupedData.Select(o => o.Count).ToArray()
            };
        }

        public async Task<OrdersTableResult> GetPackingStatisticsTableAsync(
    DateTime startDate,
    DateTime endDate,
    int limit,
    int offset)
        {
            using var context = _dbContextFactory.CreateDbContext();

            var r = DayRange.Of(startDate, endDate);

            var mappings = OrderStatisticsProjectionMapper.LoadOrderMappingsByEventRange(
                context,
                ERP_ID,
                r.From,
                r.To);

            var events = OrderStatisticsProjectionMapper.LoadPackingEvents(context, r.From, r.To);
            if (events.Count == 0)
            {
                return new OrdersTableResult { Orders = new List<OrderInfo>(), TotalOrders = 0 };
            }

            var filtered = events.Where(e => mappings.ContainsKey(e.OrderId)).ToList();
            int totalCount = filtered.Count;

            if (totalCount == 0)
            {
                return new OrdersTableResult { Orders = new List<OrderInfo>(), TotalOrders = 0 };
            }

            var orderById = context.Order
                .Where(o => o.ErpId == ERP_ID)
                .ToDictionary(o => o.ErpOrderId);

            var orderIds = filtered.Select(e => e.OrderId).ToList();
            var allProducts = context.OrderProduct
                .Where(p => orderIds.Contains(p.OrderId))
                .Select(p => new { p.OrderId, p.ProductName })
                .ToList();

            var productsByOrderIdStrings = allProducts
                .GroupBy(p => p.OrderId)
                .ToDictionary(g => g.Key.ToString(), g => g.Select(p => p.ProductName).ToList());

            var pagedEvents = filtered
                .OrderBy(e => e.FinishedAt)
                .Skip(offset)
                .Take(limit);

            var shipmentByOrder = BuildShipmentByOrderMap(mappings);

            var orders = pagedEvents.Select(e => new OrderInfo
            {
                OrderId = e.OrderId,
                PackingUserId = e.PackerUserId,
                PackingStartedAt = e.StartedAt,
                PackingFinishedAt = e.FinishedAt,
                ItemsCount = e.ItemsCount,
                OrderLinesCount = e.OrderLinesCount,
                TotalWeight = e.TotalWeight,
                PackingTimeSimulated = e.Simulated,
                ShipmentName = shipmentByOrder.TryGetValue(e.OrderId, out var sn) ? sn : null
            }).ToList();

            var erpIdsToLoad = new List<string>();
            foreach (var o in orders)
            {
                int erpOrderId = mappings[o.OrderId].ErpOrderId;
                if (orderById.TryGetValue(erpOrderId, out var eo))
                {
                    o.ErpId = ERP_ID;
                    o.ErpOrderId = erpOrderId.ToString();
                    if (!string.IsNullOrWhiteSpace(eo.InternalIdentificationNumber))
                        erpIdsToLoad.Add(eo.InternalIdentificationNumber);
                }
            }

            // Load products
            foreach (var orderInfo in orders)
            {
                var key = orderInfo.OrderId.ToString();
                if (productsByOrderIdStrings.TryGetValue(key, out var products))
                {
                    orderInfo.Products = products;
                }
            }

            // Pokud nejsou v MoneyS Order (najde ERP servis)
            if (erpIdsToLoad.Count > 0)
            {
                await LoadErpDataAsync(orders, erpIdsToLoad);
            }

            return new OrdersTableResult
            {
                Orders = orders,
                TotalOrders = totalCount
            };
        }
    }
}
