using System;

namespace WelviRo.SupportAuth;

/// <summary>Result of verifying a serialized support token.</summary>
/// <param name="IsValid">True when the token passed verification.</param>
/// <param name="ErrorMessage">Populated when <paramref name="IsValid"/> is false.</param>
/// <param name="Issuer">Token issuer (<c>iss</c>). Null when unknown.</param>
/// <param name="Jti">Unique token identifier (<c>jti</c>) — used for replay detection.</param>
/// <param name="IssuedAt"><c>iat</c> as a <see cref="DateTimeOffset"/>.</param>
/// <param name="ExpiresAt"><c>exp</c> as a <see cref="DateTimeOffset"/>.</param>
/// <param name="SessionSeconds">Session duration in seconds.</param>
/// <param name="Audience">Token audience.</param>
/// <param name="RequestedUses">Number of uses requested by the token.</param>
public sealed record VerifyResult(
    bool IsValid,
    string? ErrorMessage,
    string? Issuer = null,
    string? Jti = null,
    DateTimeOffset? IssuedAt = null,
    DateTimeOffset? ExpiresAt = null,
    int? SessionSeconds = null,
    string? Audience = null,
    int? RequestedUses = null)
{
    /// <summary>Convenience factory for an error path.</summary>
    public static VerifyResult Invalid(string reason) =>
        new(false, reason);
}
