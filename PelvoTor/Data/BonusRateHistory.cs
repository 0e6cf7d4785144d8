namespace PelvoTor.Data;

/// <summary>Normy i stawki premii obowiązujące od EffectiveFrom do EffectiveTo (null = nadal).</summary>
public class BonusRateHistory
{
    public int Id { get; set; }
    public DateTime EffectiveFrom { get; set; }
    public DateTime? EffectiveTo { get; set; }
    public decimal NormaPickingZamH { get; set; }
    public decimal NormaPackingZamH { get; set; }
    public decimal PickingBonusPerOrder { get; set; }
    public decimal PickingBonusPerItem { get; set; }
    public decimal PickingBonusPerKg { get; set; }
    public decimal PackingBonusPerOrder { get; set; }
    public decimal PackingBonusPerItem { get; set; }
    public decimal PackingBonusPerKg { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Compares calendar dates only, with both ends inclusive. An EffectiveTo on a given day still
    /// covers 23:59 of that day, and a null EffectiveTo leaves the range open.
    /// </summary>
    public bool CoversDate(DateTime date)
        => date.Date >= EffectiveFrom.Date && (EffectiveTo == null || date.Date <= EffectiveTo.Value.Date);
}
