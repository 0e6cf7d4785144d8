using PelvoTor.Data;
using Microsoft.EntityFrameworkCore;

namespace PelvoTor.Services;

/// <summary>
/// Zarządza historią stawek bonusowych.
/// </summary>
public class BonusRateHistoryService
{
    private readonly ApplicationDbContext _db;

    public BonusRateHistoryService(ApplicationDbContext db) => _db = db;

    /// <summary>Zwraca wszystkie wpisy historii posortowane od najnowszego efektu.</summary>
    public async Task<List<BonusRateHistory>> GetHistoryAsync()
        => await _db.BonusRateHistories
            .OrderByDescending(h => h.EffectiveFrom)
            .ToListAsync();

    /// <summary>
    /// Zwraca najnowszy wpis stawek obejmujący dany dzień (wg CoversDate)
    /// lub null, gdy żaden wpis go nie obejmuje.
    /// </summary>
    public static BonusRateHistory? GetRatesForDate(IList<BonusRateHistory> history, DateTime date)
        => history.Where(h => h.CoversDate(date)).OrderByDescending(h => h.EffectiveFrom).FirstOrDefault();

    /// <summary>
    /// Dodaje nowy wpis stawek od dnia dzisiejszego.
    /// Jeśli istnieje poprzedni bieżący wpis (EffectiveTo == null),
    /// ustawia jego EffectiveTo na wczoraj, dzięki czemu nie ma luki.
    /// </summary>
    public async Task SaveNewRatesAsync(decimal normaP, decimal normaK,
        decimal pBO, decimal pBI, decimal pBKg,
        decimal pkBO, decimal pkBI, decimal pkBKg, string? note = null)
    {
        await SaveNewRatesAsync(new BonusRateHistory
        {
            NormaPickingZamH    = normaP,
            NormaPackingZamH    = normaK,
            PickingBonusPerOrder = pBO,
            PickingBonusPerItem  = pBI,
            PickingBonusPerKg    = pBKg,
            PackingBonusPerOrder = pkBO,
            PackingBonusPerItem  = pkBI,
            PackingBonusPerKg    = pkBKg,
            Note = note,
        });
    }

