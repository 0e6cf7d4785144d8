/*
 * Builds per-user, per-day KPI rows for order collecting and packing. Orders are grouped by user
 * and by the calendar date of finishing, worked hours are summed from start and finish timestamps,
 * and orders per hour is compared with a norm. A bonus is then computed from per-order, per-item
 * and per-kg rates. GetDailyKpiWithHistoryAsync splits a date range into runs of days that share
 * one rate-history record and calls GetDailyKpiAsync once per run with that run's rates.
 * simulatedOrdersMode decides which orders are counted and which feed the time total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelvoTor.Services.Models;
using PelvoTor.Data;

namespace PelvoTor.Services
{
    public partial class OrderStatisticsService
    {
        /// <summary>
        /// simulatedOrdersMode has three behaviours: 1 counts only non-simulated orders and times
        /// only them; 3 counts all orders and times all of them; any other value, including the
        /// default 2, counts all orders but times only non-simulated ones.
        /// </summary>
        private List<UserDailyKpi> CalculateCollectorDailyKpi(List<OrderInfo> allOrders,
            Dictionary<long, string> users,
            decimal norma,
            decimal ratePerOrder,
            decimal ratePerItem,
            decimal ratePerKg,
            HashSet<long> bonusProgramUserIds,
            int simulatedOrdersMode = 2)
        {
            // Only orders with both a collecting user and a finish time are kept, so the Value
            // accesses in the key cannot fail. An order is grouped on the date it finished, not
            // the date it started.
            return allOrders
                .Where(o => o.CollectingUserId != null && o.CollectingFinishedAt != null)
                .ToList()
                .GroupBy(o => new { UserId = o.CollectingUserId.Value, Date = o.CollectingFinishedAt.Value.Date })
                .Select(g =>
                {
                    long userId = g.Key.UserId;
                    // A user id missing from the dictionary still yields a row, labelled with its
                    // id, so orders are never dropped for lack of a name.
                    string userName = users.TryGetValue(userId, out string? name) ? name : $"User {userId}";

                    var allItems = g.ToList();
                    var simulatedTimeOrders = allItems.Where(o => o.CollectingTimeSimulated).ToList();
                    var realTimeOrders = allItems.Where(o => !o.CollectingTimeSimulated).ToList();

                    // The counted set and the timed set are chosen independently. In the default
                    // mode, simulated orders raise OrderCount but add no hours, which raises ZamH.
                    var orders = simulatedOrdersMode == 1
                        ? realTimeOrders
                        : allItems;

                    double actualTimeSeconds = 0;
                    var ordersForTimeCalc = simulatedOrdersMode == 3
                        ? allItems
                        : realTimeOrders;

                    // Orders outside a cart session are timed one by one. An order without a start
                    // time, or with a finish not after its start, adds nothing.
                    foreach (var order in ordersForTimeCalc.Where(o => string.IsNullOrEmpty(o.CartSessionId)))
                    {
                        if (order.CollectingStartedAt.HasValue && order.CollectingFinishedAt != null)
                        {
                            double sessionDuration = (order.CollectingFinishedAt.Value - order.CollectingStartedAt.Value).TotalSeconds;
                            if (sessionDuration > 0)
                            {
                                actualTimeSeconds += sessionDuration;
                            }
                        }
                    }

                    // Orders sharing a cart session are timed once as a span from the earliest
                    // start to the latest finish. Overlapping orders are therefore not double
                    // counted. For example, starts at 10:00 and 10:05 with finishes at 10:40 and
                    // 10:50 give 50 minutes, not 85.
                    var cartSessions = ordersForTimeCalc.Where(o => !string.IsNullOrEmpty(o.CartSessionId)).GroupBy(o => o.CartSessionId);
                    foreach (var session in cartSessions)
                    {
                        var starts = session.Where(o => o.CollectingStartedAt != null).Select(o => o.CollectingStartedAt.Value).ToList();
                        var ends = session.Where(o => o.CollectingFinishedAt != null).Select(o => o.CollectingFinishedAt.Value).ToList();
                        if (starts.Any() && ends.Any())
                        {
                            // A session whose orders have no start time is skipped. A span that is
                            // zero or negative is ignored rather than subtracted.
                            double sessionDuration = (ends.Max() - starts.Min()).TotalSeconds;
                            if (sessionDuration > 0)
                            {
                                actualTimeSeconds += sessionDuration;
                            }
                        }
                    }

                    double actualHours = actualTimeSeconds / 3600.0;
                    // Orders per hour is computed over the counted orders. For example, 12 orders
                    // over 5400 seconds is 1.5 hours, which gives 8.0. With no positive time the
                    // rate is 0 instead of dividing by zero.
                    double zamH = actualHours > 0 ? orders.Count / actualHours : 0;
                    // A norm of zero or less can never be met, so no one is bonus eligible on
                    // those days. The comparison is inclusive: a rate of exactly 8.0 meets a norm
                    // of 8.
                    bool normMet = norma > 0 && zamH >= (double)(decimal)norma;
                    bool bonusEligible = bonusProgramUserIds.Contains(userId) && normMet && norma > 0;
                    decimal bonusPln = 0;
                    string bonusBlockedReason = "";
                    if (bonusEligible)
                    {
                        // The bonus adds three terms over the counted orders, with missing item
                        // counts and weights taken as zero. For example, 20 orders, 150 items and
                        // 300 kg at rates 0.5, 0.1 and 0.02 give 10 + 15 + 6 = 31.
                        bonusPln = (orders.Count * ratePerOrder)
                            + ((decimal)orders.Sum(o => o.ItemsCount ?? 0) * ratePerItem)
                            + ((decimal)orders.Sum(o => o.TotalWeight ?? 0m) * ratePerKg);
                    }
                    else if (!bonusProgramUserIds.Contains(userId)) bonusBlockedReason = "Nie w programie premii";
                    else if (norma <= 0) bonusBlockedReason = "Norma nie ustawiona";
                    else bonusBlockedReason = "Poniżej normy";

                    // TimedOrderCount reports the size of the set used for hours. It can differ
                    // from OrderCount, which is what ZamH and the bonus are based on.
                    return new UserDailyKpi
                    {
                        UserId = userId,
                        UserName = userName,
                        Date = g.Key.Date,
                        OrderCount = orders.Count,
                        TimedOrderCount = ordersForTimeCalc.Count,
                        SimulatedOrderCount = simulatedTimeOrders.Count,
                        ItemsCount = orders.Sum(o => o.ItemsCount ?? 0),
                        TotalWeight = orders.Sum(o => o.TotalWeight ?? 0m),
                        ActualTimeHours = actualHours,
                        ZamH = zamH,
                        NormMet = normMet,
                        BonusEligible = bonusEligible,
                        BonusPln = bonusPln,
                        BonusBlockedReason = bonusBlockedReason
                    };
                })
                .OrderBy(k => k.UserName)
                .ThenBy(k => k.Date)
                .ToList();
        }

        /// <summary>
        /// Mirrors the collecting calculation but uses the packing user, timestamps and simulated
        /// flag. Cart sessions play no part here, so every timed order adds its own duration even
        /// when packing periods overlap.
        /// </summary>
        private List<UserDailyKpi> CalculatePackerDailyKpi(List<OrderInfo> allOrders,
            Dictionary<long, string> users,
            decimal norma,
            decimal ratePerOrder,
            decimal ratePerItem,
            decimal ratePerKg,
            HashSet<long> bonusProgramUserIds,
            int simulatedOrdersMode = 2)
        {
            // Packing rows are keyed by the packing user and the packing finish date, so one order
            // can add to a collector row and a packer row on different days.
            return allOrders
                .Where(o => o.PackingUserId != null && o.PackingFinishedAt != null)
                .ToList()
                .GroupBy(o => new { UserId = o.PackingUserId.Value, Date = o.PackingFinishedAt.Value.Date })
                .Select(g =>
                {
                    long userId = g.Key.UserId;
                    string userName = users.TryGetValue(userId, out string? name) ? name : $"User {userId}";

                    var allItems = g.ToList();
                    var simulatedTimeOrders = allItems.Where(o => o.PackingTimeSimulated).ToList();
                    var realTimeOrders = allItems.Where(o => !o.PackingTimeSimulated).ToList();

                    var orders = simulatedOrdersMode == 1
                        ? realTimeOrders
                        : allItems;

                    var ordersForTimeCalc = simulatedOrdersMode == 3
                        ? allItems
                        : realTimeOrders;

                    double actualTimeSeconds = 0;
                    // Each order's duration counts only when both timestamps exist and the finish
                    // is after the start. Overlapping orders are summed in full.
                    foreach (var order in ordersForTimeCalc)
                    {
                        if (order.PackingStartedAt.HasValue && order.PackingFinishedAt.HasValue)
                        {
                            double orderDuration = (order.PackingFinishedAt.Value - order.PackingStartedAt.Value).TotalSeconds;
                            if (orderDuration > 0)
                            {
                                actualTimeSeconds += orderDuration;
                            }
                        }
                    }

                    double actualHoursP = actualTimeSeconds / 3600.0;
                    double zamH = actualHoursP > 0 ? orders.Count / actualHoursP : 0;
                    bool normMet = norma > 0 && zamH >= (double)(decimal)norma;
                    bool bonusEligible = bonusProgramUserIds.Contains(userId) && normMet && norma > 0;
                    decimal bonusPln = 0;
                    string bonusBlockedReasonP = "";
                    if (bonusEligible)
                    {
                        bonusPln = (orders.Count * ratePerOrder)
                            + ((decimal)orders.Sum(o => o.ItemsCount ?? 0) * ratePerItem)
                            + ((decimal)orders.Sum(o => o.TotalWeight ?? 0m) * ratePerKg);
                    }
                    else if (!bonusProgramUserIds.Contains(userId)) bonusBlockedReasonP = "Nie w programie premii";
                    else if (norma <= 0) bonusBlockedReasonP = "Norma nie ustawiona";
                    else bonusBlockedReasonP = "Poniżej normy";

                    return new UserDailyKpi
                    {
                        UserId = userId,
                        UserName = userName,
                        Date = g.Key.Date,
                        OrderCount = orders.Count,
                        TimedOrderCount = ordersForTimeCalc.Count,
                        SimulatedOrderCount = simulatedTimeOrders.Count,
                        ItemsCount = orders.Sum(o => o.ItemsCount ?? 0),
                        TotalWeight = orders.Sum(o => o.TotalWeight ?? 0m),
                        ActualTimeHours = actualHoursP,
                        ZamH = zamH,
                        NormMet = normMet,
                        BonusEligible = bonusEligible,
                        BonusPln = bonusPln,
                        BonusBlockedReason = bonusBlockedReasonP
                    };
                })
                .OrderBy(k => k.UserName)
                .ThenBy(k => k.Date)
                .ToList();
        }

        /// <summary>
        /// Results for the whole range are concatenated in segment order. Any ordering within a
        /// segment, such as by user name and date, comes from GetDailyKpiAsync and is not
        /// re-applied across segments.
        /// </summary>
        public async Task<DailyKpiData> GetDailyKpiWithHistoryAsync(DateTime startDate, DateTime endDate,
            IList<BonusRateHistory> rateHistory,
            AppSettings settings,
            HashSet<long> bonusProgramUserIds)
        {
            var result = new DailyKpiData { StartDate = startDate, EndDate = endDate };

            // The range includes both end dates and ignores time of day. An end date one day
            // before the start gives zero days and an empty result. An earlier end makes the count
            // negative, and Enumerable.Range throws.
            var allDates = Enumerable.Range(0, (endDate.Date - startDate.Date).Days + 1)
                .Select(i => startDate.Date.AddDays(i))
                .ToList();

            // Each segment is a run of consecutive dates that resolve to the same rate record, or
            // to no record. Each run is fetched once instead of once per day.
            var segments = new List<(BonusRateHistory? record, DateTime from, DateTime to)>();
            BonusRateHistory? currentRecord = null;
            DateTime? segStart = null;

            foreach (var date in allDates)
            {
                var record = BonusRateHistoryService.GetRatesForDate(rateHistory, date);

                // Records are compared by Id, so consecutive days with no record (null Ids) merge
                // into one segment that uses the settings defaults. A new record starts a new
                // segment on that date.
                if (segments.Count == 0 || currentRecord?.Id != record?.Id)
                {
                    if (segStart.HasValue && segments.Count > 0)
                    {
                        // The previous segment is closed on the day before the change. The else
                        // branch below has already extended it through that day.
                        segments[segments.Count - 1] = (currentRecord, segments[segments.Count - 1].from, date.AddDays(-1));
                    }
                    segments.Add((record, date, date));
                    currentRecord = record;
                    segStart = date;
                }
                else
                {
                    // The current segment is extended one day at a time, so its end always equals
                    // the last date seen.
                    segments[segments.Count - 1] = (currentRecord, segments[segments.Count - 1].from, date);
                }
            }

            foreach (var (rec, from, to) in segments)
            {
                // Each rate falls back to the matching AppSettings value when no record covers the
                // segment.
                decimal normaPickZ = rec?.NormaPickingZamH ?? settings.NormaPickingZamH;
                decimal normaPackZ = rec?.NormaPackingZamH ?? settings.NormaPackingZamH;
                decimal pickOrder = rec?.PickingBonusPerOrder ?? settings.PickingBonusPerOrder;
                decimal pickItem = rec?.PickingBonusPerItem ?? settings.PickingBonusPerItem;
                decimal pickKg = rec?.PickingBonusPerKg ?? settings.PickingBonusPerKg;
                decimal packOrder = rec?.PackingBonusPerOrder ?? settings.PackingBonusPerOrder;
                decimal packItem = rec?.PackingBonusPerItem ?? settings.PackingBonusPerItem;
                decimal packKg = rec?.PackingBonusPerKg ?? settings.PackingBonusPerKg;

                // Collecting and packing norms and rates are passed separately, so a segment can
                // change one role's rates without the other's.
                var segKpi = await GetDailyKpiAsync(from, to,
                    normaPickZ, normaPackZ,
                    pickOrder, pickItem, pickKg,
                    packOrder, packItem, packKg,
                    bonusProgramUserIds, settings.SimulatedOrdersMode);

                // Segments do not overlap, so appending their lists produces no duplicate
                // user-date rows.
                result.CollectorKpis.AddRange(segKpi.CollectorKpis);
                result.PackerKpis.AddRange(segKpi.PackerKpis);
            }

            return result;
        }
    }
}
