using PelvoTor.Configuration;
using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelvoTor.BackgroundServices;

/// <summary>
/// Generates realistic demo data for testing purposes when demo mode is enabled.
/// Bootstraps 3 months of historical data, then continuously generates new orders on a 15-second tick.
/// 
/// KEY FEATURES:
/// - Generates 3 months of historical data on startup
/// - Daily order count varies between 100-600 (random per day)
/// - Orders generated every 15 seconds (after a 5 second delay) with time-of-day-aware probability
/// - Packing starts 1-5 minutes after collecting finishes
/// - Simulates collecting taking 10-100 seconds per order (about 1% of orders take 600-3600 seconds)
/// - Simulates packing taking 10-100 seconds per order (about 1% of orders take 600-3600 seconds)
/// - Historical orders arrive during operating hours (8:00-16:00)
/// - Uses weighted hourly distribution for realistic traffic patterns
/// - Assigns two different users: one for collecting, one for packing (hand-off between)
/// - Simulates pending orders: a share of new orders is left uncollected (no collecting data) during
///   working hours and collected over the following hours. The pending queue has a floor that
///   decays linearly from 120 at the 08:00 shift start to 30 at the 16:00 shift end.
///   After-hours/weekend orders are always orphaned.
/// 
/// CONFIGURATION:
/// - Managed via DemoSettings (Enabled: true/false)
/// - Service only runs when demo mode is enabled
/// </summary>
public class DemoDataHostedService : IHostedService, IDisposable
{
    private readonly ILogger<DemoDataHostedService> _log;
    private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;
    private readonly DemoSettings _demoSettings;
    private Timer? _timer;
    private readonly Random _random = new();
    private bool _initialDataGenerated;
    /// <summary>
    /// The generators raise this to the highest stored OrderId + 1 before they add orders, so demo
    /// IDs never collide with stored ones.
    /// </summary>
    private long _nextOrderId = 1000000;
    /// <summary>
    /// Drives the long durations in GenerateRandomOrder. Every order where the counter % 100 is 0
    /// collects slowly, and every order where it is 50 packs slowly.
    /// </summary>
    private int _orderCounter = 0;
    private int _ordersGeneratedToday = 0;
    private int _todaysDailyLimit = 0;
    private DateTime _currentTrackingDate = DateTime.MinValue;

    // Target monthly order volume for historical generation
    private const int TargetOrdersPerMonth = 10000;
    private const int MinOrdersPerDay = 100;
    private const int MaxOrdersPerDay = 600;

    // Fixed user IDs and names
    private readonly int[] _demoUserIds = [1, 2, 3, 4, 5];
    /// <summary>
    /// Index-aligned with _demoUserIds.
    /// </summary>
    private readonly string[] _demoUserNames = ["Jan Kowalski", "Anna Nowak", "Piotr Wiśniewski", "Maria Dąbrowska", "Tomasz Lewandowski"];
    
    // User productivity weights (user 1 = most productive, user 5 = least productive)
    private readonly double[] _userProductivityWeights = [1.5, 1.2, 0.8, 1.0, 0.5]; // user1 (1.5x), user2 (1.2x), user3 (0.8x), user4 (1.0x), user5 (0.5x)
    
    private readonly string[] _cartNames = ["Wózek A", "Wózek B", "Wózek C", "Koszyk 1", "Koszyk 2"];
    private readonly string[] _collectingStatuses = ["BRAKI DO DONIESIENIA", "ZEBRANE"];
    private static readonly string[] _shipmentNames = ["InPost Kurier", "InPost Paczkomat", "DPD", "Poczta Polska", "GLS", "DHL", "Allegro One Box", "ORLEN Paczka"];
    /// <summary>
    /// Index-aligned with _shipmentNames, and one random index picks from both. The courier groups
    /// seeded in InitializeDemoCourierGroupsAsync refer to these IDs.
    /// </summary>
    private static readonly string[] _shipmentIds = ["100", "101", "102", "103", "104", "105", "106", "107"];

    // Shipping methods the demo fleet ships with (SellasistShipmentId, shipment name).
    public static IReadOnlyList<(string Id, string Name)> DemoShippingMethods { get; } =
        _shipmentIds.Zip(_shipmentNames, (id, name) => (Id: id, Name: name)).ToList();
    private readonly string[] _waitingDemoStatuses = ["Przygotowane listy", "Przekazano do pakowania", "Utworzono list przewozowy"];
    /// <summary>
    /// "W realizacji" appears three times, so it is picked for half of the pending orders.
    /// </summary>
    private readonly string[] _pendingDemoStatuses = ["W realizacji", "W realizacji", "W realizacji", "Braki", "Paczka bez etykiety", "Przekazano do pakowania"];
    
    // Demo products with weights and locations
    private readonly (string Sku, string Ean, string Name, string Location, decimal Weight, decimal Price)[] _demoProducts =
    [
        ("SKU-001", "5901234123457", "Pasta do zebow Mint", "A1-01", 0.15m, 8.99m),
        ("SKU-002", "5901234123464", "Szampon ziolowy 250ml", "A1-02", 0.30m, 24.50m),
        ("SKU-003", "5901234123471", "Mydlo w plynie 500ml", "A1-03", 0.55m, 12.00m),
        ("SKU-004", "5901234123488", "Krem do rak", "A2-01", 0.12m, 19.99m),
        ("SKU-005", "5901234123495", "Dezodorant roll-on", "A2-02", 0.10m, 14.50m),
        ("SKU-006", "5901234123501", "Plyn do kapieli 750ml", "A2-03", 0.85m, 22.00m),
        ("SKU-007", "5901234123518", "Szczoteczka do zebow", "B1-01", 0.05m, 6.50m),
        ("SKU-008", "5901234123525", "Nic dentystyczna", "B1-02", 0.03m, 11.00m),
        ("SKU-009", "5901234123532", "Plyn do plukania jamy ustnej", "B1-03", 0.55m, 17.99m),
        ("SKU-010", "5901234123549", "Reczniki papierowe x4", "C3-01", 1.20m, 16.50m),
        ("SKU-011", "5901234123556", "Gabki kuchenne x10", "C3-02", 0.20m, 9.99m),
        ("SKU-012", "5901234123563", "Plyn do naczyn 1L", "C3-03", 1.05m, 13.50m),
    ];
    
    // Hourly weights for realistic order distribution during working hours (8:00-16:00)
    // Index 0 = hour 8, Index 7 = hour 15
    private readonly double[] _hourlyWeights = [0.8, 1.2, 1.5, 1.3, 0.6, 0.5, 1.4, 0.7];

    public DemoDataHostedService(
        ILogger<DemoDataHostedService> log,
        IDbContextFactory<ApplicationDbContext> contextFactory,
        DemoSettings demoSettings)
    {
        _log = log;
        _contextFactory = contextFactory;
        _demoSettings = demoSettings;
    }

    /// <summary>
    /// The order of these steps matters. EnsurePackerWorkloadDemoAsync turns off the norms flag and
    /// clears TvSlideOverrides after EnsureDemoAppSettingsAsync has set them.
    /// EnsureProductGroupsDemoAsync then adds its slide back. Deadlines run last, so they see the
    /// orders from the history and backfill steps.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Check if demo mode is enabled via configuration
        if (!_demoSettings.Enabled)
        {
            _log.LogInformation("Demo mode is disabled - DemoDataHostedService will not generate any data");
            return;
        }

