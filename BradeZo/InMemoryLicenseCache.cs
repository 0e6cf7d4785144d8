namespace BradeZo;

/// <summary>Cache licencji w pamięci — dla testów i aplikacji bez utrwalania na dysk.</summary>
public sealed class InMemoryLicenseCache : ILicenseCache
{
    /// <summary>
    /// There is no locking. The whole entry reference is replaced at once, and it is lost when the
    /// process exits.
    /// </summary>
    private CachedLicense? _entry;

    public Task<CachedLicense?> LoadAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(_entry);

    public Task SaveAsync(CachedLicense entry, CancellationToken cancellationToken = default)
    {
        _entry = entry;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _entry = null;
        return Task.CompletedTask;
    }
}
