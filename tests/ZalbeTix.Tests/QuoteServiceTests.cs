/*
 * Tests QuoteService: numbering, totals, line edits, listing filters, status timestamps,
 * conversion into a service ticket with stock taken out, quote SMS and quote follow-ups, soft
 * delete, and counts. Each test starts with NewAsync, which builds a fresh database and a Db
 * record of services wired as in the program. Sample builds a standard two-line quote whose totals
 * are worked out in the comment above it, so most tests compare against 900 / 850.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Sms;

namespace ZalbeTix.Tests;

[Collection("db")]
public sealed class QuoteServiceTests
{
    private readonly SqlStandIn _db;
    public QuoteServiceTests(SqlStandIn db) => _db = db;

    /// <summary>
    /// Bundles the wired services with their connection factory, so a test can create further
    /// services on the same database.
    /// </summary>
    private sealed record Db(QuoteService Quotes, ServiceTicketService Tickets, StockService Stock, CatalogService Catalog, CustomerService Customers, SqlConnectionFactory F);

    // Servisler programdaki gibi bağlanır.
    private async Task<Db> NewAsync()
    {
        // A fresh database per test keeps quote numbers, lists and counts free of other tests'
        // rows.
        var f = await _db.NewDatabaseAsync();
        var stock = new StockService(f);
        var tickets = new ServiceTicketService(f, stock, new FollowUpService(f, new AppSettingsService(f)), NullLogger<ServiceTicketService>.Instance);
        return new Db(new QuoteService(f, tickets, NullLogger<QuoteService>.Instance), tickets, stock, new CatalogService(f), new CustomerService(f), f);
    }

    // 2 × 250 parça + 400 işçilik = 900, iskonto 50 → 850, KDV %20 dahil 141,67, maliyet 300.
    private static Quote Sample(QuoteKind kind = QuoteKind.Quote, QuoteStatus status = QuoteStatus.Draft,
                                int? customerId = null, int? partId = null, string plate = "34 ABC 123") => new()
    {
        Kind = kind, Status = status, CustomerId = customerId, CustomerNameSnapshot = "Ali Veli", CustomerPhoneSnapshot = "0555 111 22 33",
        Plate = plate, Brand = "Fiat", Model = "Egea", Title = "Ön takım", Note = "Parça siparişli",
        DiscountAmount = 50m, VatIncluded = true, VatRate = 20m, CreatedByUserId = 7,
        Items =
        {
            new QuoteItem { CatalogItemId = partId, Kind = ServiceItemKind.Part, Description = "Rotil", Quantity = 2, UnitPrice = 250m, Cost = 150m },
            new QuoteItem { Kind = ServiceItemKind.Labor, Description = "İşçilik", Quantity = 1, UnitPrice = 400m },
        },
    };

    [Fact]
    public async Task Create_assigns_number_and_totals_and_reloads_items()
    {
        var s = await NewAsync();
        int customerId = await s.Customers.SaveAsync(new Customer { Name = "Ayşe Kara", Phone = "0532 000 11 22" });
        var q = Sample(customerId: customerId);
        // CreateAsync writes the new Id and QuoteNo back onto the passed object, as the assertions
        // below check.
        int id = await s.Quotes.CreateAsync(q);
        // The second quote has no customer; it is used only to show that numbering runs on.
        int id2 = await s.Quotes.CreateAsync(Sample(QuoteKind.Order));

        Assert.Equal(id, q.Id);
        var r = await s.Quotes.GetByIdAsync(id);
        var r2 = await s.Quotes.GetByIdAsync(id2);
        Assert.NotNull(r); Assert.NotNull(r2);
        Assert.False(string.IsNullOrWhiteSpace(r!.QuoteNo));
        Assert.Equal(q.QuoteNo, r.QuoteNo);
        // Quote numbers are integer strings given out in sequence: the next quote gets the
        // previous number + 1.
        Assert.Equal(int.Parse(r.QuoteNo) + 1, int.Parse(r2!.QuoteNo));
        // Subtotal 2×250 + 400 = 900, total 900 − 50 = 850. VAT is included in the total: 850 −
        // 850/1.2 = 141.666…, rounded to 141.67.
        Assert.Equal((900m, 50m, 141.67m, 850m), (r.Subtotal, r.DiscountAmount, r.VatAmount, r.Total));
        // Name and phone come from the linked customer, not from the "Ali Veli" snapshot.
        Assert.Equal(("Ayşe Kara", "0532 000 11 22"), (r.CustomerName, r.CustomerPhone));
        // Cost 2×150 = 300, with no cost on the labour line. The summary shows the part's quantity
        // with two decimals and the labour line by description alone.
        Assert.Equal((2, 300m, "2.00× Rotil · İşçilik"), (r.ItemCount, r.CostTotal, r.ItemsSummary));
        Assert.Equal(new[] { "Rotil", "İşçilik" }, r.Items.Select(i => i.Description));
        // LineTotal was never set on the item; 2 × 250 = 500 is computed.
        Assert.Equal(500m, r.Items[0].LineTotal);
        Assert.Equal((QuoteKind.Quote, QuoteStatus.Draft, 7), (r.Kind, r.Status, r.CreatedByUserId));
    }

    [Fact]
    public async Task Save_updates_changed_added_and_removed_lines_and_keeps_number_and_creator()
    {
        var s = await NewAsync();
        int id = await s.Quotes.CreateAsync(Sample());
        var q = (await s.Quotes.GetByIdAsync(id))!;
        string no = q.QuoteNo;

        q.Items[0].Quantity = 3;                       // 750
        q.Items.RemoveAt(1);                           // işçilik çıkar
        // No quantity is given; it reads back as 1.
        q.Items.Add(new QuoteItem { Kind = ServiceItemKind.Labor, Description = "Rot ayarı", UnitPrice = 300m });
        // Changes to the creator and the number are ignored on save, as the next assertions check.
        q.Title = "Ön takım + rot"; q.CreatedByUserId = 99; q.QuoteNo = "X";
        await s.Quotes.SaveAsync(q);

        var r = (await s.Quotes.GetByIdAsync(id))!;
        Assert.Equal((no, 7, "Ön takım + rot"), (r.QuoteNo, r.CreatedByUserId, r.Title));
        Assert.Equal(new[] { ("Rotil", 3m), ("Rot ayarı", 1m) }, r.Items.Select(i => (i.Description, i.Quantity)));
        // Subtotal 3×250 + 300 = 1050, total after the 50 discount = 1000.
        Assert.Equal((1050m, 1000m), (r.Subtotal, r.Total));
    }

    [Fact]
    public async Task List_filters_by_kind_status_open_term_and_customer()
    {
        var s = await NewAsync();
        int customerId = await s.Customers.SaveAsync(new Customer { Name = "Mehmet Demir" });
        int draft = await s.Quotes.CreateAsync(Sample(customerId: customerId));
        int order = await s.Quotes.CreateAsync(Sample(QuoteKind.Order, QuoteStatus.Sent, plate: "06 XYZ 99"));
        int rejected = await s.Quotes.CreateAsync(Sample(status: QuoteStatus.Rejected));

        static int[] Ids(IReadOnlyList<Quote> l) => l.Select(x => x.Id).Order().ToArray();
        Assert.Equal(new[] { order }, Ids(await s.Quotes.ListAsync(kind: QuoteKind.Order)));
        Assert.Equal(new[] { rejected }, Ids(await s.Quotes.ListAsync(status: QuoteStatus.Rejected)));
        // Open covers Draft and Sent; Rejected is left out.
        Assert.Equal(new[] { draft, order }, Ids(await s.Quotes.ListAsync(onlyOpen: true)));
        // The lowercase term matches the plate "06 XYZ 99".
        Assert.Equal(new[] { order }, Ids(await s.Quotes.ListAsync(term: "xyz")));
        // The term also matches the linked customer's name.
        Assert.Equal(new[] { draft }, Ids(await s.Quotes.ListAsync(term: "mehmet")));
        Assert.Equal(new[] { draft }, Ids(await s.Quotes.ListByCustomerAsync(customerId)));
        // top caps the number of rows returned.
        Assert.Equal(2, (await s.Quotes.ListAsync(top: 2)).Count);
    }

    [Fact]
    public async Task SetStatus_stamps_sent_and_decided()
    {
        var s = await NewAsync();
        int id = await s.Quotes.CreateAsync(Sample());
        await s.Quotes.SetStatusAsync(id, QuoteStatus.Sent, 1);
        var sent = (await s.Quotes.GetByIdAsync(id))!;
        Assert.Equal(QuoteStatus.Sent, sent.Status);
        // Moving to Sent stamps SentAt only.
        Assert.NotNull(sent.SentAt); Assert.Null(sent.DecidedAt);

        await s.Quotes.SetStatusAsync(id, QuoteStatus.Accepted, 1);
        var accepted = (await s.Quotes.GetByIdAsync(id))!;
        // Accepting keeps the earlier SentAt and stamps DecidedAt.
        Assert.Equal((QuoteStatus.Accepted, sent.SentAt), (accepted.Status, accepted.SentAt));
        Assert.NotNull(accepted.DecidedAt);
    }

    [Fact]
    public async Task Convert_opens_ticket_with_lines_takes_stock_and_is_refused_twice()
    {
        var s = await NewAsync();
        int partId = await s.Catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Part, Name = "Rotil", UnitPrice = 250m, Cost = 150m });
        // Ten units go into stock at cost 150, so conversion has something to take.
        await s.Stock.ReceiveAsync(partId, 10m, 150m, null, null, null);
        int customerId = await s.Customers.SaveAsync(new Customer { Name = "Ayşe Kara" });
        // An accepted order whose part line is linked to the catalog item.
        int id = await s.Quotes.CreateAsync(Sample(QuoteKind.Order, QuoteStatus.Accepted, customerId, partId));

        int ticketId = await s.Quotes.ConvertToTicketAsync(id, 1);

        var t = (await s.Tickets.GetByIdAsync(ticketId))!;
        // The quote's Title becomes the ticket's Complaint and its Note carries over.
        Assert.Equal((customerId, "34 ABC 123", "Ön takım", "Parça siparişli"), (t.CustomerId, t.Plate, t.Complaint, t.Note));
        Assert.Equal((900m, 50m, 141.67m, 850m), (t.Subtotal, t.DiscountAmount, t.VatAmount, t.Total));
        Assert.Equal(new[] { ("Rotil", 2m, partId as int?), ("İşçilik", 1m, null) }, t.Items.Select(i => (i.Description, i.Quantity, i.CatalogItemId)));
        // 10 − 2 = 8: conversion takes stock for the catalog-linked part. The labour line has no
        // catalog item.
        Assert.Equal(8m, await s.Stock.GetOnHandAsync(partId));

        var q = (await s.Quotes.GetByIdAsync(id))!;
        Assert.Equal((QuoteStatus.Converted, ticketId, t.ServiceNo), (q.Status, q.ServiceTicketId, q.ServiceNo));
        // A quote already converted cannot be converted again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => s.Quotes.ConvertToTicketAsync(id, 1));
    }

    // Teklifler ekranı: "📨 SMS" teklif şablonuyla gönderir ve günlüğe teklifle yazar; "📞 Takip" teklife bağlı takip planlar.
    [Fact]
    public async Task Quote_sms_is_logged_with_the_quote_and_a_quote_follow_up_sends_its_number()
    {
        var s = await NewAsync();
        var settings = new AppSettingsService(s.F);
        var sms = new SmsService(s.F, settings, NullLogger<SmsService>.Instance);
        await settings.SetAsync("Sms.Enabled", "True");
        int customerId = await s.Customers.SaveAsync(new Customer { Name = "Ayşe Kara", Phone = "0532 000 11 22" });
        await s.Quotes.CreateAsync(Sample(customerId: customerId));
        var q = Assert.Single(await s.Quotes.ListAsync());

        // The template is read from settings; the SmsTemplateData fields fill its placeholders.
        var text = sms.Render((await settings.GetAsync("Sms.QuoteTemplate"))!, new SmsTemplateData
            { CustomerName = q.DisplayCustomer, Vehicle = q.VehicleLabel, QuoteNo = q.QuoteNo, Amount = q.Total });
        // The fourth SmsRef value is the quote id, which the log row stores as QuoteId.
        Assert.True((await sms.SendAsync(q.DisplayPhone, text, new SmsRef(q.CustomerId, null, null, q.Id), 1)).Ok);
        var log = Assert.Single(await sms.ListAsync());
        Assert.Equal(q.Id, log.QuoteId);
        Assert.Contains(q.QuoteNo + " nolu", log.Text);
        // The amount is rendered with a decimal comma and the TL suffix.
        Assert.Contains("850,00 TL", log.Text);

        var fu = new FollowUpService(s.F, settings);
        await fu.SaveAsync(new CustomerFollowUp { CustomerId = customerId, QuoteId = q.Id, Kind = FollowUpKind.Quote,
            Title = "Teklif takibi", DueAt = DateTime.UtcNow.AddDays(1), SmsText = "{teklifno} nolu teklifiniz" });
        var planned = Assert.Single(await fu.ListAsync(FollowUpFilter.All));
        // Listing joins in the linked quote's number.
        Assert.Equal((q.Id, q.QuoteNo), (planned.QuoteId, planned.QuoteNo));
        // Rendering replaces {teklifno} with the joined quote number.
        Assert.Equal(q.QuoteNo + " nolu teklifiniz", sms.Render(planned.SmsText!, new SmsTemplateData { QuoteNo = planned.QuoteNo }));
    }

    [Fact]
    public async Task Delete_is_soft()
    {
        var s = await NewAsync();
        int id = await s.Quotes.CreateAsync(Sample());
        await s.Quotes.DeleteAsync(id);
        // Deleted quotes are hidden from listing.
        Assert.Empty(await s.Quotes.ListAsync());
        // The row itself remains, marked inactive.
        Assert.False((await s.Quotes.GetByIdAsync(id))!.IsActive);
    }

    [Fact]
    public async Task Counts_are_open_quotes_and_open_orders()
    {
        var s = await NewAsync();
        await s.Quotes.CreateAsync(Sample());
        await s.Quotes.CreateAsync(Sample(status: QuoteStatus.Sent));
        await s.Quotes.CreateAsync(Sample(status: QuoteStatus.Rejected));
        await s.Quotes.CreateAsync(Sample(QuoteKind.Order, QuoteStatus.Accepted));
        // A new order that is deleted straight away; it must not be counted.
        await s.Quotes.DeleteAsync(await s.Quotes.CreateAsync(Sample(QuoteKind.Order)));

        // Open quotes are Draft + Sent = 2 (Rejected left out); open orders are the accepted one =
        // 1 (the deleted one left out).
        Assert.Equal((2, 1), await s.Quotes.GetCountsAsync());
    }
}
