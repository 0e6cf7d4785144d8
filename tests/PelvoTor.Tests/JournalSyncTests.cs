/*
 * Journal processing tests against the shared `PanelApp` fixture, whose `Journal`, `Orders` and
 * `Products` fill the test Sellasist answers. `JournalAsync` resets the settings, initialises
 * `SellasistApiServer`, finds the journal hosted service and runs its private settings reload
 * through reflection. `ProcessAsync` then fetches the entries through the client, checks their
 * order and passes each to the private `TrackOrderActivity` in one `DbContext`, saving once at the
 * end. Each test uses its own order ids and reads the results from a fresh context, because the
 * fixture and its database are shared by the whole class.
 */
using System.Reflection;
using InspigoERPConnector.Shared.Sellasist.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelvoTor.BackgroundServices;
using PelvoTor.Data;
using PelvoTor.Services;

namespace PelvoTor.Tests;

/// <summary>
/// The journal service as the app builds it. Its timer stays behind the licence check (the panel refuses),
/// so the tests hand the journal entries, fetched from the test's Sellasist answers, to its own per-entry processing.
/// </summary>
public sealed class JournalSyncTests(PanelApp app) : IClassFixture<PanelApp>
{
    /// <summary>
    /// Midnight yesterday. Every entry falls at 08:00 plus its minute offset, and orders are dated
    /// 07:00.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-1);

    private async Task<SellasistJournalHostedService> JournalAsync(Action<AppSettings> configure)
    {
        await app.ResetSettingsAsync(configure);
        // This runs after `ResetSettingsAsync`, so the client initialisation and the reload both
        // see the settings the test just configured.
        await app.Services.GetRequiredService<SellasistApiServer>().InitializeAsync();
        // `Single` throws unless exactly one journal service is registered.
        var journal = app.Services.GetServices<IHostedService>().OfType<SellasistJournalHostedService>().Single();
        await Private(journal, "ReloadSettingsAsync");
        return journal;
    }

