/*
 * Renders Blazor pages with bUnit on top of real application services, then checks the outcome in
 * markup, over HTTP or in the database. MenuPagesTests shares one PelvoTorApp across its tests.
 * Each test creates its own service scope and bUnit context, and AsAdminAsync wires that context
 * to the scope with a faked signed-in admin. LiveDashboardTests does the same with the demo-data
 * app and changes the hidden metric keys between two renders.
 */
using System.Net;
using System.Security.Claims;
using Bunit;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Components.Pages;
using PelvoTor.Data;
using PelvoTor.Services;

namespace PelvoTor.Tests;

public sealed class MenuPagesTests(PelvoTorApp app) : IClassFixture<PelvoTorApp>, IDisposable
{
    /// <summary>
    /// The scope supplies scoped services such as UserManager to the tests and, through the
    /// fallback provider, to the rendered components.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    public void Dispose()
    {
        // The context is disposed first, so rendered components go away before the scope whose
        // services they use.
        _ctx.Dispose();
        _scope.Dispose();
    }

    /// <summary>
    /// Expects a seeded "admin" account and uses its Id, so pages that act on the current user work
    /// with a real record.
    /// </summary>
    private async Task<BunitContext> AsAdminAsync()
    {
        var admin = await _scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByNameAsync("admin");
        // Loose mode makes JS calls that were not set up return defaults instead of throwing.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Any service not registered in the bUnit context is resolved from the app scope.
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        var auth = _ctx.AddAuthorization();
        auth.SetAuthorized("admin");
        auth.SetRoles("Admin");
        auth.SetClaims(new Claim(ClaimTypes.NameIdentifier, admin!.Id));
        return _ctx;
    }

