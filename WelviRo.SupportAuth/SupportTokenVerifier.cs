/*
 * Checks a support token in a fixed order: segment count, configured public key, header algorithm,
 * the Ed25519 signature over the first two segments, and then the exp, iat, iss and aud claims. It
 * returns the first failure as an invalid result with a message. The payload is read only after
 * the signature matches. Malformed base64, JSON or claim types end in the generic format error
 * rather than an exception.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace WelviRo.SupportAuth;

/// <summary>
/// Verifies a support token: a compact JWS <c>header.payload.signature</c> with <c>{"alg":"EdDSA"}</c> (Ed25519).
/// Claims: <c>iss, aud, jti, iat, exp</c> (seconds since the epoch), <c>uses</c> and <c>sess</c> (session seconds).
/// </summary>
public sealed class SupportTokenVerifier
{
    private readonly SupportAuthOptions _options;
    private readonly TimeProvider _time;

    public SupportTokenVerifier(IOptions<SupportAuthOptions> options, TimeProvider time)
    {
        _options = options.Value;
        _time = time;
    }

    public VerifyResult Verify(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return VerifyResult.Invalid("niepoprawny format tokenu.");

        byte[] publicKey;
        // An undecodable or wrong-length key gives the configuration error, not a format error.
        try { publicKey = Base64Url(_options.PublicKey); }
        catch (FormatException) { publicKey = Array.Empty<byte>(); }
        if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
            return VerifyResult.Invalid("brak klucza publicznego wsparcia w konfiguracji.");

        try
        {
            using var header = JsonDocument.Parse(Base64Url(parts[0]));
            if (!header.RootElement.TryGetProperty("alg", out var alg) || alg.GetString() != "EdDSA")
                return VerifyResult.Invalid("nieobsługiwany algorytm podpisu.");

            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            // The signature covers the header and payload segments exactly as sent, not re-encoded
            // JSON.
            var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            signer.BlockUpdate(signed, 0, signed.Length);
            if (!signer.VerifySignature(Base64Url(parts[2])))
                return VerifyResult.Invalid("nieprawidłowy podpis.");

            using var payload = JsonDocument.Parse(Base64Url(parts[1]));
            var claims = payload.RootElement;
            var now = _time.GetUtcNow();

            var exp = Seconds(claims, "exp");
            if (exp is null) return VerifyResult.Invalid("brak daty ważności (exp).");
            // With the default one-minute skew, exp 12:00:00 is still accepted at 12:00:45 and
            // rejected at 12:01:30.
            if (exp.Value + _options.ClockSkew < now) return VerifyResult.Invalid("token wygasł.");

            var iat = Seconds(claims, "iat");
            // iat is optional; when present it may be at most the skew ahead of the current time.
            if (iat is { } issued && issued - _options.ClockSkew > now)
                return VerifyResult.Invalid("token wystawiony w przyszłości (iat).");

            var iss = Text(claims, "iss");
            // Issuer and audience are checked only when configured; an aud array passes if any of
            // its string entries matches.
            if (!string.IsNullOrEmpty(_options.Issuer) && iss != _options.Issuer)
                return VerifyResult.Invalid("nieznany wystawca (iss).");

            var aud = Audience(claims);
            if (!string.IsNullOrEmpty(_options.Audience) && !aud.Contains(_options.Audience))
                return VerifyResult.Invalid("token dla innej aplikacji (aud).");

            // Only the first audience entry is returned; uses and sess are passed on without any
            // check here.
            return new VerifyResult(true, null, iss, Text(claims, "jti"), iat, exp,
                Number(claims, "sess"), aud.Length > 0 ? aud[0] : null, Number(claims, "uses"));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
        {
            // A non-string alg makes GetString throw InvalidOperationException, and a fractional
            // sess makes GetInt32 throw FormatException; both end here.
            return VerifyResult.Invalid("niepoprawny format tokenu.");
        }
    }

    private static byte[] Base64Url(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: 43 characters get one '=', 42 get two and 44 none, while a
        // length of 4n+1 gets three and fails to decode with FormatException.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private static string? Text(JsonElement claims, string name)
        => claims.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int? Number(JsonElement claims, string name)
        => claims.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : null;

    private static DateTimeOffset? Seconds(JsonElement claims, string name)
        => claims.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeSeconds(v.GetInt64())
            : null;

    /// <summary>
    /// Takes aud as one string or as an array, skipping non-string array entries; any other shape
    /// yields no audiences.
    /// </summary>
    private static string[] Audience(JsonElement claims)
    {
        if (!claims.TryGetProperty("aud", out var v)) return Array.Empty<string>();
        if (v.ValueKind == JsonValueKind.String) return new[] { v.GetString()! };
        if (v.ValueKind != JsonValueKind.Array) return Array.Empty<string>();
        var list = new System.Collections.Generic.List<string>();
        foreach (var a in v.EnumerateArray())
            if (a.ValueKind == JsonValueKind.String) list.Add(a.GetString()!);
        return list.ToArray();
    }
}
