/*
 * Either runs one of the command-line modes and returns its exit code, or builds and runs the web
 * app as a Windows service. The host keeps its SQLite databases in the common data directory and
 * uses ASP.NET Core Identity with one authorization policy per page. It registers licensing,
 * Sellasist access, statistics services and background hosted services. Before the request
 * pipeline is mapped, InitializeDatabaseAsync creates the schema, the two admin roles and, when
 * the user table is empty, a first admin account.
 */
using BradeZo;
using InspigoERPConnector.Shared.Sellasist;
using InspigoERPConnector.Shared.Utilities;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using MidaDex;
using PelvoTor.BackgroundServices;
using PelvoTor.Components;
using PelvoTor.Configuration;
using PelvoTor.Data;
using PelvoTor.Guard;
using PelvoTor.Guard.Models;
using PelvoTor.Hosting;
using PelvoTor.Services;
using WelviRo.SupportAuth;

namespace PelvoTor;

public class Program
{
    public const string DatabaseFileName = "pelvotor.db";
    public const string InitialAdminPasswordKey = "InitialAdminPassword";

    /// <summary>
    /// Each mode needs a minimum argument count; with fewer arguments, or an unknown first
    /// argument, the switch yields null and the web host starts instead.
    /// </summary>
    public static int Main(string[] args)
    {
        // Tryby wiersza poleceń (wywoływane przez instalator i straż) kończą się kodem wyjścia.
        int? exitCode = args.FirstOrDefault() switch
        {
            DatabaseImport.Command when args.Length >= 4 =>
                DatabaseImport.Run(args[1], args[2], args[3], args.Contains("--retire-legacy")),
            InstallationValidation.Command when args.Length >= 2 => InstallationValidation.Run(args[1]),
            InstalledInstances.Command when args.Length >= 2 => InstalledInstances.Run(args[1]),
            ServiceSelfUpdater.ApplyArg when args.Length >= 4 => ServiceSelfUpdater.RunApply(args[1], args[2], args[3]),
            _ => null,
        };
        if (exitCode is { } code) return code;

        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService();
        builder.WebHost.UseStaticWebAssets(); // _framework i _content/* także poza środowiskiem Development
        // A server URL given in configuration or on the command line wins; otherwise the app
        // listens on localhost only, on the port stored in the guard configuration.
        if (string.IsNullOrEmpty(builder.Configuration[WebHostDefaults.ServerUrlsKey]))
            builder.WebHost.UseUrls($"http://localhost:{GuardConfig.Load(AppState.GuardConfigPath).AppPort}");

        // The directory must exist before SQLite opens logs.db or pelvotor.db inside it.
        Directory.CreateDirectory(AppState.CommonDataDir);
        // The log database connection string is written into configuration before AddMidaDex
        // receives that configuration.
        builder.Configuration["MidaDex:ConnectionString"] = $"DataSource={Path.Combine(AppState.CommonDataDir, "logs.db")};Cache=Shared";
        builder.Services.AddMidaDex(builder.Configuration);
        builder.Host.UseMidaDex();

        var dbPath = Path.Combine(AppState.CommonDataDir, DatabaseFileName);
        builder.Services.AddDbContextFactory<ApplicationDbContext>(o => o
            .UseSqlite($"Data Source={dbPath}")
            .ReplaceService<IMigrationsSqlGenerator, ApplicationDbSqlGenerator>());
        // Scoped contexts come from the same factory, so Identity's stores and services that
        // inject ApplicationDbContext directly get the same SQLite options as factory users.
        builder.Services.AddScoped(sp => sp.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContext());

        builder.Services.AddIdentity<ApplicationUser, IdentityRole>()
            .AddEntityFrameworkStores<ApplicationDbContext>()
            .AddDefaultTokenProviders();
        builder.Services.AddAuthorization(o =>
        {
            // One policy per page key passes for the admin or super-admin role, or for a claim of
            // Permissions.ClaimType whose value is that key; a user holding only one page's claim
            // passes that page's policy and no other.
            foreach (var (key, _) in Permissions.AllPages)
                o.AddPolicy(key, p => p.RequireAssertion(c =>
                    c.User.IsInRole(Permissions.AdminRole) || c.User.IsInRole(Permissions.SuperAdminRole)
                    || c.User.HasClaim(Permissions.ClaimType, key)));
            o.AddPolicy("AdminOnly", p => p.RequireRole(Permissions.AdminRole, Permissions.SuperAdminRole));
        });
        builder.Services.AddCascadingAuthenticationState();
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        // The support account gets SuperAdminRole, so it passes every page policy and AdminOnly.
        builder.AddSupportAuthIdentity<ApplicationUser>(o => o.SupportRole = Permissions.SuperAdminRole);

        builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("License"));
        // PostConfigure runs after the License section is bound, so AppType and AppVersion
        // override configured values; a missing assembly version becomes an empty string.
        builder.Services.PostConfigure<LicenseOptions>(o =>
        {
            o.AppType = ABModules.Stats;
            o.AppVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "";
        });
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<ILicenseClient, LicenseClient>();
        builder.Services.AddSingleton<ILicenseCache>(sp => new FileLicenseCache(
            Path.Combine(AppState.ExeDir, "license.dat"), log: sp.GetService<ILogger<FileLicenseCache>>()));
        builder.Services.AddSingleton<LicenseState>();