    [Fact]
    public async Task AdminCreatesAUserWhoOpensOnlyTheirPage()
    {
        var page = (await AsAdminAsync()).Render<UserManagement>();
        await page.Find("#newUserName").ChangeAsync(new() { Value = "magazynier" });
        await page.Find("#newUserPassword").ChangeAsync(new() { Value = "Magazyn-123!" });
        // Ticks only the notes permission, so the new user may open /notes but not /analytics.
        await page.Find("#new-perm-notes").ChangeAsync(new() { Value = true });
        await page.FindAll("button").First(b => b.TextContent == "Utwórz użytkownika").ClickAsync(new());
        await page.WaitForAssertionAsync(() => Assert.Contains("Utworzono użytkownika magazynier.", page.Markup));

        var client = app.Browser();
        // A redirect after login means the credentials were accepted. The client keeps the cookie
        // for the next requests.
        Assert.Equal(HttpStatusCode.Redirect, (await PelvoTorApp.LogInAsync(client, "magazynier", "Magazyn-123!")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/notes")).StatusCode);
        // A denied page redirects to AccessDenied rather than returning an error status.
        Assert.Equal("/Account/AccessDenied", (await client.GetAsync("/analytics")).Headers.Location!.AbsolutePath);
    }

    [Fact]
    public async Task DeletingTheBaseAdminIsRefusedWithTheServiceMessage()
    {
        var page = (await AsAdminAsync()).Render<UserManagement>();
        await page.WaitForAssertionAsync(() => Assert.Contains("admin", page.Find("tbody").TextContent));

        // Picks the row whose first cell is exactly "admin", so other names containing that text
        // don't match.
        var adminRow = page.FindAll("tbody tr").First(r => r.QuerySelector("td")!.TextContent == "admin");
        await adminRow.QuerySelectorAll("button").First(b => b.TextContent == "Usuń").ClickAsync(new());

        await page.WaitForAssertionAsync(() => Assert.Contains("Nie można usunąć bazowego konta admin.", page.Find(".alert-danger").TextContent));
        // Reading the database again proves the refusal happened in the service, not only in the
        // page.
        Assert.NotNull(await _scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>().FindByNameAsync("admin"));
    }

    [Fact]
    public async Task AnAdminWhoIsNotSuperAdminCannotTakeTheRoleOrThePasswordOfAnotherAdmin()
    {
        var users = _scope.ServiceProvider.GetRequiredService<UserManagementService>();
        var manager = _scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
        Assert.True((await users.CreateUserAsync("kierownik", "Kierownik-123!", true, [])).ok);
        Assert.True((await users.CreateUserAsync("zastepca", "Zastepca-123!", true, [])).ok);
        var actor = await manager.FindByNameAsync("kierownik");
        var target = await manager.FindByNameAsync("zastepca");

        // Removing the target's admin flag counts as assigning the Admin role, which only a
        // SuperAdmin may do.
        var (ok, error) = await users.UpdatePermissionsAsync(actor!.Id, target!.Id, makeAdmin: false, ["notes"]);

        Assert.False(ok);
        Assert.Equal("Tylko SuperAdmin może nadawać rolę Admin.", error);
        Assert.True(await manager.IsInRoleAsync(target, "Admin"));

        (ok, error) = await users.ChangePasswordAsync(actor.Id, target.Id, "Przejete-123!");
        Assert.False(ok);
        Assert.Equal("Tylko SuperAdmin może zmienić hasło konta Admin.", error);
        // The old password still works, so the refused change wrote nothing. Changing one's own
        // password is allowed.
        Assert.True(await manager.CheckPasswordAsync(target, "Zastepca-123!"));
        Assert.True((await users.ChangePasswordAsync(actor.Id, actor.Id, "Kierownik-456!")).ok);
    }

    [Fact]
    public async Task RenamedMappedUserShowsOnTheStatisticsPage()
    {
        var now = DateTime.Now;
        await using (var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            db.UserMappings.Add(new UserMapping { UserId = 990001, UserName = "Sellasist 990001" });
            // Collection times a few minutes ago place the order in today's statistics under
            // mapped user 990001.
            db.OrderInfo.Add(new OrderInfo { OrderId = 990101, CollectingUserId = 990001, CollectingStartedAt = now.AddMinutes(-5),
                CollectingFinishedAt = now.AddMinutes(-2), ItemsCount = 1, OrderLinesCount = 1, CreatedAt = now });
            await db.SaveChangesAsync();
        }
        var ctx = await AsAdminAsync();

        var mapping = ctx.Render<UserMappings>();
        await mapping.Find("#name-990001").ChangeAsync(new() { Value = "Janina Nowak" });
        await mapping.FindAll("button").First(b => b.TextContent == "Zapisz").ClickAsync(new());
        await mapping.WaitForAssertionAsync(() => Assert.Contains("Zapisano.", mapping.Markup));

        var home = ctx.Render<Home>();
        // Home loads its data asynchronously, so the assertion retries for up to ten seconds.
        await home.WaitForAssertionAsync(() => Assert.Contains("Janina Nowak", home.Markup), TimeSpan.FromSeconds(10));
    }
}

/// <summary>
/// Runs in the "demo" collection with the demo-data app, not in parallel with other tests in that
/// collection.
/// </summary>
[Collection("demo")]
public sealed class LiveDashboardTests(DemoPelvoTorApp app) : IDisposable
{
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }

    /// <summary>
    /// Overwrites the hidden keys on the first AppSettings row. Called with no keys, it clears the
    /// list.
    /// </summary>
    private async Task SetHiddenAsync(params string[] keys)
    {
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        var settings = await db.AppSettings.FirstAsync();
        settings.HiddenMetricKeys = [.. keys];
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task DemoDataShowsTodaysKpisAndAHiddenKeyRemovesItsTile()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);

        // Copies demo data onto today so the "today" KPIs are not zero.
        await app.CopyLastCollectedDayToTodayAsync();
        await SetHiddenAsync();
        var page = _ctx.Render<LiveDashboard>();
        await page.WaitForAssertionAsync(() => Assert.NotEmpty(page.FindAll("[data-metric]")), TimeSpan.FromSeconds(10));
        var collected = page.Find("[data-metric='dash.kpi.collectedToday'] .kpi-value").TextContent;
        Assert.True(int.Parse(collected) > 0);

        await SetHiddenAsync("dash.kpi.packedToday");
        // A new render reads the setting again, since the earlier page keeps what it loaded.
        var hidden = _ctx.Render<LiveDashboard>();
        await hidden.WaitForAssertionAsync(() => Assert.NotEmpty(hidden.FindAll("[data-metric]")), TimeSpan.FromSeconds(10));
        Assert.Empty(hidden.FindAll("[data-metric='dash.kpi.packedToday']"));
        Assert.Single(hidden.FindAll("[data-metric='dash.kpi.collectedToday']"));
    }
}
