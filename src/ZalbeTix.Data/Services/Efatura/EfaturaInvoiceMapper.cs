/*
 * Turns an e-invoice JSON document into a ParsedInvoice with its lines, without throwing when
 * fields are missing, null or of an unexpected kind. Map can unwrap an "invmodel" wrapper, then
 * reads the header, the supplier and each line through the Obj, Str and Dec helpers, which give a
 * default element, a fallback string or zero whenever a path is absent or holds the wrong kind.
 * Obj returns an Undefined element on failure, so chained lookups such as supplier then
 * supplierParty end in empty values rather than errors.
 */
using System.Globalization;
using System.Text.Json;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Data.Services.Efatura;

internal static class EfaturaInvoiceMapper
{
    public static ParsedInvoice Map(JsonElement root, string uuid)
    {
        var m = root;
        // The model is unwrapped only when the root is an object that holds "invmodel"; otherwise
        // the root itself is read, so wrapped and bare payloads map the same way.
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("invmodel", out var wrapped))
            m = wrapped;

        var h = Obj(m, "invoiceheader");
        var invoice = new ParsedInvoice
        {
            Uuid = uuid,
            AppType = 1,
            InvoiceNo = Str(h, "Invoice_ID"),
            IssueDate = Date(Str(h, "IssueDate")),
            Currency = Str(h, "DocumentCurrencyCode", "TRY"),
            PayableAmount = Dec(h, "PayableAmount")
        };

        var supplierParty = Obj(Obj(m, "supplier"), "supplierParty");
        invoice.SupplierName = Str(supplierParty, "PartyName");
        invoice.SupplierTaxNo = Str(supplierParty, "IdentificationID");
        // If the supplier party gives no name, the customer party supplies it; the customer's tax
        // number is used only when the supplier's was also blank, so a supplier tax number found
        // earlier is kept.
        if (string.IsNullOrWhiteSpace(invoice.SupplierName))
        {
            var customer = Obj(m, "customer");
            invoice.SupplierName = Str(customer, "PartyName");
            if (string.IsNullOrWhiteSpace(invoice.SupplierTaxNo))
                invoice.SupplierTaxNo = Str(customer, "IdentificationID");
        }

        if (m.TryGetProperty("invoiceLines", out var lines) && lines.ValueKind == JsonValueKind.Array)
        {
            foreach (var l in lines.EnumerateArray())
            {
                var line = new ParsedInvoiceLine
                {
                    LineId = (int)Dec(l, "ID"),
                    ItemName = Str(l, "Item_Name"),
                    SellerItemCode = NullIfEmpty(Str(l, "Item_ID_Seller")),
                    BuyerItemCode = NullIfEmpty(Str(l, "Item_ID_Buyer")),
                    Brand = NullIfEmpty(Str(l, "Item_Brand")),
                    Model = NullIfEmpty(Str(l, "Item_Model")),
                    Quantity = Dec(l, "Quantity_Amount"),
                    UnitCode = NullIfEmpty(Str(l, "Quantity_Unit_User")),
                    UnitPriceExclVat = Dec(l, "Price_Amount"),
                    LineDiscount = Dec(l, "Allowance_Amount"),
                    LineTotalExclVat = Dec(l, "Price_Total")
                };
                line.UnitLabel = UnitLabel(line.UnitCode);

                if (l.TryGetProperty("lineTaxes", out var taxes) && taxes.ValueKind == JsonValueKind.Array)
                {
                    foreach (var t in taxes.EnumerateArray())
                    {
                        var name = Str(t, "Tax_Name");
                        // A tax whose name contains KDV always wins and ends the scan; any other
                        // tax is taken only while VatPercent is still 0. For example, taxes [other
                        // 10%, KDV 20%] end at 20%, while [other 10%] alone ends at 10%.
                        if (name.Contains("KDV", StringComparison.OrdinalIgnoreCase)
                            || line.VatPercent == 0m)
                        {
                            line.VatPercent = Dec(t, "Tax_Perc");
                            line.VatAmount = Dec(t, "Tax_Amnt");
                            if (name.Contains("KDV", StringComparison.OrdinalIgnoreCase)) break;
                        }
                    }
                }

                // A quantity of zero, including one that was missing or could not be parsed, is
                // stored as one.
                if (line.Quantity == 0m) line.Quantity = 1;
                invoice.Lines.Add(line);
            }
        }

        return invoice;
    }

    /// <summary>
    /// On failure this returns default(JsonElement), whose kind is Undefined; Str and Dec check the
    /// kind first, so such an element just yields their fallbacks.
    /// </summary>
    private static JsonElement Obj(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : default;

    private static string Str(JsonElement e, string name, string fallback = "")
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return fallback;
        // Numbers, booleans, arrays and objects come back as their raw JSON text; only a JSON null
        // gives the fallback.
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? fallback,
            JsonValueKind.Number => v.ToString(),
            JsonValueKind.Null or JsonValueKind.Undefined => fallback,
            _ => v.ToString()
        };
    }

    private static decimal Dec(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return 0m;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String)
        {
            // Spaces are removed first. A string with a comma is tried as Turkish, where the comma
            // is the decimal mark and the dot groups, so "1.234,56" gives 1234.56. Otherwise, or
            // if that parse fails, the invariant culture is tried, so "1234.56" gives 1234.56.
            // Anything else gives 0.
            var s = (v.GetString() ?? "").Replace(" ", "");
            if (s.Contains(',') && decimal.TryParse(s, NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out var tr)) return tr;
            if (decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var inv)) return inv;
        }
        return 0m;
    }

    private static DateTime Date(string s)
    {
        // A blank value or one that matches no format becomes today's date, with no error. The
        // exact formats are tried in order, with day-first dotted dates before ISO, and a lenient
        // Turkish-culture parse comes after them.
        if (string.IsNullOrWhiteSpace(s)) return DateTime.Today;
        foreach (var f in new[] { "dd.MM.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "yyyy-MM-ddTHH:mm:ss" })
            if (DateTime.TryParseExact(s, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return d;
        return DateTime.TryParse(s, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var any)
            ? any : DateTime.Today;
    }

    /// <summary>
    /// Blank input becomes null and other text is trimmed, so optional line fields are stored as
    /// null rather than as empty strings.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A missing unit code counts as C62 and gets the label "Adet". Codes are compared ignoring
    /// case, and an unlisted code is returned exactly as given.
    /// </summary>
    private static string UnitLabel(string? code) => (code ?? "C62").ToUpperInvariant() switch
    {
        "C62" or "NIU" or "PCE" or "EA" => "Adet",
        "KGM" => "Kg",
        "GRM" => "Gr",
        "LTR" => "Litre",
        "MTR" => "Metre",
        "MTK" => "m²",
        "MTQ" => "m³",
        "SET" => "Set",
        "PR" => "Çift",
        "BX" => "Kutu",
        "PA" => "Paket",
        _ => code ?? "Adet"
    };
}
