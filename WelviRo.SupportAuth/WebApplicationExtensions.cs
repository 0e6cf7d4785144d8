/*
 * Wires the support-login feature into an ASP.NET Core host. The builder extensions forward to
 * service-collection registrations. MapSupportAuth maps a GET that renders a token form, and a
 * POST that verifies the pasted token, enforces a per-jti use window, hands session creation to
 * ISupportSignInHandler and redirects to the URL it returns. Options are read once at mapping time
 * to choose the routes, while the POST re-reads MaxTokenUses on each request. The primary and
 * alias routes get identical endpoints from MapSupportAuthAt.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace WelviRo.SupportAuth;

/// <summary>
/// Builder-style wiring. The intent is that the host's Program.cs becomes:
/// <code>
/// builder.Services.AddDbContext&lt;AppDbContext&gt;(o =&gt; o.UseSqlite(cs));
/// builder.Services.AddIdentity&lt;ApplicationUser, IdentityRole&gt;()
///     .AddEntityFrameworkStores&lt;AppDbContext&gt;()
///     .AddDefaultTokenProviders();
/// builder.AddSupportAuth&lt;MyUserIssueHandler&gt;();
/// builder.AddSupportAuthIdentity&lt;ApplicationUser&gt;();
/// var app = builder.Build();
/// app.MapSupportAuth();
/// </code>
///
/// The alias route is always mapped in parallel, no opt-in flag.
/// Hosts whose LoginRoute equals the alias skip the parallel mapping.
/// </summary>
public static class WebApplicationExtensions
{
    /// <summary>Default secondary alias route. Always mapped alongside
    /// <see cref="SupportAuthOptions.LoginRoute"/> when they differ.</summary>
    public const string AliasRoute = "/support-login";

    /// <summary>
    /// Forwards to the IServiceCollection overload of the same name and returns the builder so
    /// calls can be chained in Program.cs.
    /// </summary>
    public static WebApplicationBuilder AddSupportAuth(this WebApplicationBuilder builder)
    {
        builder.Services.AddSupportAuth();
        return builder;
    }

    /// <summary>
    /// Same forwarding, passing the caller's options delegate through.
    /// </summary>
    public static WebApplicationBuilder AddSupportAuth(
        this WebApplicationBuilder builder,
        Action<SupportAuthOptions> configure)
    {
        builder.Services.AddSupportAuth(configure);
        return builder;
    }

    /// <summary>
    /// The constraint forces THandler to implement ISupportSignInHandler, which the POST endpoint
    /// resolves per request.
    /// </summary>
    public static WebApplicationBuilder AddSupportAuth<THandler>(
        this WebApplicationBuilder builder,
        Action<SupportAuthOptions>? configure = null)
        where THandler : class, ISupportSignInHandler
    {
        builder.Services.AddSupportAuth<THandler>(configure);
        return builder;
    }

    /// <summary>
    /// TUser must derive from IdentityUser and have a parameterless constructor, as the constraint
    /// states.
    /// </summary>
    public static WebApplicationBuilder AddSupportAuthIdentity<TUser>(
        this WebApplicationBuilder builder,
        Action<SupportAuthOptions>? configure = null)
        where TUser : Microsoft.AspNetCore.Identity.IdentityUser, new()
    {
        builder.Services.AddSupportAuthIdentity<TUser>(configure);
        return builder;
    }

    /// <summary>
    /// Maps the support-login GET/POST endpoints. Always registers the
    /// configured <see cref="SupportAuthOptions.LoginRoute"/> and — when
    /// it differs — a parallel <see cref="AliasRoute"/> alias.
    ///
    /// Returns the builder for the primary route so endpoint-level
    /// behaviour (rate limiting, auth requirements) can still be applied.
    /// </summary>
    public static IEndpointConventionBuilder MapSupportAuth(this IEndpointRouteBuilder endpoints)
    {
        // GetRequiredService throws if the options were never registered, so an AddSupportAuth
        // call must precede mapping; later option changes do not move the routes.
        var options = endpoints.ServiceProvider.GetRequiredService<IOptions<SupportAuthOptions>>().Value;
        var primary = MapSupportAuthAt(endpoints, options.LoginRoute);
        // The comparison ignores case, so a LoginRoute of "/Support-Login" counts as the alias and
        // is mapped only once rather than twice.
        if (!string.Equals(options.LoginRoute, AliasRoute, StringComparison.OrdinalIgnoreCase))
        {
            MapSupportAuthAt(endpoints, AliasRoute);
        }
        return primary;
    }

    private static IEndpointConventionBuilder MapSupportAuthAt(IEndpointRouteBuilder endpoints, string route)
    {
        // Anonymous access is required because the visitor has no session until the POST succeeds.
        var group = endpoints
            .MapGroup(route)
            .AllowAnonymous();

        group.MapGet("", (HttpContext ctx) =>
        {
            ctx.Response.ContentType = "text/html";
            ctx.Response.Headers.CacheControl = "no-store";
            // ReturnUrl comes from the query string here and is echoed into a hidden field so the
            // POST receives it.
            return Results.Content(RenderForm(ctx.Request.Query["ReturnUrl"], null), "text/html");
        });

        // The token and ReturnUrl are bound from form fields; DisableAntiforgery below lets this
        // form binding work without an antiforgery token.
        group.MapPost("", async (
            HttpContext ctx,
            [FromForm] string? token,
            [FromForm(Name = "ReturnUrl")] string? returnUrl,
            SupportTokenVerifier verifier,
            IReplayProtection replay,
            ISupportSignInHandler signIn,
            IOptions<SupportAuthOptions> authOptions,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var logger = loggerFactory.CreateLogger("WelviRo.SupportAuth.SupportLogin");

            // A blank submission re-renders the form with a prompt and a 200 response, keeping the
            // returnUrl.
            if (string.IsNullOrWhiteSpace(token))
            {
                return Results.Content(RenderForm(returnUrl, "Wklej token wsparcia."), "text/html");
            }

            // Trimming tolerates whitespace or newlines picked up when the token is pasted.
            var result = verifier.Verify(token.Trim());
            if (!result.IsValid)
            {
                logger.LogWarning("Support token rejected: {Reason}", result.ErrorMessage);
                return Results.Content(RenderForm(returnUrl, "Token odrzucony: " + result.ErrorMessage), "text/html");
            }

            // Replay window = min(token.uses ?? 1, options.MaxTokenUses).
            // Tokens without "uses" keep single-use semantics.
            var maxUsesCap = Math.Max(1, authOptions.Value.MaxTokenUses);
            // Example: RequestedUses null or 0 gives 1. With MaxTokenUses 0, the cap is 1.
            // RequestedUses 5 with MaxTokenUses 3 gives a window of 3.
            var requestedUses = result.RequestedUses is > 0 ? result.RequestedUses.Value : 1;
            var window = Math.Min(requestedUses, maxUsesCap);

            // TrySee is only called when the token carries both a jti and an expiry; otherwise the
            // replay check is skipped and sign-in proceeds.
            if (!string.IsNullOrEmpty(result.Jti)
                && result.ExpiresAt is { } exp
                && !replay.TrySee(result.Jti!, exp, window))
            {
                logger.LogWarning("Support token replay detected: jti={Jti}, limit wejść={Wejsc}", result.Jti, window);
                // The message distinguishes a single-use token from a multi-use one whose window
                // is exhausted, quoting the window size.
                return Results.Content(
                    RenderForm(returnUrl, window > 1
                        ? $"Token wyczerpał limit wejść ({window})."
                        : "Token został już użyty."),
                    "text/html");
            }

            // The redirect target is whatever the handler returns; exceptions from the handler
            // propagate out of the endpoint.
            var destination = await signIn.SignInAsync(ctx, result, returnUrl, ct);
            logger.LogInformation("Support sign-in succeeded; redirecting to {Dest}", destination);
            return Results.Redirect(destination);
        }).DisableAntiforgery();

        return group;
    }

    /// <summary>
    /// Both dynamic values are HTML-encoded before insertion; everything else is fixed markup.
    /// </summary>
    private static string RenderForm(string? returnUrl, string? errorMessage)
    {
        var html = new StringBuilder();
        html.Append("""
            <!doctype html>
            <html lang="pl"><head><meta charset="utf-8">
            <title>Wsparcie — logowanie</title>
            <meta name="viewport" content="width=device-width,initial-scale=1">
            <style>
              body{font-family:system-ui,-apple-system,Segoe UI,sans-serif;background:#f4f6f8;margin:0;display:flex;min-height:100vh;align-items:center;justify-content:center}
              .card{background:#fff;padding:2rem 2.5rem;border-radius:.75rem;box-shadow:0 1px 4px rgba(0,0,0,.08);max-width:560px;width:90%}
              h1{font-size:1.15rem;margin:0 0 1rem;color:#1c2532}
              p.muted{color:#6c7785;font-size:.875rem;margin:0 0 1rem}
              code{background:#eef1f4;padding:.1rem .3rem;border-radius:3px}
              textarea{width:100%;height:120px;font-family:ui-monospace,Consolas,monospace;font-size:.8rem;border:1px solid #cdd5dd;border-radius:.4rem;padding:.6rem;box-sizing:border-box;resize:vertical}
              textarea:focus{outline:2px solid #4c92ff;outline-offset:-1px}
              button{width:100%;padding:.7rem;border:0;background:linear-gradient(180deg,#4caf50,#2e7d32);color:#fff;font-weight:600;border-radius:.4rem;font-size:1rem;margin-top:.75rem;cursor:pointer}
              button:hover{filter:brightness(1.05)}
              .err{background:#fde2e2;color:#a02323;padding:.5rem .75rem;border-radius:.4rem;margin-bottom:.75rem;font-size:.875rem}
            </style></head>
            <body><div class="card">
            <h1>Logowanie wsparcia</h1>
            <p class="muted">Wklej krótko-żyjący token z <code>support-token gen</code>.</p>
            """);

        if (!string.IsNullOrEmpty(errorMessage))
        {
            html.Append("<div class=\"err\">")
                .Append(System.Net.WebUtility.HtmlEncode(errorMessage))
                .Append("</div>");
        }

        // With no action attribute the form posts back to the current URL, so it works under both
        // the primary and alias routes.
        html.Append("<form method=\"post\" autocomplete=\"off\">")
            .Append("<textarea name=\"token\" autofocus placeholder=\"eyJhbGciOiJFZERTQSI...\"></textarea>");

        // The hidden field is emitted only for a non-empty returnUrl, so an empty value arrives at
        // the POST as absent.
        if (!string.IsNullOrEmpty(returnUrl))
        {
            html.Append("<input type=\"hidden\" name=\"ReturnUrl\" value=\"")
                .Append(System.Net.WebUtility.HtmlEncode(returnUrl))
                .Append("\">");
        }

        html.Append("<button type=\"submit\">Zaloguj</button>")
            .Append("</form></div></body></html>");
        return html.ToString();
    }
}
