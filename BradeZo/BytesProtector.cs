using System.Runtime.Versioning;

namespace BradeZo;

/// <summary>
/// Szyfrowanie cache licencji w spoczynku per platforma:
///   Windows   → DPAPI (powiązane z kontem użytkownika),
///   Linux/Mac → AES-GCM z kluczem wyprowadzonym z ID maszyny (machine-id / IOPlatformUUID).
/// Best-effort: celem jest utrudnienie ręcznej edycji cache,
/// bez pretendowania do wytrzymałości kryptograficznej.
/// </summary>
public static class BytesProtector
{
    /// <summary>Dodatkowa sól wiążąca cache z tą biblioteką (nie z "gołym" DPAPI/AES wspólnym z innymi aplikacjami AB).</summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("BradeZo.v1.f3a9c1");

    /// <summary>
    /// Every platform other than Windows, macOS included, gets the AES variant. A cache written on
    /// one OS can't be read on another.
    /// </summary>
    public static IBytesProtector Create()
        => System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows)
            ? new DpapiBytesProtector(Entropy)
            : new AesMachineBytesProtector(Entropy);
}

/// <summary>Windows — DPAPI CurrentUser (kod platformowy wydzielony; ten plik kompiluje się też na Linuxie).</summary>
[SupportedOSPlatform("windows")]
internal sealed class DpapiBytesProtector : IBytesProtector
{
    private readonly byte[] _entropy;

    /// <summary>
    /// The same entropy goes into every Protect and Unprotect call. Data protected with different
    /// entropy can't be unprotected.
    /// </summary>
    public DpapiBytesProtector(byte[] entropy)
    {
        _entropy = entropy;
    }

    /// <summary>
    /// CurrentUser scope ties the result to the Windows account. Another user on the same machine
    /// gets an exception from Unprotect.
    /// </summary>
    public byte[] Protect(byte[] plaintext)
        => System.Security.Cryptography.ProtectedData.Protect(
            plaintext, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] payload)
        => System.Security.Cryptography.ProtectedData.Unprotect(
            payload, _entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

/// <summary>
/// Payload layout is nonce (12) + tag (16) + ciphertext. A 100-byte plaintext gives a 128-byte
/// payload.
/// </summary>
internal sealed class AesMachineBytesProtector : IBytesProtector
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    /// <summary>
    /// Klucz AES = SHA256(ID_maszyny ‖ entropia biblioteki). Ten sam katalog cache na
    /// dwóch maszynach (przeniesiony folder) ⇒ inny machine-id ⇒ nie odszyfruje —
    /// symetria z DPAPI (DPAPI też wiąże z konkretną maszyną).
    /// </summary>
    public AesMachineBytesProtector(byte[] entropy)
    {
        // The key comes from the machine ID. If that ID changes, for example after the host is
        // renamed on the fallback path, old caches no longer decrypt.
        var secret = ReadMachineSecret();
        _key = System.Security.Cryptography.SHA256.HashData(secret.Concat(entropy).ToArray());
    }

    public byte[] Protect(byte[] plaintext)
    {
        // A fresh random nonce is drawn on every call, because AES-GCM must never reuse a nonce
        // under the same key.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];

        // The tag size passed here must equal TagSize in Unprotect, or decryption fails.
        using (var aes = new System.Security.Cryptography.AesGcm(_key, TagSize))
            aes.Encrypt(nonce, plaintext, ciphertext, tag);

        var result = new byte[NonceSize + TagSize + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, result, 0, NonceSize);
        Buffer.BlockCopy(tag, 0, result, NonceSize, TagSize);
        Buffer.BlockCopy(ciphertext, 0, result, NonceSize + TagSize, ciphertext.Length);
        return result;
    }

    public byte[] Unprotect(byte[] payload)
    {
        // Anything shorter can't hold even the nonce and tag. An empty plaintext still produces a
        // valid 28-byte payload.
        if (payload.Length < NonceSize + TagSize)
            throw new System.Security.Cryptography.CryptographicException("Za krotki payload cache.");

        var nonce = payload.AsSpan(0, NonceSize);
        var tag = payload.AsSpan(NonceSize, TagSize);
        var ciphertext = payload.AsSpan(NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];

        using var aes = new System.Security.Cryptography.AesGcm(_key, TagSize);
        aes.Decrypt(nonce, ciphertext, tag, plaintext); // w AEAD rzuca przy złym tagu/kluczu
        return plaintext;
    }

    /// <summary>linux: /etc/machine-id → macOS: IOPlatformUUID → fallback: nazwa komputera.</summary>
    private static byte[] ReadMachineSecret()
    {
        // The first readable, non-empty file wins. Errors on one path are swallowed so the next
        // source is still tried.
        string[] candidates = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
        foreach (var path in candidates)
        {
            try
            {
                if (File.Exists(path))
                {
                    // Trim removes the trailing newline so the derived key is the same on every
                    // read.
                    var id = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(id))
                        return System.Text.Encoding.UTF8.GetBytes(id);
                }
            }
            catch
            {
                // próbuj kolejnego źródła / fallbacku
            }
        }

        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            var macId = ReadMacPlatformUuid();
            if (!string.IsNullOrEmpty(macId))
                return System.Text.Encoding.UTF8.GetBytes(macId + "|mac");
        }

        // This last resort always returns a value, so constructing the protector never fails for
        // lack of an ID.
        return System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "|BradeZo");
    }

    private static string? ReadMacPlatformUuid()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return null;
            // Stdout is read to the end before waiting, so a full output pipe can't block the
            // child while we wait for it to exit.
            var output = proc.StandardOutput.ReadToEnd();
            // After 5 seconds the process is killed and null is returned. A failed kill is
            // ignored.
            if (!proc.WaitForExit(5000)) { try { proc.Kill(); } catch { } return null; }
            return ParseIoregPlatformUuid(output);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Wyciąga wartość IOPlatformUUID z wyjścia ioreg (wydzielone do testu).
    /// Format: <c>..."IOPlatformUUID" = "0A1B2C3D-..."</c>.
    /// </summary>
    internal static string? ParseIoregPlatformUuid(string? ioregOutput)
    {
        if (string.IsNullOrEmpty(ioregOutput)) return null;
        // Only the first quoted value after "IOPlatformUUID" is taken. An empty or whitespace-only
        // value yields null.
        var m = System.Text.RegularExpressions.Regex.Match(ioregOutput, "\"IOPlatformUUID\"\\s*=\\s*\"([^\"]+)\"");
        if (!m.Success) return null;
        var value = m.Groups[1].Value.Trim();
        return value.Length > 0 ? value : null;
    }
}