        // A missing Demo section yields default settings rather than null.
        builder.Services.AddSingleton(sp => sp.GetRequiredService<IConfiguration>()
            .GetSection(DemoSettings.SectionName).Get<DemoSettings>() ?? new DemoSettings());
        builder.Services.AddSingleton<SellasistApiServer>();
        // SellasistApi resolves to the same singleton SellasistApiServer, so both types share one
        // instance and its state.
        builder.Services.AddSingleton<SellasistApi>(sp => sp.GetRequiredService<SellasistApiServer>());
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<ProductMinutesCache>();
        builder.Services.AddSingleton<ProductCatalogSyncService>();
        builder.Services.AddScoped<OrderStatisticsService>();
        builder.Services.AddScoped<ProductStatsService>();
        builder.Services.AddScoped<StatusTrackingService>();
        builder.Services.AddScoped<HourlyHeatmapService>();
        builder.Services.AddScoped<OrderNotesService>();
        builder.Services.AddScoped<CourierShipmentsService>();
        builder.Services.AddScoped<BonusRateHistoryService>();
        builder.Services.AddScoped<ExcelExportService>();
        builder.Services.AddScoped<UserManagementService>();
        builder.Services.AddHostedService<LicenseCheckHostedService>();
        builder.Services.AddHostedService<SellasistJournalHostedService>();
        builder.Services.AddHostedService<DemoDataHostedService>();
        builder.Services.AddHostedService<ProductMinutesCacheHostedService>();
        // Self-update is registered only when the process runs under the Windows service
        // controller.
        if (Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService())
            builder.Services.AddHostedService<ServiceUpdateHostedService>();

        var app = builder.Build();
        // Blocks because Main is not async; the database and roles exist before app.Run starts the
        // hosted services and the server.
        InitializeDatabaseAsync(app).GetAwaiter().GetResult();

        // Authentication must come before authorization so policies see the signed-in user.
        app.UseAuthentication();
        app.UseAuthorization();
        app.UseAntiforgery();
        app.MapStaticAssets();
        // The log browser pages from the MidaDex assembly are routed alongside the app's own
        // components.
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(typeof(MidaDex.Components.Pages.LogBrowser).Assembly);
        app.MapAdditionalIdentityEndpoints();
        app.MapSupportAuth();

        app.Run();
        return 0;
    }

    // Baza bez migracji: EnsureCreated, role aplikacji i pierwsze konto admin (hasło z konfiguracji).
    private static async Task InitializeDatabaseAsync(WebApplication app)
    {
        using var scope = app.Services.CreateScope();
        var services = scope.ServiceProvider;
        // EnsureCreated builds the schema only when the database does not exist; an existing file
        // is left as it is and no migrations are applied.
        await services.GetRequiredService<ApplicationDbContext>().Database.EnsureCreatedAsync();

        var roles = services.GetRequiredService<RoleManager<IdentityRole>>();
        // Only missing roles are created, so every start can run this.
        foreach (var role in new[] { Permissions.AdminRole, Permissions.SuperAdminRole })
            if (!await roles.RoleExistsAsync(role))
                await roles.CreateAsync(new IdentityRole(role));

        var users = services.GetRequiredService<UserManager<ApplicationUser>>();
        // The admin is seeded only into an empty user table; once any account exists, the
        // configured password is ignored.
        if (await users.Users.AnyAsync()) return;
        var log = services.GetRequiredService<ILogger<Program>>();
        var password = app.Configuration[InitialAdminPasswordKey];
        // Without a password nothing is created, and the next start tries again because the table
        // is still empty.
        if (string.IsNullOrEmpty(password))
        {
            log.LogWarning("Brak kont użytkowników. Ustaw {Key}, aby utworzyć pierwsze konto admin.", InitialAdminPasswordKey);
            return;
        }
        var admin = new ApplicationUser { UserName = "admin" };
        var created = await users.CreateAsync(admin, password);
        // If Identity rejects the password, for example under its password rules, the errors are
        // logged, no role is given, and the next start tries again.
        if (!created.Succeeded)
        {
            log.LogError("Nie utworzono konta admin: {Errors}", string.Join("; ", created.Errors.Select(e => e.Description)));
            return;
        }
        await users.AddToRoleAsync(admin, Permissions.AdminRole);
        log.LogInformation("Utworzono pierwsze konto admin.");
    }
}