    /// <summary>
    /// Dodaje nowy wpis stawek od dnia dzisiejszego.
    /// Jeśli istnieje poprzedni bieżący wpis (EffectiveTo == null), ustawia jego EffectiveTo
    /// na wczoraj, dzięki czemu nie ma luki. Gdy poprzedni wpis pochodzi z dzisiaj,
    /// usuwa go zamiast zawężać.
    /// </summary>
    public async Task SaveNewRatesAsync(BonusRateHistory newRates)
    {
        // DateTime.Today has no time part, so it compares directly with EffectiveFrom.Date below.
        var today = DateTime.Today;
        newRates.EffectiveFrom = today;
        newRates.EffectiveTo = null;

        // Only the open entry with the latest start is closed. Any other entries with a null
        // EffectiveTo stay untouched.
        var current = await _db.BonusRateHistories
            .Where(h => h.EffectiveTo == null)
            .OrderByDescending(h => h.EffectiveFrom)
            .FirstOrDefaultAsync();

        if (current != null)
        {
            // An open entry from today would end yesterday, before its own start, so it is removed
            // and the new rates replace it.
            if (current.EffectiveFrom.Date == today)
                _db.BonusRateHistories.Remove(current);
            else
                current.EffectiveTo = today.AddDays(-1);
        }

        // Closing or removing the old entry and adding the new one are written in a single
        // SaveChangesAsync call.
        _db.BonusRateHistories.Add(newRates);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Edytuje istniejący wpis stawek o podanym <paramref name="id"/>.
    /// </summary>
    public async Task UpdateRatesAsync(int id,
        decimal normaP, decimal normaK,
        decimal pBO, decimal pBI, decimal pBKg,
        decimal pkBO, decimal pkBI, decimal pkBKg,
        string? note = null)
    {
        // Dates are left unchanged here, so the EffectiveTo chain is not rebuilt.
        var entry = await _db.BonusRateHistories.FindAsync(id)
            ?? throw new InvalidOperationException("Entry not found.");

        entry.NormaPickingZamH = normaP;
        entry.NormaPackingZamH = normaK;
        entry.PickingBonusPerOrder = pBO;
        entry.PickingBonusPerItem = pBI;
        entry.PickingBonusPerKg = pBKg;
        entry.PackingBonusPerOrder = pkBO;
        entry.PackingBonusPerItem = pkBI;
        entry.PackingBonusPerKg = pkBKg;
        entry.Note = note;

        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Edytuje datę od-obowiązywania (EffectiveFrom) oraz stawki wpisu.
    /// Po zmianie przelicza EffectiveTo wszystkich wpisów, aby łańcuch był ciągły:
    /// każdy poprzedni dostaje EffectiveTo = (następny.EffectiveFrom - 1 dzień).
    /// </summary>
    public async Task UpdateEntryAsync(int id, DateTime effectiveFrom,
        decimal normaP, decimal normaK,
        decimal pBO, decimal pBI, decimal pBKg,
        decimal pkBO, decimal pkBI, decimal pkBKg,
        string? note = null)
    {
        var entry = await _db.BonusRateHistories.FindAsync(id)
            ?? throw new InvalidOperationException("Entry not found.");

        // The time is dropped so that the day arithmetic in RebuildEffectiveTo works on whole
        // days.
        entry.EffectiveFrom = effectiveFrom.Date;
        entry.NormaPickingZamH = normaP;
        entry.NormaPackingZamH = normaK;
        entry.PickingBonusPerOrder = pBO;
        entry.PickingBonusPerItem = pBI;
        entry.PickingBonusPerKg = pBKg;
        entry.PackingBonusPerOrder = pkBO;
        entry.PackingBonusPerItem = pkBI;
        entry.PackingBonusPerKg = pkBKg;
        entry.Note = note;

        // RebuildEffectiveTo sorts in the database query, so the new EffectiveFrom must be stored
        // first or the old order would be used.
        await _db.SaveChangesAsync();

        await RebuildEffectiveTo();
    }

    /// <summary>
    /// Przelicza EffectiveTo wszystkich wpisów, aby łańcuch był ciągły:
    /// każdy poprzedni dostaje EffectiveTo = (następny.EffectiveFrom - 1 dzień),
    /// ostatni ma EffectiveTo = null.
    /// </summary>
    private async Task RebuildEffectiveTo()
    {
        // Ascending order gives each entry's end as the day before the next start. For example,
        // starts on day 10 and day 20 give the first entry an end of day 19.
        var all = await _db.BonusRateHistories.OrderBy(h => h.EffectiveFrom).ToListAsync();
        for (var i = 0; i < all.Count; i++)
            all[i].EffectiveTo = i == all.Count - 1
                ? null
                : all[i + 1].EffectiveFrom.AddDays(-1);
        await _db.SaveChangesAsync();
    }

    /// <summary>Edytuje istniejący wpis (nadpisuje wszystkie pola wpływające na przeliczenie).</summary>
    public async Task UpdateRatesAsync(BonusRateHistory entry)
    {
        // Update marks every property as modified, so all fields are written as passed and
        // EffectiveTo is not recalculated.
        _db.BonusRateHistories.Update(entry);
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Usuwa wpis historii o podanym Id.
    /// Nie usuwa ostatniego wpisu (musi pozostać co najmniej jeden).
    /// </summary>
    public async Task DeleteEntryAsync(int id)
    {
        var entry = await _db.BonusRateHistories.FindAsync(id) ?? throw new InvalidOperationException("Entry not found.");
        var count = await _db.BonusRateHistories.CountAsync();
        // The count includes the entry being deleted, so a value of 1 means it is the only one.
        if (count == 1)
            throw new InvalidOperationException("Nie można usunąć jedynego wpisu historii stawek.");

        _db.BonusRateHistories.Remove(entry);
        await _db.SaveChangesAsync();

        // Rebuilding closes the gap left by the removed entry and leaves the newest entry
        // open-ended.
        await RebuildEffectiveTo();
    }

    /// <summary>
    /// Inicjalizuje historię na podstawie aktualnych AppSettings, jeśli historia jest pusta.
    /// </summary>
    public static async Task SeedIfEmptyAsync(ApplicationDbContext db)
    {
        if (await db.BonusRateHistories.AnyAsync()) return;

        var settings = await db.AppSettings.FirstOrDefaultAsync();
        // Without settings nothing is seeded, and a later call can try again.
        if (settings == null) return;

        db.BonusRateHistories.Add(new BonusRateHistory
        {
            EffectiveFrom        = new DateTime(2000, 1, 1),
            EffectiveTo          = null,
            NormaPickingZamH     = settings.NormaPickingZamH,
            NormaPackingZamH     = settings.NormaPackingZamH,
            PickingBonusPerOrder = settings.PickingBonusPerOrder,
            PickingBonusPerItem  = settings.PickingBonusPerItem,
            PickingBonusPerKg    = settings.PickingBonusPerKg,
            PackingBonusPerOrder = settings.PackingBonusPerOrder,
            PackingBonusPerItem  = settings.PackingBonusPerItem,
            PackingBonusPerKg    = settings.PackingBonusPerKg,
            Note = "Stawki początkowe (automatycznie uzupełnione)",
        });
        await db.SaveChangesAsync();
    }
}
