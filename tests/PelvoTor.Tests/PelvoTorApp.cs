using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Data;

namespace PelvoTor.Tests;

/// <summary>The web app as Program.cs builds it, on a temporary data folder (AppState reads it once per process).</summary>
public class PelvoTorApp : WebApplicationFactory<Program>
{
    public const string AdminPassword = "Test-Admin-123!";
    /// <summary>
    /// A new folder for every test run, so runs never share a database.
    /// </summary>
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "pelvotor-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>AppState.ExeDir: the installation folder that the Guard's updater writes to.</summary>
    public static readonly string InstallDir = Directory.CreateTempSubdirectory("pelvotor-install-").FullName;

    /// <summary>
    /// A module initializer runs before any test code in the assembly, so these variables are set
    /// before the first factory builds a host.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataDir()
    {
        Environment.SetEnvironmentVariable("PELVOTOR_DATA_DIR", DataDir);
        Environment.SetEnvironmentVariable(Program.InitialAdminPasswordKey, AdminPassword);
        // AppState reads its ExeDir once; point it at a temporary installation, then give the runtime its own base directory back.
        var baseDirectory = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", InstallDir + Path.DirectorySeparatorChar);
        // Reading the property makes AppState cache ExeDir while the base directory points at
        // InstallDir.
        _ = PelvoTor.Guard.AppState.ExeDir;
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", baseDirectory);
    }

    /// <summary>
    /// Without auto-redirect, tests can assert on the 302 and its Location header.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>Posts the login form as a browser does; returns the response.</summary>
    public static async Task<HttpResponseMessage> LogInAsync(HttpClient client, string user, string password, string returnUrl = "/")
    {
        var form = await client.GetStringAsync("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl));
        // This token only pairs with the antiforgery cookie that the GET above left in the client,
        // so both requests must share the client.
        var token = Regex.Match(form, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync("/Account/Login?ReturnUrl=" + Uri.EscapeDataString(returnUrl), new FormUrlEncodedContent(
            new Dictionary<string, string>
            {
                ["_handler"] = "login",
                ["__RequestVerificationToken"] = token,
                ["Input.UserName"] = user,
                ["Input.Password"] = password,
            }));
    }
}

public sealed class DemoPelvoTorApp : PelvoTorApp
{
    /// <summary>
    /// Demo mode gives the app its demo data.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("DemoMode:Enabled", "true");

    /// <summary>The demo history skips weekends: copies the last collected day to today, so that "today" has work on any day the tests run.</summary>
    public async Task CopyLastCollectedDayToTodayAsync()
    {
        await using var db = await Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync();
        var today = DateTime.Today;
        // Returns early once today has orders, so repeated calls from several tests add nothing.
        if (await db.OrderInfo.AnyAsync(o => o.CollectingStartedAt >= today)) return;
        // Example: if the last day is Friday the 5th and today is Monday the 8th, every timestamp
        // moves by 3 days.
        var last = (await db.OrderInfo.MaxAsync(o => o.CollectingStartedAt))!.Value.Date;
        var shift = today - last;
        // New OrderIds start above the current maximum, and Id 0 lets the database assign keys.
        var nextOrderId = await db.OrderInfo.MaxAsync(o => o.OrderId) + 1;
        // Rows loaded without tracking are detached, so AddRange inserts them as new rows.
        var orders = await db.OrderInfo.AsNoTracking().Where(o => o.CollectingStartedAt >= last).ToListAsync();
        foreach (var o in orders)
        {
            (o.Id, o.OrderId) = (0, nextOrderId++);
            (o.CollectingStartedAt, o.CollectingFinishedAt, o.PackingStartedAt, o.PackingFinishedAt) =
                (o.CollectingStartedAt + shift, o.CollectingFinishedAt + shift, o.PackingStartedAt + shift, o.PackingFinishedAt + shift);
            (o.OrderPlacedAt, o.DoneStatusReachedAt, o.CreatedAt) = (o.OrderPlacedAt + shift, o.DoneStatusReachedAt + shift, o.CreatedAt + shift);
        }
        db.OrderInfo.AddRange(orders);
        await db.SaveChangesAsync();
    }
}
