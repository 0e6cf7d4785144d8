/*
 * Polls the Sellasist order journal on a one-shot timer and turns each journal entry into
 * warehouse activity rows: collecting and packing times in OrderInfo, per-packer PackingEvent
 * rows, StatusChangeLog entries and OrderNoteLog notes. StartAsync initialises the API and
 * settings, then loads or creates the single SellasistUserState row that holds the journal cursor
 * (LastJournalDate) and the recently processed entry ids, and arms the timer. Each DoWork run
 * reloads settings, checks the licence, fetches a window of entries past the cursor, skips ids
 * already seen and feeds the rest through TrackOrderActivity in chunks of 1000, each with its own
 * DbContext that is saved at the chunk end. The settings fields, the seen-id dictionary and the
 * two pending-note dictionaries are instance state shared by every run. StopAsync raises
 * CloseRequested and waits until the running chunk loop notices it.
 */
using InspigoERPConnector.Shared.Sellasist;
using InspigoERPConnector.Shared.UserInfo;
using BradeZo;
using Microsoft.EntityFrameworkCore;
using PelvoTor.Configuration;
using PelvoTor.Data;
using PelvoTor.Helpers;
using PelvoTor.Services;
using System.Net;
using System.Text.RegularExpressions;

namespace PelvoTor.BackgroundServices
{
    /// <summary>
    /// Hosted service built from a primary constructor; the injected dependencies are copied into
    /// fields below, and Dispose only releases the timer.
    /// </summary>
    public class SellasistJournalHostedService(
        SellasistApiServer sellasistApi, 
        ILogger<SellasistJournalHostedService> log,
        IDbContextFactory<ApplicationDbContext> contextFactory,
        LicenseState license,
        DemoSettings demoSettings,
        ProductMinutesCache productMinutesCache) : IHostedService, IDisposable
    {
        /// <summary>
        /// API client used for both the journal window fetch in DoWork and the per-order
        /// GetOrderById lookups in FillOrderFromApiAsync.
        /// </summary>
        SellasistApiServer _sellasistApi = sellasistApi;
        private readonly ILogger<SellasistJournalHostedService> _log = log;
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory = contextFactory;
        private readonly DemoSettings _demoSettings = demoSettings;
        private readonly LicenseState _license = license;
        private readonly ProductMinutesCache _productMinutesCache = productMinutesCache;
        /// <summary>
        /// Assigned only inside the background task started by StartAsync, so DoWork must not run
        /// before that task finishes; the timer is created in the same task after the assignment.
        /// Holds the cursor LastJournalDate and UsedLogs, a comma-separated list of processed entry
        /// ids, and is re-attached with db.Update to each new context before saving.
        /// </summary>
        SellasistUserState _sellasistUserState;
        /// <summary>
        /// One-shot timer: it is created with an infinite period and DoWork re-arms it in its
        /// finally block, so runs never overlap and the next run starts only after the previous one
        /// ends.
        /// </summary>
        Timer? _timer = null;
        /// <summary>
        /// True only while the chunk loop in DoWork is processing; StopAsync polls it to wait for
        /// the current run.
        /// </summary>
        bool DoingWork;
        /// <summary>
        /// Set by StopAsync and checked after every processed entry so a long batch can stop early.
        /// </summary>
        bool CloseRequested = false;
        /// <summary>
        /// Journal entry id to the local time it was processed; ids older than 600 seconds are
        /// pruned. Needed because each fetch window starts 30 seconds before the cursor, so the
        /// same entries come back on consecutive runs.
        /// </summary>
        private Dictionary<long, DateTime> usedLogs = new Dictionary<long, DateTime>();

        // Tracking settings (loaded from database)
        private List<string> _collectingFinishedStatuses = ["BRAKI DO DONIESIENIA", "ZEBRANE"];
        /// <summary>
        /// Packing is finished when an order leaves one of these statuses; like the list above,
        /// these defaults are replaced only when the settings row holds a non-empty list.
        /// </summary>
        private List<string> _packingFinishedFromStatuses = ["ZEBRANE"];
        /// <summary>
        /// Length of a simulated collecting interval in seconds; 0 turns simulation off, since
        /// every simulation branch requires a value above 0.
        /// </summary>
        private int _defaultCollectingTimeSeconds;
        /// <summary>
        /// Length of a simulated packing interval in seconds; 0 likewise turns packing simulation
        /// off.
        /// </summary>
        private int _defaultPackingTimeSeconds;

        // ===== Agregacja statusów i notatki =====
        private bool _statusTrackingEnabled = false;
        /// <summary>
        /// Entering any of these statuses writes a StatusChangeLog row.
        /// </summary>
        private HashSet<string> _countedStatuses = [];
        /// <summary>
        /// Parsed from "From|To" strings in the settings; a matching transition is logged, and
        /// leaving a From status by any other route deletes its entry log.
        /// </summary>
        private List<(string From, string To)> _timedTransitions = [];
        /// <summary>
        /// The From parts of _timedTransitions, kept as a set for fast lookups on every status
        /// change.
        /// </summary>
        private HashSet<string> _timedTransitionSources = [];
        /// <summary>
        /// When false, TrackNoteAsync is never called and no note rows are written.
        /// </summary>
        private bool _noteTrackingEnabled = false;
        /// <summary>
        /// When true, notes whose author could not be resolved to a user id are dropped in
        /// SaveNoteAsync.
        /// </summary>
        private bool _noteTrackingOnlyWithUserId = false;
        /// <summary>
        /// Case-insensitive substrings; when the list is non-empty a note is saved only if its text
        /// contains at least one of them.
        /// </summary>
        private List<string> _noteFilterTexts = [];

        // Wczesne pobieranie, anulowanie i obciążenie pakujących
        private HashSet<string> _earlyFetchPickupStatuses = [];
        /// <summary>
        /// Entering one of these statuses marks every OrderInfo row of the order cancelled and
        /// deletes its OrderItems; a status in both sets counts as pickup, because pickup is
        /// checked first.
        /// </summary>
        private HashSet<string> _earlyFetchCancelStatuses = [];
        /// <summary>
        /// Enables the packed-by field handling, the done-status finalisation and the product
        /// catalogue check at the start of DoWork.
        /// </summary>
        private bool _packerWorkloadEnabled = false;
        /// <summary>
        /// When non-empty, packer names are only stored when the field changes and the minutes are
        /// settled once the order enters one of these statuses; when empty, every field change
        /// settles at once.
        /// </summary>
        private HashSet<string> _packingDoneStatuses = [];
        /// <summary>
        /// The first time an order enters one of these statuses, its DoneStatusReachedAt is
        /// stamped.
        /// </summary>
        private HashSet<string> _orderDoneStatuses = [];
        private int _productMinutesPricesFieldId = 0;
        /// <summary>
        /// Name of the order extra field whose change entries carry the packer names; empty
        /// disables that branch.
        /// </summary>
        private string _packedByFieldName = "";
        /// <summary>
        /// Minutes per unit used for any item without a ProductId or without an entry in the
        /// product minutes cache.
        /// </summary>
        private decimal _defaultProductMinutes = 4m;

        // Syntetyczni "pakujący" dla zamówień z polem "Spakował" puste (brak danych WMS)
        private const long BrakUserId = -1;
        private const string BrakUserName = "BRAK";

        // Wykrywanie pary log.Action + Note.Add:
        // ta sama treść, odstęp ≤ 5 s, w dowolnej kolejności
        private Dictionary<(long OrderId, string Content), (DateTime Timestamp, long UserId, long SourceLogId)> _pendingTriggers = [];
        // oczekujące potwierdzenia Log.Add; wartość krotki: (Timestamp, SourceLogId)
        private Dictionary<(long OrderId, string Content), (DateTime Timestamp, long SourceLogId)> _pendingConfirmations = [];

        /// <summary>
        /// Znajduje OrderInfo dla danego zamówienia, uwzględniając także zmiany w kontekście,
        /// które jeszcze nie zostały zapisane (np. nowo dodany, lub oznaczony do usunięcia) oraz
        /// pomija wszystkie obiekty OrderInfo, które są w kontekście oznaczone do usunięcia
        /// </summary>
        private async Task<OrderInfo?> FindOrderInfoAsync(ApplicationDbContext db, long orderId,
            Func<IQueryable<OrderInfo>, IQueryable<OrderInfo>>? filter = null,
            Func<IQueryable<OrderInfo>, IOrderedQueryable<OrderInfo>>? orderBy = null)
        {
            // Takes all tracked OrderInfo entries for the order, including deleted ones, because
            // the deleted ones are needed to filter the database query later.
            var local = db.ChangeTracker.Entries<OrderInfo>().Where(e => e.Entity.OrderId == orderId).ToList();
            IQueryable<OrderInfo> localQuery = local.Where(e => e.State != EntityState.Deleted)
                                                    .Select(e => e.Entity).AsQueryable();
            if (filter != null)
                localQuery = filter(localQuery);
            // Unsaved and already loaded rows are checked first so an entity added earlier in the
            // same chunk is found before SaveChanges has written it.
            var localResult = orderBy != null ? orderBy(localQuery).FirstOrDefault() : localQuery.FirstOrDefault();
            if (localResult != null)
                return localResult;

            // Ids of rows removed in this context; without excluding them the database query would
            // return a row the chunk has already deleted. Example: after a collecting cancellation
            // removes the only row for an order, a later entry in the same chunk gets null instead
            // of the removed row.
            var deletedIds = local.Where(e => e.State == EntityState.Deleted).Select(e => e.Entity.Id).ToHashSet();
            IQueryable<OrderInfo> dbQuery = db.OrderInfo.Where(a => a.OrderId == orderId);
            if (deletedIds.Count > 0)
                dbQuery = dbQuery.Where(a => !deletedIds.Contains(a.Id));
            if (filter != null)
                dbQuery = filter(dbQuery);
            // The same filter and ordering delegates are applied to the database query, so the
            // local and database searches select by identical rules.
            return orderBy != null ? await orderBy(dbQuery).FirstOrDefaultAsync() : await dbQuery.FirstOrDefaultAsync();
        }

        /// <summary>
        /// Wypełnia dane zamówienia (liczniki, API) na bazie GetOrderById.
        /// </summary>
        private async Task FillOrderFromApiAsync(ApplicationDbContext db, OrderInfo activity, long orderId)
        {
            // All four values present means the API call is skipped; a row missing any of them
            // triggers a GetOrderById request on every call.
            if (activity.ItemsCount.HasValue && activity.OrderLinesCount.HasValue && activity.TotalWeight.HasValue && !string.IsNullOrEmpty(activity.ShipmentId))
                return;
            InspigoERPConnector.Shared.Sellasist.Models.SellasistOrder? order;
            try
            {
                order = await _sellasistApi.GetOrderById(orderId);
            }
            catch (Exception ex)
            {
                // An API failure only logs a warning; the activity keeps whatever values it had
                // and the caller continues.
                _log.LogWarning("GetOrderById failed for OrderId {OrderId}: {Message}", orderId, ex.Message);
                return;
            }
            if (order == null)
            {
                _log.LogWarning("GetOrderById returned null for OrderId {OrderId}", orderId);
                return;
            }

            // The placement date is taken only when the API returns a real date and the row does
            // not already have one.
            if (order.Date != DateTime.MinValue && activity.OrderPlacedAt == null)
                activity.OrderPlacedAt = order.Date;

            // ShipDeadline: preferuj termin z API, w przeciwnym razie zostaw dotychczasowy
            activity.ShipDeadline = SellasistDates.ParseDeadline(order.Deadline) ?? activity.ShipDeadline;

            // LastStatus from the API is a fallback only; status changes from the journal
            // overwrite it later.
            if (string.IsNullOrWhiteSpace(activity.LastStatus))
            {
                if (!string.IsNullOrWhiteSpace(order.Status?.Name))
                    activity.LastStatus = order.Status.Name.Trim();
            }

            if (order.Shipment != null)
            {
                // The ??= assignments never overwrite shipment data that is already set.
                activity.ShipmentName ??= order.Shipment.Name;
                activity.ShipmentId ??= order.Shipment.Id;
            }

            if (order.Carts != null && order.Carts.Count > 0)
            {
                // Counts are derived from the cart lines. Example: quantities 2 and 3 with unit
                // weights 0.5 and 1.0 give ItemsCount 5, OrderLinesCount 2 and TotalWeight 2×0.5 +
                // 3×1.0 = 4.0. Each counter is set only if still null.
                activity.ItemsCount ??= (int)order.Carts.Sum(c => c.Quantity);
                activity.OrderLinesCount ??= order.Carts.Count;
                activity.TotalWeight ??= order.Carts.Sum(c => c.Quantity * c.Weight);

                // Unikaj duplikatów: sprawdź czy pozycje dla tego OrderId już są w kontekście
                bool alreadyHasItems = db.OrderItems.Local.Any(i => i.OrderId == orderId);
                // The database is queried only when no item of this order is tracked locally, so
                // items added earlier in the same chunk are not added twice.
                if (!alreadyHasItems)
                    alreadyHasItems = await db.OrderItems.AnyAsync(i => i.OrderId == orderId);
                if (!alreadyHasItems)
                {
                    foreach (var cart in order.Carts)
                    {
                        db.OrderItems.Add(new OrderItem
                        {
                            OrderId = orderId,
                            Sku = cart.Symbol,
                            Ean = cart.Ean,
                            ProductId = long.TryParse(cart.ProductId, out long pid) ? pid : null,
                            Name = cart.Name,
                            Location = cart.Location,
                            Quantity = cart.Quantity,
                            UnitWeight = cart.Weight,
                            UnitPrice = cart.Price,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Kończy aktywność pakowania (zapisuje PackingFinishedAt). Używane dla zdarzeń WMS lub gdy nowy status jest na liście zakończeń pakowania.
        /// </summary>
        private async Task FinishPackingAsync(ApplicationDbContext db, long orderId, int userId, DateTime finishedAt, string? fromStatus, string? toStatus, string reason)
        {
            // Picks the most recently started packing that has no finish yet; older unfinished
            // rows of the same order are left untouched.
            var activity =
                await FindOrderInfoAsync(db, orderId, q => q.Where(a => a.PackingStartedAt != null && a.PackingFinishedAt == null),
                    q => q.OrderByDescending(a => a.PackingStartedAt));
            if (activity is not null)
            {
                activity.PackingFinishedAt = finishedAt;
                // Order counters are filled at finish time, so the finish log line can show item
                // and line counts.
                await FillOrderFromApiAsync(db, activity, orderId);
                string logDetails = fromStatus != null && toStatus != null
                    ? $", From: {fromStatus} -> To: {toStatus}"
                    : "";
                _log.LogInformation($"Packing finished ({reason}) - OrderId: {orderId}, UserId: {activity.PackingUserId}{logDetails}, Duration: {activity.PackingDurationSeconds}s, Items: {activity.ItemsCount}, Lines: {activity.OrderLinesCount}");
            }
            else
            {
                // No open packing exists; look at any live row of the order to decide between
                // ignoring, simulating on that row, or creating a new row.
                var existingActivity = await FindOrderInfoAsync(db, orderId);
                // A second finish event for an already finished packing is ignored rather than
                // overwriting the first finish time.
                if (existingActivity != null && existingActivity.PackingFinishedAt.HasValue)
                {
                    _log.LogInformation($"Ignoring packing finish for OrderId: {orderId} (already finished)");
                    return;
                }

                // Simulation needs a positive default time and a known user; userId is 0 when the
                // journal user id was not numeric. Example: default 120 s and finish at 10:00:00
                // give PackingStartedAt 09:58:00.
                if (existingActivity != null && _defaultPackingTimeSeconds > 0 && userId > 0)
                {
                    existingActivity.PackingUserId = userId;
                    existingActivity.PackingStartedAt = finishedAt.AddSeconds(-_defaultPackingTimeSeconds);
                    existingActivity.PackingFinishedAt = finishedAt;
                    existingActivity.PackingTimeSimulated = true;
                    await FillOrderFromApiAsync(db, existingActivity, orderId);
                    string logDetails = fromStatus != null && toStatus != null
                        ? $", From: {fromStatus} -> To: {toStatus}"
                        : "";
                    _log.LogInformation($"Packing finished (SIMULATED, {reason}) - OrderId: {orderId}, UserId: {userId}{logDetails}, Simulated duration: {_defaultPackingTimeSeconds}s, Items: {existingActivity.ItemsCount}, Lines: {existingActivity.OrderLinesCount}");
                }
                else if (_defaultPackingTimeSeconds > 0 && userId > 0)
                {
                    // No row exists for the order at all, so a new row holds only the simulated
                    // packing, without collecting data.
                    var simulatedActivity = new OrderInfo
                    {
                        OrderId = orderId,
                        PackingUserId = userId,
                        PackingStartedAt = finishedAt.AddSeconds(-_defaultPackingTimeSeconds),
                        PackingFinishedAt = finishedAt,
                        PackingTimeSimulated = true,
                        CreatedAt = finishedAt
                    };
                    db.OrderInfo.Add(simulatedActivity);
                    await FillOrderFromApiAsync(db, simulatedActivity, orderId);
                    string logDetails = fromStatus != null && toStatus != null
                        ? $", From: {fromStatus} -> To: {toStatus}"
                        : "";
                    _log.LogInformation($"Packing finished (SIMULATED, no collecting, {reason}) - OrderId: {orderId}, UserId: {userId}{logDetails}, Simulated duration: {_defaultPackingTimeSeconds}s, Items: {simulatedActivity.ItemsCount}, Lines: {simulatedActivity.OrderLinesCount}");
                }
                else
                {
                    // Without a default packing time, a finish event with no open packing leaves
                    // no record beyond this warning.
                    _log.LogWarning($"No unfinished packing activity found for OrderId: {orderId} ({reason}). Configure DefaultPackingTimeSeconds to simulate.");
                }
            }
        }

        /// <summary>
        /// Parses the comma-separated field value: trims each name, drops empty parts and removes
        /// exact duplicates. Example: " Ala, Ola,,Ala" gives ["Ala", "Ola"].
        /// </summary>
        private static List<string> NormalizePackers(string? raw)
            => (raw ?? "").Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).Distinct().ToList();

        // Czas całego zamówienia = Σ czas_prod(produkt) × ilość (z cache produktów, fallback: domyślny)
        private async Task<(decimal Points, bool AnyDefault)> ComputeOrderMinutesAsync(ApplicationDbContext db, long orderId)
        {
            // Items added in this context are used if there are any; the database is queried only
            // when none are tracked.
            var items = db.OrderItems.Local.Where(i => i.OrderId == orderId).ToList();
            if (items.Count == 0)
                items = await db.OrderItems.Where(i => i.OrderId == orderId).ToListAsync();

            decimal points = 0;
            bool anyDefault = false;
            foreach (var item in items)
            {
                decimal perUnit;
                // Per-unit minutes come from the product cache when the item has a ProductId that
                // the cache knows, otherwise from the default. Example: product A at 3 minutes ×2
                // plus an item without ProductId ×1 at default 4 gives 10 minutes with AnyDefault
                // true.
                if (item.ProductId.HasValue && _productMinutesCache.TryGetMinutes(item.ProductId.Value, out var minutes))
                    perUnit = minutes;
                else
                {
                    perUnit = _defaultProductMinutes;
                    anyDefault = true;
                }
                // AnyDefault becomes the Simulated flag of the resulting packing events.
                points += perUnit * item.Quantity;
            }
            return (points, anyDefault);
        }

        // Mapuje nazwę pakującego na userId; przy nieznanym użytkowniku tworzy syntetyczny wpis w UserMappings
        private async Task<long> GetOrCreatePackerUserIdAsync(ApplicationDbContext db, string name)
        {
            // Names are compared after trimming and by exact equality.
            name = name.Trim();
            var existing = db.UserMappings.Local.FirstOrDefault(u => u.UserName == name)
                           ?? await db.UserMappings.FirstOrDefaultAsync(u => u.UserName == name);
            if (existing is not null)
                return existing.UserId;

            // New synthetic ids start above 10000 and above every id in the database and in
            // unsaved local rows. Example: highest existing id 42 gives 10001; highest 10005 gives
            // 10006.
            long maxDb = (await db.UserMappings.MaxAsync(u => (long?)u.UserId)) ?? 0;
            long maxLocal = db.UserMappings.Local.Count > 0 ? db.UserMappings.Local.Max(u => u.UserId) : 0;
            long newId = Math.Max(10000, Math.Max(maxDb, maxLocal)) + 1;
            // The new mapping is only added to the context; it is written with the caller's
            // SaveChanges at the chunk end.
            db.UserMappings.Add(new UserMapping { UserId = newId, UserName = name, IncludeInBonusProgram = true });
            return newId;
        }

        /// <summary>
        /// Adds the BRAK mapping at most once per context and database, and returns the fixed id -1
        /// either way.
        /// </summary>
        private async Task<long> EnsureBrakUserIdAsync(ApplicationDbContext db)
        {
            var existing = db.UserMappings.Local.FirstOrDefault(u => u.UserId == BrakUserId)
                           ?? await db.UserMappings.FirstOrDefaultAsync(u => u.UserId == BrakUserId);
            if (existing is null)
                db.UserMappings.Add(new UserMapping { UserId = BrakUserId, UserName = BrakUserName, IncludeInBonusProgram = false });
            return BrakUserId;
        }

        /// <summary>
        /// Reads PackedByNames, which TrackOrderActivity stores as names joined by newlines.
        /// </summary>
        private static List<string> SplitPackedBy(string? raw)
            => (raw ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();

        // Przelicza listę zdarzeń pakowania ("X pakował(a) zamówienie") od nowa
        private async Task RebuildPackingEventsAsync(ApplicationDbContext db, OrderInfo order, List<string> names, DateTime countTime)
        {
            // Deletes the previous events for the order, first the tracked ones and then those
            // loaded from the database, so a rebuild replaces rather than adds to earlier results.
            long orderId = order.OrderId;
            foreach (var stale in db.PackingEvents.Local.Where(e => e.OrderId == orderId).ToList())
                db.PackingEvents.Remove(stale);
            db.PackingEvents.RemoveRange(await db.PackingEvents.Where(e => e.OrderId == orderId).ToListAsync());

            // Points are minutes of work for the whole order; simulated is true when any item used
            // the default minutes.
            var (points, simulated) = await ComputeOrderMinutesAsync(db, orderId);
            var ids = new List<long>();
            // With no names the work is booked to the BRAK user, which also guarantees ids[0]
            // below exists.
            if (names.Count == 0)
                ids.Add(await EnsureBrakUserIdAsync(db));
            else
                foreach (var n in names)
                    ids.Add(await GetOrCreatePackerUserIdAsync(db, n));

            int packerCount = ids.Count;
            // The order-level packing and collecting intervals both run from countTime for the
            // full minute total and are booked to the first packer; TotalWeight is overwritten
            // with the same minute total.
            order.PackingStartedAt = countTime;
            order.PackingFinishedAt = countTime.AddMinutes((double)points);
            order.PackingUserId = ids[0];
            order.PackingTimeSimulated = simulated;
            order.TotalWeight = points;
            // Zbieranie przypisywane jest pierwszemu pakującemu z listy
            order.CollectingStartedAt = countTime;
            order.CollectingFinishedAt = countTime.AddMinutes((double)points);
            order.CollectingUserId = ids[0];

            // Minutes are split evenly between packers. Example: 10 minutes and two packers give
            // two events of 5 minutes each, TotalWeight 5 and PackerCount 2.
            double per = (double)points / packerCount;
            decimal perWeight = points / packerCount;
            int it = order.ItemsCount ?? 0;
            int ln = order.OrderLinesCount ?? 0;
            foreach (long uid in ids)
            {
                db.PackingEvents.Add(new PackingEvent
                {
                    OrderId = orderId,
                    PackerUserId = uid,
                    StartedAt = countTime,
                    FinishedAt = countTime.AddMinutes(per),
                    ItemsCount = it,
                    OrderLinesCount = ln,
                    TotalWeight = perWeight,
                    PackerCount = packerCount,
                    Simulated = simulated,
                    CreatedAt = countTime
                });
            }
        }

        // Ustala przydział minut po wejściu zamówienia w status zakończenia pakowania
        private async Task FinalizePackingByStatusAsync(ApplicationDbContext db, long orderId, DateTime statusTime)
        {
            // Settlement happens once per order, on the first entry into a configured packing-done
            // status.
            var order = await FindOrderInfoAsync(db, orderId);
            if (order is null)
            {
                // Brak wpisu zamówienia – utwórz go wczesnym pobraniem
                await IngestOrderEarlyAsync(db, orderId, statusTime);
                order = await FindOrderInfoAsync(db, orderId);
                // Ingestion failures are swallowed, so the row can still be missing; the
                // settlement is then skipped.
                if (order is null)
                    return;
            }
            // WorkloadCountedAt guards against counting the same order twice when it re-enters a
            // done status.
            if (order.WorkloadCountedAt is not null)
                return; // już obliczone

            await FillOrderFromApiAsync(db, order, orderId); // Items/Lines/Weight z API GetOrderById
            var names = SplitPackedBy(order.PackedByNames);
            // Uses the stored packer names; a later change of the field rebuilds the events with
            // this same timestamp.
            await RebuildPackingEventsAsync(db, order, names, statusTime);
            order.WorkloadCountedAt = statusTime;
            _log.LogInformation("PackerWorkload finalize (status) — OrderId {OrderId}, packers {N}{Brak}, time {Time:yyyy-MM-dd HH:mm}", orderId, names.Count == 0 ? 1 : names.Count, names.Count == 0 ? " (BRAK)" : "", statusTime);
        }

        private async Task ReloadSettingsAsync()
        {
            // Uses its own short-lived context and no tracking, so it is independent of the chunk
            // contexts in DoWork.
            await using var db = _contextFactory.CreateDbContext();
            var settings = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync();
            // Without a settings row every field keeps its current value.
            if (settings == null)
                return;

            // Empty lists in the settings keep the previous lists, so these two can never become
            // empty.
            _collectingFinishedStatuses = settings.CollectingFinishedStatuses.Count > 0
                ? settings.CollectingFinishedStatuses
                : _collectingFinishedStatuses;
            _packingFinishedFromStatuses = settings.PackingFinishedFromStatuses.Count > 0
                ? settings.PackingFinishedFromStatuses
                : _packingFinishedFromStatuses;
            // The default times are always taken from the settings, so 0 there disables simulation
            // at once.
            _defaultCollectingTimeSeconds = settings.DefaultCollectingTimeSeconds;
            _defaultPackingTimeSeconds = settings.DefaultPackingTimeSeconds;

            // ===== Agregacja statusów i notatki =====
            _countedStatuses = settings.CountedStatuses.Count > 0
                ? settings.CountedStatuses.ToHashSet() : _countedStatuses;
            // Only a non-empty list replaces the transitions; an empty one leaves the earlier
            // parsed pairs in place.
            if (settings.TimedTransitions.Count > 0)
            {
                // Each entry must split into exactly two parts. Example: "A|B" becomes ("A", "B");
                // "A" or "A|B|C" is dropped.
                _timedTransitions = settings.TimedTransitions
                    .Select(t => t.Split('|'))
                    .Where(p => p.Length == 2)
                    .Select(p => (p[0], p[1]))
                    .ToList();
                _timedTransitionSources = _timedTransitions.Select(t => t.From).ToHashSet();
            }
            // Status tracking turns on by itself whenever either list is non-empty.
            _statusTrackingEnabled = _countedStatuses.Count > 0 || _timedTransitions.Count > 0;  // wyprowadzone
            _noteTrackingEnabled = settings.NoteTrackingEnabled;
            _noteTrackingOnlyWithUserId = settings.NoteTrackingOnlyWithUserId;
            // The remaining settings may be null and fall back to empty collections or defaults.
            _noteFilterTexts = settings.NoteFilterTexts ?? [];

            _earlyFetchPickupStatuses = (settings.EarlyFetchPickupStatuses ?? []).ToHashSet();
            _earlyFetchCancelStatuses = (settings.EarlyFetchCancelStatuses ?? []).ToHashSet();
            _packerWorkloadEnabled = settings.PackerWorkloadEnabled;
            _productMinutesPricesFieldId = settings.ProductMinutesPricesFieldId;
            _packedByFieldName = settings.PackedByFieldName ?? "";
            _defaultProductMinutes = settings.DefaultProductMinutes;
            _packingDoneStatuses = (settings.PackingDoneStatuses ?? []).ToHashSet();
            _orderDoneStatuses = (settings.OrderDoneStatuses ?? []).ToHashSet();
        }

        /// <summary>
        /// Wczesne pobranie szczegółów zamówienia z API:
        /// tworzy/uzupełnia OrderInfo o dane liczbowe, żeby raport miał je zanim zamówienie zostanie obsłużone.
        /// </summary>
        private async Task IngestOrderEarlyAsync(ApplicationDbContext db, long orderId, DateTime ingestedAt)
        {
            try
            {
                // Looks up the first row of the order, local first; unlike FindOrderInfoAsync it
                // does not skip rows marked for deletion.
                var order = db.OrderInfo.Local.FirstOrDefault(o => o.OrderId == orderId)
                            ?? await db.OrderInfo.FirstOrDefaultAsync(o => o.OrderId == orderId);
                if (order is null)
                {
                    // The skeleton holds only the order id and timestamps; FillOrderFromApiAsync
                    // below adds counters, status and items.
                    order = new OrderInfo { OrderId = orderId, IngestedAt = ingestedAt, CreatedAt = ingestedAt };
                    db.OrderInfo.Add(order);
                    _log.LogInformation("OrderInfo skeleton created from early-fetch - OrderId: {OrderId}", orderId);
                }
                else if (order.IngestedAt == null)
                {
                    order.IngestedAt = ingestedAt;
                }

                // Reaktywacja: zamówienie ponownie pobrane — rozbraja ewentualne anulowanie
                if (order.IsCancelled)
                {
                    // A cancelled order that reaches a pickup status again is made active once
                    // more.
                    order.IsCancelled = false;
                    _log.LogInformation("OrderInfo reactivated from pickup after cancel - OrderId: {OrderId}", orderId);
                }

                await FillOrderFromApiAsync(db, order, orderId);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so the caller's processing of the journal entry
                // continues.
                _log.LogWarning(ex, "Early-fetch ingestion failed for OrderId {OrderId}", orderId);
            }
        }

        /// <summary>
        /// Oznacza zamówienie jako anulowane (bez kasowania historii) i czyści pozycje.
        /// Dotyka WYŁĄCZNIE rekordów z tym OrderId.
        /// </summary>
        private async Task MarkOrderCancelledAsync(ApplicationDbContext db, long orderId)
        {
            // Wszystkie wiersze OrderInfo dla tego OrderId
            var localOi = db.OrderInfo.Local.Where(o => o.OrderId == orderId && !o.IsCancelled).ToList();
            var toMark = new List<OrderInfo>(localOi);
            toMark.AddRange(await db.OrderInfo.Where(o => o.OrderId == orderId && !o.IsCancelled).ToListAsync());
            // A row loaded from the database is the same tracked instance as its local copy, so
            // rows are deduplicated by Id before flagging.
            foreach (var o in toMark.DistinctBy(o => o.Id))
                o.IsCancelled = true;

            // Usunięcie pozycji zamówienia
            var itemsLocal = db.OrderItems.Local.Where(i => i.OrderId == orderId).ToList();
            foreach (var it in itemsLocal)
                db.OrderItems.Remove(it);
            var itemsDb = await db.OrderItems.Where(i => i.OrderId == orderId).ToListAsync();
            foreach (var it in itemsDb)
                db.OrderItems.Remove(it);

            // Logs only when something was marked or dropped, so repeated cancel statuses stay
            // quiet.
            if (toMark.Count > 0 || itemsLocal.Count > 0 || itemsDb.Count > 0)
                _log.LogInformation("Order cancelled - OrderId: {OrderId}, MarkedRows: {Marked}, DroppedItems: {Items}", orderId, toMark.DistinctBy(o => o.Id).Count(), itemsLocal.Count + itemsDb.Count);
        }

        /// <summary>
        /// Timer callback; the outer try/catch keeps exceptions inside this method, and the finally
        /// block always re-arms the one-shot timer.
        /// </summary>
        private async void DoWork(object? state)
        {
            bool licenseFailed = false;
            try
            {
                // Settings are reloaded on every run, so changes in the settings take effect
                // without a restart.
                await ReloadSettingsAsync();
                // Demo mode bypasses the licence check; a failed check only sets licenseFailed,
                // which makes the finally block wait 5 minutes instead of 5 seconds.
                if (!_demoSettings.Enabled && !_license.HasAccess("PELVOTOR"))
                {
                    _log.LogWarning("Brak ważnej licencji PelvoTor. Po uzyskaniu licencji zrestartuj aplikację.");
                    licenseFailed = true;
                    return;
                }

                // With workload counting enabled, an empty product catalogue stops the run before
                // any entry is fetched, so the cursor does not move.
                if (_packerWorkloadEnabled)
                {
                    // Bez katalogu produktów nie da się policzyć minut pakowania
                    await using var pdb = _contextFactory.CreateDbContext();
                    if (!await pdb.Products.AnyAsync())
                    {
                        _log.LogWarning("PackerWorkload: katalog produktów pusty — dziennik wstrzymany do czasu synchronizacji produktów.");
                        return;
                    }
                }
                // The window starts 30 seconds before the cursor to catch late entries and reaches
                // 5 hours past it; the overlap is why usedLogs is needed.
                var journalDateFrom = _sellasistUserState.LastJournalDate.AddSeconds(-30);
                var journalDateTo = _sellasistUserState.LastJournalDate.AddHours(5);
                var journals = await _sellasistApi.GetAllJournalsFromDateWithAndWithoutTag(journalDateFrom, journalDateTo);
                if (journals == null || journals.Count == 0)
                {
                    // When nothing is returned and the cursor is more than an hour behind the
                    // clock, it jumps forward 60 minutes so long idle gaps are crossed. Example:
                    // cursor 08:00 with the clock at 12:00 becomes 09:00. This branch does not
                    // save the state.
                    if (_sellasistUserState.LastJournalDate < DateTime.Now.AddMinutes(-60))
                        _sellasistUserState.LastJournalDate = _sellasistUserState.LastJournalDate.AddMinutes(60);
                    return;
                }
                var pendingLogs = new List<InspigoERPConnector.Shared.Sellasist.Models.SellasistLog>();
                // Entries whose ids were processed within the last 600 seconds are skipped.
                foreach (var log in journals)
                {
                    if (!usedLogs.ContainsKey(log.Id))
                        pendingLogs.Add(log);
                }
                if (pendingLogs.Count == 0)
                {
                    await using var db = _contextFactory.CreateDbContext();
                    // Same 60-minute jump as above, but this branch also saves the state row.
                    if (_sellasistUserState.LastJournalDate < DateTime.Now.AddMinutes(-60))
                        _sellasistUserState.LastJournalDate = _sellasistUserState.LastJournalDate.AddMinutes(60);
                    db.Update(_sellasistUserState);
                    await db.SaveChangesAsync();
                    return;
                }
                int i = 0;
                DoingWork = true;
                // Each chunk of up to 1000 entries uses a fresh context, so the change tracker
                // stays bounded and each chunk is saved on its own.
                foreach (var chunk in pendingLogs.Chunk(1000))
                {
                    await using var db = _contextFactory.CreateDbContext();
                    foreach (var l in chunk)
                    {
                        i++;
                        try
                        {
                            // A non-numeric user id leaves userId at 0, which turns off every
                            // simulation branch that requires a positive user.
                            int.TryParse(l.UserId, out int userId);
                            // A failing entry is logged and still marked as used below, so it is
                            // not processed again.
                            await TrackOrderActivity(db, l, userId);
                        }
                        catch (Exception ex)
                        {
                            _log.LogError($"SellasistJournalHostedService: {ex}");
                        }

                        usedLogs.Add(l.Id, DateTime.Now);
                        // The cursor moves to one second after each processed entry, so the next
                        // window starts 29 seconds before the last entry.
                        _sellasistUserState.LastJournalDate = l.Date.AddSeconds(1);
                        // Pruning runs after every entry, keeping the persisted id list limited to
                        // the last 600 seconds.
                        foreach (var x in usedLogs.Where(x => x.Value < DateTime.Now.AddSeconds(-600)).ToList())
                            usedLogs.Remove(x.Key);
                        _sellasistUserState.UsedLogs = String.Join(",", usedLogs.Keys);

                        // On a stop request the method returns before this chunk's
                        // SaveChangesAsync, so the chunk's tracked changes end with its context.
                        if (CloseRequested)
                        {
                            DoingWork = false;
                            return;
                        }
                    }

                    // The state row is attached to the chunk's context so the cursor and id list
                    // are saved together with the chunk's changes.
                    db.Update(_sellasistUserState);
                    int tries = 0;
                    // Saving is tried up to six times with 500 ms between tries; after the sixth
                    // failure the error is logged and the run ends, with the timer still re-armed
                    // by the finally block.
                    while (true)
                    {
                        try
                        {
                            await db.SaveChangesAsync();
                            break;
                        }
                        catch (Exception ex)
                        {
                            await Task.Delay(500);
                            if (tries > 4)
                            {
                                _log.LogError("Fatalny błąd! Plik z bazą danych uszkodzony! " + ex.ToString());
                                return;
                            }
                            else tries++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex.ToString());
            }
            finally
            {
                DoingWork = false;
                // Re-arms the timer once: 5 minutes after a licence failure, otherwise 5 seconds;
                // Timeout.InfiniteTimeSpan keeps it one-shot.
                _timer?.Change(licenseFailed ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Classifies one journal entry by substrings of its Action text; the first matching branch
        /// wins, so the order of the checks matters. Note tracking at the end runs for every entry
        /// regardless of which branch matched.
        /// </summary>
        private async Task TrackOrderActivity(ApplicationDbContext db, InspigoERPConnector.Shared.Sellasist.Models.SellasistLog l, int userId,
            List<OrderInfo>? activitiesToAdd = null, List<OrderInfo>? activitiesToUpdate = null)
        {
            // ===== COLLECTING (z WMS - wszystkie nowe wersje wtyczki) =====
            if (l.Action.Contains("[WMS] Anulowano zbieranie zamówienia") ||
                l.Action.Contains("Opróżnienie wózka"))
            {
                // Cancelled or emptied collecting: a row that already has measured collecting time
                // is kept, otherwise the whole row is removed, together with any packing or order
                // data it held.
                var activity = await FindOrderInfoAsync(db, l.OrderId);
                if (activity != null)
                {
                    if (activity.CollectingDurationPerOrderSeconds > 0)
                        _log.LogInformation($"Collecting cancelled - OrderId: {l.OrderId}, had collecting time of {activity.CollectingDurationPerOrderSeconds:F1}s - skip cancellation");
                    else
                    {
                        db.OrderInfo.Remove(activity);
                        _log.LogInformation($"Collecting cancelled - OrderId: {l.OrderId}, removed entity");
                    }
                }
                else
                {
                    _log.LogWarning($"Collecting cancellation received but no OrderInfo found for OrderId: {l.OrderId}");
                }
                return;
            }
            else if (l.Action.Contains("Przypisano zbieracza:") ||
                     l.Action.Contains("[WMS] Rozpoczęcie zbierania zamówienia") ||
                     l.Action.Contains("[WMS] Przypisanie zamówienia do wózka") ||
                     l.Action.Contains("[WMS] Przypisanie zamówienia do koszyka") ||
                     l.Action.Contains("[WMS] Przypisanie koszyka"))
            {
                // Extract cart name from WMS log
                string? cartName = null;

                // The cart name is taken from the bold text that follows the cart phrase in the
                // entry.
                if (l.Action.Contains("[WMS] Przypisanie zamówienia do wózka"))
                {
                    var cartMatch = Regex.Match(l.Action, @"do wózka <b>(.+?)</b>");
                    if (cartMatch.Success)
                        cartName = cartMatch.Groups[1].Value.Trim();
                }
                else if (l.Action.Contains("[WMS] Przypisanie zamówienia do koszyka"))
                {
                    var cartMatch = Regex.Match(l.Action, @"do koszyka: <b>(.+?)</b>");
                    if (cartMatch.Success)
                    {
                        // For baskets the part after the last " - " is dropped. Example: "K12 - 3"
                        // becomes "K12"; when the separator is at the start, the raw text is kept.
                        var raw = cartMatch.Groups[1].Value.Trim();
                        var sep = raw.LastIndexOf(" - ");
                        cartName = sep > 0 ? raw[..sep].Trim() : raw;
                    }
                }
                else if (l.Action.Contains("[WMS] Przypisanie koszyka"))
                {
                    var cartMatch = Regex.Match(l.Action, @"Przypisanie koszyka <b>(.+?)</b>");
                    if (cartMatch.Success)
                        cartName = cartMatch.Groups[1].Value.Trim();
                }

                // Generate or find collecting session
                string? cartSessionId = null;
                // Reuses the session of an open collecting run for the same cart and user, so
                // several orders put on one cart share a CartSessionId.
                if (cartName != null)
                {
                    // Look for existing session for this cart and user
                    var existingInSession = db.OrderInfo.Local
                        .Where(a => a.CartName == cartName &&
                                    a.CollectingUserId == userId &&
                                    a.CollectingFinishedAt == null)
                        .FirstOrDefault(a => db.Entry(a).State != EntityState.Deleted);

                    if (existingInSession == null)
                    {
                        existingInSession = await db.OrderInfo
                            .Where(a => a.CartName == cartName &&
                                        a.CollectingUserId == userId &&
                                        a.CollectingFinishedAt == null)
                            .FirstOrDefaultAsync();
                    }

                    // Generate session ID based on cart name + user + timestamp
                    cartSessionId = existingInSession?.CartSessionId ??
                                    $"{cartName}_{userId}_{l.Date:yyyyMMddHHmm}";
                }

                var activity = await FindOrderInfoAsync(db, l.OrderId);
                if (activity == null)
                {
                    // First sighting of the order: the row starts with collecting data only.
                    activity = new OrderInfo
                    {
                        OrderId = l.OrderId,
                        CollectingUserId = userId,
                        CollectingStartedAt = l.Date,
                        CartName = cartName,
                        CartSessionId = cartSessionId,
                        CreatedAt = l.Date
                    };
                    db.OrderInfo.Add(activity);
                    var logger = _log;
                    logger.LogInformation($"Collecting started - OrderId: {l.OrderId}, UserId: {userId}, Cart: {cartName ?? "N/A"}, Session: {cartSessionId ?? "N/A"}, Time: {l.Date}");
                }
                else
                {
                    // Rzeczywiste rozpoczęcie zbierania nadpisuje zbieranie symulowane
                    if (activity.CollectingTimeSimulated && activity.CollectingFinishedAt != null)
                    {
                        _log.LogInformation("Symulowane zbieranie zastąpione pomiarem - OrderId: {OrderId} (było {From:HH:mm:ss}–{To:HH:mm:ss})",
                            l.OrderId, activity.CollectingStartedAt, activity.CollectingFinishedAt);
                        activity.CollectingStartedAt = null;
                        activity.CollectingFinishedAt = null;
                        activity.InitialCollectingStatus = null;
                        activity.FinalCollectingStatus = null;
                        activity.CollectingTimeSimulated = false;
                    }

                    // Wpis mógł powstać wcześniej z wczesnego pobrania —
                    // wtedy trzeba ustawić zbierającego i start tak samo jak dla nowego wpisu.
                    // Nie naruszać pomiaru zakończonego zbierania.
                    bool startZbierania = activity.CollectingStartedAt == null && activity.CollectingFinishedAt == null;
                    if (startZbierania)
                    {
                        activity.CollectingUserId = userId;
                        activity.CollectingStartedAt = l.Date;
                    }

                    // Jeśli istnieje aktywność bez wózka, dodaj dane o wózku
                    if (activity.CartName == null && cartName != null)
                    {
                        activity.CartName = cartName;
                        activity.CartSessionId = cartSessionId;
                    }

                    if (startZbierania)
                    {
                        var logger = _log;
                        logger.LogInformation($"Collecting started (on early-fetched skeleton) - OrderId: {l.OrderId}, UserId: {userId}, Cart: {cartName ?? "N/A"}, Session: {cartSessionId ?? "N/A"}, Time: {l.Date}");
                    }
                    else if (activity.CollectingFinishedAt != null && activity.CollectingStartedAt == null)
                    {
                        _log.LogWarning("Collecting start POMINIĘTY - OrderId: {OrderId}: zamówienie ma już zapisany koniec zbierania ({Finished:yyyy-MM-dd HH:mm:ss}), a zbieranie dopiero się zaczyna. Prawdopodobnie na liście „statusy zakończenia zbierania” jest status nadawany przy PRZYJĘCIU zamówienia — sprawdź Ustawienia → Statusy.",
                            l.OrderId, activity.CollectingFinishedAt);
                    }
                    else if (activity.CartName == cartName && cartName != null)
                    {
                        _log.LogInformation($"Updated cart info for OrderId: {l.OrderId}, Cart: {cartName}, Session: {cartSessionId}");
                    }
                    else
                    {
                        _log.LogInformation($"Ignoring additional collecting start for OrderId: {l.OrderId} (already tracked)");
                    }
                }
            }
            // ===== PACKING =====
            else if (l.Action.Contains("Rozpoczęcie pakowania zamówienia") ||
                     l.Action.Contains("Spakowano całe zamówienie wybierając opcję"))
            {
                var activity = await FindOrderInfoAsync(db, l.OrderId);
                if (activity != null)
                {
                    if (activity.PackingStartedAt == null)
                    {
                        activity.PackingUserId = userId;
                        activity.PackingStartedAt = l.Date;
                        _log.LogInformation($"Packing started - OrderId: {l.OrderId}, UserId: {userId}, Time: {l.Date}");
                    }
                    else
                    {
                        _log.LogInformation($"Ignoring additional packing start for OrderId: {l.OrderId} (already tracked)");
                    }
                }
                else
                {
                    // Packing without a prior collecting row creates a row with packing data only.
                    var newActivity = new OrderInfo
                    {
                        OrderId = l.OrderId,
                        PackingUserId = userId,
                        PackingStartedAt = l.Date,
                        CreatedAt = l.Date
                    };
                    db.OrderInfo.Add(newActivity);
                    _log.LogInformation($"Packing started (without collecting) - OrderId: {l.OrderId}, UserId: {userId}, Time: {l.Date}");
                }
            }
            else if (l.Action.Contains("[WMS] Błąd generowania przesyłki"))
            {
                // A shipment generation error is treated as the end of packing; no status change
                // is attached.
                await FinishPackingAsync(db, l.OrderId, userId, l.Date, null, null, "WMS shipment error");
            }
            // Pakujący z pola dodatkowego: zdarzenie
            // "Zmiana wartości pola dodatkowego "<PackedByFieldName>" z ... na <v|"v">".
            else if (_packerWorkloadEnabled && !string.IsNullOrEmpty(_packedByFieldName)
                                            && l.Action.Contains("Zmiana wartości pola dodatkowego")
                                            && l.Action.Contains($"\"{_packedByFieldName}\""))
            {
                // Captures the new value either in quotes (greedy up to the last quote in the
                // text) or in bold tags; the old value must be quoted.
                var m = new Regex($@"pola dodatkowego ""{Regex.Escape(_packedByFieldName)}"" z "".*?"" na (?:""(?<v>.*)""|<b>(?<vb>.*?)</b>)", RegexOptions.Singleline).Match(l.Action);
                var raw = m.Success ? (m.Groups["v"].Success ? m.Groups["v"].Value : m.Groups["vb"].Value) : null;
                if (raw is not null)
                {
                    // The value is HTML-decoded before splitting, so encoded characters in names
                    // match the stored mappings.
                    var names = NormalizePackers(WebUtility.HtmlDecode(raw));
                    var activity = await FindOrderInfoAsync(db, l.OrderId);
                    if (activity is null)
                    {
                        // Brak wpisu zamówienia – utwórz go wczesnym pobraniem
                        await IngestOrderEarlyAsync(db, l.OrderId, l.Date);
                        activity = await FindOrderInfoAsync(db, l.OrderId);
                    }
                    if (activity is not null)
                    {
                        // With done statuses configured, this branch only stores names; settlement
                        // waits for FinalizePackingByStatusAsync.
                        if (_packingDoneStatuses.Count > 0)
                        {
                            // Rozliczenie następuje przy statusie zakończenia pakowania – tu tylko zapamiętanie pakujących
                            activity.PackedByNames = names.Count > 0 ? string.Join("\n", names) : null;
                            // For an already settled order the events are rebuilt with the
                            // original settlement time, so a late correction of the names moves no
                            // minutes to another time.
                            if (activity.WorkloadCountedAt.HasValue)
                            {
                                // Już rozliczone – przebuduj PackingEvents bez zmiany WorkloadCountedAt
                                await RebuildPackingEventsAsync(db, activity, names, activity.WorkloadCountedAt.Value);
                            }
                        }
                        else if (names.Count == 0)
                        {
                            // Pole wyczyszczone: cofnij rozliczenie pakowania i zbierania
                            foreach (var stale in db.PackingEvents.Local.Where(e => e.OrderId == l.OrderId).ToList())
                                db.PackingEvents.Remove(stale);
                            db.PackingEvents.RemoveRange(await db.PackingEvents.Where(e => e.OrderId == l.OrderId).ToListAsync());
                            activity.PackingUserId = null;
                            activity.PackingStartedAt = null;
                            activity.PackingFinishedAt = null;
                            activity.CollectingUserId = null;
                            activity.CollectingStartedAt = null;
                            activity.CollectingFinishedAt = null;
                        }
                        else
                        {
                            // Without done statuses, each non-empty change settles at once, using
                            // the entry time as the start.
                            await RebuildPackingEventsAsync(db, activity, names, l.Date);
                        }
                    }
                }
            }
            // ===== ZMIANA STATUSU ZAMÓWIENIA =====
            else if (l.Action.Contains("Zmiana statusu zamówienia z") && l.Action.Contains(" na "))
            {
                // Both statuses must be in bold tags; an entry that does not match is ignored by
                // every status rule below.
                var match = Regex.Match(l.Action, @"Zmiana statusu zamówienia z <b>(.+?)</b> na <b>(.+?)</b>");
                if (match.Success)
                {
                    var fromStatus = match.Groups[1].Value.Trim();
                    var toStatus = match.Groups[2].Value.Trim();

                    // ===== AGREGACJA STATUSÓW (log) =====
                    if (_statusTrackingEnabled)
                    {
                        bool isTimedTransition = _timedTransitions.Any(t => t.From == fromStatus && t.To == toStatus);
                        // A log row is written when the target is counted, when the target is the
                        // source of a timed transition (its entry time), or when the pair itself
                        // is a timed transition.
                        if (_countedStatuses.Contains(toStatus) ||
                            _timedTransitionSources.Contains(toStatus) ||
                            isTimedTransition)
                        {
                            db.StatusChangeLogs.Add(new StatusChangeLog
                            {
                                OrderId = l.OrderId,
                                UserId = userId,
                                FromStatus = fromStatus,
                                ToStatus = toStatus,
                                ChangedAt = l.Date,
                                CreatedAt = DateTime.Now
                            });
                        }

                        // Wyjście ze statusu źródłowego inną drogą niż mierzone przejście: usuń wpis wejścia w ten status
                        if (_timedTransitionSources.Contains(fromStatus) && !isTimedTransition)
                        {
                            var batched = db.StatusChangeLogs.Local.FirstOrDefault(s => s.OrderId == l.OrderId && s.ToStatus == fromStatus);
                            batched ??= await db.StatusChangeLogs
                                .Where(s => s.OrderId == l.OrderId && s.ToStatus == fromStatus)
                                .OrderByDescending(s => s.ChangedAt).FirstOrDefaultAsync();
                            if (batched != null)
                            {
                                db.StatusChangeLogs.Remove(batched);
                            }
                        }
                    }

                    // Check for collecting finish
                    if (_collectingFinishedStatuses.Contains(toStatus))
                    {
                        var activity = await FindOrderInfoAsync(db, l.OrderId,
                            q => q.Where(a => a.CollectingStartedAt != null && a.CollectingFinishedAt == null),
                            q => q.OrderByDescending(a => a.CollectingStartedAt));
                        if (activity != null)
                        {
                            activity.CollectingFinishedAt = l.Date;
                            activity.InitialCollectingStatus = fromStatus;
                            activity.FinalCollectingStatus = toStatus;
                            await FillOrderFromApiAsync(db, activity, l.OrderId);

                            // Check if this is part of a cart session and finish all orders in it
                            if (!string.IsNullOrEmpty(activity.CartSessionId))
                            {
                                // A missing OrdersInCartSession counts as 0, so the session
                                // recount below runs only when the value is exactly 1.
                                int ordersInSession = activity.OrdersInCartSession ?? 0;

                                // Only finish the entire session if this is the ONLY order (1 of 1)
                                // Otherwise, each order in cart is tracked individually
                                if (ordersInSession == 1)
                                {
                                    // Find and update all other orders in the same session (in-memory + DB) bez duplikatów (Distinct by Id)
                                    var localInSession = db.OrderInfo.Local
                                        .Where(a => a.CartSessionId == activity.CartSessionId)
                                        .Where(a => db.Entry(a).State != EntityState.Deleted)
                                        .ToList();
                                    var dbInSession = await db.OrderInfo
                                        .Where(a => a.CartSessionId == activity.CartSessionId)
                                        .ToListAsync();
                                    // Local and database rows are merged and reduced to one per
                                    // order id, so the count is the number of distinct orders in
                                    // the session.
                                    var ordersInCartSession = localInSession
                                        .Union(dbInSession)
                                        .GroupBy(o => o.OrderId)
                                        .Select(g => g.First())
                                        .ToList();

                                    int totalOrdersInSession = ordersInCartSession.Count;
                                    foreach (var order in ordersInCartSession)
                                    {
                                        order.OrdersInCartSession = totalOrdersInSession;
                                    }

                                    _log.LogInformation($"Cart collecting finished - Session: {activity.CartSessionId}, OrderId: {l.OrderId}, Status: {fromStatus} -> {toStatus}, Total orders in session: {totalOrdersInSession}, Duration: {activity.CollectingDurationPerOrderSeconds:F1}s, Items: {activity.ItemsCount}, Lines: {activity.OrderLinesCount}");
                                }
                                else
                                {
                                    // Multiple carts scenario - each order tracked individually
                                    _log.LogInformation($"Cart collecting finished - Session: {activity.CartSessionId}, OrderId: {l.OrderId}, Status: {fromStatus} -> {toStatus}, Duration: {activity.CollectingDurationPerOrderSeconds:F1}s, Items: {activity.ItemsCount}, Lines: {activity.OrderLinesCount}");
                                }
                            }
                            else
                            {
                                // Not a cart session - traditional independent scanning
                                var logger = _log;
                                logger.LogInformation($"Collecting finished - OrderId: {l.OrderId}, UserId: {activity.CollectingUserId}, From: {fromStatus} -> To: {toStatus}, Duration: {activity.CollectingDurationPerOrderSeconds:F1}s, Items: {activity.ItemsCount}, Lines: {activity.OrderLinesCount}");
                            }
                        }
                        else if (_defaultCollectingTimeSeconds > 0 && userId > 0)
                        {
                            // No activity found, simulate it
                            var existingSimulated = await FindOrderInfoAsync(db, l.OrderId);
                            // No row at all: create one holding only the simulated collecting.
                            if (existingSimulated == null)
                            {
                                var simulatedActivity = new OrderInfo
                                {
                                    OrderId = l.OrderId,
                                    CollectingUserId = userId,
                                    CollectingStartedAt = l.Date.AddSeconds(-_defaultCollectingTimeSeconds),
                                    CollectingFinishedAt = l.Date,
                                    InitialCollectingStatus = fromStatus,
                                    FinalCollectingStatus = toStatus,
                                    CollectingTimeSimulated = true,
                                    CreatedAt = l.Date
                                };
                                db.OrderInfo.Add(simulatedActivity);
                                await FillOrderFromApiAsync(db, simulatedActivity, l.OrderId);

                                _log.LogInformation($"Collecting finished (SIMULATED) - OrderId: {l.OrderId}, UserId: {userId}, Status: {fromStatus} -> {toStatus}, Simulated duration: {_defaultCollectingTimeSeconds}s, Items: {simulatedActivity.ItemsCount}, Lines: {simulatedActivity.OrderLinesCount}");
                            }
                            else if (existingSimulated.CollectingStartedAt == null && existingSimulated.CollectingFinishedAt == null)
                            {
                                existingSimulated.CollectingUserId = userId;
                                existingSimulated.CollectingStartedAt = l.Date.AddSeconds(-_defaultCollectingTimeSeconds);
                                existingSimulated.CollectingFinishedAt = l.Date;
                                existingSimulated.InitialCollectingStatus = fromStatus;
                                existingSimulated.FinalCollectingStatus = toStatus;
                                existingSimulated.CollectingTimeSimulated = true;
                                await FillOrderFromApiAsync(db, existingSimulated, l.OrderId);

                                _log.LogInformation($"Collecting finished (SIMULATED, on skeleton) - OrderId: {l.OrderId}, UserId: {userId}, Status: {fromStatus} -> {toStatus}, Simulated duration: {_defaultCollectingTimeSeconds}s, Items: {existingSimulated.ItemsCount}, Lines: {existingSimulated.OrderLinesCount}");
                            }
                        }
                        else
                        {
                            _log.LogWarning($"No unfinished collecting activity found for OrderId: {l.OrderId} when changing to status: {toStatus}. Configure DefaultCollectingTimeSeconds to simulate.");
                        }
                    }

                    // Check for packing finish (from status change)
                    if (_packingFinishedFromStatuses.Contains(fromStatus) && fromStatus != toStatus)
                    {
                        await FinishPackingAsync(db, l.OrderId, userId, l.Date, fromStatus, toStatus, "status change");
                    }

                    // Wczesne pobranie: zamówienie właśnie trafiło do kolejki pobrania – tylko uzupełnienie danych
                    if (_earlyFetchPickupStatuses.Contains(toStatus))
                    {
                        await IngestOrderEarlyAsync(db, l.OrderId, l.Date);
                    }
                    // Anulowanie: zamówienie oznaczane jako anulowane, pozycje usuwane
                    else if (_earlyFetchCancelStatuses.Contains(toStatus))
                    {
                        await MarkOrderCancelledAsync(db, l.OrderId);
                    }

                    // Status zakończenia pakowania: rozliczenie pracy pakujących
                    if (_packerWorkloadEnabled && _packingDoneStatuses.Contains(toStatus))
                    {
                        await FinalizePackingByStatusAsync(db, l.OrderId, l.Date);
                    }

                    // LastStatus* — bieżący stan zamówienia
                    var cur = await FindOrderInfoAsync(db, l.OrderId);
                    if (cur is not null)
                    {
                        cur.LastStatus = toStatus;
                        cur.LastStatusAt = l.Date;
                        if (cur.DoneStatusReachedAt is null && _orderDoneStatuses.Contains(toStatus))
                            cur.DoneStatusReachedAt = l.Date;
                    }
                }
            }
            // Note tracking looks at every entry, including those that already matched one of the
            // branches above.
            if (_noteTrackingEnabled)
            {
                await TrackNoteAsync(db, l);
            }
        }

        /// <summary>
        /// Trims the text and collapses every whitespace run into one space, so the two journal
        /// forms of one note compare equal. Example: "  a\n  b " becomes "a b".
        /// </summary>
        private static string NormalizeNoteContent(string content)
        {
            string noteContent = content.Trim();
            noteContent = Regex.Replace(noteContent, @"\s+", " ");
            return noteContent;
        }

        private async Task TrackNoteAsync(ApplicationDbContext db, InspigoERPConnector.Shared.Sellasist.Models.SellasistLog l)
        {
            var now = DateTime.Now;
            // Pending entries whose journal time is more than 60 seconds before the current clock
            // are dropped first.
            var cutoff = now.AddSeconds(-60);

            // Purge expired pending entries
            foreach (var key in _pendingTriggers.Where(kv => kv.Value.Timestamp < cutoff).Select(kv => kv.Key).ToList())
                _pendingTriggers.Remove(key);
            foreach (var key in _pendingConfirmations.Where(kv => kv.Value.Timestamp < cutoff).Select(kv => kv.Key).ToList())
                _pendingConfirmations.Remove(key);

            // A numeric user id identifies the author; anything else is treated as the System
            // user.
            long? actorId = long.TryParse(l.UserId, out var parsed) ? parsed : (long?)null;

            // A Log.Add with a real user is saved at once, with its own id as the source for
            // deduplication.
            if (actorId.HasValue && l.Action.StartsWith("Dodano notatkę o treści:"))
            {
                // Log.Add received first
                var content = NormalizeNoteContent(l.Action["Dodano notatkę o treści:".Length..]);
                await SaveNoteAsync(db, l.OrderId, actorId, content, l.Date, l.Id);
            }
            else if (!actorId.HasValue && l.Action.StartsWith("Dodano notatkę o treści:"))
            {
                // Log.Add received as confirmation (System user)
                var content = NormalizeNoteContent(l.Action["Dodano notatkę o treści:".Length..]);
                var key = (l.OrderId, content);
                if (_pendingTriggers.TryGetValue(key, out var trigger) &&
                    Math.Abs((l.Date - trigger.Timestamp).TotalSeconds) <= 5)
                {
                    _pendingTriggers.Remove(key);
                    await SaveNoteAsync(db, l.OrderId, trigger.UserId, content, l.Date, l.Id);
                }
                else
                {
                    // No matching trigger yet, so the confirmation waits; a later entry with the
                    // same key replaces it.
                    _pendingConfirmations[key] = (l.Date, l.Id);
                }
            }
            else if (actorId.HasValue && l.Action.Contains("Dodaj notatkę o treści"))
            {
                // Note.Add received first
                int start = l.Action.IndexOf("Dodaj notatkę o treści");
                // The note text is the first bold fragment after the phrase; without one the entry
                // is ignored.
                var match = Regex.Match(l.Action[start..], @"<b>(.*?)</b>", RegexOptions.Singleline);
                if (!match.Success) return;
                var content = NormalizeNoteContent(WebUtility.HtmlDecode(match.Groups[1].Value));
                var key = (l.OrderId, content);
                if (_pendingConfirmations.TryGetValue(key, out var confirmation) &&
                    Math.Abs((l.Date - confirmation.Timestamp).TotalSeconds) <= 5)
                {
                    _pendingConfirmations.Remove(key);
                    // The note is saved with the confirmation's entry id, so the source log id is
                    // always the Log.Add entry whichever arrives first.
                    await SaveNoteAsync(db, l.OrderId, actorId, content, l.Date, confirmation.SourceLogId);
                }
                else
                {
                    // No matching confirmation yet, so the trigger waits for up to 60 seconds of
                    // journal time; unmatched triggers are never saved.
                    _pendingTriggers[key] = (l.Date, actorId.Value, l.Id);
                }
            }
        }

        private async Task SaveNoteAsync(ApplicationDbContext db, long orderId, long? userId, string content, DateTime addedAt, long sourceLogId)
        {
            // Filters run before the duplicate check, so a filtered note leaves no row.
            if (_noteTrackingOnlyWithUserId && userId == null) return;
            if (_noteFilterTexts.Count > 0 && !_noteFilterTexts.Any(f => content.Contains(f, StringComparison.OrdinalIgnoreCase)))
                return;

            // Idempotencja: ta sama pozycja dziennika nie zapisuje notatki podwójnie
            bool exists = db.OrderNoteLogs.Local.Any(n => n.SourceLogId == sourceLogId);
            // The same source entry never produces two rows, whether the first row is unsaved or
            // already in the database.
            if (!exists)
                exists = await db.OrderNoteLogs.AnyAsync(n => n.SourceLogId == sourceLogId);
            if (exists) return;

            db.OrderNoteLogs.Add(new OrderNoteLog
            {
                OrderId = orderId,
                UserId = userId,
                NoteContent = content,
                AddedAt = addedAt,
                CreatedAt = DateTime.Now,
                SourceLogId = sourceLogId
            });

            // Only the first 50 characters of the note go to the log line.
            _log.LogInformation($"Note tracked - OrderId: {orderId}, UserId: {userId?.ToString() ?? "System"}, Content: {content[..Math.Min(50, content.Length)]}");
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }

        /// <summary>
        /// In demo mode nothing is initialised and no timer is created, so DoWork never runs.
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken)
        {
            // Check if demo mode is enabled - if so, skip all Sellasist operations
            if (_demoSettings.Enabled)
            {
                _log.LogInformation("Demo mode is enabled - SellasistJournalHostedService will not fetch real data");
                return;
            }

            try
            {
                // On an initialisation failure the method returns before the timer exists, leaving
                // the service idle until the application restarts.
                await _sellasistApi.InitializeAsync();
                _log.LogInformation("Sellasist API zainicjalizowane z ustawień z bazy danych");
                await ReloadSettingsAsync();
            }
            catch (Exception ex)
            {
                _log.LogError("Błąd podczas inicjalizacji Sellasist API: " + ex.Message);
                _log.LogError("Usługa zostanie zatrzymana. Skonfiguruj ustawienia w zakładce Ustawienia.");
                return;
            }

            await Task.Delay(10);
            // Runs in the background, so StartAsync returns before the state is loaded; the timer
            // is created only at the end of this task, after _sellasistUserState is set.
            _ = Task.Run(async () =>
            {
                await using (var db = _contextFactory.CreateDbContext())
                {
                    // Only the first state row is used; on first start the cursor begins two days
                    // back.
                    var userState = db.SellasistUserState.FirstOrDefault();
                    if (userState == null)
                    {
                        userState = new SellasistUserState();
                        userState.LastJournalDate = DateTime.Now.AddDays(-2);
                        _log.LogInformation("Inicjacja logów Sellasist");
                        await db.AddAsync(userState);
                        await db.SaveChangesAsync();
                    }
                    _sellasistUserState = userState;
                    if (!string.IsNullOrWhiteSpace(_sellasistUserState.UsedLogs))
                    {
                        // Restored ids get a time one second ago, so they expire 600 seconds after
                        // the start.
                        foreach (var x in _sellasistUserState.UsedLogs.Split(','))
                            usedLogs.Add(long.Parse(x), DateTime.Now.AddSeconds(-1));
                    }
                }
                int nextEvent = 10;
                _log.LogInformation($"Uruchamiam sprawdzanie logów za {nextEvent} sekund...");
                // The first run starts 10 seconds after the state has loaded; later runs are
                // scheduled by DoWork itself.
                _timer = new Timer(DoWork, null, TimeSpan.FromSeconds(nextEvent), Timeout.InfiniteTimeSpan);
            });
        }
        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_demoSettings.Enabled)
                return; // Nie zatrzymujemy nic w trybie demo

            // Raised before saving, so a running DoWork stops at its next entry.
            CloseRequested = true;

            // The state is null when start-up never finished loading it; otherwise the pruned id
            // list and the current cursor are saved.
            if (_sellasistUserState != null)
            {
                await using (var db = _contextFactory.CreateDbContext())
                {
                    foreach (var x in usedLogs.Where(x => x.Value < DateTime.Now.AddSeconds(-600)).ToList())
                        usedLogs.Remove(x.Key);
                    _sellasistUserState.UsedLogs = String.Join(",", usedLogs.Keys);
                    db.Update(_sellasistUserState);
                    await db.SaveChangesAsync();
                }
            }

            _log.LogInformation("is Stopping");
            // Waits for the chunk loop to notice CloseRequested; DoingWork is false outside that
            // loop.
            while (DoingWork)
                await Task.Delay(200);
            // A due time of -1 disables the timer before the reference is cleared.
            _timer?.Change(-1, 0);
            _timer = null;
        }
    }
}
