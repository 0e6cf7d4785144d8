// Stand-in for InspigoERPConnector.Shared.Sellasist.SellasistApi, the outside Sellasist REST client.
// It calls the panel (or SELLASIST_API_URL, e.g. the stand-in server on this machine) over HTTP + JSON,
// sends the API key in the "apiKey" header and makes no more than callsLimit requests a minute.
using System.Net.Http.Json;
using System.Text.Json;
using InspigoERPConnector.Shared.Sellasist.Models;
using Microsoft.Extensions.Logging;

namespace InspigoERPConnector.Shared.Sellasist;

public class SellasistApi
{
    /// <summary>Replaces the panel URL given to <see cref="SetApiDetails"/>.</summary>
    public const string ApiUrlVariable = "SELLASIST_API_URL";
    private const int PageSize = 100;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private readonly ILogger<SellasistApi> _logger;
    private readonly Queue<DateTime> _calls = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _apiKey = "";
    private string _baseUrl = "";
    private string _name = "";
    private int _callsLimit = 50;
    private bool _logRequests;

    public SellasistApi(ILogger<SellasistApi> logger)
    {
        _logger = logger;
    }

    public void SetApiDetails(string apiKey, int callsLimit, string name, string baseUrl, bool logRequests = false)
    {
        var overrideUrl = Environment.GetEnvironmentVariable(ApiUrlVariable);
        _apiKey = apiKey;
        _callsLimit = Math.Max(1, callsLimit);
        _name = name;
        _baseUrl = (string.IsNullOrWhiteSpace(overrideUrl) ? baseUrl : overrideUrl).TrimEnd('/') + "/";
        _logRequests = logRequests;
    }

    public async Task<List<SellasistStatus>> GetStatuses(CancellationToken ct = default)
        => await GetAsync<List<SellasistStatus>>("api/v1/statuses", ct) ?? new();

    public async Task<List<SellasistPriceField>> GetPriceFields()
        => await GetAsync<List<SellasistPriceField>>("api/v1/prices") ?? new();

    public async Task<List<SellasistOrderField>> GetOrderFields()
        => await GetAsync<List<SellasistOrderField>>("api/v1/orders_additional_fields") ?? new();

    public async Task<List<SellasistProductField>> GetProductFields()
        => await GetAsync<List<SellasistProductField>>("api/v1/products_additional_fields") ?? new();

    public async Task<List<SellasistShippingMethod>> GetShippingMethods()
        => await GetAsync<List<SellasistShippingMethod>>("api/v1/shipments") ?? new();

    public Task<SellasistOrder?> GetOrderById(long orderId)
        => GetAsync<SellasistOrder>($"api/v1/orders/{orderId}");

    /// <summary>Every product of the panel, page by page.</summary>
    public async Task<List<SellasistProduct>> GetProducts(CancellationToken ct = default)
    {
        var all = new List<SellasistProduct>();
        for (var offset = 0; ; offset += PageSize)
        {
            var page = await GetAsync<List<SellasistProduct>>($"api/v1/products?offset={offset}&limit={PageSize}", ct) ?? new();
            all.AddRange(page);
            if (page.Count < PageSize) return all;
        }
    }

    /// <summary>Journal entries between the two dates, tagged with an operation or not, oldest first.</summary>
    public async Task<List<SellasistLog>> GetAllJournalsFromDateWithAndWithoutTag(DateTime from, DateTime to)
    {
        var all = new List<SellasistLog>();
        var range = $"date_from={Uri.EscapeDataString(from.ToString("yyyy-MM-dd HH:mm:ss"))}" +
                    $"&date_to={Uri.EscapeDataString(to.ToString("yyyy-MM-dd HH:mm:ss"))}";
        for (var offset = 0; ; offset += PageSize)
        {
            var page = await GetAsync<List<SellasistLog>>($"api/v1/orders_logs?{range}&offset={offset}&limit={PageSize}") ?? new();
            all.AddRange(page);
            if (page.Count < PageSize) break;
        }
        return all.DistinctBy(l => l.Id).OrderBy(l => l.Date).ThenBy(l => l.Id).ToList();
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_baseUrl))
            throw new InvalidOperationException("Sellasist API nie jest skonfigurowane (SetApiDetails).");

        await WaitForCallSlotAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl + path);
        request.Headers.Add("apiKey", _apiKey);
        if (_logRequests) _logger.LogInformation("{Name}: GET {Path}", _name, path);

        using var response = await Http.SendAsync(request, ct);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && typeof(T) == typeof(SellasistOrder))
            return default;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Sellasist API ({_name}) zwróciło HTTP {(int)response.StatusCode} dla {path}.",
                null, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    // Okno przesuwne: najwyżej _callsLimit zapytań w ciągu ostatniej minuty.
    private async Task WaitForCallSlotAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            while (true)
            {
                var now = DateTime.UtcNow;
                while (_calls.Count > 0 && now - _calls.Peek() >= TimeSpan.FromMinutes(1))
                    _calls.Dequeue();
                if (_calls.Count < _callsLimit)
                {
                    _calls.Enqueue(now);
                    return;
                }
                await Task.Delay(_calls.Peek().AddMinutes(1) - now, ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
