using System.Text.Json;

namespace PelvoTor.Helpers
{
    /// <summary>
    /// Półotwarty przedział dat <c>[From, To)</c>.
    /// </summary>
    public readonly record struct DayRange(DateTime From, DateTime To)
    {
        /// <summary>Normalizuje inclusive date range do half-open.</summary>
        public static DayRange Of(DateTime startDate, DateTime endDate) => new(
            startDate.Date,
            endDate.Date == DateTime.MaxValue.Date ? DateTime.MaxValue : endDate.Date.AddDays(1));
    }
}
