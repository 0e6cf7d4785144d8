/*
 * Runs integration tests against the whole web app through the PelvoTorApp fixture, which xUnit
 * shares across every test in this class. The login tests sign in through the fixture's helpers
 * and check redirects, messages and page markers. The service tests write rows through WithDb and
 * then resolve the service from a new scope. Because the database is shared, they use 880xxx order
 * ids and names prefixed "T-", filter to their own rows, and guard against data left by earlier
 * tests.
 */
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Data;
using PelvoTor.Services;

namespace PelvoTor.Tests;

public sealed class WebAppTests(PelvoTorApp app) : IClassFixture<PelvoTorApp>
{
    [Fact]
    public async Task AnonymousVisitorIsSentToTheLoginPage()
    {
        var response = await app.Browser().GetAsync("/");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The challenge redirects to an absolute login URL on the test host.
        Assert.StartsWith("http://localhost/Account/Login", response.Headers.Location!.ToString());
    }

    [Fact]
    public async Task SeededAdminLogsInAndSeesTheStatisticsPage()
    {
        var client = app.Browser();
        // The last argument is the return URL the login should redirect to.
        var login = await PelvoTorApp.LogInAsync(client, "admin", PelvoTorApp.AdminPassword, "http://localhost/kpi");

        Assert.Equal(HttpStatusCode.Redirect, login.StatusCode);
        Assert.Equal("http://localhost/kpi", login.Headers.Location!.ToString());
        Assert.Contains("Statystyki Zbierania i Pakowania Zamówień", await client.GetStringAsync("/"));

        // A fresh client logs in again with an off-site return URL, and the redirect is expected
        // to fall back to the site root.
        var foreign = await PelvoTorApp.LogInAsync(app.Browser(), "admin", PelvoTorApp.AdminPassword, "http://evil.example/kpi");
        Assert.Equal("http://localhost/", foreign.Headers.Location!.ToString());
    }

    [Fact]
    public async Task LogBrowserIsAnInteractivePageForAdmins()
    {
        var client = app.Browser();
        await PelvoTorApp.LogInAsync(client, "admin", PelvoTorApp.AdminPassword);

        var html = await client.GetStringAsync("/admin/logi");

        Assert.Contains("Logi aplikacji", html);
        // The Blazor server marker shows the page was rendered for interactive server mode, not as
        // static HTML.
        Assert.Contains("<!--Blazor:{\"type\":\"server\"", html); // LogBrowserPage with MidaDex:InteractiveServer
    }

