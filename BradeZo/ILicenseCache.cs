namespace BradeZo;

/// <summary>Miejsce przechowywania ostatniej odpowiedzi panelu licencji.</summary>
public interface ILicenseCache
{
    /// <summary>
    /// A null result means there is no stored answer to fall back on.
    /// </summary>
    Task<CachedLicense?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(CachedLicense entry, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}
