/*
 * Tests the Settings page against a fake order API and licence panel that PanelApp serves on a
 * loopback port beside the real app. PanelApp's constructor starts the fake server first and
 * records its address. It then points SELLASIST_API_URL and the License:BaseUrl setting at that
 * address, so the app, which is built on first use, sends its HTTP calls to the fake endpoints.
 * Each test resets the single settings row with ResetSettingsAsync and renders the page with
 * bUnit, using the app's scope as fallback. It drives the page by element ids and button text,
 * then reads the database directly to confirm what was saved.
 */
using System.Text.Json;
using Bunit;
using InspigoERPConnector.Shared.Sellasist.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Components.Pages;
using PelvoTor.Data;

namespace PelvoTor.Tests;

/// <summary>
/// The app, with SELLASIST_API_URL and its licence panel URL pointed at answers that the test serves on 127.0.0.1:
/// statuses, orders, products and the journal as Sellasist serves them, and a licence panel that refuses.
/// </summary>
public sealed class PanelApp : PelvoTorApp
{
    /// <summary>
    /// The fake endpoints demand this key in the apiKey header. ResetSettingsAsync stores it by
    /// default.
    /// </summary>
    public const string ApiKey = "klucz-testowy";
    public readonly WebApplication Panel;
    /// <summary>
    /// Tests can fill these in-memory collections, and the endpoints read them on every request.
    /// </summary>
    public readonly Dictionary<long, object> Orders = new();
    public List<object> Products = new();
    public List<SellasistLog> Journal = new();

    public PanelApp()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system pick a free port; the actual address is read after
        // start.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Snake-case JSON names, so a property OrderId is served as order_id.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        Panel = builder.Build();
        // Any request under /api/v1 with a missing or wrong key gets 401 before reaching its
        // handler.
        var api = Panel.MapGroup("/api/v1").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers["apiKey"] == ApiKey ? await next(ctx) : Results.Unauthorized());
        api.MapGet("/statuses", () => new[] { new { name = "Nowe" }, new { name = "ZEBRANE" }, new { name = "Spakowane" } });
        api.MapGet("/orders/{id:long}", (long id) => Orders.TryGetValue(id, out var order) ? Results.Json(order) : Results.NotFound());
        // Pages with Skip and Take, so offset 100 with limit 100 returns items 100 to 199, and an
        // empty list once past the end.
        api.MapGet("/products", (int offset, int limit) => Products.Skip(offset).Take(limit));
        api.MapGet("/orders_logs", (DateTime date_from, DateTime date_to, int offset, int limit) =>
            Journal.Where(l => l.Date >= date_from && l.Date <= date_to).Skip(offset).Take(limit));
        // /check lies outside the key-checked group and refuses every licence with status 0 and a
        // message.
        Panel.MapGet("/check", () => Results.Json(new { status = 0, message = "Nie znaleziono klucza." }, statusCode: 404));
        // A constructor cannot await, so it blocks until the server is listening, which is needed
        // before the address can be read.
        Panel.StartAsync().GetAwaiter().GetResult();
        // Only now does the address carry the port that was actually bound.
        Url = Panel.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        // Environment variables are process-wide, so this also reaches the app that the factory
        // builds later.
        Environment.SetEnvironmentVariable("SELLASIST_API_URL", Url);
    }

    public string Url { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("License:BaseUrl", Url);

    public async Task<AppSettings> ResetSettingsAsync(Action<AppSettings> change)
    {
        await using var db = await Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        // Removing all rows first leaves exactly one, which SavedSettingsAsync's SingleAsync
        // requires.
        db.AppSettings.RemoveRange(db.AppSettings);
        var settings = new AppSettings { SellasistApiKey = ApiKey, SellasistPanelName = "magazyn" };
        // The test's changes are applied to the defaults before the row is inserted.
        change(settings);
        db.AppSettings.Add(settings);
        await db.SaveChangesAsync();
        return settings;
    }

    public override async ValueTask DisposeAsync()
    {
        // Cleared so that apps built later in the same process do not inherit the fake address.
        // The app is disposed before the server it calls.
        Environment.SetEnvironmentVariable("SELLASIST_API_URL", null);
        await base.DisposeAsync();
        await Panel.DisposeAsync();
    }
}