    [Theory]
    [InlineData("Zle-Haslo-1!", "Nieprawidłowa nazwa użytkownika lub hasło.")]
    [InlineData("", "Podaj nazwę użytkownika i hasło.")]
    public async Task WrongOrMissingPasswordShowsAMessage(string password, string message)
    {
        // The second case shows that an empty password gets its own message and not the
        // wrong-credentials one.
        var response = await PelvoTorApp.LogInAsync(app.Browser(), "admin", password);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains(message, WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task LogoutFormRedirectsAndEndsTheSession()
    {
        var client = app.Browser();
        await PelvoTorApp.LogInAsync(client, "admin", PelvoTorApp.AdminPassword);

        // LoginDisplay's form posts only its antiforgery field, no returnUrl.
        var logout = await client.PostAsync("/Account/Logout", new FormUrlEncodedContent(
            new Dictionary<string, string> { ["__RequestVerificationToken"] = "x" }));

        // Logout is expected to redirect even without a returnUrl.
        Assert.Equal(HttpStatusCode.Redirect, logout.StatusCode);
        // The home page redirects again afterwards, which shows the sign-in cookie no longer
        // works.
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task PagePermissionOpensItsPageOnly()
    {
        using (var scope = app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            // The shared fixture may already hold this user from an earlier run of the test, so it
            // is only created once.
            if (await users.FindByNameAsync("notatki") is null)
            {
                var user = new ApplicationUser { UserName = "notatki" };
                await users.CreateAsync(user, "Notatki-123!");
                // The single "notes" permission claim should open /notes and nothing else.
                await users.AddClaimAsync(user, new Claim("permission", "notes"));
            }
        }
        var client = app.Browser();
        await PelvoTorApp.LogInAsync(client, "notatki", "Notatki-123!");

        Assert.Contains("Śledzenie notatek", await client.GetStringAsync("/notes"));
        var settings = await client.GetAsync("/settings");
        Assert.Equal(HttpStatusCode.Redirect, settings.StatusCode);
        // Only the path is compared, so the host part of the redirect does not matter.
        Assert.Equal("/Account/AccessDenied", settings.Headers.Location!.AbsolutePath);
    }

    private async Task<T> WithDb<T>(Func<ApplicationDbContext, Task<T>> work)
    {
        // Each call gets a new context from the factory and disposes it once work completes, so
        // work must finish all its database use before its task ends.
        await using var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        return await work(db);
    }

    [Fact]
    public async Task CourierTileListsWaitingOrPackedTodayOrders()
    {
        var now = DateTime.Now;
        var groupId = await WithDb(async db =>
        {
            var settings = await db.AppSettings.FirstOrDefaultAsync();
            // The settings row is created if missing, and the deadline and overdue values are set
            // before the orders are written.
            if (settings is null) db.AppSettings.Add(settings = new AppSettings());
            settings.CourierDeadlineFromSellasist = true;
            settings.CourierOverdueDays = 3;
            // The group's shipment id matches the orders' ShipmentId, which is how the orders
            // belong to the group.
            var group = new CourierGroup { Name = "Test kurier", Shipments = [new CourierGroupShipment { SellasistShipmentId = "T-SHIP-1" }] };
            db.CourierGroups.Add(group);
            // Order 880001 has no packing times and should count as waiting, while 880002 finished
            // packing ten minutes ago and should count as packed today.
            db.OrderInfo.AddRange(
                new OrderInfo { OrderId = 880001, ShipmentId = "T-SHIP-1", ShipDeadline = now.Date, OrderPlacedAt = now.AddHours(-2), CreatedAt = now },
                new OrderInfo { OrderId = 880002, ShipmentId = "T-SHIP-1", ShipDeadline = now.Date, OrderPlacedAt = now.AddHours(-3),
                    PackingStartedAt = now.AddMinutes(-20), PackingFinishedAt = now.AddMinutes(-10), CreatedAt = now });
            await db.SaveChangesAsync();
            return group.Id;
        });

        using var scope = app.Services.CreateScope();
        var courier = scope.ServiceProvider.GetRequiredService<CourierShipmentsService>();
        var waiting = await courier.GetTileOrdersAsync(groupId, now, CourierTileListMode.Waiting);
        var packed = await courier.GetTileOrdersAsync(groupId, now, CourierTileListMode.PackedToday);

        Assert.Equal([880001L], waiting.Orders.Select(o => o.OrderId));
        Assert.Equal([880002L], packed.Orders.Select(o => o.OrderId));
    }

    [Fact]
    public async Task PackerWorkloadOrdersComeFromPackingEvents()
    {
        var started = DateTime.Today.AddHours(9);
        await WithDb(db =>
        {
            db.OrderInfo.Add(new OrderInfo { OrderId = 880101, ShipmentName = "DPD", CreatedAt = started });
            // Two events for one order from two packers, the second marked Simulated, are expected
            // to give one workload row per event.
            db.PackingEvents.AddRange(
                new PackingEvent { OrderId = 880101, PackerUserId = 71, StartedAt = started, FinishedAt = started.AddMinutes(3),
                    ItemsCount = 4, OrderLinesCount = 2, TotalWeight = 1.5m, PackerCount = 2, CreatedAt = started },
                new PackingEvent { OrderId = 880101, PackerUserId = 72, StartedAt = started, FinishedAt = started.AddMinutes(3),
                    ItemsCount = 4, OrderLinesCount = 2, TotalWeight = 1.5m, PackerCount = 2, Simulated = true, CreatedAt = started });
            return db.SaveChangesAsync();
        });

        using var scope = app.Services.CreateScope();
        var stats = scope.ServiceProvider.GetRequiredService<OrderStatisticsService>();
        var orders = await WithDb(db => stats.LoadPackerWorkloadOrdersAsync(db, DateTime.Today, DateTime.Today, includeShipment: true));

        var mine = orders.Where(o => o.OrderId == 880101).OrderBy(o => o.PackingUserId).ToList();
        Assert.Equal([71L, 72L], mine.Select(o => o.PackingUserId!.Value));
        // 180 seconds is the three minutes from StartedAt to FinishedAt.
        Assert.All(mine, o => Assert.Equal(180, o.PackingDurationSeconds));
        // The shipment name comes from the OrderInfo row because includeShipment is true.
        Assert.All(mine, o => Assert.Equal("DPD", o.ShipmentName));
        Assert.Equal([false, true], mine.Select(o => o.PackingTimeSimulated));
        Assert.Equal(4, mine[0].ItemsCount);
        Assert.Equal(1.5m, mine[0].TotalWeight);
    }

    [Fact]
    public async Task PendingProductsAreGroupedByCategoryEvenWhenItemsPrecedeTheirProducts()
    {
        var today = DateTime.Today;
        await WithDb(async db =>
        {
            db.OrderInfo.AddRange(
                new OrderInfo { OrderId = 880201, OrderPlacedAt = today.AddHours(8), CreatedAt = today },
                new OrderInfo { OrderId = 880202, OrderPlacedAt = today.AddHours(8), CreatedAt = today });
            db.OrderItems.AddRange(
                new OrderItem { OrderId = 880201, ProductId = 880901, Sku = "T-A", Quantity = 2 },
                new OrderItem { OrderId = 880202, ProductId = 880901, Sku = "T-A", Quantity = 1 },
                new OrderItem { OrderId = 880202, ProductId = 880902, Sku = "T-B", Quantity = 5 });
            // Items are saved before their products, so the grouping must not depend on the order
            // in which rows were inserted.
            await db.SaveChangesAsync(); // produkty jeszcze nie istnieją
            db.Products.AddRange(
                new Product { ProductId = 880901, Sku = "T-A", Category = "T-Chemia" },
                new Product { ProductId = 880902, Sku = "T-B", Category = "T-Papier" });
            return await db.SaveChangesAsync();
        });

        using var scope = app.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<ProductStatsService>()
            .GetPendingByGroupAsync(today, today, ProductStatsService.GroupingMode.Sku);

        var chemia = Assert.Single(result.Groups, g => g.Group == "T-Chemia");
        // T-Chemia sums 2 + 1 = 3 for one product across two orders, and T-Papier holds the single
        // line of 5.
        Assert.Equal(3, chemia.TotalQuantity);
        Assert.Equal(1, chemia.DistinctProductCount);
        Assert.Equal(2, chemia.OrderCount);
        Assert.Equal(5, Assert.Single(result.Groups, g => g.Group == "T-Papier").TotalQuantity);
    }

    [Fact]
    public async Task StatusTransitionIsTimedFromTheLastEntryBeforeItsExit()
    {
        // A fixed past date keeps these rows apart from the tests based on today's date.
        var day = new DateTime(2001, 3, 5, 9, 0, 0);
        await WithDb(db =>
        {
            // Zbieranie is entered at 0 minutes, left at 10, re-entered at 50, and exits to
            // Spakowane at 60.
            db.StatusChangeLogs.AddRange(
                new StatusChangeLog { OrderId = 880301, UserId = 73, FromStatus = "Nowe", ToStatus = "Zbieranie", ChangedAt = day, CreatedAt = day },
                new StatusChangeLog { OrderId = 880301, UserId = 73, FromStatus = "Zbieranie", ToStatus = "Wstrzymane", ChangedAt = day.AddMinutes(10), CreatedAt = day },
                new StatusChangeLog { OrderId = 880301, UserId = 73, FromStatus = "Wstrzymane", ToStatus = "Zbieranie", ChangedAt = day.AddMinutes(50), CreatedAt = day },
                new StatusChangeLog { OrderId = 880301, UserId = 73, FromStatus = "Zbieranie", ToStatus = "Spakowane", ChangedAt = day.AddMinutes(60), CreatedAt = day });
            return db.SaveChangesAsync();
        });

        using var scope = app.Services.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<StatusTrackingService>()
            .GetStatusTransitionTimes(day.Date, day.Date, "Zbieranie", "Spakowane");

        // 600 seconds is 60 minus 50 minutes, timed from the last entry into Zbieranie and not
        // from the first one, which would give 3600.
        Assert.Equal(600, Assert.Single(result.Details).DurationSeconds);
    }
}
