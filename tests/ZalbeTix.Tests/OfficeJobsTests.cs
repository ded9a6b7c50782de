/*
 * Exercises the supplier ledger, customer follow-ups, SMS sending and logging, and the
 * issued-invoice ledger by calling the real services against a database from the db fixture. Three
 * tests share one database through a static, lazily started task. The delivered-ticket test takes
 * its own database because it changes follow-up settings and counts backfill results over every
 * ticket. Tickets come from a helper that wires ServiceTicketService to stock and follow-up
 * services the same way the program does. Due times are built as local clock times and converted
 * to UTC before they reach the services.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Sms;

namespace ZalbeTix.Tests;

/// <summary>Issue 9: suppliers, follow-ups, SMS (the code's own "test" provider), issued-invoice ledger.</summary>
[Collection("db")]
public sealed class OfficeJobsTests
{
    /// <summary>
    /// Fixture injected by the "db" collection; its NewDatabaseAsync hands out a database for a
    /// test to use.
    /// </summary>
    private readonly SqlStandIn _db;
    public OfficeJobsTests(SqlStandIn db) => _db = db;

    // Bu işler birbirinin tablolarına dokunmaz: tek veritabanı paylaşılır (koleksiyon testleri sırayla koşar).
    private static Task<SqlConnectionFactory>? _shared;
    /// <summary>
    /// xUnit creates a new class instance per test, so the cache has to be static for the tests to
    /// reuse one database. The ??= starts NewDatabaseAsync only on the first call, and every later
    /// test awaits that same task.
    /// </summary>
    private Task<SqlConnectionFactory> SharedAsync() => _shared ??= _db.NewDatabaseAsync();

    /// <summary>
    /// Callers that don't pass a FollowUpService get a new one with its own AppSettingsService, so
    /// ticket status changes still create or clear follow-ups.
    /// </summary>
    private static ServiceTicketService Tickets(SqlConnectionFactory f, FollowUpService? fu = null) =>
        new(f, new StockService(f), fu ?? new FollowUpService(f, new AppSettingsService(f)), NullLogger<ServiceTicketService>.Instance);

    /// <summary>
    /// SpecifyKind marks the value as Local so ToUniversalTime applies the machine's offset; at
    /// UTC+3, local 12:00 becomes 09:00 UTC.
    /// </summary>
    private static DateTime LocalToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    [Fact]
    public async Task Suppliers_keep_one_record_per_document_and_balance_is_invoices_minus_payments_and_returns()
    {
        var s = new SupplierService(await SharedAsync());
        // The name has leading and trailing spaces; the assertion further down expects them
        // trimmed.
        int a = await s.SaveAsync(new Supplier { Name = " Oto Parça A.Ş. ", TaxNo = "1234567890", Phone = "0212 555 00 00" });
        int b = await s.SaveAsync(new Supplier { Name = "Yağ Dünyası" });
        // The tax number matches supplier a, so the differing name is ignored and a's id comes
        // back.
        Assert.Equal(a, (await s.FindOrCreateAsync("1234567890", "Başka Ad"))!.Id);
        // No supplier has this tax number, so the match falls back to the name. The next assertion
        // shows the tax number is then written onto b.
        Assert.Equal(b, (await s.FindOrCreateAsync("9876543210", "Yağ Dünyası"))!.Id);
        Assert.Equal("9876543210", (await s.GetByIdAsync(b))!.TaxNo);
        // With no tax number and an unknown name, a new supplier is created; its id being larger
        // than b's shows a new row.
        var created = (await s.FindOrCreateAsync(null, "Akü Merkezi"))!;
        Assert.True(created.Id > b);

        var d1 = new DateTime(2026, 3, 2); var d2 = new DateTime(2026, 3, 9);
        Assert.True(await s.AddInvoiceAsync(a, 1000m, "F-1", "UUID-1", d1, null, 1));
        // Recording the same document UUID again returns false, so a document counts toward the
        // balance only once.
        Assert.False(await s.AddInvoiceAsync(a, 1000m, "F-1", "UUID-1", d1, null, 1));
        Assert.True(await s.AddInvoiceAsync(a, 500m, "F-2", "UUID-2", d2, null, 1));
        await s.AddPaymentAsync(a, 300m, PaymentMethod.Transfer, "havale", 1, d2);
        await s.AddReturnAsync(a, 100m, "I-1", null, 1, d2);
        // The 50 cash payment is voided right after it is added; it stays in the transaction list
        // but drops out of the totals.
        await s.VoidTransactionAsync(await s.AddPaymentAsync(a, 50m, PaymentMethod.Cash, null, 1, d2), 1);

        var sa = (await s.GetByIdAsync(a))!;
        sa.Phone = "0212 555 00 01";
        // Saving an existing supplier returns its existing id rather than inserting a new row.
        Assert.Equal(a, await s.SaveAsync(sa));
        sa = (await s.GetByIdAsync(a))!;
        // Invoices total 1000 + 500 = 1500. The paid total is payment 300 + return 100 = 400,
        // because the voided 50 is excluded. The balance is 1500 − 400 = 1100, and LastInvoiceAt
        // is d2, the later invoice date.
        Assert.Equal(("Oto Parça A.Ş.", "0212 555 00 01", 2, 1500m, 400m, 1100m, d2), (sa.Name, sa.Phone, sa.InvoiceCount, sa.InvoiceTotal, sa.PaidTotal, sa.Balance, sa.LastInvoiceAt));
        Assert.Equal(new[]
        {
            (SupplierTxKind.Invoice, 1000m, (PaymentMethod?)null, false), (SupplierTxKind.Invoice, 500m, null, false),
            (SupplierTxKind.Payment, 300m, PaymentMethod.Transfer, false), (SupplierTxKind.Return, 100m, null, false),
            (SupplierTxKind.Payment, 50m, PaymentMethod.Cash, true),
        }, (await s.GetTransactionsAsync(a)).OrderBy(t => t.Id).Select(t => (t.Kind, t.Amount, t.Method, t.IsVoid)));
        // Only UUIDs already recorded come back; the unknown UUID and the null are dropped.
        Assert.Equal(new[] { "UUID-1" }, await s.GetRecordedDocUuidsAsync(new[] { "UUID-1", "UUID-X", null }));

        // The lowercase term "parça" finds the supplier stored with "Parça".
        Assert.Equal(new[] { a }, (await s.ListAsync("parça")).Select(x => x.Id));
        // Only a owes money; b and the created supplier have no invoices.
        Assert.Equal(new[] { a }, (await s.ListAsync(onlyWithDebt: true)).Select(x => x.Id));
        // One supplier in debt, owing 1100 in total.
        Assert.Equal((1, 1100m), await s.GetDebtSummaryAsync());
        await s.DeactivateAsync(b);
        // After b is deactivated the list leaves it out; the expected order is created, then a.
        Assert.Equal(new[] { created.Id, a }, (await s.ListAsync()).Select(x => x.Id));
    }

    [Fact]
    public async Task FollowUps_are_listed_by_filter_and_term_counted_and_closed()
    {
        var f = await SharedAsync();
        var fu = new FollowUpService(f, new AppSettingsService(f));
        int c = await new CustomerService(f).SaveAsync(new Customer { Name = "Selin Ak", Phone = "0532 111 22 33" });
        // The ticket belongs to the same customer, so the first follow-up can link to it and show
        // its plate.
        int t = await Tickets(f, fu).CreateAsync(new ServiceTicket { CustomerId = c, Plate = "35 SLN 35" });
        // Noon local today, so the due time stays on today's local date whatever the UTC offset.
        var today = LocalToUtc(DateTime.Today.AddHours(12));
        async Task<int> Add(string title, DateTime due, bool sms, FollowUpKind kind = FollowUpKind.Call, int? ticket = null) =>
            await fu.SaveAsync(new CustomerFollowUp { CustomerId = c, ServiceTicketId = ticket, Kind = kind, Title = title, DueAt = due, SendSms = sms });
        // Four follow-ups: due today with SMS and linked to the ticket, three days late with SMS,
        // ten days ahead without SMS, and five days late without SMS.
        int fToday = await Add("Fren kontrolü", today, true, FollowUpKind.ServiceReminder, t);
        int fLate = await Add("Yağ değişimi", today.AddDays(-3), true);
        int fLater = await Add("Lastik", today.AddDays(10), false);
        int fGone = await Add("Akü", today.AddDays(-5), false);

        var r = (await fu.GetByIdAsync(fToday))!;
        r.Title = "Fren ve balata kontrolü";
        await fu.SaveAsync(r);
        r = (await fu.GetByIdAsync(fToday))!;
        // GetByIdAsync fills the customer's name and phone and the ticket's plate from the linked
        // records.
        Assert.Equal(("Selin Ak", "0532 111 22 33", "35 SLN 35", FollowUpStatus.Pending, today, "Fren ve balata kontrolü"), (r.CustomerName, r.CustomerPhone, r.Plate, r.Status, r.DueAt, r.Title));
        // Saving a follow-up linked to a ticket copies its due time onto the ticket's FollowUpAt.
        Assert.Equal(today, (await Tickets(f).GetByIdAsync(t))!.FollowUpAt);

        // The cutoff is local midnight at the end of today. Only SMS-flagged rows due before it
        // qualify, listed oldest first: fLate, then fToday. fGone has no SMS flag and fLater is
        // after the cutoff.
        Assert.Equal(new[] { fLate, fToday }, (await fu.ListDueForSmsAsync(LocalToUtc(DateTime.Today.AddDays(1)))).Select(x => x.Id));
        // A successful send moves the follow-up to SmsSent and stores the provider reference.
        await fu.MarkSmsAsync(fLate, true, "TEST-1");
        // A failed send keeps the follow-up Pending and stores only the error text, without a sent
        // time.
        await fu.MarkSmsAsync(fToday, false, "hata");
        await fu.SetStatusAsync(fLater, FollowUpStatus.Done, 1);
        await fu.SetStatusAsync(fGone, FollowUpStatus.Cancelled, 1);
        var late = (await fu.GetByIdAsync(fLate))!;
        Assert.Equal((FollowUpStatus.SmsSent, "TEST-1", true), (late.Status, late.SmsResult, late.SmsSentAt.HasValue));
        var failed = (await fu.GetByIdAsync(fToday))!;
        Assert.Equal((FollowUpStatus.Pending, "hata", false), (failed.Status, failed.SmsResult, failed.SmsSentAt.HasValue));
        // Setting Done stamps DoneAt.
        Assert.NotNull((await fu.GetByIdAsync(fLater))!.DoneAt);

        async Task<int[]> Ids(FollowUpFilter filter, string? term = null) => (await fu.ListAsync(filter, term)).Select(x => x.Id).Order().ToArray();
        Assert.Equal(new[] { fToday }, await Ids(FollowUpFilter.Today));
        // Overdue still returns fLate after its SMS went out. The cancelled fGone is not returned.
        Assert.Equal(new[] { fLate }, await Ids(FollowUpFilter.Overdue));
        // fLate is no longer Pending once its SMS is marked sent.
        Assert.Equal(new[] { fToday }, await Ids(FollowUpFilter.Pending));
        Assert.Equal(new[] { fLate }, await Ids(FollowUpFilter.SmsSent));
        // The Done filter returns the cancelled follow-up as well as the completed one.
        Assert.Equal(new[] { fLater, fGone }, await Ids(FollowUpFilter.Done));
        Assert.Equal(new[] { fToday, fLate, fLater, fGone }, await Ids(FollowUpFilter.All));
        // The lowercase term matches the title "Lastik".
        Assert.Equal(new[] { fLater }, await Ids(FollowUpFilter.All, "lastik"));
        // The expected order runs by due date, latest first: +10, 0, −3, −5 days.
        Assert.Equal(new[] { fLater, fToday, fLate, fGone }, (await fu.ListByCustomerAsync(c)).Select(x => x.Id));
        // Expected counts for this mix of statuses and due dates are (1, 1).
        Assert.Equal((1, 1), await fu.GetCountsAsync());

        Assert.True(await fu.HasOpenForTicketAsync(t));
        Assert.Equal(fToday, (await fu.GetOpenForTicketAsync(t))!.Id);
        // Closing the ticket's only open follow-up leaves it without one and clears its
        // FollowUpAt, as the next two assertions show.
        await fu.SetStatusAsync(fToday, FollowUpStatus.Done, 1);
        Assert.False(await fu.HasOpenForTicketAsync(t));
        Assert.Null((await Tickets(f).GetByIdAsync(t))!.FollowUpAt);
    }

    [Fact]
    public async Task Delivered_ticket_gets_one_follow_up_months_later_and_backfill_covers_past_deliveries()
    {
        // Takes its own database because backfill counts every delivered ticket and the follow-up
        // settings are changed.
        var f = await _db.NewDatabaseAsync();
        var settings = new AppSettingsService(f);
        var fu = new FollowUpService(f, settings);
        var tickets = Tickets(f, fu);
        await settings.SetAsync("Sms.FollowUpMonths", "0");
        await settings.SetAsync("Sms.FollowUpDays", "90");
        // With the months setting at "0", the value is taken from the 90-day setting and comes out
        // as 3.
        Assert.Equal(3, await fu.GetFollowUpMonthsAsync());
        await settings.SetAsync("Sms.FollowUpMonths", "4");
        Assert.Equal(4, await fu.GetFollowUpMonthsAsync());
        int c = await new CustomerService(f).SaveAsync(new Customer { Name = "Kaan Er" });
        // Expected due time: the local calendar day of delivery, plus the given months, at 10:00.
        static DateTime DueLocal(DateTime deliveredUtc, int months) => deliveredUtc.ToLocalTime().Date.AddMonths(months).AddHours(10);

        int t1 = await tickets.CreateAsync(new ServiceTicket { CustomerId = c, Plate = "06 KE 1" });
        await tickets.UpdateStatusAsync(t1, ServiceStatus.Delivered, 1);
        // Delivering the same ticket twice must still produce a single follow-up.
        await tickets.UpdateStatusAsync(t1, ServiceStatus.Delivered, 1);
        // A follow-up already exists, so the ensure call creates nothing and returns null.
        Assert.Null(await fu.EnsureForFinishedTicketAsync(t1));
        var auto = Assert.Single(await fu.ListByCustomerAsync(c));
        var delivered = (await tickets.GetByIdAsync(t1))!.DeliveredAt!.Value;
        Assert.Equal((t1, FollowUpKind.ServiceReminder, true), (auto.ServiceTicketId, auto.Kind, auto.SendSms));
        // 4 months after the local delivery day, at 10:00.
        Assert.Equal(DueLocal(delivered, 4), auto.DueAt.ToLocalTime());

        // Özellikten önce teslim edilmiş işler: mod kapalıyken açılır, tarama sonradan üretir.
        await settings.SetAsync("Sms.DeliveredFollowUpMode", "off");
        var recent = DateTime.UtcNow.AddMonths(-1);
        // Created straight into Delivered status while the mode is off, so no follow-up is made at
        // creation.
        int t2 = await tickets.CreateAsync(new ServiceTicket { CustomerId = c, Plate = "06 KE 2", Status = ServiceStatus.Delivered, DeliveredAt = recent });
        int t3 = await tickets.CreateAsync(new ServiceTicket { CustomerId = c, Plate = "06 KE 3", Status = ServiceStatus.Delivered, DeliveredAt = DateTime.UtcNow.AddYears(-1) });
        // A completed ticket with no customer; the backfill count shows it gets no follow-up.
        await tickets.CreateAsync(new ServiceTicket { Plate = "06 KE 4", Status = ServiceStatus.Completed });
        // With the mode off, the ensure call also creates nothing.
        Assert.Null(await fu.EnsureForFinishedTicketAsync(t2));
        // The first run creates follow-ups for t2 and t3; the second run finds nothing left to do.
        Assert.Equal((2, 0), await fu.BackfillAsync());
        Assert.Equal((0, 0), await fu.BackfillAsync());

        var f2 = (await fu.GetOpenForTicketAsync(t2))!;
        var f3 = (await fu.GetOpenForTicketAsync(t3))!;
        // The delivery a month ago gives a due date still in the future, so it keeps the normal
        // rule with SMS on.
        Assert.Equal((DueLocal(recent, 4), true), (f2.DueAt.ToLocalTime(), f2.SendSms));
        // A delivery a year ago plus 4 months would already be past. Its follow-up is instead due
        // tomorrow at 10:00 with SMS off.
        Assert.Equal((DateTime.Today.AddDays(1).AddHours(10), false), (f3.DueAt.ToLocalTime(), f3.SendSms));
    }

    [Fact]
    public async Task Sms_config_is_read_from_settings_and_test_provider_send_is_logged_unless_off_or_bad()
    {
        var f = await SharedAsync();
        var settings = new AppSettingsService(f);
        var sms = new SmsService(f, settings, NullLogger<SmsService>.Instance);
        int c = await new CustomerService(f).SaveAsync(new Customer { Name = "Deniz Yıldız" });

        Assert.False((await sms.SendAsync("0532 111 22 33", "Merhaba", new SmsRef(c))).Ok);   // kurulumda SMS kapalı
        await settings.SetAsync("Sms.Enabled", "True");
        await settings.SetAsync("Business.Name", "Zalbe Oto");
        // From 22 to 6 is a window that wraps past midnight; the config keeps both hours as set.
        await settings.SetAsync("Sms.SendHourFrom", "22");
        await settings.SetAsync("Sms.SendHourTo", "6");
        var cfg = await sms.GetConfigAsync();
        // The provider is the default "test" one, and IsConfigured is true once SMS is enabled.
        Assert.Equal((true, "test", "Zalbe Oto", 22, 6, true), (cfg.Enabled, cfg.Provider, cfg.BusinessName, cfg.SendHourFrom, cfg.SendHourTo, cfg.IsConfigured));
        // The text is padded with spaces and is logged trimmed; the last argument is the sending
        // user's id.
        var ok = await sms.SendAsync("0532 111 22 33", " Aracınız hazır. ", new SmsRef(c), 1);
        Assert.True(ok.Ok, ok.Message);
        Assert.NotNull(ok.MessageId);
        // A landline number is refused.
        Assert.False((await sms.SendAsync("0212 555 00 00", "Merhaba", new SmsRef(c))).Ok);
        // Whitespace-only text is refused.
        Assert.False((await sms.SendAsync("0532 111 22 33", "  ", new SmsRef(c))).Ok);
        // A send without an SmsRef is a general send linked to no customer.
        Assert.True((await sms.SendAsync("05321112233", "Genel duyuru")).Ok);
        // Only the two successful sends are in the log; the refused ones were not written.
        Assert.Equal(2, (await sms.ListAsync()).Count);
        var log = Assert.Single(await sms.ListAsync(customerId: c));
        // The log id equals the returned MessageId. The phone is stored as 905321112233: spaces
        // removed and the leading 0 replaced by 90. The customer's name is joined in.
        Assert.Equal((ok.MessageId, "905321112233", "Aracınız hazır.", "test", SmsStatus.TestLogged, "Deniz Yıldız", 1),
            ((int?)log.Id, log.Phone, log.Text, log.Provider, log.Status, log.CustomerName, log.CreatedByUserId));
        Assert.StartsWith("TEST-", log.ProviderRef);
    }

    [Fact]
    public async Task Issued_invoices_are_recorded_once_per_uuid_listed_cancelled_and_returns_summed()
    {
        var f = await SharedAsync();
        var ledger = new IssuedInvoiceService(f);
        int t = await Tickets(f).CreateAsync(new ServiceTicket { Plate = "34 LED 34" });
        var sale = new IssuedInvoice { ServiceTicketId = t, CounterpartyName = "Ayşe Kara", Uuid = "U-SALE", Net = 100m, Vat = 20m, Gross = 120m, Status = IssuedInvoiceStatus.Draft };
        int id = await ledger.RecordAsync(sale);
        sale.InvoiceNo = "ARS2026000000001"; sale.Status = IssuedInvoiceStatus.Issued;
        // A second RecordAsync with the same UUID updates the draft to Issued and returns the same
        // id.
        Assert.Equal(id, await ledger.RecordAsync(sale));
        // Builds a customer return that points at the sale by both UUID and invoice number.
        IssuedInvoice Return(string uuid, decimal gross) => new()
        {
            Kind = IssuedInvoiceKind.CustomerReturn, ServiceTicketId = t, CounterpartyName = "Ayşe Kara", Uuid = uuid, InvoiceNo = "IAD-" + uuid,
            Gross = gross, RefUuid = "U-SALE", RefInvoiceNo = "ARS2026000000001",
        };
        int r1 = await ledger.RecordAsync(Return("R1", 50m));
        int r2 = await ledger.RecordAsync(Return("R2", 30m));
        // A supplier return with no ticket; it must not appear in the ticket's list.
        int sr = await ledger.RecordAsync(new IssuedInvoice { Kind = IssuedInvoiceKind.SupplierReturn, CounterpartyName = "Oto Parça A.Ş.", Uuid = "U-SR", InvoiceType = 1, Gross = 240m });
        // Cancellation is looked up by UUID and stores the reason and the user.
        await ledger.MarkCancelledAsync("R2", "yanlış tutar", 1);

        var s = (await ledger.GetByUuidAsync("U-SALE"))!;
        var ticket = (await Tickets(f).GetByIdAsync(t))!;
        // InvoiceType was never set on the sale but reads back as 3. ServiceNo and Plate come from
        // the linked ticket.
        Assert.Equal((id, "ARS2026000000001", IssuedInvoiceStatus.Issued, IssuedInvoiceKind.Sale, (byte)3, 120m, (int?)ticket.ServiceNo, "34 LED 34"),
            (s.Id, s.InvoiceNo, s.Status, s.Kind, s.InvoiceType, s.Gross, s.ServiceNo, s.Plate));
        var c2 = (await ledger.GetByUuidAsync("R2"))!;
        Assert.Equal((IssuedInvoiceStatus.Cancelled, "yanlış tutar", true), (c2.Status, c2.CancelReason, c2.CancelledAt.HasValue));
        // Returns against U-SALE are 50 + 30, but the cancelled 30 is excluded, leaving 50.
        Assert.Equal(50m, await ledger.GetReturnedGrossAsync("U-SALE"));

        // The cancelled return still belongs to the ticket; the supplier return does not.
        Assert.Equal(new[] { id, r1, r2 }, (await ledger.ListByTicketAsync(t)).Select(x => x.Id).Order());
        // The expected order is newest id first.
        Assert.Equal(new[] { sr, r2, r1, id }, (await ledger.ListRecentAsync(null)).Select(x => x.Id));
        // The term matches the supplier return's counterparty name.
        Assert.Equal(new[] { sr }, (await ledger.ListRecentAsync("parça")).Select(x => x.Id));
        // "ARS2026" finds the sale by its InvoiceNo and both returns by their RefInvoiceNo.
        Assert.Equal(new[] { r2, r1, id }, (await ledger.ListRecentAsync("ARS2026")).Select(x => x.Id));
    }
}
