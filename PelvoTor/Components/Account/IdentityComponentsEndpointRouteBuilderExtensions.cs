/*
 * Adds an extension that maps an /Account route group with a POST /Logout endpoint. The endpoint
 * signs the user out through the Identity SignInManager and then redirects locally. The group is
 * returned so callers can attach further conventions to it.
 */
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using PelvoTor.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Microsoft.AspNetCore.Routing;

internal static class IdentityComponentsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Rejestruje dodatkowe endpointy konta (wylogowanie) pod ścieżką <c>/Account</c>.
    /// </summary>
    public static IEndpointConventionBuilder MapAdditionalIdentityEndpoints(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var accountGroup = endpoints.MapGroup("/Account");

        accountGroup.MapPost("/Logout", async Task<RedirectHttpResult> (
            ClaimsPrincipal user,
            [FromServices] SignInManager<ApplicationUser> signInManager,
            [FromForm] string? returnUrl) =>
        {
            await signInManager.SignOutAsync();
            // A null or empty returnUrl gives "~/", the app root, and "Orders" gives "~/Orders".
            return TypedResults.LocalRedirect("~/" + returnUrl);
        }).DisableAntiforgery();

        return accountGroup;
    }
}
