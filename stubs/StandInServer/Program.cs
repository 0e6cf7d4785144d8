// Stand-in server for what PelvoTor reaches over the network and can't have here:
//  - the Sellasist REST API subset that the InspigoERPConnector stand-in calls, served from a JSON data file;
//  - the BradeZo licence panel (GET /check), which always refuses.
// Run: dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080 [/absolute/path/data.json]
// (without a data file it serves sample-data.json, copied beside the program).
// The journal's and orders' dates are moved by whole days so that the newest journal day is today.
using System.Globalization;
using System.Text.Json.Nodes;

var dataPath = args.FirstOrDefault(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
               ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
var data = JsonNode.Parse(File.ReadAllText(dataPath))!.AsObject();
ShiftDatesToToday(data);

var app = WebApplication.CreateBuilder(args).Build();

app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/api")
        && ctx.Request.Headers["apiKey"].ToString() != (string?)data["apiKey"])
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await ctx.Response.WriteAsJsonAsync(new { error = "Invalid API key" });
        return;
    }
    await next();
});

app.MapGet("/api/v1/statuses", () => List("statuses"));
app.MapGet("/api/v1/shipments", () => List("shipments"));
app.MapGet("/api/v1/prices", () => List("priceFields"));
app.MapGet("/api/v1/orders_additional_fields", () => List("orderFields"));
app.MapGet("/api/v1/products_additional_fields", () => List("productFields"));
app.MapGet("/api/v1/products", (int? offset, int? limit) => Results.Json(Page(List("products"), offset, limit)));
app.MapGet("/api/v1/orders/{id:long}", (long id) =>
    List("orders").FirstOrDefault(o => (long?)o!["id"] == id) is { } order ? Results.Json(order) : Results.NotFound());
app.MapGet("/api/v1/orders_logs", (string date_from, string date_to, int? offset, int? limit) =>
{
    var from = ParseDate(date_from);
    var to = ParseDate(date_to);
    var inRange = List("journal")
        .Where(e => ParseDate((string)e!["date"]!) is var d && d >= from && d <= to)
        .OrderBy(e => ParseDate((string)e!["date"]!)).ThenBy(e => (long)e!["id"]!);
    return Results.Json(Page(inRange, offset, limit));
});

// Licence panel stand-in: every key is refused.
app.MapGet("/check", () => Results.Json(new
{
    status = 0,
    message = "Serwer licencji zastępczy: licencja odrzucona.",
    modules = Array.Empty<string>(),
}, statusCode: StatusCodes.Status404NotFound));

app.Run();

IEnumerable<JsonNode?> List(string name) => data[name]?.AsArray() ?? new JsonArray();

static JsonArray Page(IEnumerable<JsonNode?> items, int? offset, int? limit)
    => new(items.Skip(offset ?? 0).Take(limit ?? 100).Select(i => i?.DeepClone()).ToArray());

static DateTime ParseDate(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);

static void ShiftDatesToToday(JsonObject data)
{
    var journal = data["journal"]?.AsArray();
    if (journal is null || journal.Count == 0) return;
    var days = (DateTime.Today - journal.Max(e => ParseDate((string)e!["date"]!)).Date).Days;
    if (days == 0) return;

    void Shift(JsonNode node, string field, string format)
    {
        if ((string?)node[field] is { } text && !text.StartsWith("0000") && DateTime.TryParse(text, CultureInfo.InvariantCulture, out var d))
            node[field] = d.AddDays(days).ToString(format, CultureInfo.InvariantCulture);
    }
    foreach (var e in journal) Shift(e!, "date", "yyyy-MM-ddTHH:mm:ss");
    foreach (var o in data["orders"]?.AsArray() ?? new JsonArray())
    {
        Shift(o!, "date", "yyyy-MM-ddTHH:mm:ss");
        Shift(o!, "deadline", "yyyy-MM-dd");
    }
}
