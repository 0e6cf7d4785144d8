using System;
using System.Text;
using System.Text.Json;

namespace PelvoTor.Guard;

/// <summary>
/// Czysta, testowalna logika nazewnicza instancji "PelvoTor" (dwa lub więcej portali
/// na jednym PC). Zero zależności od Windows/ASP.NET/Blazor — współdzielona przez Guard i serwis,
/// żeby nazwy zasobów (katalog danych, nazwa usługi, display name, klucze autostartu)
/// <b>nigdy</b> nie rozjechały się między procesami.
///
/// <b>Zero-migracja:</b> instancja BEZ nazwy (sufiks pusty) zwraca dokładnie wartości bazowe
/// (<c>PelvoTor</c>, <c>PelvoTorGuard</c>, display <c>PelvoTor</c>).
/// Instancja NAZWANA dodaje sufiks <c>-&lt;znormalizowana-nazwa&gt;</c> (np. portal "jablko") do:
/// katalogu danych (<c>PelvoTor-jablko</c>), nazwy usługi Windows (<c>PelvoTor-jablko</c>),
/// DisplayName (<c>PelvoTor (jablko)</c>) oraz kluczy autostartu (<c>PelvoTorGuard-jablko</c>, <c>PelvoTor-jablko</c>).
/// </summary>
public static class InstanceNaming
{
    /// <summary>Bazowa nazwa katalogu danych — zob. <see cref="DataDirNameFor"/> dla wersji ze znormalizowaną nazwą instancji.</summary>
    public const string BaseDataDirName = "PelvoTor";

    /// <summary>Bazowa nazwa usługi Windows — identyczna, bez zmian, dla instancji BEZ nazwy.</summary>
    public const string BaseServiceName = "PelvoTor";

    /// <summary>Bazowy DisplayName usługi Windows (w `services.msc`).</summary>
    public const string BaseDisplayName = "PelvoTor";

    /// <summary>Bazowa nazwa wartości autostartu straży w rejestrze HKCU.</summary>
    public const string BaseGuardAutostartName = "PelvoTorGuard";

    /// <summary>Bazowa nazwa wartości autostartu aplikacji desktop w rejestrze HKCU.</summary>
    public const string BaseDesktopAutostartName = "PelvoTor";

    /// <summary>Bazowa nazwa katalogu aplikacji bez sufiksu instancji.</summary>
    public const string AppDirBaseName = "PelvoTorApp";

