/*
 * Checks the C# side of the pages' JavaScript interop on the demo data. bUnit in loose mode
 * records every JS call a page makes, and the tests compare the recorded identifiers and arguments
 * with data from the app's own services. Context must be called before rendering, because it wires
 * the shared bUnit context to the test's DI scope. Pages make these calls only after rendering, so
 * CallsAsync polls the recorded invocations until enough have arrived. Some tests also fetch the
 * served stylesheet over HTTP to confirm that the CSS classes used in the markup exist.
 */
using System.Text.Json;
using Bunit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PelvoTor.Components.Pages;
using PelvoTor.Data;
using PelvoTor.Services;

namespace PelvoTor.Tests;

/// <summary>The C# side of the pages' JavaScript calls and the TV screen, on the demo data, with the app's own services.</summary>
[Collection("demo")]
public sealed class PageScriptTests(DemoPelvoTorApp app) : IDisposable
{
    /// <summary>
    /// A new scope per test instance, disposed in Dispose after the bUnit context.
    /// </summary>
    private readonly IServiceScope _scope = app.Services.CreateScope();
    private readonly BunitContext _ctx = new();

    private BunitContext Context()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddFallbackServiceProvider(_scope.ServiceProvider);
        return _ctx;
    }

    public void Dispose()
    {
        _ctx.Dispose();
        _scope.Dispose();
    }

    /// <summary>
    /// Default serializer options on both sides make expected values and recorded arguments
    /// comparable as identical JSON text.
    /// </summary>
    private static string Json(object? value) => JsonSerializer.Serialize(value);

    private static List<JSRuntimeInvocation> Calls(BunitContext ctx, string identifier)
        => ctx.JSInterop.Invocations.Where(i => i.Identifier == identifier).ToList();

    // Pages call JS in OnAfterRenderAsync, after their last render: poll the recorded calls.
    private static async Task<List<JSRuntimeInvocation>> CallsAsync(BunitContext ctx, string identifier, int count = 1)
    {
        // Polls up to 200 times at 100 ms, about 20 seconds. It returns whatever was recorded even
        // when fewer calls arrived, so the caller's assertion reports any shortfall.
        for (var i = 0; i < 200 && Calls(ctx, identifier).Count < count; i++) await Task.Delay(100);
        return Calls(ctx, identifier);
    }

    [Fact]
    public async Task HomeDrawsItsChartsWithTheDaysData()
    {
        var ctx = Context();

        var home = ctx.Render<Home>();

        Assert.Equal(2, (await CallsAsync(ctx, "renderChart", 2)).Count);
        // The test expects Home to show the range from yesterday to today, so the same range is
        // requested from the service.
        var expected = await _scope.ServiceProvider.GetRequiredService<OrderStatisticsService>()
            .GetHomeDataAsync(DateTime.Today.AddDays(-1), DateTime.Today);
        // The first argument is the canvas id and the second is the chart data.
        var collecting = Calls(ctx, "renderChart").Single(i => (string)i.Arguments[0]! == "collectingChart");
        var data = Json(collecting.Arguments[1]);
        // The labels and data arrays must appear as exact JSON fragments within the serialized
        // argument.
        Assert.Contains($"\"labels\":{Json(expected.CollectingChartData.Labels)}", data);
        Assert.Contains($"\"data\":{Json(expected.CollectingChartData.Data)}", data);
        // With empty data the substring checks above would pass trivially.
        Assert.NotEmpty(expected.CollectingChartData.Data);
        Assert.Equal("hourlyActivityChart", Calls(ctx, "renderLineChart").Single().Arguments[0]);
    }

    [Fact]
    public async Task AnalyticsDrawsComparisonChartsAfterFetchingData()
    {
        var ctx = Context();
        var analytics = ctx.Render<Analytics>();

        await analytics.FindAll("button").First(b => b.TextContent.Contains("Pobierz dane")).ClickAsync(new());

        await CallsAsync(ctx, "renderLineChart", 5); // 3 trend charts, then the two comparisons
        // Takes the first argument of every recorded call, whatever its identifier, to find the
        // canvas ids.
        var canvases = ctx.JSInterop.Invocations.Select(i => i.Arguments[0]).ToList();
        Assert.Contains("collectorComparisonChart", canvases);
        Assert.Contains("packerComparisonChart", canvases);
    }

    [Fact]
    public async Task ExcelExportDownloadsAWorkbook()
    {
        var ctx = Context();
        var home = ctx.Render<Home>();

        Assert.NotEmpty(await CallsAsync(ctx, "renderChart"));
        await home.FindAll("button").First(b => b.TextContent.Contains("Eksportuj do Excel")).ClickAsync(new());

        // Argument 0 is the file name and argument 2 holds the file's bytes.
        var download = Assert.Single(await CallsAsync(ctx, "downloadFile"));
        Assert.EndsWith(".xlsx", (string)download.Arguments[0]!);
        var bytes = Assert.IsType<byte[]>(download.Arguments[2]);
        // An .xlsx workbook is a zip archive, and zip archives begin with the bytes "PK".
        Assert.Equal("PK"u8.ToArray(), bytes[..2]);
    }

    [Fact]
    public async Task TvChartSlideDrawsBarsThatTheStylesheetPlacesAndThemes()
    {
        // Makes sure today has collected orders, so the chart slide has bars to draw.
        await app.CopyLastCollectedDayToTodayAsync();
        var tv = Context().Render<TvMode>();

        await tv.WaitForAssertionAsync(() => Assert.NotEmpty(tv.FindAll(".tv-bar")), TimeSpan.FromSeconds(30));
        // Each bar's height is an inline percentage, such as "height: 42.5%".
        Assert.All(tv.FindAll(".tv-bar"), b => Assert.Matches(@"^height: \d+(\.\d+)?%$", b.GetAttribute("style")));
        Assert.Single(tv.FindAll(".tv-norm-line"));
        var css = await app.CreateClient().GetStringAsync("/css/app.css");
        foreach (var cls in new[] { "tv-root", "tv-plot", "tv-gridline", "tv-norm-line", "tv-bars-inner", "tv-bar-col", "tv-bar", "tv-bar-green", "tv-bar-red", "tv-x-labels" })
            Assert.Matches($@"\.{cls}[\s,{{]", css);
        Assert.Contains("var(--tv-data-scale", css);
        Assert.Contains("var(--tv-title-scale", css);

        // The screen starts dark, the sun button switches it to light, and the stylesheet must
        // hold a rule for the light theme.
        Assert.Equal("dark", tv.Find(".tv-root").GetAttribute("data-theme"));
        await tv.FindAll(".tv-theme-toggle").Single(b => b.TextContent == "☀").ClickAsync(new());
        Assert.Equal("light", tv.Find(".tv-root").GetAttribute("data-theme"));
        Assert.Contains(".tv-root[data-theme=\"light\"]", css);
    }

    [Fact]
    public async Task KpiCalendarColoursDaysByTheNormAndTheBonusAsItsLegendSays()
    {
        const double norm = 35;
        // The day's norm comes from the rate history, else from the settings; other tests change both in the shared database.
        await using (var db = await app.Services.GetRequiredService<IDbContextFactory<ApplicationDbContext>>().CreateDbContextAsync())
        {
            // With the history empty, the settings below apply: a norm of 35 and a bonus of 0.10
            // per order.
            db.BonusRateHistories.RemoveRange(db.BonusRateHistories);
            var settings = await db.AppSettings.FirstAsync();
            (settings.ShowNormsAndBonuses, settings.NormaPickingZamH, settings.PickingBonusPerOrder) = (true, (decimal)norm, 0.10m);
            await db.SaveChangesAsync();
        }
        var kpi = Context().Render<KpiCalendar>();
        await kpi.FindAll("button").Single(b => b.TextContent.Trim() == "Wczytaj").ClickAsync(new());
        // Waits for at least one day below the norm, so that the colour checks have cells to
        // examine.
        await kpi.WaitForAssertionAsync(() => Assert.NotEmpty(kpi.FindAll(".kpi-cell.cell-red")), TimeSpan.FromSeconds(30));

        // Strips the " zł" suffix and parses with the current culture.
        double Value(AngleSharp.Dom.IElement cell) => double.Parse(cell.QuerySelector(".kpi-value")!.TextContent.Replace(" zł", ""));
        Assert.All(kpi.FindAll(".kpi-cell.cell-green"), c => Assert.True(Value(c) >= norm));
        // The bound is "<=" rather than "<" because a value such as 34.96 still shows as 35.0.
        Assert.All(kpi.FindAll(".kpi-cell.cell-red"), c => Assert.True(Value(c) <= norm)); // shown rounded to 0.1
        Assert.Equal("P001", kpi.Find(".sticky-col .worker-id").TextContent);

        // The bonus view must show no red days, positive amounts on green days, exactly zero on
        // neutral days, and at least one neutral day.
        await kpi.FindAll("button").Single(b => b.TextContent.Contains("Premia")).ClickAsync(new());
        Assert.Empty(kpi.FindAll(".kpi-cell.cell-red"));
        Assert.All(kpi.FindAll(".kpi-cell.cell-green"), c => Assert.True(Value(c) > 0));
        Assert.All(kpi.FindAll(".kpi-cell.cell-neutral"), c => Assert.Equal(0, Value(c)));
        Assert.NotEmpty(kpi.FindAll(".kpi-cell.cell-neutral"));

        var css = await app.CreateClient().GetStringAsync("/css/app.css");
        // Each rule must appear with a space and an opening brace, as in a stylesheet rule
        // definition.
        foreach (var rule in new[] { ".kpi-cell.cell-green", ".kpi-cell.cell-red", ".kpi-cell.cell-neutral", ".worker-id", ".sticky-col" })
            Assert.Contains(rule + " {", css);
    }
}
