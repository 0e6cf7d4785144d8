/*
 * Tests for the licence code. A fake panel answers HTTP calls in memory and a settable clock
 * stands in for the time. `State` wires a `LicenseClient` and a `LicenseState` over a chosen
 * cache, so a test can refresh, move the clock and refresh again against the same cache. The cases
 * cover an active answer that is cached, a refused key, an unreachable panel inside and past the
 * grace period, the evaluator on its own, the file cache's round trip and tamper check, and key
 * normalisation.
 */
using System.Net;
using System.Text;
using BradeZo;
using Microsoft.Extensions.Options;

namespace PelvoTor.Tests;

public class BradeZoTests
{
    /// <summary>
    /// One object is both the handler and the factory. `CreateClient` passes `disposeHandler:
    /// false`, so disposing a client the licence code made leaves the panel usable for the next
    /// call. The answer function sees every request, so a test can record its URL or throw to act
    /// as a panel that can't be reached.
    /// </summary>
    private sealed class Panel(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(answer(request));

        public static Panel Json(string json) => new(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        });
    }

    /// <summary>
    /// `GetUtcNow` returns the public `Now` field, which a test reassigns between refreshes to move
    /// time forward without waiting.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    private const string Key = "3F2504E0-4F89-11D3-9A0C-0305E82C3301";
    private static readonly DateTimeOffset Now = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The client and the state share one options instance and one clock, so the URL built for the
    /// check and the expiry evaluation both use the same settings and the same time.
    /// </summary>
    private static LicenseState State(IHttpClientFactory panel, ILicenseCache cache, TimeProvider clock)
    {
        var options = Options.Create(new LicenseOptions { BaseUrl = "http://panel.test", AppType = "PELVOTOR", AppVersion = "1.0" });
        return new LicenseState(new LicenseClient(panel, options, clock), cache, options, clock);
    }

    [Fact]
    public async Task ActiveLicenseListingTheModuleGrantsAccessAndIsCached()
    {
        string? asked = null;
        var panel = new Panel(req =>
        {
            asked = req.RequestUri!.ToString();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(
                "{\"status\":2,\"validTo\":\"2027-12-01T00:00:00Z\",\"modules\":[\"PELVOTOR\"],\"name\":\"Magazyn\"}") };
        });
        var cache = new InMemoryLicenseCache();
        var state = State(panel, cache, new Clock(Now));

        // `RefreshAsync` both queries the panel and stores the answer, which is why the cache can
        // be read at the end.
        await state.RefreshAsync(Key);

        Assert.True(state.HasAccess("PELVOTOR"));
        Assert.False(state.HasAccess("AB_WMS"));
        Assert.True(state.LastServerReachable);
        // The key goes out in the normalised lowercase dashed form, followed by the `appVersion`
        // and `appType` values from the options.
        Assert.StartsWith("http://panel.test/check?licenseKey=3f2504e0-4f89-11d3-9a0c-0305e82c3301&appVersion=1.0&appType=PELVOTOR", asked);
        Assert.Equal(LicenseStatus.Active, (await cache.LoadAsync())!.Result.Status);
    }

    [Fact]
    public async Task NotFoundKeyIsRefusedWithTheServerMessage()
    {
        var state = State(Panel.Json("{\"status\":0,\"message\":\"Nie znaleziono klucza.\"}"), new InMemoryLicenseCache(), new Clock(Now));

        await state.RefreshAsync(Key);

        Assert.False(state.HasAccess("PELVOTOR"));
        // A refusal still counts as a reachable server, because the panel did answer.
        Assert.True(state.LastServerReachable);
        Assert.Contains("Nie znaleziono klucza.", state.AccessReason("PELVOTOR"));
    }

    [Fact]
    public async Task ServerDownKeepsTheCachedAnswerWithinGraceDays()
    {
        var clock = new Clock(Now);
        var cache = new InMemoryLicenseCache();
        // The first refresh fills the shared cache with a licence whose `ValidTo` is three and a
        // half days after `Now`.
        await State(Panel.Json("{\"status\":2,\"validTo\":\"2026-12-05T00:00:00Z\",\"modules\":[\"PELVOTOR\"]}"), cache, clock).RefreshAsync(Key);

        var down = new Panel(_ => throw new HttpRequestException("Connection refused"));
        var state = State(down, cache, clock);
        // This is three days past `ValidTo`. The panel throws, and access still comes from the
        // cached answer.
        clock.Now = new DateTimeOffset(2026, 12, 8, 0, 0, 0, TimeSpan.Zero);
        await state.RefreshAsync(Key);
        Assert.False(state.LastServerReachable);
        Assert.True(state.HasAccess("PELVOTOR"));

        // This is fifteen days past `ValidTo`, outside the grace, so access is refused and the
        // reason names the expiry.
        clock.Now = new DateTimeOffset(2026, 12, 20, 0, 0, 0, TimeSpan.Zero);
        await state.RefreshAsync(Key);
        Assert.False(state.HasAccess("PELVOTOR"));
        Assert.Contains("wygasla 2026-12-05", state.AccessReason("PELVOTOR"));
    }

    private static CachedLicense Cached(string key, DateTimeOffset? validTo, DateTimeOffset maxObserved) => new()
    {
        Result = new LicenseResult { LicenseKey = key, Status = LicenseStatus.Active, ValidTo = validTo, Modules = ["PELVOTOR"] },
        MaxObservedUtc = maxObserved,
    };

    /// <summary>
    /// `Evaluate` takes the cached licence, the raw key, the current time and a grace of 7 days.
    /// Expiry one day ahead is allowed. Expiry eight days back is refused, because 8 &gt; 7. A
    /// `MaxObservedUtc` thirty days ahead counts as the present, so expiry one day ahead plus 7
    /// days of grace is already behind it.
    /// </summary>
    [Fact]
    public void EvaluatorRefusesOtherKeyExpiryAndClockSetBack()
    {
        // The cached key is stored normalised while `Evaluate` receives the raw `Key`, so the
        // first case shows the two forms are matched.
        var key = LicenseKeyNormalizer.Normalize(Key);

        Assert.True(LicenseAccessEvaluator.Evaluate(Cached(key, Now.AddDays(1), Now), Key, Now, 7).Allowed);
        Assert.Contains("innego klucza", LicenseAccessEvaluator.Evaluate(Cached("inny-klucz", null, Now), Key, Now, 7).Reason);
        Assert.False(LicenseAccessEvaluator.Evaluate(Cached(key, Now.AddDays(-8), Now), Key, Now, 7).Allowed);
        // Zegar cofnięty: liczy się najpóźniejszy zaobserwowany czas.
        Assert.False(LicenseAccessEvaluator.Evaluate(Cached(key, Now.AddDays(1), Now.AddDays(30)), Key, Now, 7).Allowed);
        Assert.False(LicenseAccessEvaluator.Evaluate(null, Key, Now, 7).Allowed);
    }

    [Fact]
    public async Task FileCacheRoundTripsAndIgnoresATamperedFile()
    {
        // A fresh GUID folder that doesn't exist yet, so `SaveAsync` has to create the directory
        // itself.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "license.dat");
        var cache = new FileLicenseCache(path);
        await cache.SaveAsync(Cached("abc", Now, Now));

        var loaded = await new FileLicenseCache(path).LoadAsync();
        Assert.Equal("abc", loaded!.Result.LicenseKey);
        Assert.Equal(Now, loaded.MaxObservedUtc);

        var bytes = await File.ReadAllBytesAsync(path);
        // XOR with 0xFF inverts every bit of the last byte. A cache that sees the change gives
        // null from `LoadAsync` instead of throwing.
        bytes[^1] ^= 0xFF;
        await File.WriteAllBytesAsync(path, bytes);
        Assert.Null(await cache.LoadAsync());
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    /// <summary>
    /// Thirty-two hex digits are regrouped with dashes in the 8-4-4-4-12 pattern and lowercased.
    /// Spaces are dropped even inside the key, an existing dash is kept, and whitespace alone gives
    /// an empty key.
    /// </summary>
    [Theory]
    [InlineData(" 3F2504E04F8911D39A0C0305E82C3301 ", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    [InlineData("AB CD-12", "abcd-12")]
    [InlineData("  ", "")]
    public void KeyIsNormalised(string raw, string expected) => Assert.Equal(expected, LicenseKeyNormalizer.Normalize(raw));
}