        _log.LogInformation("Demo mode is ENABLED - starting demo data generation");

        // First, ensure users exist
        await InitializeDemoUsersAsync();

        // Make sure AppSettings exists with demo-friendly flags (kiosk on, backlog on, etc.)
        await EnsureDemoAppSettingsAsync();

        // Seed the demo courier groups, replacing the older combined-group layout if present.
        await InitializeDemoCourierGroupsAsync();

        // Generate 3 months of historical data
        await GenerateHistoricalDataAsync();

        // Backfill shipment data, timestamps and OrderItems missing from older orders
        await BackfillExistingOrdersAsync();

        // Catch up on the gap missed while the API was offline (since the last persisted order)
        await BackfillRecentGapAsync();

        // Packer workload, product groups and courier deadline demo data
        await EnsurePackerWorkloadDemoAsync();
        await EnsureProductGroupsDemoAsync();
        // Sees the orders added by all earlier steps, so new pending orders from the gap also get
        // a deadline.
        await EnsureCourierDeadlinesDemoAsync();

        // Start continuous generation every 15 seconds after a 5 second delay
        _timer = new Timer(GenerateNewOrderAsync, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
    }

    /// <summary>
    /// Backfills the period missed while the API was not running. If demo mode is enabled after an
    /// outage, the main loop would otherwise pick up live "now" and leave the outage unexplained.
    /// 
    /// The fill starts at the last OrderInfo CreatedAt (at most 5 days back) and ends now. Orders
    /// are simulated per 15-second tick with the same time-of-day probability as the live generator.
    /// </summary>
    private async Task BackfillRecentGapAsync()
    {
        if (!_demoSettings.BackfillRecentGap)
            return;

        using var db = _contextFactory.CreateDbContext();
        var now = DateTime.Now;
        var oneHourAgo = now.AddHours(-1);

        // The last persisted order tells us where the outage began.
        var lastOrderAt = await db.OrderInfo
            .OrderByDescending(o => o.CreatedAt)
            .Select(o => (DateTime?)o.CreatedAt)
            .FirstOrDefaultAsync();

        // A gap shorter than an hour is left to the live generator.
        if (lastOrderAt.HasValue && lastOrderAt.Value >= oneHourAgo)
        {
            _log.LogInformation("Demo: backfill skipped — recent activity at {Time:yyyy-MM-dd HH:mm}", lastOrderAt.Value);
            return;
        }

        // In effect the fill starts at the later of the last order and 5 days back. Example: last
        // order 3 days ago → fill starts at it; 10 days ago or none → starts 5 days back.
        var earliestStartDate = now.AddDays(-5);
        var todayStart = now.Date.AddDays(-1); // start of yesterday

        DateTime fillStart;
        if (lastOrderAt.HasValue && lastOrderAt.Value >= todayStart)
        {
            fillStart = lastOrderAt.Value;
        }
        else
        {
            fillStart = earliestStartDate;
            if (lastOrderAt.HasValue && lastOrderAt.Value > fillStart)
                fillStart = lastOrderAt.Value;
        }

        // Keeps the new IDs above every stored order.
        if (await db.OrderInfo.AnyAsync())
        {
            var maxExistingId = await db.OrderInfo.MaxAsync(o => o.OrderId);
            if (maxExistingId + 1 > _nextOrderId)
                _nextOrderId = maxExistingId + 1;
        }

        _log.LogInformation("Demo: backfilling gap from {Start:yyyy-MM-dd HH:mm} to {Now:yyyy-MM-dd HH:mm} ({Hours:F1}h)",
            fillStart, now, (now - fillStart).TotalHours);

        var newOrders = new List<OrderInfo>();
        var pendingQueue = new List<OrderInfo>();

        // Five days is 28 800 ticks. No daily limit applies here, unlike the live tick.
        for (var tickTime = fillStart; tickTime < now; tickTime = tickTime.AddSeconds(15))
        {
            var working = IsWorkingHours(tickTime);

            // Collect one pending order per tick while the queue is above the shift floor.
            if (working && pendingQueue.Count > DemoPendingFloor(tickTime))
            {
                var pending = pendingQueue[0];
                pendingQueue.RemoveAt(0);
                StampPendingAsCollected(pending, tickTime);
            }

            // Same time-of-day probability as the live generator.
            var p = GenerateProbabilityFor(tickTime);
            if (_random.NextDouble() > p)
                continue;

            // Outside working hours every new order is pending; inside them, 60 % are.
            var generatePending = !working || _random.NextDouble() < 0.6;
            var order = GenerateRandomOrder(tickTime, tickTime.Hour, useWeightedUsers: true, pending: generatePending);
            newOrders.Add(order);
            if (generatePending)
                pendingQueue.Add(order);
        }

        if (newOrders.Count == 0)
        {
            _log.LogInformation("Demo: backfill produced no orders for the gap");
            return;
        }

        // Orders are saved first. Items are generated afterwards from each order's ID and counts.
        await db.OrderInfo.AddRangeAsync(newOrders);
        await db.SaveChangesAsync();

        // One OrderItem per SKU, matching the live generator's methodology — quantities evenly
        // split between the order's positions (not per-order random quantity on a single SKU).
        var allItems = new List<OrderItem>();
        foreach (var newOrder in newOrders)
        {
            allItems.AddRange(GenerateOrderItemsForOrder(
                newOrder.OrderId,
                newOrder.OrderLinesCount ?? 1,
                newOrder.ItemsCount ?? 1));
        }
        await db.OrderItems.AddRangeAsync(allItems);
        await db.SaveChangesAsync();

        // Orders left in the queue stay without collecting data. Later ticks pick them up through
        // TryCollectOnePendingAsync.
        var collectedCount = newOrders.Count - pendingQueue.Count;
        _log.LogInformation("Demo: backfill complete — {Total} orders ({Collected} collected, {StillPending} still pending), {Items} items",
            newOrders.Count, collectedCount, pendingQueue.Count, allItems.Count);
    }

    /// <summary>
    /// The same stamping as TryCollectOnePendingAsync, without the PackingEvent and LastStatus
    /// updates. Collecting takes 20–179 s and ends at the tick. In 70 % of cases packing follows,
    /// starting 30–239 s later.
    /// </summary>
    private void StampPendingAsCollected(OrderInfo pending, DateTime tickTime)
    {
        var collectingDuration = _random.Next(20, 180);
        pending.CollectingUserId = SelectWeightedUser();
        pending.CollectingStartedAt = tickTime.AddSeconds(-collectingDuration);
        pending.CollectingFinishedAt = tickTime;
        pending.InitialCollectingStatus = "NOWE";
        pending.FinalCollectingStatus = _collectingStatuses[_random.Next(_collectingStatuses.Length)];

        if (_random.NextDouble() < 0.7)
        {
            var packingStart = tickTime.AddSeconds(_random.Next(30, 240));
            var packingDuration = _random.Next(20, 180);
            pending.PackingUserId = SelectWeightedUser();
            pending.PackingStartedAt = packingStart;
            pending.PackingFinishedAt = packingStart.AddSeconds(packingDuration);
        }
    }

