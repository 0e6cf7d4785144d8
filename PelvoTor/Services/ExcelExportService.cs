/*
 * Builds Excel workbooks in memory with ClosedXML from lists of order, per-user statistics,
 * anomaly and product records, and returns each finished file as a byte array. Every export
 * follows the same sequence: create a workbook, add named worksheets, write headers in row 1 and
 * one data row per input element from row 2 on, size the columns, then save into a MemoryStream
 * and return its bytes. The collecting and packing exports are column subsets of the detailed
 * per-user layout. The private all-orders helper fills the same sheet layout for the anomaly
 * report and for the standalone all-orders export. The class holds no fields, so calls share no
 * state and may run in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PelvoTor.Data;
using PelvoTor.Services.Models;
using ClosedXML.Excel;

namespace PelvoTor.Services;

/// <summary>
/// Stateless exporter: each method creates, fills and disposes its own workbook and stream, so one
/// instance can serve any number of exports.
/// </summary>
public class ExcelExportService
{
    /// <summary>
    /// Writes one row per packed order in five columns, with no header styling and no column
    /// sizing. A null list throws on Count. An empty list yields a sheet holding only the header
    /// row.
    /// </summary>
    public async Task<byte[]> ExportPackedOrdersToExcel(List<OrderInfo> packedOrders)
    {
        // The using declarations dispose the workbook and stream only when the method returns,
        // after ToArray has copied the saved bytes.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Packed Orders");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Id";
        worksheet.Cell(1, 2).Value = "Zamówienie";
        worksheet.Cell(1, 3).Value = "UżytkownikID";
        worksheet.Cell(1, 4).Value = "Data";
        worksheet.Cell(1, 5).Value = "UżytkownikNazwa";

        // Dane
        for (int i = 0; i < packedOrders.Count; i++)
        {
            var order = packedOrders[i];
            // Data starts at row 2 because row 1 holds the headers, so element i = 0 lands in row
            // 2 and element 9 in row 11.
            worksheet.Cell(i + 2, 1).Value = order.Id;
            worksheet.Cell(i + 2, 2).Value = order.OrderId;
            // A missing packing user id is written as the number 0 rather than left blank.
            worksheet.Cell(i + 2, 3).Value = order.PackingUserId ?? 0;
            worksheet.Cell(i + 2, 4).Value = order.CreatedAt;
            // Falls back when either the user object or its UserName is null. If PackingUserId is
            // also null, the interpolation inserts an empty string, so the cell reads "User " with
            // a trailing space.
            worksheet.Cell(i + 2, 5).Value = order.PackingUser?.UserName ?? $"User {order.PackingUserId}";
        }

        // SaveAs writes the whole xlsx package into the stream. ToArray returns the full buffer
        // whatever the stream position is, so no rewind is needed.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes 13 columns per UserStatistics row, covering both the collector and the packer
    /// averages. A null average prints the text "N/A", so the time columns can mix numbers and
    /// text. The columns are auto-sized after all rows are written, so the widths take the data
    /// into account and not only the headers.
    /// </summary>
    public async Task<byte[]> ExportDetailedStatisticsToExcel(List<UserStatistics> statistics)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Statystyki");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Status wejściowy";
        worksheet.Cell(1, 2).Value = "Ilość zamówień";
        worksheet.Cell(1, 3).Value = "Ilość pozycji";
        worksheet.Cell(1, 4).Value = "Ilość produktów";
        worksheet.Cell(1, 5).Value = "Waga łącznie (kg)";
        worksheet.Cell(1, 6).Value = "Śr. waga / zamówienie (kg)";
        worksheet.Cell(1, 7).Value = "Zbieracz";
        worksheet.Cell(1, 8).Value = "Śr. czas zbierania/zam. (s)";
        worksheet.Cell(1, 9).Value = "Śr. czas zbierania/poz. (s)";
        worksheet.Cell(1, 10).Value = "Śr. czas zbierania/prod. (s)";
        worksheet.Cell(1, 11).Value = "Pakowacz";
        worksheet.Cell(1, 12).Value = "Śr. czas pakowania/zam. (s)";
        worksheet.Cell(1, 13).Value = "Śr. czas pakowania/poz. (s)";

        // Formatowanie nagłówków
        var headerRange = worksheet.Range(1, 1, 1, 13);
        // The styled range must match the header count (13 here). Adding a header column without
        // widening this range leaves the new header unstyled.
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        // Dane
        for (int i = 0; i < statistics.Count; i++)
        {
            var stat = statistics[i];
            int row = i + 2;

            worksheet.Cell(row, 1).Value = stat.InitialStatus;
            worksheet.Cell(row, 2).Value = stat.OrderCount;
            worksheet.Cell(row, 3).Value = stat.TotalOrderLines;
            worksheet.Cell(row, 4).Value = stat.TotalItems;
            // Math.Round with two digits uses the default to-even midpoint rule, so an exact
            // midpoint such as 0.125 becomes 0.12, not 0.13.
            worksheet.Cell(row, 5).Value = Math.Round(stat.TotalWeight, 2);
            worksheet.Cell(row, 6).Value = Math.Round(stat.AvgWeightPerOrder, 2);
            worksheet.Cell(row, 7).Value = stat.CollectorName;

            // Each nullable average is checked separately. For example, an
            // AvgCollectingTimePerOrder of 12.3456 is written as the number 12.35, and null
            // becomes the text "N/A" in column 8.
            if (stat.AvgCollectingTimePerOrder.HasValue)
                worksheet.Cell(row, 8).Value = Math.Round(stat.AvgCollectingTimePerOrder.Value, 2);
            else
                worksheet.Cell(row, 8).Value = "N/A";

            if (stat.AvgCollectingTimePerLine.HasValue)
                worksheet.Cell(row, 9).Value = Math.Round(stat.AvgCollectingTimePerLine.Value, 2);
            else
                worksheet.Cell(row, 9).Value = "N/A";

            if (stat.AvgCollectingTimePerItem.HasValue)
                worksheet.Cell(row, 10).Value = Math.Round(stat.AvgCollectingTimePerItem.Value, 2);
            else
                worksheet.Cell(row, 10).Value = "N/A";

            worksheet.Cell(row, 11).Value = stat.PackerName;

            if (stat.AvgPackingTimePerOrder.HasValue)
                worksheet.Cell(row, 12).Value = Math.Round(stat.AvgPackingTimePerOrder.Value, 2);
            else
                worksheet.Cell(row, 12).Value = "N/A";

            if (stat.AvgPackingTimePerLine.HasValue)
                worksheet.Cell(row, 13).Value = Math.Round(stat.AvgPackingTimePerLine.Value, 2);
            else
                worksheet.Cell(row, 13).Value = "N/A";
        }

        // Auto-dopasowanie szerokości kolumn
        worksheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Eksport statystyk zbierania do Excel
    /// </summary>
    public async Task<byte[]> ExportCollectingStatisticsToExcel(List<UserStatistics> statistics)
    {
        // Same UserStatistics rows as the detailed export, limited to the collecting columns, with
        // the collector name moved to column 2. The sheet name is the same one used by
        // ExportCollectingStatsToExcel, so both files look alike to a reader.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Zbieranie");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Status wejściowy";
        worksheet.Cell(1, 2).Value = "Zbieracz";
        worksheet.Cell(1, 3).Value = "Ilość zamówień";
        worksheet.Cell(1, 4).Value = "Ilość pozycji";
        worksheet.Cell(1, 5).Value = "Ilość produktów";
        worksheet.Cell(1, 6).Value = "Waga łącznie (kg)";
        worksheet.Cell(1, 7).Value = "Śr. waga / zamówienie (kg)";
        worksheet.Cell(1, 8).Value = "Śr. czas zbierania/zam. (s)";
        worksheet.Cell(1, 9).Value = "Śr. czas zbierania/poz. (s)";
        worksheet.Cell(1, 10).Value = "Śr. czas zbierania/prod. (s)";

        // Formatowanie nagłówków
        var headerRange = worksheet.Range(1, 1, 1, 10);
        // The styled header range spans exactly the 10 header columns. The fill is set via
        // FromArgb with three channel values, which ClosedXML treats as opaque red, green and blue
        // components.
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(0, 146, 68);
        headerRange.Style.Font.FontColor = XLColor.White;

        // Dane
        for (int i = 0; i < statistics.Count; i++)
        {
            var stat = statistics[i];
            int row = i + 2;

            worksheet.Cell(row, 1).Value = stat.InitialStatus;
            worksheet.Cell(row, 2).Value = stat.CollectorName;
            worksheet.Cell(row, 3).Value = stat.OrderCount;
            worksheet.Cell(row, 4).Value = stat.TotalOrderLines;
            worksheet.Cell(row, 5).Value = stat.TotalItems;
            worksheet.Cell(row, 6).Value = Math.Round(stat.TotalWeight, 2);
            worksheet.Cell(row, 7).Value = Math.Round(stat.AvgWeightPerOrder, 2);

            // The three collecting averages follow the same rule as the detailed export: the
            // rounded number when present, and "N/A" when null.
            if (stat.AvgCollectingTimePerOrder.HasValue)
                worksheet.Cell(row, 8).Value = Math.Round(stat.AvgCollectingTimePerOrder.Value, 2);
            else
                worksheet.Cell(row, 8).Value = "N/A";

            if (stat.AvgCollectingTimePerLine.HasValue)
                worksheet.Cell(row, 9).Value = Math.Round(stat.AvgCollectingTimePerLine.Value, 2);
            else
                worksheet.Cell(row, 9).Value = "N/A";

            if (stat.AvgCollectingTimePerItem.HasValue)
                worksheet.Cell(row, 10).Value = Math.Round(stat.AvgCollectingTimePerItem.Value, 2);
            else
                worksheet.Cell(row, 10).Value = "N/A";
        }

        // Auto-dopasowanie szerokości kolumn
        worksheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Eksport statystyk pakowania do Excel
    /// </summary>
    public async Task<byte[]> ExportPackingStatisticsToExcel(List<UserStatistics> statistics)
    {
        // Packing counterpart of the collecting export, with 9 columns. It carries per-order and
        // per-line packing averages but no per-item one, because none is read from UserStatistics
        // here.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Pakowanie");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Status wejściowy";
        worksheet.Cell(1, 2).Value = "Pakowacz";
        worksheet.Cell(1, 3).Value = "Ilość zamówień";
        worksheet.Cell(1, 4).Value = "Ilość pozycji";
        worksheet.Cell(1, 5).Value = "Ilość produktów";
        worksheet.Cell(1, 6).Value = "Waga łącznie (kg)";
        worksheet.Cell(1, 7).Value = "Śr. waga / zamówienie (kg)";
        worksheet.Cell(1, 8).Value = "Śr. czas pakowania/zam. (s)";
        worksheet.Cell(1, 9).Value = "Śr. czas pakowania/poz. (s)";

        // Formatowanie nagłówków
        var headerRange = worksheet.Range(1, 1, 1, 9);
        // The styled header range covers exactly columns 1 to 9, matching the headers above.
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(193, 209, 28); // apLime
        headerRange.Style.Font.FontColor = XLColor.FromArgb(17, 19, 23); // apBlack

        // Dane
        for (int i = 0; i < statistics.Count; i++)
        {
            var stat = statistics[i];
            int row = i + 2;

            worksheet.Cell(row, 1).Value = stat.InitialStatus;
            worksheet.Cell(row, 2).Value = stat.PackerName;
            worksheet.Cell(row, 3).Value = stat.OrderCount;
            worksheet.Cell(row, 4).Value = stat.TotalOrderLines;
            worksheet.Cell(row, 5).Value = stat.TotalItems;
            worksheet.Cell(row, 6).Value = Math.Round(stat.TotalWeight, 2);
            worksheet.Cell(row, 7).Value = Math.Round(stat.AvgWeightPerOrder, 2);

            // Null packing averages become "N/A", and present ones are rounded to two decimals,
            // for example 8.004 becomes 8.
            if (stat.AvgPackingTimePerOrder.HasValue)
                worksheet.Cell(row, 8).Value = Math.Round(stat.AvgPackingTimePerOrder.Value, 2);
            else
                worksheet.Cell(row, 8).Value = "N/A";

            if (stat.AvgPackingTimePerLine.HasValue)
                worksheet.Cell(row, 9).Value = Math.Round(stat.AvgPackingTimePerLine.Value, 2);
            else
                worksheet.Cell(row, 9).Value = "N/A";
        }

        // Auto-dopasowanie szerokości kolumn
        worksheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Eksport statystyk zbierania do Excel (CollectingStatistics)
    /// </summary>
    public async Task<byte[]> ExportCollectingStatsToExcel(List<CollectingStatistics> statistics)
    {
        // Uses CollectingStatistics instead of UserStatistics. Its averages are passed straight to
        // Math.Round, so they are non-nullable and every row gets numbers in columns 8 to 10, with
        // no "N/A" branch.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Zbieranie");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Status wejściowy";
        worksheet.Cell(1, 2).Value = "Zbieracz";
        worksheet.Cell(1, 3).Value = "Ilość zamówień";
        worksheet.Cell(1, 4).Value = "Ilość pozycji";
        worksheet.Cell(1, 5).Value = "Ilość produktów";
        worksheet.Cell(1, 6).Value = "Waga łącznie (kg)";
        worksheet.Cell(1, 7).Value = "Śr. waga / zamówienie (kg)";
        worksheet.Cell(1, 8).Value = "Śr. czas zbierania/zam. (s)";
        worksheet.Cell(1, 9).Value = "Śr. czas zbierania/poz. (s)";
        worksheet.Cell(1, 10).Value = "Śr. czas zbierania/prod. (s)";

        // Formatowanie nagłówków
        var headerRange = worksheet.Range(1, 1, 1, 10);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(0, 146, 68);
        headerRange.Style.Font.FontColor = XLColor.White;

        // Dane
        for (int i = 0; i < statistics.Count; i++)
        {
            var stat = statistics[i];
            int row = i + 2;

            worksheet.Cell(row, 1).Value = stat.InitialStatus;
            worksheet.Cell(row, 2).Value = stat.CollectorName;
            worksheet.Cell(row, 3).Value = stat.OrderCount;
            worksheet.Cell(row, 4).Value = stat.TotalOrderLines;
            worksheet.Cell(row, 5).Value = stat.TotalItems;
            worksheet.Cell(row, 6).Value = Math.Round(stat.TotalWeight, 2);
            worksheet.Cell(row, 7).Value = Math.Round(stat.AvgWeightPerOrder, 2);
            // A zero average is written as 0 here, where the UserStatistics export would show
            // "N/A" only for a null value.
            worksheet.Cell(row, 8).Value = Math.Round(stat.AvgCollectingTimePerOrder, 2);
            worksheet.Cell(row, 9).Value = Math.Round(stat.AvgCollectingTimePerLine, 2);
            worksheet.Cell(row, 10).Value = Math.Round(stat.AvgCollectingTimePerItem, 2);
        }

        // Auto-dopasowanie szerokości kolumn
        worksheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Eksport statystyk pakowania do Excel (PackingStatistics)
    /// </summary>
    public async Task<byte[]> ExportPackingStatsToExcel(List<PackingStatistics> statistics)
    {
        // Packing counterpart built from PackingStatistics. Both averages are non-nullable and are
        // always written as rounded numbers in columns 8 and 9.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Pakowanie");

        // Nagłówki
        worksheet.Cell(1, 1).Value = "Status wejściowy";
        worksheet.Cell(1, 2).Value = "Pakowacz";
        worksheet.Cell(1, 3).Value = "Ilość zamówień";
        worksheet.Cell(1, 4).Value = "Ilość pozycji";
        worksheet.Cell(1, 5).Value = "Ilość produktów";
        worksheet.Cell(1, 6).Value = "Waga łącznie (kg)";
        worksheet.Cell(1, 7).Value = "Śr. waga / zamówienie (kg)";
        worksheet.Cell(1, 8).Value = "Śr. czas pakowania/zam. (s)";
        worksheet.Cell(1, 9).Value = "Śr. czas pakowania/poz. (s)";

        // Formatowanie nagłówków
        var headerRange = worksheet.Range(1, 1, 1, 9);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromArgb(193, 209, 28); // apLime
        headerRange.Style.Font.FontColor = XLColor.FromArgb(17, 19, 23); // apBlack

        // Dane
        for (int i = 0; i < statistics.Count; i++)
        {
            var stat = statistics[i];
            int row = i + 2;

            worksheet.Cell(row, 1).Value = stat.InitialStatus;
            worksheet.Cell(row, 2).Value = stat.PackerName;
            worksheet.Cell(row, 3).Value = stat.OrderCount;
            worksheet.Cell(row, 4).Value = stat.TotalOrderLines;
            worksheet.Cell(row, 5).Value = stat.TotalItems;
            worksheet.Cell(row, 6).Value = Math.Round(stat.TotalWeight, 2);
            worksheet.Cell(row, 7).Value = Math.Round(stat.AvgWeightPerOrder, 2);
            // The same to-even rounding applies, so an average of 2.675 may show as 2.67 or 2.68
            // depending on how the value is stored.
            worksheet.Cell(row, 8).Value = Math.Round(stat.AvgPackingTimePerOrder, 2);
            worksheet.Cell(row, 9).Value = Math.Round(stat.AvgPackingTimePerLine, 2);
        }

        // Auto-dopasowanie szerokości kolumn
        worksheet.Columns().AdjustToContents();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Eksport raportu anomalii do Excel
    /// </summary>
    public async Task<byte[]> ExportAnomaliesReportToExcel(
        AnomalyDetectionResult result, 
        DateTime startDate, 
        DateTime endDate, 
        double thresholdPercent)
    {
        // Builds up to four sheets in this order: the summary, collecting anomalies (only if any
        // exist), packing anomalies (only if any exist), and the all-orders sheet, which is always
        // added. startDate, endDate and thresholdPercent are used only as display text on the
        // summary; no rows are filtered by them here.
        using var workbook = new XLWorkbook();
        
        // === ARKUSZ PODSUMOWANIE ===
        var summarySheet = workbook.Worksheets.Add("Podsumowanie");
        
        // Nagłówek główny
        summarySheet.Cell(1, 1).Value = "📊 Raport Anomalii";
        summarySheet.Cell(1, 1).Style.Font.Bold = true;
        summarySheet.Cell(1, 1).Style.Font.FontSize = 16;
        
        // Informacje o okresie
        summarySheet.Cell(3, 1).Value = "Okres analizy:";
        // Both dates are formatted as year-month-day, so any time-of-day part of the range is
        // dropped from the display.
        summarySheet.Cell(3, 2).Value = $"{startDate:yyyy-MM-dd} - {endDate:yyyy-MM-dd}";
        
        summarySheet.Cell(4, 1).Value = "Próg odchylenia:";
        // Uses the current culture's default number formatting. For example, 150 becomes "150%",
        // while 37.5 becomes "37.5%" or "37,5%" depending on the culture's decimal separator.
        summarySheet.Cell(4, 2).Value = $"{thresholdPercent}%";
        
        // Statystyki ogólne
        summarySheet.Cell(5, 1).Value = "Liczba wszystkich zamówień:";
        // Counts are written as numeric cells, while rows 8 to 11 below are preformatted text, so
        // column B mixes numbers and strings.
        summarySheet.Cell(5, 2).Value = result.Statistics.TotalOrders;
        
        summarySheet.Cell(6, 1).Value = "Anomalie zbierania:";
        summarySheet.Cell(6, 2).Value = result.CollectingAnomalies.Count;
        // The red fill is applied unconditionally, so a count of 0 is highlighted the same way as
        // a count of 40.
        summarySheet.Cell(6, 2).Style.Fill.BackgroundColor = XLColor.Red;
        summarySheet.Cell(6, 2).Style.Font.FontColor = XLColor.White;
        
        summarySheet.Cell(7, 1).Value = "Anomalie pakowania:";
        summarySheet.Cell(7, 2).Value = result.PackingAnomalies.Count;
        summarySheet.Cell(7, 2).Style.Fill.BackgroundColor = XLColor.Orange;
        summarySheet.Cell(7, 2).Style.Font.FontColor = XLColor.White;
        
        summarySheet.Cell(8, 1).Value = "Śr. czas zbierania:";
        // F2 plus a unit suffix turns the value into text. For example, 7.5 becomes "7.50s", and
        // the cell can no longer be used in spreadsheet arithmetic.
        summarySheet.Cell(8, 2).Value = $"{result.Statistics.AvgCollectingTime:F2}s";
        
        summarySheet.Cell(9, 1).Value = "Śr. czas pakowania:";
        summarySheet.Cell(9, 2).Value = $"{result.Statistics.AvgPackingTime:F2}s";
        
        summarySheet.Cell(10, 1).Value = "Łączna waga:";
        summarySheet.Cell(10, 2).Value = $"{result.Statistics.TotalWeight:F2} kg";
        
        summarySheet.Cell(11, 1).Value = "Śr. waga / zamówienie:";
        summarySheet.Cell(11, 2).Value = $"{result.Statistics.AvgWeightPerOrder:F2} kg";
        
        // Sizing runs after all summary rows are written, so column A fits the longest label.
        summarySheet.Columns().AdjustToContents();
        
        // === ARKUSZ ANOMALIE ZBIERANIA ===
        if (result.CollectingAnomalies.Any())
        {
            // The sheet is added only when at least one collecting anomaly exists. With none, the
            // workbook simply has no sheet of this name.
            var collectingSheet = workbook.Worksheets.Add("Anomalie Zbierania");
            
            // Nagłówki
            collectingSheet.Cell(1, 1).Value = "ID Zamówienia";
            collectingSheet.Cell(1, 2).Value = "Zbieracz";
            collectingSheet.Cell(1, 3).Value = "Data rozpoczęcia";
            collectingSheet.Cell(1, 4).Value = "Data zakończenia";
            collectingSheet.Cell(1, 5).Value = "Czas zbierania (s)";
            collectingSheet.Cell(1, 6).Value = "Średnia (s)";
            collectingSheet.Cell(1, 7).Value = "Odchylenie (%)";
            collectingSheet.Cell(1, 8).Value = "Pozycje";
            collectingSheet.Cell(1, 9).Value = "Produkty";
            collectingSheet.Cell(1, 10).Value = "Waga (kg)";
            collectingSheet.Cell(1, 11).Value = "Status";
            
            // Formatowanie nagłówków
            var headerRange = collectingSheet.Range(1, 1, 1, 11);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.Red;
            headerRange.Style.Font.FontColor = XLColor.White;
            
            // Dane
            for (int i = 0; i < result.CollectingAnomalies.Count; i++)
            {
                var anomaly = result.CollectingAnomalies[i];
                int row = i + 2;
                
                collectingSheet.Cell(row, 1).Value = anomaly.OrderId;
                collectingSheet.Cell(row, 2).Value = anomaly.CollectorName;
                collectingSheet.Cell(row, 3).Value = anomaly.CollectingStartedAt;
                collectingSheet.Cell(row, 4).Value = anomaly.CollectingFinishedAt;
                collectingSheet.Cell(row, 5).Value = Math.Round(anomaly.CollectingTime, 2);
                collectingSheet.Cell(row, 6).Value = Math.Round(anomaly.AverageTime, 2);
                // The display value is rounded to a whole number, but the coloring below tests the
                // unrounded DeviationPercent. So 499.6 shows as 500 yet gets orange, not dark red.
                collectingSheet.Cell(row, 7).Value = Math.Round(anomaly.DeviationPercent, 0);
                collectingSheet.Cell(row, 8).Value = anomaly.OrderLinesCount;
                collectingSheet.Cell(row, 9).Value = anomaly.ItemsCount;
                collectingSheet.Cell(row, 10).Value = Math.Round(anomaly.TotalWeight, 2);
                collectingSheet.Cell(row, 11).Value = anomaly.FinalStatus;
                
                // Kolorowanie odchyleń
                if (anomaly.DeviationPercent >= 500)
                {
                    // A deviation of 500 or more gets a dark red fill with white text. A deviation
                    // from 300 up to 500 gets orange, and anything below 300 stays uncolored. For
                    // example, 350 turns orange and 620 turns dark red.
                    collectingSheet.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.DarkRed;
                    collectingSheet.Cell(row, 7).Style.Font.FontColor = XLColor.White;
                }
                else if (anomaly.DeviationPercent >= 300)
                {
                    // Reached only when the deviation is below 500, so this branch never overrides
                    // the dark red case.
                    collectingSheet.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.Orange;
                }
            }
            
            collectingSheet.Columns().AdjustToContents();
        }
        
        // === ARKUSZ ANOMALIE PAKOWANIA ===
        if (result.PackingAnomalies.Any())
        {
            // The packing anomaly sheet is also created only when the list is non-empty. It has 10
            // columns and no final status column, unlike the collecting sheet.
            var packingSheet = workbook.Worksheets.Add("Anomalie Pakowania");
            
            // Nagłówki
            packingSheet.Cell(1, 1).Value = "ID Zamówienia";
            packingSheet.Cell(1, 2).Value = "Pakowacz";
            packingSheet.Cell(1, 3).Value = "Data rozpoczęcia";
            packingSheet.Cell(1, 4).Value = "Data zakończenia";
            packingSheet.Cell(1, 5).Value = "Czas pakowania (s)";
            packingSheet.Cell(1, 6).Value = "Średnia (s)";
            packingSheet.Cell(1, 7).Value = "Odchylenie (%)";
            packingSheet.Cell(1, 8).Value = "Pozycje";
            packingSheet.Cell(1, 9).Value = "Produkty";
            packingSheet.Cell(1, 10).Value = "Waga (kg)";
            
            // Formatowanie nagłówków
            var headerRange2 = packingSheet.Range(1, 1, 1, 10);
            // The header range spans the 10 packing header columns.
            headerRange2.Style.Font.Bold = true;
            headerRange2.Style.Fill.BackgroundColor = XLColor.Orange;
            headerRange2.Style.Font.FontColor = XLColor.FromArgb(17, 19, 23);
            
            // Dane
            for (int i = 0; i < result.PackingAnomalies.Count; i++)
            {
                var anomaly = result.PackingAnomalies[i];
                int row = i + 2;
                
                packingSheet.Cell(row, 1).Value = anomaly.OrderId;
                packingSheet.Cell(row, 2).Value = anomaly.PackerName;
                packingSheet.Cell(row, 3).Value = anomaly.PackingStartedAt;
                packingSheet.Cell(row, 4).Value = anomaly.PackingFinishedAt;
                packingSheet.Cell(row, 5).Value = Math.Round(anomaly.PackingTime, 2);
                packingSheet.Cell(row, 6).Value = Math.Round(anomaly.AverageTime, 2);
                // Same rounding and threshold coloring as the collecting sheet: the shown integer
                // and the color are decided from different values near the 300 and 500 limits.
                packingSheet.Cell(row, 7).Value = Math.Round(anomaly.DeviationPercent, 0);
                packingSheet.Cell(row, 8).Value = anomaly.OrderLinesCount;
                packingSheet.Cell(row, 9).Value = anomaly.ItemsCount;
                packingSheet.Cell(row, 10).Value = Math.Round(anomaly.TotalWeight, 2);
                
                // Kolorowanie odchyleń
                if (anomaly.DeviationPercent >= 500)
                {
                    packingSheet.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.DarkRed;
                    packingSheet.Cell(row, 7).Style.Font.FontColor = XLColor.White;
                }
                else if (anomaly.DeviationPercent >= 300)
                {
                    packingSheet.Cell(row, 7).Style.Fill.BackgroundColor = XLColor.Orange;
                }
            }
            
            packingSheet.Columns().AdjustToContents();
        }

        // === ARKUSZ WSZYSTKIE ZAMÓWIENIA ===
        FillAllOrdersWorksheet(workbook.Worksheets.Add("Wszystkie Zamówienia"), result.AllOrders);

        // By this point the all-orders sheet has been added through the shared helper. An empty
        // AllOrders list leaves it with only the styled header row.
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Standalone export of the all-orders sheet. Because it uses the same helper, its layout is
    /// identical to the last sheet of the anomaly report.
    /// </summary>
    public async Task<byte[]> ExportAllOrdersToExcel(List<PelvoTor.Services.Models.OrderDetails> orders)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Wszystkie Zamówienia");
        FillAllOrdersWorksheet(worksheet, orders);
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes 14 columns of per-order collecting and packing data into a worksheet the caller
    /// supplies. The caller owns the workbook and is responsible for saving it. The orders list
    /// must be non-null.
    /// </summary>
    private static void FillAllOrdersWorksheet(IXLWorksheet worksheet, List<PelvoTor.Services.Models.OrderDetails> orders)
    {
        worksheet.Cell(1, 1).Value = "ID";
        worksheet.Cell(1, 2).Value = "Zbieracz";
        worksheet.Cell(1, 3).Value = "Status początkowy";
        worksheet.Cell(1, 4).Value = "Status końcowy";
        worksheet.Cell(1, 5).Value = "Rozp. zbierania";
        worksheet.Cell(1, 6).Value = "Zak. zbierania";
        worksheet.Cell(1, 7).Value = "Czas zb. (s)";
        worksheet.Cell(1, 8).Value = "Pakowacz";
        worksheet.Cell(1, 9).Value = "Rozp. pakowania";
        worksheet.Cell(1, 10).Value = "Zak. pakowania";
        worksheet.Cell(1, 11).Value = "Czas pak. (s)";
        worksheet.Cell(1, 12).Value = "Pozycje";
        worksheet.Cell(1, 13).Value = "Produkty";
        worksheet.Cell(1, 14).Value = "Waga (kg)";

        // The styled header range spans all 14 columns written above.
        var headerRange = worksheet.Range(1, 1, 1, 14);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.LightGray;

        for (int i = 0; i < orders.Count; i++)
        {
            var o = orders[i];
            int row = i + 2;
            worksheet.Cell(row, 1).Value = o.OrderId;
            worksheet.Cell(row, 2).Value = o.CollectorName;
            worksheet.Cell(row, 3).Value = o.InitialStatus;
            worksheet.Cell(row, 4).Value = o.FinalStatus;
            worksheet.Cell(row, 5).Value = o.CollectingStartedAt;
            worksheet.Cell(row, 6).Value = o.CollectingFinishedAt;
            // Any collecting time that is not positive is written as 0. For example, -3.2 becomes
            // 0, NaN fails the comparison and becomes 0, and 45.678 becomes 45.68.
            worksheet.Cell(row, 7).Value = o.CollectingTime > 0 ? Math.Round(o.CollectingTime, 2) : 0;
            worksheet.Cell(row, 8).Value = o.PackerName;
            worksheet.Cell(row, 9).Value = o.PackingStartedAt;
            worksheet.Cell(row, 10).Value = o.PackingFinishedAt;
            // Packing time uses the same clamp, so a zero or negative duration shows as 0 rather
            // than as a negative number.
            worksheet.Cell(row, 11).Value = o.PackingTime > 0 ? Math.Round(o.PackingTime, 2) : 0;
            worksheet.Cell(row, 12).Value = o.OrderLinesCount;
            worksheet.Cell(row, 13).Value = o.ItemsCount;
            worksheet.Cell(row, 14).Value = Math.Round(o.TotalWeight, 2);
        }

        // Sizing happens inside the helper, so both callers get fitted columns without doing it
        // themselves.
        worksheet.Columns().AdjustToContents();
    }

    // ===== EKSPORT PRODUKTÓW =====

    /// <summary>
    /// Eksport listy produktów (lista statystyk produktowych) do Excel.
    /// </summary>
    public byte[] ExportProductStatsToExcel(IEnumerable<ProductStat> stats, string sheetName = "Produkty")
    {
        // Synchronous, unlike the other exports. The input is enumerated exactly once by the
        // foreach. sheetName must meet Excel's sheet-name rules, such as a limit of 31 characters.
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add(sheetName);

        // Nagłówki (PL)
        worksheet.Cell(1, 1).Value = "#";
        worksheet.Cell(1, 2).Value = "Produkt";
        worksheet.Cell(1, 3).Value = "SKU";
        worksheet.Cell(1, 4).Value = "EAN";
        worksheet.Cell(1, 5).Value = "Lokalizacja";
        worksheet.Cell(1, 6).Value = "Sztuk";
        worksheet.Cell(1, 7).Value = "Zamówień";
        worksheet.Cell(1, 8).Value = "Waga (kg)";

        var header = worksheet.Range(1, 1, 1, 8);
        header.Style.Font.Bold = true;
        header.Style.Fill.BackgroundColor = XLColor.LightGray;

        // A running counter is needed because an IEnumerable has no index. It serves as both the
        // row number shown in column 1 and the offset for the row.
        var idx = 0;
        foreach (var p in stats)
        {
            // The counter is incremented before use, so the first product gets number 1 on row 2,
            // and the third gets number 3 on row 4.
            idx++;
            worksheet.Cell(idx + 1, 1).Value = idx;
            worksheet.Cell(idx + 1, 2).Value = p.DisplayName;
            // Missing SKU, EAN or location values become empty strings, so those cells are blank
            // text rather than left unset.
            worksheet.Cell(idx + 1, 3).Value = p.SampleSku ?? "";
            worksheet.Cell(idx + 1, 4).Value = p.SampleEan ?? "";
            worksheet.Cell(idx + 1, 5).Value = p.SampleLocation ?? "";
            // Quantity and weight are converted to double before being stored, so both land in the
            // sheet as plain numbers.
            worksheet.Cell(idx + 1, 6).Value = (double)p.TotalQuantity;
            worksheet.Cell(idx + 1, 7).Value = p.OrderCount;
            worksheet.Cell(idx + 1, 8).Value = (double)p.TotalWeight;
        }

        worksheet.Columns().AdjustToContents();
        // Freezing row 1 keeps the headers visible while scrolling through long product lists.
        worksheet.SheetView.FreezeRows(1);
        // RangeUsed spans the header plus every written product row, so the auto filter covers all
        // data. The null-conditional skips the call if no used range is returned.
        worksheet.RangeUsed()?.SetAutoFilter();

        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
