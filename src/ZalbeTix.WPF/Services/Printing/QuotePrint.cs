/*
 * Turns a quote or order into a TablePrinter.Doc holding a title, date subtitle, header lines, a
 * six-column item table, a totals row and footer text; drawing is left to TablePrinter. Business
 * details and the footer note are looked up in the settings dictionary by key. Header lines are
 * added only for fields that have a value, and money is formatted through TablePrinter.Money.
 */
using System.Collections.Generic;
using System.Linq;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Services.Printing;

/// <summary>
/// Teklif / sipariş çıktısı = sadece veri: <see cref="TablePrinter.Doc"/> oluşturur, kağıda çizimi <see cref="TablePrinter"/> yapar.
/// </summary>
public static class QuotePrint
{
    public static TablePrinter.Doc Build(Quote full, IReadOnlyDictionary<string, string> settings)
    {
        // A missing key or null value reads as an empty string, so absent settings never throw and
        // their pieces are dropped below.
        string st(string k) => settings.TryGetValue(k, out var v) ? v ?? string.Empty : string.Empty;

        // Switches the title word and whether ValidUntil prints as a delivery date or a validity
        // date.
        var isOrder = full.Kind == QuoteKind.Order;
        // An empty QuoteNo prints "(kaydedilmedi)". A default CreatedAt prints today's date;
        // otherwise the stored time is converted to local time.
        var doc = new TablePrinter.Doc
        {
            Title = (isOrder ? "S\u0130PAR\u0130\u015e " : "TEKL\u0130F ") + (string.IsNullOrWhiteSpace(full.QuoteNo) ? "(kaydedilmedi)" : full.QuoteNo),
            Subtitle = "Tarih: " + (full.CreatedAt == default ? DateTime.Now : full.CreatedAt.ToLocalTime()).ToString("dd.MM.yyyy")
                       + (full.ValidUntil.HasValue ? (isOrder ? "   Teslim: " : "   Ge\u00e7erlilik: ") + full.ValidUntil.Value.ToLocalTime().ToString("dd.MM.yyyy") : ""),
            BusinessName = st("Business.Name"), FontSize = 10.5,
        };
        // Empty parts are filtered before joining, so with only a phone set the line is just the
        // phone, and with nothing set no line is added.
        var companyLine = string.Join("  \u00b7  ", new[] { st("Business.Address"), st("Business.Phone"), st("Business.TaxNo") == "" ? "" : "VKN " + st("Business.TaxNo") }
            .Where(x => x != ""));
        if (companyLine != "") doc.HeaderLines.Add(companyLine);
        doc.HeaderLines.Add("M\u00fc\u015fteri: " + full.DisplayCustomer + (full.DisplayPhone == "" ? "" : "  \u00b7  " + full.DisplayPhone));
        if (full.VehicleLabel != "") doc.HeaderLines.Add("Ara\u00e7: " + full.VehicleLabel);
        if (!string.IsNullOrWhiteSpace(full.Title)) doc.HeaderLines.Add("Konu: " + full.Title);
        if (!string.IsNullOrWhiteSpace(full.Note))  doc.HeaderLines.Add("Not: " + full.Note);

        // The description column is star-sized and wraps to take the remaining width; the other
        // columns have fixed widths, with numeric ones right-aligned.
        doc.Columns.AddRange(new[]
        {
            new PrintColumn("#", 28, System.Windows.TextAlignment.Right),
            new PrintColumn("T\u00fcr", 60),
            new PrintColumn("A\u00e7\u0131klama", 1, widthIsStar: true, wrap: true),
            new PrintColumn("Adet", 55, System.Windows.TextAlignment.Right),
            new PrintColumn("Birim \u20ba", 90, System.Windows.TextAlignment.Right),
            new PrintColumn("Tutar \u20ba", 100, System.Windows.TextAlignment.Right),
        });
        // Row numbers start at 1 and follow the order of Items.
        var satir = 1;
        // Quantity uses "0.##", so 2.5 prints "2.5" and 3 prints "3".
        foreach (var it in full.Items)
            doc.Rows.Add(new[]
            {
                (satir++).ToString(),
                it.Kind == ServiceItemKind.Labor ? "\u0130\u015f\u00e7ilik" : "Par\u00e7a",
                it.Description,
                it.Quantity.ToString("0.##"),
                TablePrinter.Money(it.UnitPrice),
                TablePrinter.Money(it.LineTotal),
            });
        // The last cell is subtotal minus discount, e.g. 1000 minus 100 shows 900; the discount is
        // named in the label only when it is above zero.
        doc.TotalsRow = new[] { "", "", "Ara toplam" + (full.DiscountAmount > 0 ? "  \u2212\u0130ndirim " + TablePrinter.Money(full.DiscountAmount) : ""), "", "", TablePrinter.Money(full.Subtotal - full.DiscountAmount) };
        // The VAT part appears only when VatIncluded is set. The grand total prints Total as
        // stored, without recomputing it, and a footer note goes on a new line.
        doc.Footer = (full.VatIncluded ? $"KDV %{full.VatRate:0.##} dahil: {TablePrinter.Money(full.VatAmount)} \u20ba     " : "KDV yok     ")
                     + "GENEL TOPLAM: " + TablePrinter.Money(full.Total) + " \u20ba"
                     + (string.IsNullOrWhiteSpace(st("Print.FooterNote")) ? "" : "\n" + st("Print.FooterNote"));
        return doc;
    }
}
