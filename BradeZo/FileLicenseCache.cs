/*
 * Keeps one CachedLicense in a single file. SaveAsync serializes it to UTF-8 JSON, encrypts it
 * with the injected IBytesProtector, writes it to a ".tmp" sibling and then moves that over the
 * target; LoadAsync reverses these steps and ClearAsync deletes the file. A one-slot semaphore
 * runs the three operations one at a time, but only for callers that share this instance. Failures
 * inside the try blocks are logged and become null or a no-op; cancellation while waiting for the
 * lock still throws.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BradeZo;

/// <summary>
/// Cache licencji w pliku szyfrowany per platforma (patrz
/// <see cref="BytesProtector"/>). Zapis jest atomowy (tmp + Move). Błędy I/O
/// są logowane i pomijane (lepiej działać bez cache niż crashować aplikację).
/// </summary>
public sealed class FileLicenseCache : ILicenseCache
{
    private readonly string _filePath;
    private readonly IBytesProtector _protector;
    private readonly ILogger<FileLicenseCache>? _log;
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <param name="filePath">Absolutna ścieżka do pliku cache.</param>
    public FileLicenseCache(string filePath, IBytesProtector? protector = null, ILogger<FileLicenseCache>? log = null)
    {
        _filePath = filePath;
        // When no protector is given, Create picks DPAPI on Windows or AES keyed from the machine
        // id elsewhere, so a file written under another user or machine fails at Unprotect.
        _protector = protector ?? BytesProtector.Create();
        _log = log;
    }

    public async Task<CachedLicense?> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A missing file and an unreadable one both give null, so callers cannot tell them
            // apart.
            if (!File.Exists(_filePath)) return null;

            var protectedBytes = await File.ReadAllBytesAsync(_filePath, cancellationToken).ConfigureAwait(false);
            byte[]? plain;
            try
            {
                // This has its own catch so a file that fails decryption is logged with a distinct
                // warning before null is returned.
                plain = _protector.Unprotect(protectedBytes);
            }
            catch (Exception ex)
            {
                // Manipulacja zawartości albo cache z innej maszyny.
                _log?.LogWarning(ex, "Cache licencji nieczytelny (manipulacja/inna maszyna) — ignoruje, wymusze sprawdzenie online.");
                return null;
            }

            // A payload holding the JSON literal null deserializes to null here, not to an empty
            // entry.
            return JsonSerializer.Deserialize<CachedLicense>(plain);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Nie wczytalem cache licencji.");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SaveAsync(CachedLicense entry, CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            // GetDirectoryName gives an empty string for a bare file name, and CreateDirectory
            // would throw on it.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var plain = JsonSerializer.SerializeToUtf8Bytes(entry);
            var protectedBytes = _protector.Protect(plain);

            var tmp = _filePath + ".tmp";
            await File.WriteAllBytesAsync(tmp, protectedBytes, cancellationToken).ConfigureAwait(false);
            // The target is replaced only after the whole payload is written to ".tmp", so a
            // failed write leaves the previous cache in place.
            File.Move(tmp, _filePath, overwrite: true);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Nie zapisalem cache licencji.");
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch (Exception ex)
        {
            _log?.LogWarning(ex, "Nie usunalem cache licencji.");
        }
        finally
        {
            _lock.Release();
        }
    }
}
