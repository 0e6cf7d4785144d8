/*
 * Tests the support-token login end to end against an in-memory test host that uses ASP.NET
 * Identity over an in-memory SQLite database. Support auth is configured with only the public half
 * of an Ed25519 key made for the test, and the private half signs compact JWTs locally. Token
 * builds the signed string, Valid fills a claim set the tests expect to pass, and Post submits it
 * to the login form. Each test then checks what comes back: the rendered form, the sign-in cookie
 * and redirect, the rejection messages, and the reuse limits.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using WelviRo.SupportAuth;

namespace PelvoTor.Tests;

public sealed class SupportAuthTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own key pair and its
    /// own database.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());
    /// <summary>
    /// An in-memory SQLite database exists only while its connection stays open, so the connection
    /// is opened first and disposed last.
    /// </summary>
    private readonly SqliteConnection _db = new("DataSource=:memory:");
    private WebApplication _app = null!;
    private HttpClient _client = null!;

    public async Task InitializeAsync()
    {
        _db.Open();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Only the encoded public key bytes are configured, so only tokens signed with _key can
        // verify.
        builder.Configuration["SupportAuth:PublicKey"] = Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded());
        builder.Configuration["SupportAuth:Audience"] = "pelvotor";
        builder.Services.AddDbContext<IdentityDbContext>(o => o.UseSqlite(_db));
        builder.Services.AddIdentity<IdentityUser, IdentityRole>().AddEntityFrameworkStores<IdentityDbContext>();
        // The support role is set to the same role that /me checks and that is created below.
        builder.AddSupportAuthIdentity<IdentityUser>(o => o.SupportRole = "SuperAdmin");
        _app = builder.Build();
        _app.MapSupportAuth();
        // The endpoint echoes the signed-in name and role check, so a test can see which principal
        // the cookie carries.
        _app.MapGet("/me", (HttpContext ctx) => $"{ctx.User.Identity?.Name}|{ctx.User.IsInRole("SuperAdmin")}");

        using (var scope = _app.Services.CreateScope())
        {
            scope.ServiceProvider.GetRequiredService<IdentityDbContext>().Database.EnsureCreated();
            // The role must exist before any login, or the "support|True" check could not pass.
            await scope.ServiceProvider.GetRequiredService<RoleManager<IdentityRole>>().CreateAsync(new IdentityRole("SuperAdmin"));
        }
        await _app.StartAsync();
        _client = _app.GetTestClient();
    }

    public async Task DisposeAsync()
    {
        await _app.DisposeAsync();
        _db.Dispose();
    }

    private string Token(object claims, Ed25519PrivateKeyParameters? key = null)
    {
        // Base64url without padding is the encoding each JWT segment uses.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header is fixed to EdDSA, and the claims object is serialized with its property
        // names as written, so a null uses is written as null.
        var signed = B64(Encoding.UTF8.GetBytes("{\"alg\":\"EdDSA\",\"typ\":\"JWT\"}")) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        var signer = new Ed25519Signer();
        signer.Init(true, key ?? _key);
        // The signature covers the ASCII bytes of "header.payload", which is the JWS signing
        // input.
        var bytes = Encoding.ASCII.GetBytes(signed);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return signed + "." + B64(signer.GenerateSignature());
    }

    /// <summary>
    /// The result is Unix seconds, so FromMinutes(10) yields now plus 600 and FromMinutes(-10) an
    /// already past expiry.
    /// </summary>
    private static long Unix(TimeSpan fromNow) => DateTimeOffset.UtcNow.Add(fromNow).ToUnixTimeSeconds();

    /// <summary>
    /// A fresh jti on each call keeps tokens apart in reuse tracking, and leaving uses null gives
    /// the single-use case tested below.
    /// </summary>
    private string Valid(int? uses = null) => Token(new
    {
        iss = "welviro", aud = "pelvotor", jti = Guid.NewGuid().ToString(), iat = Unix(TimeSpan.Zero),
        exp = Unix(TimeSpan.FromMinutes(10)), sess = 1800, uses
    });

    private Task<HttpResponseMessage> Post(string token, string returnUrl = "/panel")
        => _client.PostAsync("/support-login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["token"] = token, ["ReturnUrl"] = returnUrl
        }));

    [Fact]
    public async Task GetShowsTheFormAtTheRouteAndTheAlias()
    {
        foreach (var route in new[] { "/Account/SupportLogin", "/support-login" })
        {
            var html = await _client.GetStringAsync(route + "?ReturnUrl=/panel");
            Assert.Contains("<textarea name=\"token\"", html);
            Assert.Contains("name=\"ReturnUrl\" value=\"/panel\"", html);
        }
    }

    [Fact]
    public async Task ValidTokenSignsTheSupportUserInAndRedirectsLocally()
    {
        var response = await Post(Valid());

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/panel", response.Headers.Location!.OriginalString);
        var me = new HttpRequestMessage(HttpMethod.Get, "/me");
        // The cookie is forwarded by hand, taking only the name=value part before the first
        // semicolon of each Set-Cookie header.
        me.Headers.Add("Cookie", response.Headers.GetValues("Set-Cookie").Select(c => c.Split(';')[0]));
        Assert.Equal("support|True", await (await _client.SendAsync(me)).Content.ReadAsStringAsync());

        // A protocol-relative return URL points off-site, so the redirect is expected to fall back
        // to the root.
        var external = await Post(Valid(), "//evil.example/");
        Assert.Equal("/", external.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task RejectedTokensBringTheFormBackWithItsMessage()
    {
        var otherKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        // These claims are valid apart from being signed with an unconfigured key, so only the
        // signature check can reject them.
        var claims = new { aud = "pelvotor", jti = "x", exp = Unix(TimeSpan.FromMinutes(10)) };
        var cases = new (string Token, string Message)[]
        {
            (Token(claims, otherKey), "Token odrzucony: nieprawidłowy podpis."),
            (Token(new { aud = "pelvotor", jti = "y", exp = Unix(TimeSpan.FromMinutes(-10)) }), "Token odrzucony: token wygasł."),
            (Token(new { aud = "inna", jti = "z", exp = Unix(TimeSpan.FromMinutes(10)) }), "Token odrzucony: token dla innej aplikacji (aud)."),
            ("  ", "Wklej token wsparcia."),
        };
        foreach (var (token, message) in cases)
        {
            var response = await Post(token);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The page is HTML-decoded so the match holds whether or not its non-ASCII characters
            // arrive as entities.
            var html = WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
            Assert.Contains($"<div class=\"err\">{message}</div>", html);
        }
    }

    [Fact]
    public async Task ReplayIsLimitedByTheTokensUses()
    {
        var once = Valid();
        Assert.Equal(HttpStatusCode.Redirect, (await Post(once)).StatusCode);
        // With uses omitted, the second post of the same token is refused.
        Assert.Contains("Token został już użyty.", WebUtility.HtmlDecode(await (await Post(once)).Content.ReadAsStringAsync()));

        var twice = Valid(uses: 2);
        Assert.Equal(HttpStatusCode.Redirect, (await Post(twice)).StatusCode);
        Assert.Equal(HttpStatusCode.Redirect, (await Post(twice)).StatusCode);
        // With uses set to 2, two posts redirect and the third shows the limit message with that
        // count.
        Assert.Contains("Token wyczerpał limit wejść (2).", WebUtility.HtmlDecode(await (await Post(twice)).Content.ReadAsStringAsync()));
    }
}
