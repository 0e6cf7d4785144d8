using Bunit;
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

/// <summary>The app with its licence panel URL pointed at a refusing panel that the test serves on 127.0.0.1.</summary>
public sealed class SettingsApp : PelvoTorApp
{
    public readonly WebApplication Panel;

    public SettingsApp()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        Panel = builder.Build();
        Panel.MapGet("/api/v1/statuses", (HttpContext ctx) => ctx.Request.Headers["apiKey"] == "klucz-testowy"
            ? Results.Json(new[] { new { name = "Nowe" }, new { name = "ZEBRANE" }, new { name = "Spakowane" } })
            : Results.Unauthorized());
        Panel.MapGet("/check", () => Results.Json(new { status = 0, message = "Nie znaleziono klucza." }, statusCode: 404));
        Panel.StartAsync().GetAwaiter().GetResult();
        Url = Panel.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
    }

    public string Url { get; }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("License:BaseUrl", Url);

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await Panel.DisposeAsync();
    }
}

public sealed class SettingsPageTests(SettingsApp app) : IClassFixture<SettingsApp>, IDisposable
{
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }

    private IRenderedComponent<Settings> Render()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        return _ctx.Render<Settings>();
    }

    private async Task<AppSettings> SavedSettingsAsync()
    {
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        return await db.AppSettings.AsNoTracking().SingleAsync();
    }

    private async Task<AppSettings> ResetSettingsAsync(Action<AppSettings> change)
    {
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        db.AppSettings.RemoveRange(db.AppSettings);
        var settings = new AppSettings();
        change(settings);
        db.AppSettings.Add(settings);
        await db.SaveChangesAsync();
        return settings;
    }

    private static async Task Click(IRenderedComponent<Settings> page, string text)
        => await page.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new());

    [Fact]
    public async Task PageShowsTheSavedSettings()
    {
        await ResetSettingsAsync(s => { s.SellasistPanelName = "magazyn-abc"; s.LicenseKey = "klucz-123"; s.CourierOverdueDays = 5; });

        var page = Render();

        await page.WaitForAssertionAsync(() => Assert.Equal("magazyn-abc", page.Find("#panelName").GetAttribute("value")));
        Assert.Equal("klucz-123", page.Find("#licenseKey").GetAttribute("value"));
        Assert.Equal("5", page.Find("#overdueDays").GetAttribute("value"));
    }

    [Fact]
    public async Task ConnectionTestLoadsStatusesAndSavingPersistsTheChoice()
    {
        Environment.SetEnvironmentVariable("SELLASIST_API_URL", app.Url);
        try
        {
            await ResetSettingsAsync(s => { s.SellasistApiKey = ""; s.SellasistPanelName = "magazyn"; });
            var page = Render();

            await Click(page, "Testuj połączenie");
            Assert.Contains("Klucz API nie może być pusty", page.Markup);

            await page.Find("#apiKey").ChangeAsync(new() { Value = "klucz-testowy" });
            await Click(page, "Testuj połączenie");
            await page.WaitForAssertionAsync(() => Assert.Contains("Połączenie udane! Pobrano 3 statusów.", page.Markup));

            await page.Find("#collect-ZEBRANE").ChangeAsync(new() { Value = true });
            await page.Find("#showCourier").ChangeAsync(new() { Value = true });
            await Click(page, "Zapisz");
            await page.WaitForAssertionAsync(() => Assert.Contains("Ustawienia zostały zapisane pomyślnie!", page.Markup));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELLASIST_API_URL", null);
        }

        var saved = await SavedSettingsAsync();
        Assert.Equal(["ZEBRANE"], saved.CollectingFinishedStatuses);
        Assert.True(saved.ShowCourierStats);
        Assert.Equal("klucz-testowy", saved.SellasistApiKey);
    }

    [Fact]
    public async Task LicenceCheckShowsThePanelsRefusal()
    {
        await ResetSettingsAsync(s => s.LicenseKey = "3F2504E0-4F89-11D3-9A0C-0305E82C3301");
        var page = Render();

        await Click(page, "Sprawdź licencję");

        await page.WaitForAssertionAsync(() => Assert.Contains("Licencja nieprawidłowa: Licencja nieaktywna (status: Error). Nie znaleziono klucza.", page.Markup));
    }

    [Fact]
    public async Task CourierGroupWithItsScheduleIsSavedAndListed()
    {
        await ResetSettingsAsync(_ => { });
        var page = Render();

        await Click(page, "Dodaj grupę kurierów");
        await page.Find("#groupName").ChangeAsync(new() { Value = "InPost popołudnie" });
        await page.FindAll(".modal-body input[type=time]")[1].ChangeAsync(new() { Value = "15:30" }); // poniedziałek, odbiór
        await Click(page, "Zapisz grupę");

        await page.WaitForAssertionAsync(() => Assert.Contains("Poniedziałek 15:30", page.Find("#sec-couriers").TextContent));
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        var group = await db.CourierGroups.Include(g => g.Schedules).SingleAsync(g => g.Name == "InPost popołudnie");
        Assert.Equal(930, group.Schedules.Single(s => s.DayOfWeek == 1).PickupMinutes);
        Assert.Equal(5, group.Schedules.Count(s => s.IsActive));
    }

    [Fact]
    public async Task RateChangeWithANoteAddsAHistoryRow()
    {
        await ResetSettingsAsync(_ => { });
        var page = Render();

        await page.Find("#normP").ChangeAsync(new() { Value = "42" });
        await Click(page, "Zapisz stawki");
        await page.Find("#rateNote").ChangeAsync(new() { Value = "Nowa norma od grudnia" });
        await page.FindAll(".modal-footer button").Single(b => b.TextContent == "Zapisz stawki").ClickAsync(new());

        await page.WaitForAssertionAsync(() => Assert.Contains("Nowa norma od grudnia", page.Find("#sec-rates table").TextContent));
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        Assert.Contains(await db.BonusRateHistories.ToListAsync(), r => r.NormaPickingZamH == 42 && r.Note == "Nowa norma od grudnia");
    }
}
