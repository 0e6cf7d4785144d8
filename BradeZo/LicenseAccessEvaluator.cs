namespace BradeZo;

/// <summary>
/// Czysta logika decyzji "czy uruchomić aplikację":
///  - brak klucza → odmowa,
///  - zapisana licencja dotyczy innego klucza → odmowa,
///  - nie aktywna status → odmowa,
///  - upłynął ValidTo + okres karencji → odmowa.
/// Pierwsze uruchomienie bez cache → odmowa (wymagany internet); kolejne w
/// trybie offline → wolno do końca karencji.
/// Bez stanu, bez I/O — w pełni testowalna.
/// </summary>
public static class LicenseAccessEvaluator
{
    /// <param name="graceDays">0 = wyłączona.</param>
    public static AccessDecision Evaluate(CachedLicense? cached, string configuredKey, DateTimeOffset nowUtc, int graceDays)
    {
        // The key is normalised before comparing, so spacing, case or a GUID without dashes still
        // matches the key stored by LicenseClient.
        var configured = LicenseKeyNormalizer.Normalize(configuredKey);
        if (string.IsNullOrEmpty(configured))
            return AccessDecision.Deny("Brak klucza licencyjnego.");

        if (cached == null)
            return AccessDecision.Deny(
                "Klucz nie zostal jeszcze zweryfikowany online. Przy pierwszym uruchomieniu potrzebny internet.");

        if (!string.Equals(cached.Result.LicenseKey, configured, StringComparison.OrdinalIgnoreCase))
            return AccessDecision.Deny(
                "Zapisana licencja dotyczy innego klucza — wymagana ponowna weryfikacja online.");

        // Time only counts forward from MaxObservedUtc. A clock set backwards can't extend access
        // past the latest time already recorded.
        var observedUtc = nowUtc > cached.MaxObservedUtc ? nowUtc : cached.MaxObservedUtc;

        // The status is checked before the expiry date. An Expired or Error status is denied even
        // inside the grace window.
        switch (cached.Result.Status)
        {
            case LicenseStatus.Active:
            case LicenseStatus.Trial:
                break;
            default:
                return AccessDecision.Deny(
                    $"Licencja nieaktywna (status: {cached.Result.Status}). {cached.Result.Message}".Trim());
        }

        if (cached.Result.ValidTo is { } expiry)
        {
            // A negative graceDays counts as 0. With grace 7, access lasts until ValidTo plus 7
            // days, to the exact time of day.
            var gracedExpiry = expiry.AddDays(Math.Max(0, graceDays));
            if (observedUtc > gracedExpiry)
                return AccessDecision.Deny(
                    $"Licencja wygasla {expiry:yyyy-MM-dd} (po okresie karencji {graceDays} dni).");
        }

        // A missing ValidTo means there is no expiry check at all.
        return AccessDecision.Grant(cached.Result);
    }
}
