namespace BradeZo;

/// <summary>Wynik <see cref="LicenseAccessEvaluator.Evaluate"/>.</summary>
public sealed class AccessDecision
{
    public bool Allowed { get; private init; }
    public string Reason { get; private init; } = "";
    public LicenseResult? License { get; private init; }

    /// <summary>
    /// Denials carry no License; HasAccess and AccessReason read License only after checking
    /// Allowed.
    /// </summary>
    public static AccessDecision Deny(string reason) => new() { Allowed = false, Reason = reason };

    public static AccessDecision Grant(LicenseResult license) => new() { Allowed = true, License = license };
}