    /// <summary>
    /// Ensures the demo users exist and are included in the bonus program.
    /// </summary>
    private async Task InitializeDemoUsersAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        for (int i = 0; i < _demoUserIds.Length; i++)
        {
            var userId = _demoUserIds[i];
            // An upsert by UserId. An existing user keeps its name and is only put back into the
            // bonus program.
            var existing = await db.UserMappings.FirstOrDefaultAsync(u => u.UserId == (long)userId);
            if (existing == null)
                db.UserMappings.Add(new UserMapping { UserId = userId, UserName = _demoUserNames[i], IncludeInBonusProgram = true });
            else if (!existing.IncludeInBonusProgram)
                existing.IncludeInBonusProgram = true;
        }
        await db.SaveChangesAsync();
        _log.LogInformation("Demo users initialized");
    }

    /// <summary>
    /// Ensures AppSettings has demo-friendly flags enabled (kiosk, backlog, etc.).
    /// </summary>
    private async Task EnsureDemoAppSettingsAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        // Only the first AppSettings row is used. A new row gets "demo" placeholder credentials.
        var settings = await db.AppSettings.FirstOrDefaultAsync();
        if (settings == null)
        {
            settings = new AppSettings
            {
                SellasistApiKey = "demo",
                SellasistPanelName = "demo",
                LicenseKey = "demo"
            };
            db.AppSettings.Add(settings);
        }

        // These values are forced on every start, overwriting changes made in the UI.
        settings.ShowKioskMode = true;
        settings.ShowProductStats = true;
        settings.ShowOrderBacklog = true;
        settings.ShowCourierStats = true;
        settings.ShowNormsAndBonuses = true;
        settings.ProductGroupingMode = 1;
        settings.NormaPickingZamH = 35;
        settings.NormaPackingZamH = 35;
        settings.PickingBonusPerOrder = 0.10m;
        settings.PickingBonusPerItem = 0.10m;
        settings.PickingBonusPerKg = 0.10m;
        settings.PackingBonusPerOrder = 0.10m;
        settings.PackingBonusPerItem = 0.10m;
        settings.PackingBonusPerKg = 0.10m;
        await db.SaveChangesAsync();

        _log.LogInformation("Demo: AppSettings flags forced (Kiosk/ProductStats/Backlog/CourierStats/Norms = true)");
    }

    private async Task EnsureProductGroupsDemoAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        var settings = await db.AppSettings.FirstOrDefaultAsync();
        // Without an AppSettings row there is nothing to change. EnsureDemoAppSettingsAsync runs
        // earlier and creates one.
        if (settings == null) return;

        settings.ProductGroupsEnabled = true;
        settings.ShowProductGroupsOnDashboard = true;
        settings.TvSlideOverrides ??= new();
        if (!settings.TvSlideOverrides.Contains("tv.pendingByGroup"))
            settings.TvSlideOverrides.Add("tv.pendingByGroup");

        // The group and subgroup lists are replaced on every start.
        settings.ProductGroups = new List<string> { "Higiena jamy ustnej", "Pielęgnacja ciała", "Chemia kuchenna" };
        settings.ProductSubgroups = new List<string>
        {
            ProductGroupTree.Entry("Higiena jamy ustnej", "Pasty i szczoteczki"),
            ProductGroupTree.Entry("Higiena jamy ustnej", "Płyny i nici"),
            ProductGroupTree.Entry("Pielęgnacja ciała", "Włosy i mycie"),
            ProductGroupTree.Entry("Pielęgnacja ciała", "Skóra")
        };

        // Assign demo products (ProductId 1000-1011) to a 2-level product group hierarchy.
        (string Category, string? Subcategory)[] cats =
        {
            ("Higiena jamy ustnej", "Pasty i szczoteczki"),
            ("Pielęgnacja ciała", "Włosy i mycie"),
            ("Pielęgnacja ciała", "Włosy i mycie"),
            ("Pielęgnacja ciała", "Skóra"),
            ("Pielęgnacja ciała", "Skóra"),
            ("Pielęgnacja ciała", "Włosy i mycie"),
            ("Higiena jamy ustnej", "Pasty i szczoteczki"),
            ("Higiena jamy ustnej", "Płyny i nici"),
            ("Higiena jamy ustnej", "Płyny i nici"),
            ("Chemia kuchenna", null),
            ("Chemia kuchenna", null),
            ("Chemia kuchenna", null)
        };
        var existing = await db.Products.ToDictionaryAsync(p => p.ProductId);
        for (int i = 0; i < _demoProducts.Length; i++)
        {
            var (sku, ean, name, location, weight, price) = _demoProducts[i];
            // cats is read with the product index, so it needs one entry per _demoProducts row, 12
            // in all.
            var (category, subcategory) = cats[i];
            // Products are keyed by ProductId 1000 + index, the same IDs that
            // GenerateOrderItemsForOrder writes into OrderItems. Existing products keep their data
            // and only get the category fields.
            if (!existing.TryGetValue(1000 + i, out var product))
            {
                // 2 + i % 6 gives 2 to 7 points, repeating after six products.
                product = new Product { ProductId = 1000 + i, Sku = sku, Ean = ean, Name = name, Weight = weight, Points = 2 + i % 6, UpdatedAt = DateTime.Now };
                db.Products.Add(product);
            }
            product.Category = category;
            product.Subcategory = subcategory;
        }
        await db.SaveChangesAsync();
        _log.LogInformation("Demo: grupy produktów włączone + {Count} produktów przypisanych do grup", _demoProducts.Length);
    }

    /// <summary>
    /// Switches the demo database into the packer-workload mode:
    /// - enables the per-order packer flow and sets the waiting-to-pack statuses
    /// - hides collector metrics and cards, clears TV slide overrides
    /// - seeds demo products if none exist
    /// - creates PackingEvent rows for already packed orders if none exist
    /// - sets LastStatus on orders that have none
    /// </summary>
    private async Task EnsurePackerWorkloadDemoAsync()
    {
        if (!_demoSettings.PackerWorkloadDemo)
            return;

        using var db = _contextFactory.CreateDbContext();

        var settings = await db.AppSettings.FirstOrDefaultAsync();
        if (settings == null)
            return;

        settings.PackerWorkloadEnabled = true;
        settings.ShowNormsAndBonuses = false;
        settings.ShowOrderBacklog = true;
        settings.ProductPointsAdditionalFieldId = 10;
        settings.DefaultProductMinutes = 4m;
        settings.WaitingToPackStatuses = _waitingDemoStatuses.ToList();

        var statKeysToHide = new List<string>
        {
            "home.kpi.collectedOrders",
            "home.kpi.avgCollectingTime",
            "home.kpi.avgPackingTime",
            "home.collecting",
            "dash.kpi.collectedToday",
            "dash.kpi.avgCollectingTime",
            "dash.kpi.avgPackingTime",
            "dash.chart.collecting",
            "analytics.collectors",
            "analytics.collectingTrend",
            "analytics.collectorHourly"
        };
        settings.HiddenMetricKeys = statKeysToHide;

        settings.TvSlideOverrides = new List<string>();

        await db.SaveChangesAsync();

        // Seeds products only into an empty table, unlike EnsureProductGroupsDemoAsync, which adds
        // each missing ID.
        if (!await db.Products.AnyAsync())
        {
            for (int i = 0; i < _demoProducts.Length; i++)
            {
                var (sku, ean, name, _, weight, _) = _demoProducts[i];
                db.Products.Add(new Product { ProductId = 1000 + i, Sku = sku, Ean = ean, Name = name, Weight = weight, Points = 2 + i % 6, UpdatedAt = DateTime.Now });
            }
            await db.SaveChangesAsync();
        }

        // Packing events for already packed orders, built in memory from the projected rows.
        if (!await db.PackingEvents.AnyAsync())
        {
            // This runs only while the table is empty, so these events are created once. Later
            // events come from the tick methods.
            var packed = await db.OrderInfo
                .Where(o => o.PackingUserId != null && o.PackingStartedAt != null && o.PackingFinishedAt != null)
                .Select(o => new
                {
                    o.OrderId, o.PackingUserId, o.PackingStartedAt, o.PackingFinishedAt,
                    o.ItemsCount, o.OrderLinesCount, o.TotalWeight
                })
                .ToListAsync();

            var events = packed.Select(o => new PackingEvent
            {
                OrderId = o.OrderId,
                PackerUserId = o.PackingUserId!.Value,
                StartedAt = o.PackingStartedAt!.Value,
                FinishedAt = o.PackingFinishedAt!.Value,
                ItemsCount = o.ItemsCount ?? 0,
                OrderLinesCount = o.OrderLinesCount ?? 0,
                TotalWeight = o.TotalWeight ?? 0,
                PackerCount = 1,
                Simulated = false,
                CreatedAt = o.PackingStartedAt!.Value
            }).ToList();
            await db.PackingEvents.AddRangeAsync(events);
            await db.SaveChangesAsync();
            _log.LogInformation("Demo bez WMS: utworzono {Count} PackingEvent-ów (per pakowacz)", events.Count);
        }

        // LastStatus derived from the order's progress: packed, collected or new.
        var missingStatus = await db.OrderInfo
            .Where(o => o.LastStatus == null && !o.IsCancelled)
            .ToListAsync();

        foreach (var order in missingStatus)
        {
            // Packed becomes "Wysłane", collected gets one of the waiting statuses, and anything
            // else becomes "Nowe". The status time comes from the latest stage reached.
            order.LastStatus = order.PackingFinishedAt != null
                ? "Wysłane"
                : order.CollectingFinishedAt != null
                    ? _waitingDemoStatuses[_random.Next(_waitingDemoStatuses.Length)]
                    : "Nowe";
            order.LastStatusAt = order.PackingFinishedAt ?? order.CollectingFinishedAt ?? order.CreatedAt;
        }
        if (missingStatus.Count > 0)
            await db.SaveChangesAsync();
        _log.LogInformation("Demo bez WMS: ustawiono LastStatus dla {Count} zamówień, flaga PackerWorkload ON", missingStatus.Count);
    }

    private async Task InitializeDemoCourierGroupsAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        if (await db.CourierGroups.AnyAsync())
        {
            // The combined "DPD / GLS / DHL" group marks the older layout. In that case all groups
            // are deleted and reseeded. Any other existing set of groups is left alone.
            if (!await db.CourierGroups.AnyAsync(g => g.Name == "DPD / GLS / DHL"))
            {
                _log.LogInformation("Demo: courier groups already exist, skipping seed");
                return;
            }
            var oldGroups = await db.CourierGroups.ToListAsync();
            db.CourierGroups.RemoveRange(oldGroups);
            await db.SaveChangesAsync();
            _log.LogInformation("Demo: zastępuję starszy układ grup kurierów osobnymi przewoźnikami z logami");
        }

        // Cutoff and pickup are minutes after midnight, e.g. 11 * 60 + 30 = 690 for 11:30. The
        // shipment IDs match _shipmentIds.
        var groups = new (string Name, int Sort, int CutoffMinutes, int PickupMinutes, (string Id, string Title)[] Shipments, string Logo)[]
        {
            ("InPost", 1, 11 * 60 + 30, 14 * 60, [("100", "InPost Kurier"), ("101", "InPost Paczkomat")], DemoLogo("InPost", "#FFCC00", "#1D1D1B")),
            ("DPD", 2, 12 * 60, 15 * 60, [("102", "DPD")], DemoLogo("dpd", "#DC0032", "#FFFFFF")),
            ("DHL", 3, 12 * 60, 15 * 60 + 30, [("105", "DHL")], DemoLogo("DHL", "#FFCC00", "#D40511", true)),
            ("Allegro One", 4, 12 * 60 + 30, 15 * 60 + 30, [("106", "Allegro One Box")], DemoLogo("Allegro One", "#FF5A00", "#FFFFFF")),
            ("ORLEN Paczka", 5, 12 * 60 + 30, 16 * 60, [("107", "ORLEN Paczka")], DemoLogo("ORLEN Paczka", "#E30613", "#FFFFFF")),
            ("Poczta Polska", 6, 13 * 60, 16 * 60 + 30, [("103", "Poczta Polska")], DemoLogo("Poczta Polska", "#D52B1E", "#FFD200"))
        };
        foreach (var g in groups)
        {
            var cg = new CourierGroup { Name = g.Name, IsActive = true, ShowForMinutesAfterPickup = 30, SortOrder = g.Sort, LogoData = Encoding.UTF8.GetBytes(g.Logo), LogoMimeType = "image/svg+xml" };
            // Seven schedule rows, d 0–6. Only d 1–5 are active.
            for (int d = 0; d < 7; d++) cg.Schedules.Add(new CourierGroupSchedule { DayOfWeek = d, IsActive = d is >= 1 and <= 5, CutoffMinutes = g.CutoffMinutes, PickupMinutes = g.PickupMinutes });
            foreach (var (id, title) in g.Shipments) cg.Shipments.Add(new CourierGroupShipment { SellasistShipmentId = id, SellasistShipmentTitle = title });
            db.CourierGroups.Add(cg);
        }
        await db.SaveChangesAsync();
        _log.LogInformation("Demo: seeded {Count} courier groups", groups.Length);
    }

    private static string DemoLogo(string text, string background, string foreground, bool italic = false)
    {
        // Longer labels get a smaller font. Example: "DHL" → 44, "InPost" → 36, "Allegro One" →
        // 27.
        int size = text.Length <= 4 ? 44 : text.Length <= 7 ? 36 : 27;
        var style = italic ? " font-style=\"italic\"" : "";
        // SecurityElement.Escape escapes XML special characters in the label text.
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"240\" height=\"80\" viewBox=\"0 0 240 80\"><rect width=\"240\" height=\"80\" rx=\"12\" fill=\"{background}\"/>" +
               $"<text x=\"120\" y=\"41\" text-anchor=\"middle\" dominant-baseline=\"middle\" font-family=\"Arial, Helvetica, sans-serif\" font-weight=\"700\" font-size=\"{size}\"{style} fill=\"{foreground}\">{SecurityElement.Escape(text)}</text></svg>";
    }

    /// <summary>
    /// Orders placed at 13:00 or later are due the next day. Example: placed 12:59 → due at
    /// midnight the same day; 13:00 → midnight the next day.
    /// </summary>
    private static DateTime DemoShipDeadline(DateTime placedAt)
        => placedAt.Hour >= 13 ? placedAt.Date.AddDays(1) : placedAt.Date;

    /// <summary>
    /// Pending-queue floor for the shift: 120 at 08:00 decaying linearly to 30 at 16:00.
    /// </summary>
    private static int DemoPendingFloor(DateTime now)
    {
        // Example: at 12:00 progress is 0.5 and the floor is 75. Before 08:00 it stays 120; after
        // 16:00 it stays 30.
        var progress = Math.Clamp((now.TimeOfDay - TimeSpan.FromHours(8)).TotalHours / 8, 0, 1);
        return (int)Math.Round(120 - 90 * progress);
    }

    /// <summary>
    /// Assigns ship deadlines to the waiting orders of the last 14 days. Only the first 4 orders
    /// whose deadline has passed stay overdue (yesterday); the rest are moved 30 days ahead.
    /// Orders without a status get a pending one.
    /// </summary>
    private async Task EnsureCourierDeadlinesDemoAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        var today = DateTime.Now.Date;
        var since = today.AddDays(-14);
        // Newest first, so the 4 orders kept overdue are the most recently placed ones whose
        // deadline has passed.
        var waiting = await db.OrderInfo
            .Where(o => !o.IsCancelled && o.PackingFinishedAt == null && o.WorkloadCountedAt == null
                        && o.OrderPlacedAt != null && o.OrderPlacedAt >= since)
            .OrderByDescending(o => o.OrderPlacedAt)
            .ToListAsync();
        if (waiting.Count == 0)
            return;

        var overdueCount = 0;
        foreach (var order in waiting)
        {
            var deadline = DemoShipDeadline(order.OrderPlacedAt!.Value);
            if (deadline < today)
                deadline = overdueCount++ < 4 ? today.AddDays(-1) : today.AddDays(30);
            order.ShipDeadline = deadline;

            if (string.IsNullOrWhiteSpace(order.LastStatus))
            {
                order.LastStatus = _pendingDemoStatuses[_random.Next(_pendingDemoStatuses.Length)];
                order.LastStatusAt = order.IngestedAt ?? order.CreatedAt;
            }
        }
        await db.SaveChangesAsync();
        _log.LogInformation("Demo: termin wysyłki uporządkowany dla {Count} czekających zamówień ({Overdue} zaległych)",
            waiting.Count, Math.Min(overdueCount, 4));
    }

    /// <summary>
    /// Fills shipment data, OrderPlacedAt and IngestedAt on orders created by older versions,
    /// and adds OrderItems for orders that have none.
    /// </summary>
    private async Task BackfillExistingOrdersAsync()
    {
        using var db = _contextFactory.CreateDbContext();
        var orders = await db.OrderInfo
            .Where(o => o.ShipmentId == null || o.OrderPlacedAt == null || o.IngestedAt == null)
            .ToListAsync();
        if (orders.Count == 0)
        {
            _log.LogInformation("Demo: backfill - no stale orders");
            return;
        }

        var existingItems = await db.OrderItems.Select(i => i.OrderId).Distinct().ToListAsync();
        var existingSet = existingItems.ToHashSet();
        var allItems = new List<OrderItem>();

        foreach (var o in orders)
        {
            // One index picks both the name and the ID, so they stay paired. ??= keeps any values
            // already present.
            var shipmentIndex = _random.Next(_shipmentNames.Length);
            o.ShipmentName ??= _shipmentNames[shipmentIndex];
            o.ShipmentId ??= _shipmentIds[shipmentIndex];

            // Missing times are derived backwards from the earliest known stage of the order.
            var baseTime = o.CollectingStartedAt ?? o.PackingStartedAt ?? o.CreatedAt;
            o.OrderPlacedAt ??= baseTime.AddHours(-_random.Next(2, 25));
            o.IngestedAt ??= baseTime.AddMinutes(-_random.Next(5, 61));

            // Orders that already have items only get the field fixes. existingSet also prevents
            // adding items twice for the same order.
            if (existingSet.Contains(o.OrderId)) continue;

            allItems.AddRange(GenerateOrderItemsForOrder(
                o.OrderId,
                o.OrderLinesCount ?? 1,
                o.ItemsCount ?? 1));
            existingSet.Add(o.OrderId);
        }

        if (allItems.Count > 0)
            await db.OrderItems.AddRangeAsync(allItems);
        await db.SaveChangesAsync();

        _log.LogInformation("Demo: backfilled {Orders} orders, {Items} OrderItems", orders.Count, allItems.Count);
    }

    /// <summary>Generates one OrderItem row per SKU. Quantities are evenly split between the
    /// order's positions (total quantity = TotalItems, spread across LinesCount rows).</summary>
    private List<OrderItem> GenerateOrderItemsForOrder(long orderId, int linesCount, int totalItemsCount)
    {
        var items = new List<OrderItem>();
        var usedIndices = new HashSet<int>();
        // Each line uses a distinct product, so lines are capped at the 12 products. Without the
        // cap, the do-while below would never end.
        int safeLines = Math.Min(linesCount, _demoProducts.Length);
        // Example: 3 lines and 10 items give 3 per line with a remainder of 1, so quantities 4, 3,
        // 3. With fewer items than lines, each line still gets 1, so the total exceeds
        // totalItemsCount.
        int qtyPerLine = Math.Max(1, totalItemsCount / safeLines);
        int remainder = Math.Max(0, totalItemsCount - qtyPerLine * safeLines);

        for (var i = 0; i < safeLines; i++)
        {
            int productIdx;
            do { productIdx = _random.Next(_demoProducts.Length); } while (usedIndices.Contains(productIdx));
            usedIndices.Add(productIdx);

            var product = _demoProducts[productIdx];
            var qty = qtyPerLine + (i < remainder ? 1 : 0);
            items.Add(new OrderItem
            {
                OrderId = orderId,
                Sku = product.Sku,
                Ean = product.Ean,
                Name = product.Name,
                Location = product.Location,
                Quantity = qty,
                UnitWeight = product.Weight,
                UnitPrice = product.Price,
                ProductId = 1000 + productIdx
            });
        }
        return items;
    }

    private async Task GenerateHistoricalDataAsync()
    {
        if (_initialDataGenerated)
            return;

        using var db = _contextFactory.CreateDbContext();
        var existingCount = await db.OrderInfo.CountAsync();
        
        // Skip if we have a reasonable amount of demo data already (more than one minimal day's worth).
        if (existingCount > MinOrdersPerDay)
        {
            _log.LogInformation("Demo data already exists ({Count} orders), skipping historical generation", existingCount);
            // Continues IDs after the existing data, so live orders never reuse an ID.
            var maxId = await db.OrderInfo.MaxAsync(o => o.OrderId);
            _nextOrderId = maxId + 1;
            _initialDataGenerated = true;
            return;
        }

        _log.LogInformation("Generating 3 months of historical demo data...");

        var monthsAgo = DateTime.Now.AddMonths(-3);
        var now = DateTime.Now;
        
        var allItems = new List<OrderItem>();
        var orders = new List<OrderInfo>();
        var currentMonth = monthsAgo.Month;
        var currentYear = monthsAgo.Year;
        // Budgets are drawn per month over the weekdays inside the range. A partial first or last
        // month still aims at 10000 orders over fewer days, capped at 600 per day. Example: 8
        // weekdays → 1250 per day before the clamp, so about 600.
        var workingDaysCount = CountWorkingDaysInMonth(monthsAgo, now, currentYear, currentMonth);
        var dailyBudgets = GenerateRandomDailyBudgets(workingDaysCount, TargetOrdersPerMonth);
        var monthDayIndex = 0;
        
        for (var date = monthsAgo.Date; date <= now.Date; date = date.AddDays(1))
        {
            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                continue;
            
            if (date.Month != currentMonth || date.Year != currentYear)
            {
                currentMonth = date.Month;
                currentYear = date.Year;
                workingDaysCount = CountWorkingDaysInMonth(monthsAgo, now, currentYear, currentMonth);
                dailyBudgets = GenerateRandomDailyBudgets(workingDaysCount, TargetOrdersPerMonth);
                monthDayIndex = 0;
            }
            
            // 500 is only a fallback. The index normally stays within the month's weekday count.
            var ordersToday = monthDayIndex < dailyBudgets.Length ? dailyBudgets[monthDayIndex] : 500;
            monthDayIndex++;
            var distributedByHour = DistributeOrdersAcrossHours(ordersToday);

            for (var h = 0; h < distributedByHour.Length; h++)
            {
                var countForHour = distributedByHour[h];
                for (var o = 0; o < countForHour; o++)
                {
                    // preferredHour fixes the start hour at 8 + h, with a random minute.
                    var order = GenerateRandomOrder(date, preferredHour: 8 + h);
                    orders.Add(order);
                }
            }
        }

        await db.OrderInfo.AddRangeAsync(orders);
        await db.SaveChangesAsync();
        
        // Generate and save OrderItems for historical orders using realistic weighted products
        foreach (var order in orders)
        {
            allItems.AddRange(GenerateOrderItemsForOrder(
                order.OrderId,
                order.OrderLinesCount ?? 1,
                order.ItemsCount ?? 1));
        }
        
        await db.OrderItems.AddRangeAsync(allItems);
        await db.SaveChangesAsync();
        _log.LogInformation("Generated {Count} OrderItems for historical orders", allItems.Count);
        
        _nextOrderId = orders.Max(o => o.OrderId) + 1;
        _initialDataGenerated = true;
        _log.LogInformation("Generated {Count} historical demo orders", orders.Count);
    }

    /// <summary>
    /// Counts weekdays in the historical range for a given month (for distributing the monthly order target).
    /// </summary>
    private int CountWorkingDaysInMonth(DateTime rangeStart, DateTime rangeEnd, int year, int month)
    {
        var monthStart = new DateTime(year, month, 1);
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        if (monthStart < rangeStart.Date) monthStart = rangeStart.Date;
        if (monthEnd > rangeEnd.Date) monthEnd = rangeEnd.Date;

        int count = 0;
        for (var d = monthStart; d <= monthEnd; d = d.AddDays(1))
        {
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                count++;
        }
        // At least 1, so the budget array is never empty and never divides by zero.
        return Math.Max(count, 1);
    }

    /// <summary>
    /// Generates random daily order targets that sum roughly to targetOrdersPerMonth,
    /// while ensuring each day falls within the min-max range (100-600 orders per day).
    /// Uses a weighted distribution so weekdays can vary from 100 to 600.
    /// </summary>
    private int[] GenerateRandomDailyBudgets(int workingDays, int monthlyTarget)
    {
        var budgets = new int[workingDays];
        var weights = new double[workingDays];
        double totalWeight = 0;

        for (var i = 0; i < workingDays; i++)
        {
            // sqrt(U) + 0.3 lies in [0.3, 1.3). About one day in ten is then doubled or cut to 40
            // %.
            weights[i] = Math.Pow(_random.NextDouble(), 0.5) + 0.3;
            if (_random.NextDouble() < 0.1)
                weights[i] *= _random.NextDouble() < 0.5 ? 2.0 : 0.4;
            totalWeight += weights[i];
        }

        for (var i = 0; i < workingDays; i++)
        {
            // Example: 22 weekdays with equal weights give 10000 / 22 ≈ 454, then ±50 of jitter.
            // Truncation, clamping and jitter mean the month only roughly sums to the target.
            var target = (int)(monthlyTarget * weights[i] / totalWeight);
            budgets[i] = Math.Clamp(target, MinOrdersPerDay, MaxOrdersPerDay);
            budgets[i] += _random.Next(-50, 51);
            budgets[i] = Math.Clamp(budgets[i], MinOrdersPerDay, MaxOrdersPerDay);
        }

        return budgets;
    }

    private int[] DistributeOrdersAcrossHours(int totalOrders)
    {
        var distribution = new int[_hourlyWeights.Length];
        var weights = new double[_hourlyWeights.Length];
        
        for (var i = 0; i < _hourlyWeights.Length; i++)
        {
            // Each hour's weight is scaled by a random factor of 0.7–1.3.
            weights[i] = _hourlyWeights[i] * (0.7 + _random.NextDouble() * 0.6);
        }
        
        var totalRandomizedWeight = weights.Sum();
        
        var distributed = 0;
        // Stops before the last bucket. Index 7 takes whatever truncation left over, so the
        // buckets always sum to totalOrders.
        for (var i = 0; i < 7; i++)
        {
            distribution[i] = (int)(totalOrders * weights[i] / totalRandomizedWeight);
            distributed += distribution[i];
        }
        
        distribution[7] = totalOrders - distributed;
        return distribution;
    }

    private OrderInfo GenerateRandomOrder(DateTime date, int? preferredHour = null, bool useWeightedUsers = true, bool pending = false)
    {
        _orderCounter++;
        var orderId = _nextOrderId++;
        
        var collectingUserId = useWeightedUsers ? SelectWeightedUser() : _demoUserIds[_random.Next(_demoUserIds.Length)];
        var packingUserId = useWeightedUsers ? SelectWeightedUser() : _demoUserIds[_random.Next(_demoUserIds.Length)];
        var hour = preferredHour ?? SelectWeightedHour();
        var minute = _random.Next(0, 60);
        // Without preferredHour the given time is used as is, so a live order starts exactly at
        // the tick time.
        var collectingStartTime = preferredHour == null ? date : date.Date.AddHours(hour).AddMinutes(minute);
        
        int collectingDuration;
        // Every 100th order, plus about 1 % at random, gets a 600–3600 s collecting time. Next's
        // upper bound is exclusive.
        if (_orderCounter % 100 == 0 || _random.Next(100) == 0)
            collectingDuration = _random.Next(600, 3601);
        else
            collectingDuration = _random.Next(10, 101);
            
        var finishedAt = collectingStartTime.AddSeconds(collectingDuration);
        
        DateTime? packingStartTime = null;
        DateTime? packingFinishedAt = null;
        long? finalPackingUserId = null;

        // 70 % of collected orders are packed too; the rest stay waiting for
        // TryPackOneCollectedAsync.
        if (_random.NextDouble() < 0.7)
        {
            packingStartTime = finishedAt.AddMinutes(_random.Next(1, 6));
            
            int packingDuration;
            // Offset 50 keeps the long packings away from the orders with long collecting times.
            if (_orderCounter % 100 == 50 || _random.Next(100) == 0)
                packingDuration = _random.Next(600, 3601);
            else
                packingDuration = _random.Next(10, 101);
                
            packingFinishedAt = packingStartTime.Value.AddSeconds(packingDuration);
            finalPackingUserId = packingUserId;
        }

        var cartName = (string?)null;
        var cartSessionId = (string?)null;
        var ordersInCart = 1;
        // 30 % of orders belong to a cart session. The session id joins the cart, the collector
        // and the start time.
        if (_random.NextDouble() < 0.3)
        {
            cartName = _cartNames[_random.Next(_cartNames.Length)];
            cartSessionId = $"{cartName}_{collectingUserId}_{collectingStartTime:yyyyMMddHHmmss}";
            ordersInCart = _random.Next(1, 6);
        }

        var itemsCount = _random.Next(1, 21);
        // Lines never exceed the item count or 10. Example: 3 items give 1 to 3 lines.
        var linesCount = _random.Next(1, Math.Min(itemsCount + 1, 11));
        var totalWeight = Math.Round((decimal)(_random.NextDouble() * 1.0 + (itemsCount * 0.3)), 2);

        var shipmentIndex = _random.Next(_shipmentNames.Length);
        var shipmentName = _shipmentNames[shipmentIndex];
        var shipmentId = _shipmentIds[shipmentIndex];

        if (pending)
        {
            // Pending orders have no collecting data yet; they are completed later by the
            // pending collector.
            var placedAt = date.AddHours(-_random.Next(0, 6));
            var ingestedAt = date.AddMinutes(-_random.Next(2, 30));
            // A pending order's CreatedAt is its ingest time. BackfillRecentGapAsync reads the
            // latest CreatedAt on the next start.
            return new OrderInfo
            {
                OrderId = orderId,
                ItemsCount = itemsCount,
                OrderLinesCount = linesCount,
                ShipmentName = shipmentName,
                ShipmentId = shipmentId,
                OrderPlacedAt = placedAt,
                ShipDeadline = DemoShipDeadline(placedAt),
                LastStatus = _pendingDemoStatuses[_random.Next(_pendingDemoStatuses.Length)],
                LastStatusAt = ingestedAt,
                IngestedAt = ingestedAt,
                TotalWeight = totalWeight,
                CreatedAt = ingestedAt
            };
        }

        // OrderPlacedAt is 2–24 h and IngestedAt 5–60 min before the collecting start.
        var createdAt = collectingStartTime.AddHours(-_random.Next(2, 25));
        var ingestedAtNormal = collectingStartTime.AddMinutes(-_random.Next(5, 61));
        return new OrderInfo
        {
            OrderId = orderId,
            CollectingUserId = collectingUserId,
            CollectingStartedAt = collectingStartTime,
            CollectingFinishedAt = finishedAt,
            InitialCollectingStatus = "NOWE",
            FinalCollectingStatus = _collectingStatuses[_random.Next(_collectingStatuses.Length)],
            ItemsCount = itemsCount,
            OrderLinesCount = linesCount,
            CartName = cartName,
            CartSessionId = cartSessionId,
            OrdersInCartSession = ordersInCart,
            PackingUserId = finalPackingUserId,
            PackingStartedAt = packingStartTime,
            PackingFinishedAt = packingFinishedAt,
            ShipmentName = shipmentName,
            ShipmentId = shipmentId,
            OrderPlacedAt = createdAt,
            IngestedAt = ingestedAtNormal,
            TotalWeight = totalWeight,
            CreatedAt = collectingStartTime
        };
    }

    private int SelectWeightedHour()
    {
        // Cumulative sampling over the hour weights. 12 is only a fallback for floating-point
        // rounding at the upper end.
        var total = _hourlyWeights.Sum();
        var random = _random.NextDouble() * total;
        double cumulative = 0;
        
        for (var i = 0; i < _hourlyWeights.Length; i++)
        {
            cumulative += _hourlyWeights[i];
            if (random <= cumulative)
                return 8 + i;
        }
        return 12;
    }

    private int SelectWeightedUser()
    {
        // Weights 1.5, 1.2, 0.8, 1.0 and 0.5 total 5.0, so user 1 is picked 30 % of the time and
        // user 5 10 %.
        var random = _random.NextDouble() * _userProductivityWeights.Sum();
        double cumulative = 0;
        
        for (var i = 0; i < _userProductivityWeights.Length; i++)
        {
            cumulative += _userProductivityWeights[i];
            if (random <= cumulative)
                return _demoUserIds[i];
        }
        return _demoUserIds[0];
    }

    /// <summary>
    /// Time-of-day + day-of-week aware probability of generating an order on a 15s tick.
    ///   - 10:00-14:00 : 1.0
    ///   - 14:00-17:00 : 0.85
    ///   - 17:00-19:00 : 0.7
    ///   - 19:00-22:00 : 0.9
    ///   - 22:00-24:00 : 0.45
    ///   - 08:00-10:00 : 0.6
    ///   - 06:00-08:00 : 0.3
    ///   - 00:00-02:00 : 0.2
    ///   - 02:00-06:00 : 0.08
    /// Weekends multiply by 0.6.
    /// </summary>
    private static double GenerateProbabilityFor(DateTime now)
    {
        var h = now.Hour;
        var isWeekend = now.DayOfWeek == DayOfWeek.Saturday || now.DayOfWeek == DayOfWeek.Sunday;
        // Hours 2–5 fall to the default. Example: 12:00 on a Saturday gives 1.0 × 0.6 = 0.6.
        var weekday = h switch
        {
            >= 10 and <= 13 => 1.00,
            >= 14 and <= 16 => 0.85,
            >= 17 and <= 18 => 0.70,
            >= 19 and <= 21 => 0.90,
            >= 22 and <= 23 => 0.45,
            >= 8 and <= 9 => 0.60,
            >= 6 and <= 7 => 0.30,
            >= 0 and <= 1 => 0.20,
            _ => 0.08
        };
        return isWeekend ? weekday * 0.6 : weekday;
    }

    /// <summary>
    /// True iff 'now' is inside the operational window where pending orders should be collected
    /// (08:00-16:00 on weekdays).
    /// </summary>
    private static bool IsWorkingHours(DateTime now) =>
        now.Hour >= 8 && now.Hour < 16 &&
        now.DayOfWeek != DayOfWeek.Saturday && now.DayOfWeek != DayOfWeek.Sunday;

    /// <summary>
    /// Collects the oldest pending order of the last 7 days when the number of pending orders due
    /// by today is above the shift floor (DemoPendingFloor). Stamps collecting data and, for 70%
    /// of orders, packing data too.
    /// </summary>
    private async Task TryCollectOnePendingAsync(ApplicationDbContext db, DateTime now)
    {
        var sevenDaysAgo = now.Date.AddDays(-7);
        var tomorrow = now.Date.AddDays(1);

        // Only orders due by today count toward the floor. The order picked below is the oldest
        // uncollected one of the last 7 days, whatever its deadline.
        var pendingCount = await db.OrderInfo
            .Where(o => o.CollectingFinishedAt == null
                    && !o.IsCancelled
                    && o.OrderPlacedAt != null && o.OrderPlacedAt >= sevenDaysAgo
                    && o.ShipDeadline != null && o.ShipDeadline < tomorrow)
            .CountAsync();

        if (pendingCount <= DemoPendingFloor(now))
            return;

        var order = await db.OrderInfo
            .Where(o => o.CollectingFinishedAt == null
                    && !o.IsCancelled
                    && o.OrderPlacedAt != null && o.OrderPlacedAt >= sevenDaysAgo)
            .OrderBy(o => o.OrderPlacedAt)
            .FirstOrDefaultAsync();

        if (order == null) return;

        var collectorUserId = this.SelectWeightedUser();
        var collectingDuration = this._random.Next(20, 180);

        order.CollectingUserId = collectorUserId;
        order.CollectingStartedAt = now.AddSeconds(-collectingDuration);
        order.CollectingFinishedAt = now;
        order.InitialCollectingStatus = "NOWE";
        order.FinalCollectingStatus = this._collectingStatuses[this._random.Next(this._collectingStatuses.Length)];

        if (this._random.NextDouble() < 0.7)
        {
            var packingStart = now.AddSeconds(this._random.Next(30, 240));
            var packingDuration = this._random.Next(20, 180);
            order.PackingUserId = this.SelectWeightedUser();
            order.PackingStartedAt = packingStart;
            order.PackingFinishedAt = packingStart.AddSeconds(packingDuration);
        }

        // PackingEvent rows and LastStatus are kept in step only in packer-workload mode.
        if (this._demoSettings.PackerWorkloadDemo)
        {
            if (order.PackingUserId != null && order.PackingStartedAt != null && order.PackingFinishedAt != null)
            {
                db.PackingEvents.Add(new PackingEvent
                {
                    OrderId = order.OrderId,
                    PackerUserId = order.PackingUserId.Value,
                    StartedAt = order.PackingStartedAt.Value,
                    FinishedAt = order.PackingFinishedAt.Value,
                    ItemsCount = order.ItemsCount ?? 0,
                    OrderLinesCount = order.OrderLinesCount ?? 0,
                    TotalWeight = order.TotalWeight ?? 0,
                    PackerCount = 1,
                    Simulated = false,
                    CreatedAt = order.PackingStartedAt.Value
                });
                order.LastStatus = "Wysłane";
            }
            else
            {
                order.LastStatus = this._waitingDemoStatuses[this._random.Next(this._waitingDemoStatuses.Length)];
            }
            order.LastStatusAt = now;
        }

        await db.SaveChangesAsync();
        _log.LogInformation("Demo: Collected pending order {OrderId} (was waiting since {Placed:HH:mm})", order.OrderId, order.OrderPlacedAt);
    }

    /// <summary>
    /// Picks up the oldest collected but unpacked OrderInfo of the last 7 days, once more than
    /// 15 are waiting, and stamps packing start/finish + PackingUserId.
    /// Pack duration is 20-180s.
    /// </summary>
    private async Task TryPackOneCollectedAsync(ApplicationDbContext db, DateTime now)
    {
        var sevenDaysAgo = now.Date.AddDays(-7);
        var waiting = db.OrderInfo
            .Where(o => o.CollectingFinishedAt != null
                    && o.CollectingFinishedAt >= sevenDaysAgo
                    && o.PackingFinishedAt == null && !o.IsCancelled);

        // Packing waits until more than 15 orders are waiting, so a visible backlog always
        // remains.
        if (await waiting.CountAsync() <= 15) return;

        var order = await waiting
            .OrderBy(o => o.CollectingFinishedAt)
            .FirstOrDefaultAsync();

        if (order == null) return;

        var packingDuration = this._random.Next(20, 180);
        order.PackingUserId = this.SelectWeightedUser();
        order.PackingStartedAt = now.AddSeconds(-packingDuration);
        order.PackingFinishedAt = now;

        if (this._demoSettings.PackerWorkloadDemo)
        {
            db.PackingEvents.Add(new PackingEvent
            {
                OrderId = order.OrderId,
                PackerUserId = order.PackingUserId.Value,
                StartedAt = order.PackingStartedAt.Value,
                FinishedAt = order.PackingFinishedAt.Value,
                ItemsCount = order.ItemsCount ?? 0,
                OrderLinesCount = order.OrderLinesCount ?? 0,
                TotalWeight = order.TotalWeight ?? 0,
                PackerCount = 1,
                Simulated = false,
                CreatedAt = order.PackingStartedAt.Value
            });
            order.LastStatus = "Wysłane";
            order.LastStatusAt = now;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Runs every 15 seconds.
    ///
    ///   1) During working hours, collect one pending order and pack one collected order.
    ///   2) Generate a new order with time-of-day-aware probability and a daily limit;
    ///      60% of new orders (all of them after hours) are created as pending.
    /// </summary>
    private async void GenerateNewOrderAsync(object? state)
    {
        // This timer callback is async void. Exceptions are caught below, because an unhandled one
        // would end the process.
        if (!_demoSettings.Enabled)
            return;

        try
        {
            var now = DateTime.Now;
            
            // Check if it's a new day and update daily limit
            if (_currentTrackingDate.Date != now.Date)
            {
                _currentTrackingDate = now.Date;
                _ordersGeneratedToday = 0;
                // Next's upper bound is exclusive, so the limit is 100–600.
                _todaysDailyLimit = _random.Next(MinOrdersPerDay, 601); // 100-600 orders per day
                _log.LogInformation("Demo: New day started. Today's order limit: {Limit}", _todaysDailyLimit);
            }

            using var db = _contextFactory.CreateDbContext();

            // During working hours, first collect a pending order and pack a collected one.
            var working = IsWorkingHours(now);
            // Pending orders are collected and collected ones packed only on weekdays from 08:00
            // to 16:00.
            if (working)
            {
                await TryCollectOnePendingAsync(db, now);
                await TryPackOneCollectedAsync(db, now);
            }

            // Probability + daily-limit filter for creating new orders only.
            if (this._random.NextDouble() > GenerateProbabilityFor(now))
                return;
            
            // Past the daily limit an order is still created about 10 % of the time.
            if (this._ordersGeneratedToday >= this._todaysDailyLimit && this._random.NextDouble() > 0.1)
                return;

            // 60% of new orders are pending; after hours (outside 08:00-16:00 weekdays) all are.
            bool generatePending = !working || this._random.NextDouble() < 0.6;
            var order = GenerateRandomOrder(now, preferredHour: null, useWeightedUsers: true, pending: generatePending);

            // The order is saved first, then its items in a second save.
            await db.OrderInfo.AddAsync(order);
            await db.SaveChangesAsync();

            // Generate OrderItems for this order using realistic weighted products
            var items = GenerateOrderItemsForOrder(
                order.OrderId,
                order.OrderLinesCount ?? 1,
                order.ItemsCount ?? 1);
            
            await db.OrderItems.AddRangeAsync(items);
            await db.SaveChangesAsync();
            
            this._ordersGeneratedToday++;
            _log.LogInformation("Demo: Generated {Type} order {OrderId} ({Generated}/{Limit}) — {Mode}",
                generatePending ? "PENDING" : "collected",
                order.OrderId, this._ordersGeneratedToday, this._todaysDailyLimit,
                working ? "working hours" : "after-hours/weekend");
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Error generating demo order");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _log.LogInformation("DemoDataHostedService is stopping");
        // Stops further ticks. The timer itself is disposed in Dispose.
        _timer?.Change(Timeout.Infinite, 0);
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _timer?.Dispose();
    }
}