    /// <summary>
    /// Normalizuje surową nazwę instancji (np. "jablko") do bezpiecznego identyfikatora na dysku/w
    /// nazwach zasobów Windows: same litery/cyfry/myślnik/podkreślenie (ASCII), spacje → myślnik, skrajne
    /// myślniki obcinane, max 32 znaki. Pusta/whitespace → pusty string (czyli: bez sufiksu
    /// = zachowanie pojedynczej instancji).
    /// </summary>
    public static string Sanitize(string? raw)
    {
        // Null, empty and whitespace-only input all mean the unnamed instance, with no suffix.
        if (string.IsNullOrWhiteSpace(raw)) return "";

        var sb = new StringBuilder(raw.Length);
        var trimmed = raw.Trim();
        foreach (var c in trimmed)
        {
            // Each whitespace character becomes its own hyphen, with no collapsing. "moja firma"
            // gives "moja-firma", and "a  b" gives "a--b".
            if (char.IsWhiteSpace(c)) { sb.Append('-'); continue; }
            // Only ASCII letters, digits, '-' and '_' survive, so "Jabłko Sad" becomes
            // "Jabko-Sad".
            if ((c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c is '-' or '_')
                sb.Append(c);
            // każdy inny znak (np. polskie ogonki, znaki specjalne shella) — pomijany
        }
        // Also trims hyphens exposed by dropped characters, so "ł-x" becomes "x".
        var result = sb.ToString().Trim('-');
        // The cut comes after trimming, so a name cut at 32 characters can still end in '-'.
        return result.Length <= 32 ? result : result[..32];
    }

    /// <summary>
    /// Sufiks instancji do doklejenia do nazw zasobów: <c>""</c> (bez nazwy) lub <c>"-jablko"</c>.
    /// </summary>
    public static string SuffixFor(string? raw)
    {
        var s = Sanitize(raw);
        return s.Length == 0 ? "" : "-" + s;
    }

    /// <summary>Nazwa katalogu danych: <c>PelvoTor</c> lub <c>PelvoTor-jablko</c>.</summary>
    public static string DataDirNameFor(string? raw) => BaseDataDirName + SuffixFor(raw);

    /// <summary>Nazwa usługi Windows: <c>PelvoTor</c> lub <c>PelvoTor-jablko</c>.</summary>
    public static string ServiceNameFor(string? raw) => BaseServiceName + SuffixFor(raw);

    /// <summary>Nazwa wartości autostartu straży w HKCU: <c>PelvoTorGuard</c> lub <c>PelvoTorGuard-jablko</c>.</summary>
    public static string GuardAutostartValueNameFor(string? raw) => BaseGuardAutostartName + SuffixFor(raw);

    /// <summary>Nazwa wartości autostartu aplikacji desktop w HKCU: <c>PelvoTor</c> lub <c>PelvoTor-jablko</c>.</summary>
    public static string DesktopAutostartValueNameFor(string? raw) => BaseDesktopAutostartName + SuffixFor(raw);

    /// <summary>DisplayName usługi: <c>PelvoTor</c> lub <c>PelvoTor (jablko)</c>.</summary>
    public static string DisplayNameFor(string? raw)
    {
        var trimmed = (raw ?? "").Trim();
        // Shows the trimmed raw text, not the sanitized form. "Jabłko Sad" displays as "PelvoTor
        // (Jabłko Sad)" while the service is named PelvoTor-Jabko-Sad.
        return SuffixFor(trimmed).Length == 0 ? BaseDisplayName : $"{BaseDisplayName} ({trimmed})";
    }

    /// <summary>
    /// Parsuje pole <c>"name"</c> z zawartości pliku <c>instance.json</c>. Zwraca "" gdy brak/puste
    /// lub JSON niepoprawny — wywołujący traktuje to jako instancję BEZ sufiksu.
    /// </summary>
    public static string ParseInstanceName(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return "";
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The lookup is case-sensitive, so "Name" is not read. A non-object root throws, which
            // is caught below and gives "".
            if (!doc.RootElement.TryGetProperty("name", out var nameEl)) return "";
            // A JSON null gives "". A non-string value throws and is caught, giving "".
            var name = (nameEl.GetString() ?? "").Trim();
            // Returns the trimmed raw name, not the sanitized one. Every resource-name builder
            // sanitizes it again.
            return Sanitize(name).Length == 0 ? "" : name;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Wyprowadza nazwę instancji z nazwy FOLDERU aplikacji (klonowanie przez Explorer —
    /// kopiujesz folder <c>PelvoTorApp</c>, zmieniasz mu nazwę na np. <c>PelvoTorApp-jablko</c> i
    /// odpalasz). Wzorzec <c>PelvoTorApp-&lt;nazwa&gt;</c> → zwraca <c>&lt;nazwa&gt;</c> po sanityzacji.
    /// Folder nazwany dokładnie <c>PelvoTorApp</c>, folder nie pasujący do wzorca lub pusty input
    /// zwraca "" — wywołujący traktuje to jako instancję BEZ nazwy.
    /// </summary>
    public static string DeriveNameFromAppDirLeaf(string? appDirLeafName)
    {
        var v = (appDirLeafName ?? "").Trim();
        if (v.Length == 0) return "";
        if (string.Equals(v, AppDirBaseName, StringComparison.OrdinalIgnoreCase)) return "";

        var prefix = AppDirBaseName + "-";
        // The length check rejects "PelvoTorApp-" with nothing after the dash. The prefix match
        // ignores case, so "pelvotorapp-Jablko" gives "Jablko".
        if (v.Length <= prefix.Length || !v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return "";
        // Sanitized, so "PelvoTorApp-!!" gives "" and counts as unnamed.
        return Sanitize(v[prefix.Length..]);
    }
}
