using System;

namespace WelviRo.SupportAuth;

/// <summary>Settings of the support-token login, bound from the configuration section <see cref="SectionName"/>.</summary>
public sealed class SupportAuthOptions
{
    /// <summary>
    /// The section bound by AddSupportAuth. Values set in its configure callback are applied after
    /// binding and override these.
    /// </summary>
    public const string SectionName = "SupportAuth";

    /// <summary>Route of the login form; <see cref="WebApplicationExtensions.AliasRoute"/> is mapped beside it.</summary>
    public string LoginRoute { get; set; } = "/Account/SupportLogin";

    /// <summary>Upper bound for the token's <c>uses</c> claim.</summary>
    public int MaxTokenUses { get; set; } = 10;

    /// <summary>Ed25519 public key (32 bytes, base64 or base64url) that signs the tokens.</summary>
    public string PublicKey { get; set; } = "";

    /// <summary>Expected <c>iss</c>; not checked when empty.</summary>
    public string? Issuer { get; set; }

    /// <summary>Expected <c>aud</c>; not checked when empty.</summary>
    public string? Audience { get; set; }

    /// <summary>Allowed clock difference for <c>exp</c> and <c>iat</c>.</summary>
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>Account the support user signs in as (created on first use).</summary>
    public string SupportUserName { get; set; } = "support";

    /// <summary>Role given to the support account; none when empty.</summary>
    public string? SupportRole { get; set; }

    /// <summary>Session length when the token has no <c>sess</c> claim.</summary>
    public int DefaultSessionSeconds { get; set; } = 3600;
}
