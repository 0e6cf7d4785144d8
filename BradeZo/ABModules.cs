namespace BradeZo;

/// <summary>
/// Kody modułów licencji sprawdzane na panelu. Trzymaj tu WSZYSTKIE kody
/// modułów używane przez aplikacje launcherów — wcześniej te same stringi
/// deklarowane były lokalnie w launcherach (EparagonLauncher, FiscalServer,
/// ABConnect) i łatwo o rozjazd przy zmianie kodu modułu.
/// </summary>
public static class ABModules
{
    // Apps — e-paragon / fiscal (bramki uruchamiania launcherem)
    public const string EparagonSellasist = "EPARAGON_SELLASIST";
    /// <summary>
    /// Each value must match the panel's module code character for character. LicenseClient trims
    /// codes from the panel but keeps their case, so never change only the case of a value here.
    /// </summary>
    public const string EparagonApilo = "EPARAGON_APILO";
    /// <summary>
    /// The constant name spells out Baselinker, but the code uses the short form BL, as
    /// ConnectSnxBaselinker does. The string is what the panel sees, not the name.
    /// </summary>
    public const string EparagonBaselinker = "EPARAGON_BL";
    /// <summary>
    /// This is a fragment, not a full module code. It starts with an underscore so it can follow a
    /// base code directly.
    /// </summary>
    public const string PersSuffix = "_PERS";   // suffiks wariantu "Eparagon" (wielopotok)
    public const string WlSuffix = "_WL";       // suffiks wariantu "Whitelabel"
    public const string FiscalSellasist = "FISCAL_SELLASIST";
    public const string FiscalApilo = "FISCAL_APILO";
    public const string BeldarelFiscalServer = "IF_SERVER";

    // Apps — ABConnect
    public const string ConnectSgtSellasistLite = "ABCONNECT_SGT_SELLASIST_LITE";
    public const string ConnectSgtSellasistFull = "ABCONNECT_SGT_SELLASIST_FULL";
    public const string ConnectSgtBaselinkerLite = "ABCONNECT_SGT_BASELINKER_LITE";
    public const string ConnectSgtBaselinkerFull = "ABCONNECT_SGT_BASELINKER_FULL";
    public const string ConnectSnxSellasist = "ABCONNECT_SNX_SELLASIST";
    public const string ConnectSnxBaselinker = "ABCONNECT_SNX_BL";
    public const string ConnectBitrixFakturownia = "ABCONNECT_BITRIX_FAKTUROWNIA";

    // Modules — subskrypcja Konsola rozszerzona
    public const string Scan = "AB_SCAN";
    /// <summary>
    /// The name and the value differ here. Refer to Stats rather than the literal, so the code can
    /// change in one place.
    /// </summary>
    public const string Stats = "PELVOTOR";
    public const string Wms = "AB_WMS";
    public const string OrderSync = "AB_ORDER_SYNC";
    public const string GtTools = "AB_GT_TOOLS";

    // Modules — standalone, osobny zakup (katalog Modułów)
    public const string BaselinkerArchive = "BL_OW";
    public const string PrintGen = "PRINT_GEN";
    public const string PrintGenVps = "PRINT_GEN_VPS";         // Generator wydruków VPS
    public const string SmileSellasist = "SMILE_SA";
    public const string NipSellasist = "NIP_SELLASIST";
    public const string KsefBrowser = "KSEF_BROWSER";          // Przeglądarka XML KSeF
    public const string OrderModifier = "ORDER_MODIF";         // Modyfikator zamówień

    // Modules — singletony
    public const string Care = "AB_CARE";                      // AB Care (serwis zdalny)

    /// <summary>Kody e-paragonu dla wszystkich platform (Sellasist, Apilo, BaseLinker).</summary>
    public static readonly string[] AbFiscalEparagon = { EparagonSellasist, EparagonApilo, EparagonBaselinker };
}