    /// <summary>
    /// The method is looked up by name among non-public instance methods. A wrong name gives null
    /// and then fails at `Invoke`. An exception raised inside the async method surfaces when the
    /// returned `Task` is awaited.
    /// </summary>
    private static Task Private(object target, string method, params object?[] args)
        => (Task)target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args)!;

    /// <summary>Serves the entries as the journal, fetches them through the client and processes them as DoWork does.</summary>
    private async Task ProcessAsync(SellasistJournalHostedService journal, params SellasistLog[] entries)
    {
        app.Journal = [.. entries];
        var served = await app.Services.GetRequiredService<SellasistApiServer>()
            .GetAllJournalsFromDateWithAndWithoutTag(entries.Min(e => e.Date).AddSeconds(-30), entries.Max(e => e.Date).AddHours(5));
        // One test serves its entries out of date order (minute 9 before minute 1), so this checks
        // that the client sorts them.
        Assert.Equal(entries.OrderBy(e => e.Date).Select(e => e.Id), served.Select(e => e.Id)); // oldest first

        await using var db = await Db();
        foreach (var l in served)
        {
            // A null or non-numeric `UserId` leaves `userId` at 0, because `TryParse` sets its out
            // value to 0 on failure.
            int.TryParse(l.UserId, out var userId);
            await Private(journal, "TrackOrderActivity", db, l, userId, null, null);
        }
        // The changes from all entries are written in one save after the loop.
        await db.SaveChangesAsync();
    }

    private Task<ApplicationDbContext> Db()
        => app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();

    private static SellasistLog Entry(long id, long orderId, string? userId, string action, int minute)
        => new() { Id = id, OrderId = orderId, UserId = userId, Action = action, Date = Day.AddHours(8).AddMinutes(minute) };

    /// <summary>
    /// An anonymous object in the snake-case shape the client reads. Each cart line weighs 0.5 and
    /// gets an EAN of "590" followed by its SKU. The deadline is `Day` as a date string.
    /// </summary>
    private void ServeOrder(long id, params (string ProductId, string Sku, decimal Quantity)[] lines)
        => app.Orders[id] = new
        {
            id,
            date = Day.AddHours(7),
            deadline = Day.ToString("yyyy-MM-dd"),
            status = new { name = "Nowe" },
            shipment = new { id = "1", name = "InPost Paczkomaty" },
            carts = lines.Select(l => new
            {
                product_id = l.ProductId, symbol = l.Sku, ean = "590" + l.Sku, name = "Produkt " + l.Sku,
                location = "A1", quantity = l.Quantity, weight = 0.5m, price = 10m
            }).ToArray(),
        };

    [Fact]
    public async Task CollectingEntriesGiveCollectorTimesAndCart()
    {
        ServeOrder(60001, ("7001", "SKU-1", 1));
        var journal = await JournalAsync(s => s.CollectingFinishedStatuses = ["ZEBRANE"]);

        // The entries fall at minutes 0, 1 and 6. The start comes from the first, the cart name
        // from the bold tag of the second, and the finish and final status from the change into a
        // configured `CollectingFinishedStatuses` value.
        await ProcessAsync(journal,
            Entry(1101, 60001, "7", "[WMS] Rozpoczęcie zbierania zamówienia", 0),
            Entry(1102, 60001, "7", "[WMS] Przypisanie zamówienia do wózka <b>W1</b>", 1),
            Entry(1103, 60001, "7", "Zmiana statusu zamówienia z <b>W realizacji</b> na <b>ZEBRANE</b>", 6));

        await using var db = await Db();
        var order = await db.OrderInfo.SingleAsync(o => o.OrderId == 60001);
        Assert.Equal(7, order.CollectingUserId);
        Assert.Equal(Day.AddHours(8), order.CollectingStartedAt);
        Assert.Equal(Day.AddHours(8).AddMinutes(6), order.CollectingFinishedAt);
        Assert.Equal("W1", order.CartName);
        Assert.Equal("ZEBRANE", order.FinalCollectingStatus);
    }

    [Fact]
    public async Task PackedByFieldAndPackingDoneStatusGivePackingAndAPackingEvent()
    {
        ServeOrder(60002, ("7999", "SKU-9", 2));
        // The packer comes from the new value of the additional field named in
        // `PackedByFieldName`. A user mapping is created under that name, and its id is asserted
        // below.
        var journal = await JournalAsync(s =>
        {
            s.PackerWorkloadEnabled = true;
            s.PackedByFieldName = "Pakował";
            s.PackingDoneStatuses = ["Spakowane"];
            s.DefaultProductMinutes = 3;
        });

        await ProcessAsync(journal,
            Entry(1201, 60002, "8", "Zmiana wartości pola dodatkowego \"Pakował\" z \"\" na \"Jan Kowalski\"", 20),
            Entry(1202, 60002, "8", "Zmiana statusu zamówienia z <b>ZEBRANE</b> na <b>Spakowane</b>", 25));

        await using var db = await Db();
        var packer = await db.UserMappings.SingleAsync(u => u.UserName == "Jan Kowalski");
        var order = await db.OrderInfo.SingleAsync(o => o.OrderId == 60002);
        Assert.Equal(packer.UserId, order.PackingUserId);
        Assert.Equal(Day.AddHours(8).AddMinutes(25), order.PackingStartedAt);
        // The start is the status change at minute 25. The finish is 25 + 2 units × 3 default
        // minutes = 31.
        Assert.Equal(Day.AddHours(8).AddMinutes(31), order.PackingFinishedAt); // 2 szt. × 3 min domyślnie
        var packing = await db.PackingEvents.SingleAsync(e => e.OrderId == 60002);
        Assert.Equal(packer.UserId, packing.PackerUserId);
        Assert.Equal(6m, packing.TotalWeight);
        Assert.Equal("Spakowane", order.LastStatus);
    }

    [Fact]
    public async Task EarlyFetchedOrderGetsItsItemsFromTheCarts()
    {
        ServeOrder(60003, ("7001", "SKU-1", 2), ("7002", "SKU-2", 1));
        var journal = await JournalAsync(s => s.EarlyFetchPickupStatuses = ["Do pobrania"]);

        // The change into an `EarlyFetchPickupStatuses` value makes the service fetch order 60003
        // from the served orders and store its cart lines.
        await ProcessAsync(journal, Entry(1301, 60003, "7", "Zmiana statusu zamówienia z <b>Nowe</b> na <b>Do pobrania</b>", 0));

        await using var db = await Db();
        var items = await db.OrderItems.Where(i => i.OrderId == 60003).OrderBy(i => i.Sku).ToListAsync();
        Assert.Equal(["SKU-1", "SKU-2"], items.Select(i => i.Sku));
        Assert.Equal([7001L, 7002L], items.Select(i => i.ProductId!.Value));
        Assert.Equal([2m, 1m], items.Select(i => i.Quantity));
        var order = await db.OrderInfo.SingleAsync(o => o.OrderId == 60003);
        // 3 items = 2 + 1, 2 lines, and weight 1.5 = 3 units × 0.5.
        Assert.Equal((3, 2, 1.5m), (order.ItemsCount, order.OrderLinesCount, order.TotalWeight));
        Assert.Equal("InPost Paczkomaty", order.ShipmentName);
        Assert.Equal(Day, order.ShipDeadline);
    }

    [Fact]
    public async Task CountedStatusChangeIsLoggedWithFromAndTo()
    {
        // No order is served for 60004, yet the status log is written from the journal entry
        // alone.
        var journal = await JournalAsync(s => s.CountedStatuses = ["BRAKI DO DONIESIENIA"]);

        await ProcessAsync(journal,
            Entry(1401, 60004, "7", "Zmiana statusu zamówienia z <b>W realizacji</b> na <b>BRAKI DO DONIESIENIA</b>", 9),
            Entry(1402, 60004, "7", "Zmiana statusu zamówienia z <b>Nowe</b> na <b>W realizacji</b>", 1));

        await using var db = await Db();
        var log = await db.StatusChangeLogs.SingleAsync(s => s.OrderId == 60004);
        // Only the change into the counted status, at minute 9, is logged. The other change is
        // not, as `SingleAsync` shows.
        Assert.Equal(("W realizacji", "BRAKI DO DONIESIENIA", 7, Day.AddHours(8).AddMinutes(9)), (log.FromStatus, log.ToStatus, log.UserId, log.ChangedAt));
    }

    [Fact]
    public async Task NotesAreStoredWhenTheyMatchTheFilters()
    {
        var journal = await JournalAsync(s => { s.NoteTrackingEnabled = true; s.NoteFilterTexts = ["pilne"]; });

        await ProcessAsync(journal,
            Entry(1501, 60005, "8", "Dodano notatkę o treści: PILNE:  klient prosi o   telefon", 10),
            Entry(1502, 60005, "8", "Dodano notatkę o treści: zwykła uwaga", 11));

        await using var db = await Db();
        var note = await db.OrderNoteLogs.SingleAsync(n => n.OrderId == 60005);
        // The filter "pilne" matches "PILNE" regardless of case. The stored text follows the note
        // prefix with runs of spaces collapsed to one, and the note without the filter text is not
        // stored.
        Assert.Equal(("PILNE: klient prosi o telefon", 8L, 1501L), (note.NoteContent, note.UserId, note.SourceLogId));
    }

    [Fact]
    public async Task CancellationMarksTheOrderAndDropsItsItems()
    {
        ServeOrder(60006, ("7001", "SKU-1", 1));
        var journal = await JournalAsync(s => { s.EarlyFetchPickupStatuses = ["Do pobrania"]; s.EarlyFetchCancelStatuses = ["Anulowane"]; });

        // The pickup status first stores the order's items. The later cancel status then marks the
        // order cancelled and removes those items.
        await ProcessAsync(journal,
            Entry(1601, 60006, "7", "Zmiana statusu zamówienia z <b>Nowe</b> na <b>Do pobrania</b>", 0),
            Entry(1602, 60006, "7", "Zmiana statusu zamówienia z <b>Do pobrania</b> na <b>Anulowane</b>", 30));

        await using var db = await Db();
        Assert.True((await db.OrderInfo.SingleAsync(o => o.OrderId == 60006)).IsCancelled);
        Assert.False(await db.OrderItems.AnyAsync(i => i.OrderId == 60006));
    }

    [Fact]
    public async Task ProductCatalogSyncTakesPointsFromTheFieldAndKeepsTheCategory()
    {
        await app.ResetSettingsAsync(s => s.ProductPointsAdditionalFieldId = 5);
        await using (var db = await Db())
        {
            // All products are removed first, because the class shares one database and only the
            // seeded product must exist.
            db.Products.RemoveRange(db.Products);
            db.Products.Add(new Product { ProductId = 7101, Sku = "STARE", Category = "Chemia", Points = 9 });
            await db.SaveChangesAsync();
        }
        app.Products =
        [
            new { id = 7101, symbol = "SKU-1", ean = "5901", name = "Pasta", weight = 0.15m, additional_fields = new[] { new { field_id = 5, value = "2,5" } } },
            new { id = 7102, symbol = "SKU-2", ean = "5902", name = "Szczoteczka", weight = 0.05m, additional_fields = new[] { new { field_id = 4, value = "7" } } },
        ];

        // Field 5 holds "2,5", which is read as 2.5 points. Product 7102 only has field 4, so its
        // points stay null.
        var result = await app.Services.GetRequiredService<ProductCatalogSyncService>().SyncNowAsync(true);

        Assert.True(result.Ran);
        await using var check = await Db();
        var pasta = await check.Products.SingleAsync(p => p.ProductId == 7101);
        // `Sku` and `Name` are overwritten from the panel, while the locally set `Category`
        // survives the sync.
        Assert.Equal(("SKU-1", "Pasta", 2.5m, "Chemia"), (pasta.Sku, pasta.Name, pasta.Points, pasta.Category));
        Assert.Null((await check.Products.SingleAsync(p => p.ProductId == 7102)).Points);
        var cache = app.Services.GetRequiredService<ProductMinutesCache>();
        Assert.True(cache.TryGetMinutes(7101, out var minutes));
        // The points of a product also become its minutes in `ProductMinutesCache`. A product
        // without points gets no entry.
        Assert.Equal(2.5m, minutes);
        Assert.False(cache.TryGetMinutes(7102, out _));
        Assert.NotNull(cache.LastRefreshedAt);
    }

    [Fact]
    public async Task ProductCatalogSyncSaysWhyItDidNotRunWithoutSettings()
    {
        await using (var db = await Db())
        {
            // With no `AppSettings` rows the sync can't configure the client. It returns `Ran` as
            // false with a message instead of throwing.
            db.AppSettings.RemoveRange(db.AppSettings);
            await db.SaveChangesAsync();
        }

        var result = await app.Services.GetRequiredService<ProductCatalogSyncService>().SyncNowAsync(true);

        Assert.False(result.Ran);
        Assert.Equal("Brak konfiguracji Sellasist — uzupełnij ustawienia.", result.Message);
    }
}
