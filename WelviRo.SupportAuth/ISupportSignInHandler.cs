using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace WelviRo.SupportAuth;

/// <summary>
/// Host adapter — turns a verified support-token into a real session.
/// The host wires the specific ASP.NET Core sign-in mechanism:
/// <list type="bullet">
///   <item><c>AspNetCore.Identity</c>: <see cref="Microsoft.AspNetCore.Identity.SignInManager{TUser}.SignInAsync(TUser,bool,string?)"/></item>
///   <item><c>CookieAuthentication</c> (custom): <c>HttpContext.SignInAsync(scheme, claimsPrincipal)</c></item>
///   <item><c>JwtBearer</c>: issue a fresh JWT in the response and let the client store it</item>
/// </list>
/// </summary>
public interface ISupportSignInHandler
{
    /// <summary>
    /// Establish a session for the user described by <paramref name="token"/>.
    /// Returns the URL the caller should redirect to on success.
    /// </summary>
    Task<string> SignInAsync(
        HttpContext context,
        VerifyResult token,
        string? returnUrl,
        CancellationToken cancellationToken);
}
