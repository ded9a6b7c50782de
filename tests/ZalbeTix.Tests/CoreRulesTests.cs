/*
 * Checks rules that run without a database: PIN hashing, VAT and discount totals on service
 * tickets and quotes, SMS template filling, phone normalisation and send hours, and plate and
 * phone cleaning. Each test builds its inputs inline and asserts the exact values the rules
 * produce.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using ZalbeTix.Core.Services;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Sms;

namespace ZalbeTix.Tests;

/// <summary>Rules that need no database: PIN, totals, SMS text, normalising.</summary>
public class CoreRulesTests
{
    [Fact]
    public void Pin_hash_verifies_only_the_same_pin()
    {
        // Hash returns the hash together with its own base64 salt, and Verify needs both.
        var (hash, salt) = PinHasher.Hash("1234");
        Assert.True(PinHasher.Verify("1234", hash, salt));
        Assert.False(PinHasher.Verify("1235", hash, salt));
        // A salt that is not valid base64 makes Verify return false instead of throwing.
        Assert.False(PinHasher.Verify("1234", hash, "not base64!"));
        // Hashing the same PIN twice gives different salts, so every stored hash has its own salt.
        Assert.NotEqual(salt, PinHasher.Hash("1234").SaltB64);
    }

    [Fact]
    public void Ticket_totals_split_vat_only_when_included_and_clamp_discount()
    {
        // Line totals 100 + 40 give a subtotal of 140. The discount of 20 brings the total to 120.
        // Because VAT is included at 20%, the VAT share is 120 − 120/1.2 = 20. The cost total of
        // 60 is 30 × 2, since Cost counts per unit.
        var t = new ServiceTicket { VatRate = 20m, VatIncluded = true, DiscountAmount = 20m };
        t.Items.Add(new ServiceTicketItem { Quantity = 2, UnitPrice = 50m, LineTotal = 100m, Cost = 30m });
        t.Items.Add(new ServiceTicketItem { Quantity = 1, UnitPrice = 40m, LineTotal = 40m, Kind = ServiceItemKind.Labor });
        t.RecalculateTotals();
        Assert.Equal((140m, 120m, 20m, 60m), (t.Subtotal, t.Total, t.VatAmount, t.CostTotal));

        // When VAT is not included, VatAmount is 0 and nothing is added on top. A discount of 500
        // is clamped down to the subtotal of 140, so the total is 0.
        t.VatIncluded = false; t.DiscountAmount = 500m;
        t.RecalculateTotals();
        Assert.Equal((140m, 0m, 0m), (t.DiscountAmount, t.Total, t.VatAmount));
        // A negative discount is clamped up to 0, and the total goes back to the full 140.
        t.DiscountAmount = -5m;
        t.RecalculateTotals();
        Assert.Equal((0m, 140m), (t.DiscountAmount, t.Total));
    }

    [Fact]
    public void Quote_totals_recalculate_lines_vat_and_discount()
    {
        // Recalc sets LineTotal to 3 × 40 = 120 and the cost total to 10 × 3 = 30. The discount of
        // 1000 is clamped to 120, so the total and VAT are both 0. With no discount, the VAT
        // included in 120 is 20.
        var q = new Quote { VatRate = 20m, VatIncluded = true, DiscountAmount = 1000m };
        var item = new QuoteItem { Quantity = 3, UnitPrice = 40m, Cost = 10m };
        item.Recalc();
        q.Items.Add(item);
        q.RecalculateTotals();
        Assert.Equal((120m, 120m, 0m, 0m, 30m), (item.LineTotal, q.Subtotal, q.Total, q.VatAmount, q.CostTotal));
        q.DiscountAmount = 0m;
        q.RecalculateTotals();
        Assert.Equal((120m, 20m), (q.Total, q.VatAmount));
    }

    /// <summary>
    /// The tests that use this helper only call methods that take all their inputs as arguments.
    /// </summary>
    private static SmsService Sms() =>
        new(new SqlConnectionFactory(""), new AppSettingsService(new SqlConnectionFactory("")), NullLogger<SmsService>.Instance);

    [Fact]
    public void Sms_template_fills_known_fields_and_keeps_unknown()
    {
        // Placeholders match without regard to case ({MUSTERI}, {plaka}). The date renders as
        // day.month.year, the service number gets a '#' prefix and the amount uses Turkish
        // grouping (1.234,50). The unknown {xyz} stays as written. {teklifno} has no value, so it
        // renders as nothing and leaves no trailing space.
        var text = Sms().Render("Sayın {MUSTERI}, {plaka} aracınız {tarih} {servisno} {tutar} TL {xyz} {teklifno}",
            new SmsTemplateData { CustomerName = "Ali", Plate = "34 ABC 123", Date = new DateTime(2026, 3, 5), ServiceNo = 1001, Amount = 1234.5m });
        Assert.Equal("Sayın Ali, 34 ABC 123 aracınız 05.03.2026 #1001 1.234,50 TL {xyz}", text);
    }

    [Fact]
    public void Sms_phone_normalised_to_mobile_or_refused()
    {
        var sms = Sms();
        // Spaces, brackets, dashes and a leading 0, +90 or 0090 are all reduced to 90 followed by
        // the ten-digit mobile number.
        Assert.Equal("905321234567", sms.NormalizePhone("0532 123 45 67"));
        Assert.Equal("905321234567", sms.NormalizePhone("+90 (532) 123-4567"));
        Assert.Equal("905321234567", sms.NormalizePhone("0090 532 123 45 67"));
        // A landline number and a number that is too short both give null, so no SMS goes to them.
        Assert.Null(sms.NormalizePhone("0212 123 45 67"));
        Assert.Null(sms.NormalizePhone("532 123"));
    }

    [Fact]
    public void Sms_send_window_handles_day_night_and_all_day()
    {
        var sms = Sms();
        // The start hour is inclusive and the end hour exclusive: 9:00 is inside the 9–20 window
        // and 20:00 is not.
        var day = new SmsConfig { SendHourFrom = 9, SendHourTo = 20 };
        Assert.True(sms.IsInSendWindow(day, new DateTime(2026, 1, 1, 9, 0, 0)));
        Assert.False(sms.IsInSendWindow(day, new DateTime(2026, 1, 1, 20, 0, 0)));
        // When From is greater than To, the window wraps past midnight: 23:00 is inside 22–6 and
        // noon is not.
        var night = new SmsConfig { SendHourFrom = 22, SendHourTo = 6 };
        Assert.True(sms.IsInSendWindow(night, new DateTime(2026, 1, 1, 23, 0, 0)));
        Assert.False(sms.IsInSendWindow(night, new DateTime(2026, 1, 1, 12, 0, 0)));
        // When From equals To (0 and 0), the window is open all day.
        Assert.True(sms.IsInSendWindow(new SmsConfig { SendHourFrom = 0, SendHourTo = 0 }, new DateTime(2026, 1, 1, 3, 0, 0)));
    }

    [Fact]
    public void Plate_and_phone_core_normalised()
    {
        // Plates are upper-cased, and spaces, dashes and dots are removed.
        Assert.Equal("34ABC123", PlateNormalizer.Normalize(" 34 abc-12.3"));
        // PhoneCore keeps only the digits and drops the leading 90 country code. A short number
        // keeps all of its digits.
        Assert.Equal("5321234567", PlateNormalizer.PhoneCore("+90 532 123 45 67"));
        Assert.Equal("2121234", PlateNormalizer.PhoneCore("212-1234"));
    }
}
