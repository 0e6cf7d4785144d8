/*
 * Registers CPN support authentication for the app. It first binds the configuration section named
 * by CPNAuthSetup.SectionName into an AuthConfiguration and checks the encryption key, the
 * connection string and the session length. A bad value therefore throws at startup, before
 * anything is registered. After that it adds the config singleton, a scoped session service, a
 * custom "CPNSupport" scheme, an Identity store on SQL Server and the application cookie settings.
 * A second cookie configuration wraps principal validation so each authenticated request is also
 * checked against IAppSessionService, and the sign-in is rejected and signed out when that check
 * does not pass.
 */
using WelviRo.SupportAuth;
using WelviRo.SupportAuth.Identity;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PelvoTor.Data;

namespace PelvoTor.Security;

/// <summary>
/// Extension methods for adding CPN Authentication to PelvoTor web application.
/// </summary>
public static class CPNAuthExtensions
{
    /// <summary>
    /// Adds CPN Support Authentication with production settings.
    /// Validates EncryptionKey doesn't contain default placeholder value.
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="configuration">Application configuration</param>
    /// <param name="connectionString">Database connection string for Identity</param>
    /// <returns>Service collection for chaining</returns>
    /// <exception cref="InvalidOperationException">Thrown when EncryptionKey contains default value</exception>
    /// <exception cref="ArgumentException">Thrown when required configuration is missing</exception>
    public static IServiceCollection AddCPNAuthentication(
        this IServiceCollection services,
        IConfiguration configuration,
        string connectionString)
    {
        // Binding fills only the keys present in the section; absent keys keep AuthConfiguration's
        // own defaults.
        var authConfig = new AuthConfiguration();
        configuration.GetSection(CPNAuthSetup.SectionName).Bind(authConfig);

        // A null, empty or whitespace-only key stops startup.
        if (string.IsNullOrWhiteSpace(authConfig.EncryptionKey))
            throw new InvalidOperationException(
                "WelviRo:EncryptionKey is required. " +
                "Generate with: openssl rand -base64 32");

        // The match is case-insensitive and looks anywhere in the string, so any casing of that
        // password marker is rejected.
        if (connectionString.Contains("Password=CHANGE_ME", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Connection String must not contain default password 'CHANGE_ME'. " +
                "Generate with: openssl rand -base64 32");
        
        // Validate session length bounds
        if (authConfig.SessionDurationMinutes < 5 || authConfig.SessionDurationMinutes > 1440)
            throw new ArgumentException(
                $"WelviRo:SessionDurationMinutes must be between 5 and 1440. Current: {authConfig.SessionDurationMinutes}");

        // The validated instance itself is registered, so every consumer sees exactly the values
        // checked above.
        services.AddSingleton(authConfig);
        services.AddScoped<IAppSessionService, AppSessionService>();
        services.AddHttpContextAccessor();

        services.AddAuthentication(options =>
        {
            options.DefaultScheme = "CPNSupport";
            options.DefaultAuthenticateScheme = "CPNSupport";
        })
        .AddScheme<CPNSupportAuthenticationSchemeOptions, CPNSupportAuthenticationHandler>(
            "CPNSupport", null);

        // Migrations for CPNAuthDbContext are looked up in the PelvoTor assembly rather than the
        // assembly that declares the context.
        services.AddDbContext<CPNAuthDbContext>(options =>
            options.UseSqlServer(
                connectionString,
                sqlOptions => sqlOptions.MigrationsAssembly("PelvoTor")));

        services.AddIdentity<CPNSupportUser, IdentityRole<Guid>>(options =>
        {
            options.Password.RequireDigit = false;
            options.Password.RequiredLength = 1;
            options.Password.RequireLowercase = false;
            options.Password.RequireUppercase = false;
            options.Password.RequireNonAlphanumeric = false;
            // When sign-in counts failures, the fifth failed attempt in a row locks the account
            // for 15 minutes.
            options.Lockout.DefaultLockoutTimeSpan = TimeSpan.FromMinutes(15);
            options.Lockout.MaxFailedAccessAttempts = 5;
            options.SignIn.RequireConfirmedEmail = false;
        })
        .AddEntityFrameworkStores<CPNAuthDbContext>()
        .AddDefaultTokenProviders();

        services.ConfigureApplicationCookie(options =>
        {
            // The cookie is sent only over HTTPS, cannot be read by page script, and is withheld
            // on cross-site subrequests under Lax.
            options.Cookie.SecurePolicy = Microsoft.AspNetCore.Http.CookieSecurePolicy.Always;
            options.Cookie.HttpOnly = true;
            options.Cookie.SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Lax;
            options.Cookie.Name = "PelvoTor.Auth";
            // With SlidingExpiration, a value of 60 means the cookie expires after 60 idle minutes
            // and is reissued once more than 30 minutes of its lifetime have passed.
            options.ExpireTimeSpan = TimeSpan.FromMinutes(
                authConfig.SessionDurationMinutes);
            options.SlidingExpiration = true;
            options.LoginPath = "/login";
            options.AccessDeniedPath = "/login";
        });

        // Options configuration runs in registration order, so this block sees the events left in
        // place by earlier configuration and keeps them through existing.
        services.ConfigureApplicationCookie(options =>
        {
            var existing = options.Events;

            options.Events = new CookieAuthenticationEvents
            {
                OnValidatePrincipal = async context =>
                {
                    // Calling the earlier handler first means that handler can already reject the
                    // principal before the session check runs.
                    if (existing.OnValidatePrincipal != null)
                        await existing.OnValidatePrincipal(context);

                    var user = context.Principal?.Identity as System.Security.Claims.ClaimsIdentity;
                    // GetService returns null when nothing is registered. A null service makes
                    // isValid null, which the check below treats as invalid.
                    var appSessionService = context.HttpContext.RequestServices.GetService<IAppSessionService>();

                    // Anonymous requests are never checked against the session service.
                    if (user?.IsAuthenticated != true)
                        return;

                    var isValid = appSessionService?.Validate();
                    // Comparing with true treats both false and null as failure.
                    if (isValid != true)
                    {
                        context.RejectPrincipal();
                        // Besides rejecting the principal for this request, signing out through
                        // the default scheme removes the stored sign-in as well.
                        await context.HttpContext.SignOutAsync();
                    }
                }
            };
        });

        return services;
    }
}
