namespace MidaDex.Data;

/// <summary>
/// Query parameters for paged log retrieval.
/// </summary>
/// <param name="Since">
/// Inclusive (<c>&gt;=</c>) lower bound on the entry timestamp.
/// </param>
public sealed record LogQueryParams(
    DateTime? Since,
    IReadOnlyList<string>? Levels,
    string? Search,
    string? SourceFilter,
    long? BeforeId,
    int PageSize,
    IReadOnlyList<string>? AppFilters = null,
    IReadOnlyList<KeyValuePair<string, string>>? PropertyFilters = null);
