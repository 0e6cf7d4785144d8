using System.Globalization;
using System.Text.Json;

namespace PelvoTor.Helpers
{
    /// <summary>
    /// Parsowanie daty z Sellasist ("2026-12-03") do samej daty bez czasu. Wartość może
    /// przyjść jako string lub jako JsonElement. Sentinel "0000-…" oznacza brak daty — null.
    /// </summary>
    public static class SellasistDates
    {
        /// <summary>
        /// JSON values that are not strings, such as numbers or JSON null, give null instead of
        /// their text. Any other object is parsed from its ToString().
        /// </summary>
        public static DateTime? ParseDeadline(object? raw)
        {
            string? s = raw switch
            {
                null => null,
                JsonElement je when je.ValueKind == JsonValueKind.String => je.GetString(),
                JsonElement _ => null,
                string str => str,
                _ => raw.ToString()
            };
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // Values starting with "0000" mean "no date" and are rejected before parsing is tried.
            if (s.StartsWith("0000", StringComparison.Ordinal)) return null;
            // Any time part is dropped, so the caller always gets midnight of that day.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d.Date : null;
        }
    }
}
