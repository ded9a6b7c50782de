/*
 * The A4 work order of a service ticket: the editor fills ServiceTicketPrintData, and the page is
 * drawn and printed through TablePrinter (business, customer and vehicle lines above the lines
 * table, totals and the footer note below).
 */
using System.Windows;

namespace ZalbeTix.WPF.Services.Printing;

/// <summary>A4 iş emri çıktısının verisi (metinler editörde biçimlenir).</summary>
public sealed class ServiceTicketPrintData
{
    public string? BusinessName { get; set; }
    public string? BusinessAddress { get; set; }
    public string? BusinessPhone { get; set; }
    public string? BusinessTaxLine { get; set; }
    public string ServiceNo { get; set; } = string.Empty;
    public string CreatedText { get; set; } = string.Empty;
    public string? PromisedText { get; set; }
    public string? DeliveredText { get; set; }
    public string StatusLabel { get; set; } = string.Empty;
    public string? AssignedUserName { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerTaxNo { get; set; }
    public string? CustomerAddress { get; set; }
    public string? Plate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string? ModelYear { get; set; }
    public string? Km { get; set; }
    public string? Vin { get; set; }
    public string? EngineNo { get; set; }
    public string? FuelType { get; set; }
    public string? Color { get; set; }
    public string? Complaint { get; set; }
    public string? Diagnosis { get; set; }
    /// <summary>
    /// Printed in the totals row; the other amounts go into the footer.
    /// </summary>
    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>
    /// Printed only when VatAmount is above zero, with up to two decimals: 20 gives "KDV %20".
    /// </summary>
    public decimal VatRate { get; set; }
    public decimal VatAmount { get; set; }
    public decimal Total { get; set; }
    /// <summary>
    /// When above zero, both the paid amount and Total minus PaidAmount are printed.
    /// </summary>
    public decimal PaidAmount { get; set; }
    public string? FooterNote { get; set; }
    /// <summary>
    /// Appended as the last part of the subtitle.
    /// </summary>
    public string? InvoiceText { get; set; }
    /// <summary>
    /// Each item becomes one table row, numbered from 1 in list order.
    /// </summary>
    public List<ServiceTicketPrintItem> Items { get; set; } = new();
}

/// <summary>İş emrinin bir satırı.</summary>
public sealed class ServiceTicketPrintItem
{
    public string Description { get; set; } = string.Empty;
    public string KindLabel { get; set; } = string.Empty;
    public string? DateText { get; set; }
    /// <summary>
    /// Formatted with "0.##" in the current culture, so 2.5 appears with that culture's decimal
    /// mark.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Printed as given, not recomputed from Quantity times UnitPrice.
    /// </summary>
    public decimal LineTotal { get; set; }
}

public static class ServiceTicketA4Printer
{
    /// <summary>İş emrini yazdırır; vazgeçilirse false.</summary>
    public static bool Print(ServiceTicketPrintData d, string? printer)
    {
        var doc = Build(d);
        // Returns TablePrinter's result: false when the print dialog is cancelled.
        return TablePrinter.Print(doc, printer, "İş emri " + d.ServiceNo);
    }

    private static TablePrinter.Doc Build(ServiceTicketPrintData d)
    {
        // Drops null and blank parts before joining, so ("a", null, " ", "b") gives "a  ·  b".
        static string Join(params string?[] parts) => string.Join("  ·  ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        // Returns null for an empty value, so Join drops the label together with the value.
        static string? Tag(string label, string? v) => string.IsNullOrWhiteSpace(v) ? null : label + " " + v;

        var doc = new TablePrinter.Doc
        {
            BusinessName = d.BusinessName,
            Title = "İŞ EMRİ " + d.ServiceNo,
            Subtitle = Join("Giriş: " + d.CreatedText, Tag("Söz:", d.PromisedText), Tag("Teslim:", d.DeliveredText),
                d.StatusLabel, Tag("Usta:", d.AssignedUserName), d.InvoiceText),
        };
        // Skips blank lines. The customer and vehicle lines always carry their label, so they
        // print even when every part is empty; the complaint and diagnosis lines vanish entirely.
        void Line(string text) { if (!string.IsNullOrWhiteSpace(text)) doc.HeaderLines.Add(text); }
        Line(Join(d.BusinessAddress, d.BusinessPhone, d.BusinessTaxLine));
        Line("Müşteri: " + Join(d.CustomerName, d.CustomerPhone, Tag("VKN/TCKN", d.CustomerTaxNo), d.CustomerAddress));
        Line("Araç: " + Join(d.Plate, Join(d.Brand, d.Model, d.ModelYear), Tag("KM", d.Km), d.FuelType, d.Color,
            Tag("Şasi", d.Vin), Tag("Motor", d.EngineNo)));
        Line(Tag("Şikayet:", d.Complaint) ?? "");
        Line(Tag("Tespit:", d.Diagnosis) ?? "");

        // The fixed columns total 393 px. On a portrait page the star column Açıklama takes the
        // rest of the 713.7 px content width, which is 320.7 px.
        doc.Columns.Add(new PrintColumn("#", 28, TextAlignment.Right));
        doc.Columns.Add(new PrintColumn("Tarih", 60));
        doc.Columns.Add(new PrintColumn("Tür", 60));
        doc.Columns.Add(new PrintColumn("Açıklama", 1, widthIsStar: true, wrap: true));
        doc.Columns.Add(new PrintColumn("Adet", 55, TextAlignment.Right));
        doc.Columns.Add(new PrintColumn("Birim ₺", 90, TextAlignment.Right));
        doc.Columns.Add(new PrintColumn("Tutar ₺", 100, TextAlignment.Right));
        var no = 1;
        foreach (var it in d.Items)
            doc.Rows.Add(new[]
            {
                (no++).ToString(), it.DateText ?? "", it.KindLabel, it.Description, it.Quantity.ToString("0.##"),
                TablePrinter.Money(it.UnitPrice), TablePrinter.Money(it.LineTotal),
            });
        // Seven cells to match the seven columns: the label sits under Açıklama and the subtotal
        // under Tutar.
        doc.TotalsRow = new[] { "", "", "", "Ara toplam", "", "", TablePrinter.Money(d.Subtotal) };

        // Example: Total 1200 and PaidAmount 500, with no discount or VAT, give "GENEL TOPLAM:
        // 1.200,00 ₺  ·  Ödenen: 500,00 ₺  ·  Kalan: 700,00 ₺".
        var totals = Join(
            d.DiscountAmount > 0 ? "İndirim: " + TablePrinter.Money(d.DiscountAmount) + " ₺" : null,
            d.VatAmount > 0 ? $"KDV %{d.VatRate:0.##}: " + TablePrinter.Money(d.VatAmount) + " ₺" : null,
            "GENEL TOPLAM: " + TablePrinter.Money(d.Total) + " ₺",
            d.PaidAmount > 0 ? "Ödenen: " + TablePrinter.Money(d.PaidAmount) + " ₺" : null,
            d.PaidAmount > 0 ? "Kalan: " + TablePrinter.Money(d.Total - d.PaidAmount) + " ₺" : null);
        // The footer note goes on its own line under the totals.
        doc.Footer = totals + (string.IsNullOrWhiteSpace(d.FooterNote) ? "" : "\n" + d.FooterNote);
        return doc;
    }
}