public sealed class SettingsPageTests(PanelApp app) : IClassFixture<PanelApp>, IDisposable
{
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }

    /// <summary>
    /// Wires the context to the app's scope and renders the page; each test calls it once.
    /// </summary>
    private IRenderedComponent<Settings> Render()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        return _ctx.Render<Settings>();
    }

    private async Task<AppSettings> SavedSettingsAsync()
    {
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        // SingleAsync fails unless exactly one settings row exists.
        return await db.AppSettings.AsNoTracking().SingleAsync();
    }

    private static async Task Click(IRenderedComponent<Settings> page, string text)
        => await page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new());

    [Fact]
    public async Task PageShowsTheSavedSettings()
    {
        await app.ResetSettingsAsync(s => { s.SellasistApiKey = ""; s.SellasistPanelName = "magazyn-abc"; s.LicenseKey = "klucz-123"; s.CourierOverdueDays = 5; });

        var page = Render();

        await page.WaitForAssertionAsync(() => Assert.Equal("magazyn-abc", page.Find("#panelName").GetAttribute("value")));
        Assert.Equal("klucz-123", page.Find("#licenseKey").GetAttribute("value"));
        // The stored CourierOverdueDays of 5 appears as the input's value.
        Assert.Equal("5", page.Find("#overdueDays").GetAttribute("value"));
    }

    [Fact]
    public async Task ConnectionTestLoadsStatusesAndSavingPersistsTheChoice()
    {
        await app.ResetSettingsAsync(s => s.SellasistApiKey = "");
        var page = Render();

        await Click(page, "Testuj połączenie");
        // The empty key is rejected without a request, so no wait is needed.
        Assert.Contains("Klucz API nie może być pusty", page.Markup);

        await page.Find("#apiKey").ChangeAsync(new() { Value = PanelApp.ApiKey });
        await Click(page, "Testuj połączenie");
        // The fake server returns three statuses, hence the count of 3.
        await page.WaitForAssertionAsync(() => Assert.Contains("Połączenie udane! Pobrano 3 statusów.", page.Markup));

        // The checkbox id is built from the status name.
        await page.Find("#collect-ZEBRANE").ChangeAsync(new() { Value = true });
        await page.Find("#showCourier").ChangeAsync(new() { Value = true });
        await Click(page, "Zapisz");
        await page.WaitForAssertionAsync(() => Assert.Contains("Ustawienia zostały zapisane pomyślnie!", page.Markup));

        var saved = await SavedSettingsAsync();
        // Only the one ticked status is saved.
        Assert.Equal(["ZEBRANE"], saved.CollectingFinishedStatuses);
        Assert.True(saved.ShowCourierStats);
        Assert.Equal(PanelApp.ApiKey, saved.SellasistApiKey);
    }

    [Fact]
    public async Task LicenceCheckShowsThePanelsRefusal()
    {
        // The fake /check refuses every key. The expected text is that refusal's message after the
        // page's own prefix.
        await app.ResetSettingsAsync(s => { s.SellasistApiKey = ""; s.LicenseKey = "3F2504E0-4F89-11D3-9A0C-0305E82C3301"; });
        var page = Render();

        await Click(page, "Sprawdź licencję");

        await page.WaitForAssertionAsync(() => Assert.Contains("Licencja nieprawidłowa: Licencja nieaktywna (status: Error). Nie znaleziono klucza.", page.Markup));
    }

    [Fact]
    public async Task CourierGroupWithItsScheduleIsSavedAndListed()
    {
        await app.ResetSettingsAsync(s => s.SellasistApiKey = ""); // bez automatycznego wczytania statusów
        var page = Render();

        await Click(page, "Dodaj grupę kurierów");
        await page.Find("#groupName").ChangeAsync(new() { Value = "InPost popołudnie" });
        await page.FindAll(".modal-body input[type=time]")[1].ChangeAsync(new() { Value = "15:30" }); // poniedziałek, odbiór
        // Saving the group should list its pickup time under the couriers section.
        await Click(page, "Zapisz grupę");

        await page.WaitForAssertionAsync(() => Assert.Contains("Poniedziałek 15:30", page.Find("#sec-couriers").TextContent));
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        var group = await db.CourierGroups.Include(g => g.Schedules).SingleAsync(g => g.Name == "InPost popołudnie");
        // Pickup times are stored as minutes since midnight: 15 × 60 + 30 = 930.
        Assert.Equal(930, group.Schedules.Single(s => s.DayOfWeek == 1).PickupMinutes);
        // The test expects exactly five active schedule rows for the new group.
        Assert.Equal(5, group.Schedules.Count(s => s.IsActive));
    }

    [Fact]
    public async Task RateChangeWithANoteAddsAHistoryRow()
    {
        await app.ResetSettingsAsync(s => s.SellasistApiKey = ""); // bez automatycznego wczytania statusów
        var page = Render();

        await page.Find("#normP").ChangeAsync(new() { Value = "42" });
        // The first click opens a dialog for a note; the button in the dialog footer confirms the
        // save.
        await Click(page, "Zapisz stawki");
        await page.Find("#rateNote").ChangeAsync(new() { Value = "Nowa norma od grudnia" });
        await page.FindAll(".modal-footer button").Single(b => b.TextContent == "Zapisz stawki").ClickAsync(new());

        await page.WaitForAssertionAsync(() => Assert.Contains("Nowa norma od grudnia", page.Find("#sec-rates table").TextContent));
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        // The new history row must carry both the changed norm and the note.
        Assert.Contains(await db.BonusRateHistories.ToListAsync(), r => r.NormaPickingZamH == 42 && r.Note == "Nowa norma od grudnia");
    }

    [Fact]
    public async Task RateEntryDeleteIsOfferedWhileTheHistoryHoldsMoreThanOne()
    {
        await app.ResetSettingsAsync(s => s.SellasistApiKey = "");
        await using (var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            // Replaces the history with exactly two entries: a closed one and an open one that
            // follows it.
            db.BonusRateHistories.RemoveRange(db.BonusRateHistories);
            db.BonusRateHistories.Add(new BonusRateHistory { EffectiveFrom = new DateTime(2000, 1, 1), EffectiveTo = new DateTime(2026, 11, 30), Note = "stare" });
            db.BonusRateHistories.Add(new BonusRateHistory { EffectiveFrom = new DateTime(2026, 12, 1), Note = "grudzień" });
            await db.SaveChangesAsync();
        }
        var page = Render();
        // While the history holds two entries, each row offers a delete button.
        await page.WaitForAssertionAsync(() => Assert.Equal(2, page.FindAll("#sec-rates button").Count(b => b.TextContent == "Usuń")));

        await page.FindAll("#sec-rates tr").First(r => r.TextContent.Contains("stare")).QuerySelectorAll("button").Single(b => b.TextContent == "Usuń").ClickAsync(new());

        await page.WaitForAssertionAsync(() => Assert.DoesNotContain("stare", page.Find("#sec-rates table").TextContent));
        Assert.Contains("grudzień", page.Find("#sec-rates table").TextContent);
        // Once only one entry is left, no delete button is offered.
        Assert.DoesNotContain(page.FindAll("#sec-rates button"), b => b.TextContent == "Usuń");
    }
}
