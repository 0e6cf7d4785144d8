/*
 * Signs a verified support token in as one shared support account. The account is looked up by
 * name or created without a password, given the configured role if it lacks it, and signed in with
 * a fixed, non-persistent session. The returned URL is the caller's return URL when it is local,
 * otherwise the site root.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;

namespace WelviRo.SupportAuth;

/// <summary>
/// ASP.NET Core Identity adapter: finds or creates the support account
/// (<see cref="SupportAuthOptions.SupportUserName"/>, role <see cref="SupportAuthOptions.SupportRole"/>)
/// and signs it in for the token's session length.
/// </summary>
public sealed class IdentitySupportSignInHandler<TUser> : ISupportSignInHandler
    where TUser : IdentityUser, new()
{
    private readonly UserManager<TUser> _users;
    private readonly SignInManager<TUser> _signIn;
    private readonly SupportAuthOptions _options;
    private readonly TimeProvider _time;

    public IdentitySupportSignInHandler(UserManager<TUser> users, SignInManager<TUser> signIn,
        IOptions<SupportAuthOptions> options, TimeProvider time)
    {
        _users = users;
        _signIn = signIn;
        _options = options.Value;
        _time = time;
    }

    public async Task<string> SignInAsync(HttpContext context, VerifyResult token, string? returnUrl, CancellationToken cancellationToken)
    {
        var user = await _users.FindByNameAsync(_options.SupportUserName);
        if (user is null)
        {
            user = new TUser { UserName = _options.SupportUserName };
            // Check throws on any Identity error, so a failed create or role assignment aborts the
            // sign-in.
            Check(await _users.CreateAsync(user));
        }

        if (!string.IsNullOrEmpty(_options.SupportRole) && !await _users.IsInRoleAsync(user, _options.SupportRole))
            Check(await _users.AddToRoleAsync(user, _options.SupportRole));

        // A positive sess claim wins: sess 900 gives 15 minutes; a missing, zero or negative value
        // uses DefaultSessionSeconds.
        var session = TimeSpan.FromSeconds(token.SessionSeconds is > 0 ? token.SessionSeconds.Value : _options.DefaultSessionSeconds);
        // AllowRefresh false keeps the cookie from sliding, so the session ends at ExpiresUtc
        // however active the user is.
        await _signIn.SignInAsync(user, new AuthenticationProperties
        {
            IsPersistent = false,
            AllowRefresh = false,
            ExpiresUtc = _time.GetUtcNow() + session,
        }, "support-token");

        return IsLocal(returnUrl) ? returnUrl! : "/";
    }

    /// <summary>
    /// Accepts only paths with a single leading slash: "/orders" passes, while "//host" and
    /// "/\host" are rejected because browsers read them as another host.
    /// </summary>
    private static bool IsLocal(string? url)
        => !string.IsNullOrEmpty(url) && url[0] == '/'
           && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));

    private static void Check(IdentityResult result)
    {
        if (!result.Succeeded)
            throw new InvalidOperationException("Nie udało się przygotować konta wsparcia: "
                + string.Join("; ", System.Linq.Enumerable.Select(result.Errors, e => e.Description)));
    }
}
