/*
 * Tests the e-Fatura work: reading the inbox, importing an invoice into the catalog and stock,
 * issuing and cancelling invoices, and the ticket and ledger bookkeeping that follows. xUnit makes
 * a new class instance per test, so each test gets its own HizliStandIn server loaded with the
 * Data JSON and its own database from the shared SqlStandIn. NewAsync writes the server's URL and
 * credentials into settings, and the client and issuer read them on each call. Later tests change
 * a setting, or point BaseUrl at a small local provider, without rebuilding the services.
 */
using HizliEfatura;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZalbeTix.Core.Entities;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Efatura;

namespace ZalbeTix.Tests;

/// <summary>e-Fatura işleri: servisler programdaki gibi bağlanır, Hızlı e-Fatura yerine stubs/HizliEfatura.</summary>
[Collection("db")]
public sealed class EfaturaJobsTests : IDisposable
{
    /// <summary>
    /// Company is registered in Data as an e-Fatura user with an alias and Person is not, so sales
    /// to Company go out as e-Fatura and sales to Person as e-Arşiv. Supplier is the sender of
    /// every inbox invoice.
    /// </summary>
    private const string Supplier = "5555555555", Company = "9876543210", Person = "12345678901";
    private readonly SqlStandIn _db;
    private readonly HizliStandIn _hizli = new();
    public EfaturaJobsTests(SqlStandIn db) => _db = db;
    /// <summary>
    /// Stops this test's server. xUnit calls this after each test.
    /// </summary>
    public void Dispose() => _hizli.Stop();

    // Atölye (VKN 1234567890) web servis kullanıcısı; 9876543210 e-Fatura mükellefi; Parça AŞ'den iki fatura Mart'ta, biri Nisan'da.
    private const string Data = """
    { "users": [ { "taxNo": "1234567890", "alias": "urn:mail:atolye@x" }, { "taxNo": "9876543210", "alias": "urn:mail:musteri@x", "title": "Müşteri AŞ" } ],
      "accounts": [ { "username": "atolye", "password": "gizli-1", "taxNo": "1234567890" } ],
      "invoices": [
        { "uuid": "11111111-0000-0000-0000-000000000001", "invoiceNo": "PAR2025000000001", "issueDate": "2025-03-10", "supplierTaxNo": "5555555555",
          "supplierName": "Parça AŞ", "receiverTaxNo": "1234567890", "lines": [
            { "name": "Fren Balatası", "sellerCode": "FB-01", "quantity": 4, "unitPrice": 250, "vatRate": 20 },
            { "name": "Yağ  filtresi", "sellerCode": "YF-9", "quantity": 2, "unitPrice": 100, "vatRate": 20 },
            { "name": "Silecek Süpürgesi", "quantity": 1, "unit": "PR", "unitPrice": 50, "vatRate": 20 } ] },
        { "uuid": "11111111-0000-0000-0000-000000000002", "issueDate": "2025-03-20", "supplierTaxNo": "5555555555", "supplierName": "Parça AŞ",
          "receiverTaxNo": "1234567890", "isRead": true, "lines": [ { "name": "Buji", "quantity": 4, "unitPrice": 40, "vatRate": 20 } ] },
        { "uuid": "11111111-0000-0000-0000-000000000003", "issueDate": "2025-04-02", "supplierTaxNo": "5555555555", "supplierName": "Parça AŞ",
          "receiverTaxNo": "1234567890", "lines": [ { "name": "Antifriz", "quantity": 1, "unitPrice": 90, "vatRate": 20 } ] } ] }
    """;

    /// <summary>
    /// Holds the services for one test, all built on the same database and settings.
    /// </summary>
    private sealed record Env(AppSettingsService Settings, HizliEfaturaClient Client, HizliInvoiceIssuer Issuer, EfaturaService Efatura,
        CatalogService Catalog, StockService Stock, SupplierService Suppliers, ServiceTicketService Tickets, IssuedInvoiceService Ledger);

    /// <summary>
    /// Settings are written before any call reaches the provider, because the client and issuer
    /// read them at call time. With business false, the Business.* keys stay unset, so
    /// CheckConfiguredAsync has something to report.
    /// </summary>
    private async Task<Env> NewAsync(bool business = true)
    {
        var f = await _db.NewDatabaseAsync();
        var settings = new AppSettingsService(f);
        // Start(0, Data) loads the JSON into the server and returns the base URL it listens on.
        await settings.SetAsync("Efatura.Hizli.BaseUrl", _hizli.Start(0, Data));
        foreach (var (k, v) in new[] { ("Efatura.Hizli.SecretKey", "sk"), ("Efatura.Hizli.ApiKey", "ak"), ("Efatura.Hizli.WsUser", "atolye"), ("Efatura.Hizli.WsPass", "gizli-1") })
            await settings.SetAsync(k, v);
        if (business)
            foreach (var (k, v) in new[] { ("Business.Name", "Usta Oto Servis"), ("Business.TaxNo", "1234567890"), ("Business.TaxOffice", "Kadıköy"),
                                           ("Business.City", "İstanbul"), ("Business.District", "Kadıköy") })
                await settings.SetAsync(k, v);
        var stock = new StockService(f);
        var catalog = new CatalogService(f);
        var client = new HizliEfaturaClient(settings, NullLogger<HizliEfaturaClient>.Instance);
        // The ticket service shares the same StockService instance that the import writes to.
        var tickets = new ServiceTicketService(f, stock, new FollowUpService(f, settings), NullLogger<ServiceTicketService>.Instance);
        return new Env(settings, client, new HizliInvoiceIssuer(settings, NullLogger<HizliInvoiceIssuer>.Instance),
            new EfaturaService(client, catalog, stock, f, NullLogger<EfaturaService>.Instance), catalog, stock, new SupplierService(f), tickets,
            new IssuedInvoiceService(f));
    }

    // 2 × 100 + 1 × 50 (KDV %20) = 250 + 50 = 300.
    private static InvoiceIssueRequest Sale(string taxNo, string name) => new()
    {
        CustomerTaxNo = taxNo, CustomerName = name, City = "İstanbul", District = "Ataşehir", Note = "İş emri #1001",
        Lines = { new InvoiceLineInput { Name = "Rotil", Quantity = 2, UnitPrice = 100m }, new InvoiceLineInput { Name = "İşçilik", UnitPrice = 50m, Unit = "HUR" } },
    };

    /// <summary>
    /// Builds a return (IADE) that refers to the sale's UUID and number and returns one unit at
    /// 100, so it gives net 100, VAT 20 and gross 120. ForceEfatura is set only when the sale was
    /// an e-Fatura; otherwise null leaves the choice to the issuer.
    /// </summary>
    private static InvoiceIssueRequest ReturnOf(InvoiceIssueResult sale, string taxNo, string name) => new()
    {
        InvoiceTypeCode = "IADE", CustomerTaxNo = taxNo, CustomerName = name, ReturnOfUuid = sale.Uuid, ReturnOfInvoiceNo = sale.InvoiceNo,
        ReturnOfIssueDate = DateTime.Today, ForceEfatura = sale.IsEfatura ? true : null,
        Lines = { new InvoiceLineInput { Name = "Rotil", Quantity = 1, UnitPrice = 100m } },
    };

    [Fact]
    public async Task Connection_logs_in_and_refuses_wrong_credentials()
    {
        var s = await NewAsync();
        // TestConnectionAsync and LoginAsync both report success as (true, null).
        Assert.Equal((true, (string?)null), await s.Client.TestConnectionAsync());
        Assert.Equal((true, (string?)null), await s.Client.LoginAsync());

        // The password changes after the client was built. The next call fails, which shows that
        // credentials are read from settings on each call.
        await s.Settings.SetAsync("Efatura.Hizli.WsPass", "yanlis");
        var (ok, error) = await s.Client.TestConnectionAsync();
        Assert.False(ok);
        Assert.False(string.IsNullOrWhiteSpace(error));
        // The returned error is also kept in LastError.
        Assert.Equal(error, s.Client.LastError);
    }

    [Fact]
    public async Task Incoming_lists_opens_matches_and_imports_once()
    {
        var s = await NewAsync();
        const string a = "11111111-0000-0000-0000-000000000001", b = "11111111-0000-0000-0000-000000000002";
        // The range keeps the first two invoices and leaves out the third, whose issue date is
        // later. Results come in the order of the data.
        var march = await s.Efatura.ListInboxAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), onlyNew: false);
        Assert.Equal(new[] { a, b }, march.Select(i => i.Uuid));
        // Invoice a has a net of 4 × 250 + 2 × 100 + 1 × 50 = 1250. VAT at 20% is 250, so the
        // payable amount is 1500.
        Assert.Equal(("PAR2025000000001", "Parça AŞ", Supplier, 1500m, 250m), (march[0].InvoiceNo, march[0].SupplierName, march[0].SupplierTaxNo, march[0].PayableAmount, march[0].TaxTotal));
        // With onlyNew, invoice b is dropped because its data marks it as read.
        Assert.Equal(new[] { a }, (await s.Efatura.ListInboxAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), onlyNew: true)).Select(i => i.Uuid));

        // Balata kodla eşleşir; filtre için kayıtlı eşleme kuralı; silecek eşleşmez.
        int pads = await s.Catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Part, Name = "Ön Balata", Code = "FB-01", UnitPrice = 450m, Cost = 280m });
        // This catalog item has no code, so only the saved mapping rule can match it.
        int filter = await s.Catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Part, Name = "Filtre", UnitPrice = 0m });
        // The rule key is written in upper case with a single space, yet below it matches the line
        // "Yağ  filtresi" (lower case, double space). The matching therefore evens out case and
        // spacing.
        await s.Efatura.SaveItemMapAsync(Supplier, "YAĞ FİLTRESİ", null, filter);
        var inv = (await s.Efatura.OpenAsync(a))!;
        Assert.Equal(("PAR2025000000001", Supplier, new DateTime(2025, 3, 10), 1500m), (inv.InvoiceNo, inv.SupplierTaxNo, inv.IssueDate, inv.PayableAmount));
        // The pad line matches by its seller code FB-01 ("Kod") and the filter line by the rule
        // ("Kural"). The wiper line has no code and no rule, so it gets no match.
        Assert.Equal(new (int?, string?)[] { (pads, "Kod"), (filter, "Kural"), (null, null) }, inv.Lines.Select(l => (l.MatchedCatalogItemId, l.MatchSource)));
        // A unit price of 250 plus 20% VAT gives 300. Unit code PR is shown as "Çift".
        Assert.Equal((300m, "Çift"), (inv.Lines[0].UnitPriceInclVat, inv.Lines[2].UnitLabel));

        // Sales prices are set to LineId × 100, so the lines get 100, 200 and 300. The unmatched
        // wiper line keeps its null catalog id, so the import creates a new item for it.
        var decisions = inv.Lines.Select(l => new EfaturaImportLineDecision { LineId = l.LineId, CatalogItemId = l.MatchedCatalogItemId, SalesPrice = l.LineId * 100m }).ToList();
        var r = await s.Efatura.ImportAsync(inv, decisions, 7);
        Assert.True(r.Success, string.Join("; ", r.Warnings));
        // One item is created (the wiper) and two are updated. Stock in is 4 + 2 + 1 = 7.
        Assert.Equal((1, 2, 7m), (r.CreatedCount, r.UpdatedCount, r.TotalStockIn));
        var wiper = (await s.Catalog.ListAsync("Silecek")).Single();
        // The new item takes no code, a cost of 50 × 1.2 = 60 including VAT, the chosen price of
        // 300 and the unit label.
        Assert.Equal(((string?)null, 60m, 300m, "Çift"), (wiper.Code, wiper.Cost, wiper.UnitPrice, wiper.Unit));
        var padItem = (await s.Catalog.GetByIdAsync(pads))!;
        // The matched item's cost becomes the VAT-inclusive 300, and its price becomes the chosen
        // 100.
        Assert.Equal((300m, 100m), (padItem.Cost, padItem.UnitPrice));
        Assert.Equal((4m, 2m, 1m), (await s.Stock.GetOnHandAsync(pads), await s.Stock.GetOnHandAsync(filter), await s.Stock.GetOnHandAsync(wiper.Id)));
        // Stock receipts carry the VAT-inclusive unit cost.
        Assert.Equal(300m, (await s.Stock.HistoryAsync(pads)).Single().UnitCost);

        // Cari kaydı içe aktarım penceresinin yaptığı gibi: tedarikçi bul/oluştur, fatura tek kez.
        var sup = (await s.Suppliers.FindOrCreateAsync(inv.SupplierTaxNo, inv.SupplierName))!;
        Assert.True(await s.Suppliers.AddInvoiceAsync(sup.Id, inv.PayableAmount, inv.InvoiceNo, inv.Uuid, inv.IssueDate, "e-Fatura", 7));
        // A second AddInvoiceAsync with the same document UUID returns false and records nothing.
        Assert.False(await s.Suppliers.AddInvoiceAsync(sup.Id, inv.PayableAmount, inv.InvoiceNo, inv.Uuid, inv.IssueDate, "e-Fatura", 7));
        // Only UUIDs that are already recorded come back, so b is left out.
        Assert.Equal(new[] { a }, await s.Suppliers.GetRecordedDocUuidsAsync(new[] { a, b }));

        // İkinci içe aktarım stok girmez; belge okundu/muhasebeleştirildi, listede aktarıldı görünür.
        var again = await s.Efatura.ImportAsync((await s.Efatura.OpenAsync(a))!, decisions, 7);
        Assert.True(again.Success);
        // Importing the same invoice again succeeds with one warning and adds no stock.
        Assert.Single(again.Warnings);
        Assert.Equal(4m, await s.Stock.GetOnHandAsync(pads));
        Assert.Empty(await s.Efatura.ListInboxAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), onlyNew: true));
        var after = await s.Efatura.ListInboxAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), onlyNew: false);
        // Invoice a is now flagged as imported and as read, which is why the onlyNew list above is
        // empty.
        Assert.Equal(new[] { true, false }, after.Select(i => i.Imported));
        Assert.True(after[0].IsRead);
    }

    // A provider that logs in and then answers each call by the end of its path, with HTTP 200.
    private static async Task<WebApplication> ProviderAsync(params (string Op, string Body)[] answers)
    {
        // Port 0 lets the OS choose the port. Once StartAsync has run, Urls gives the real
        // address.
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:0");
        var app = b.Build();
        // The login answers are appended after the caller's answers. Because First picks the first
        // operation that ends the request path, the caller's entries win on overlap, and login
        // always succeeds.
        answers = answers.Append(("UtilEncrypt", """{"username":"u","password":"p"}""")).Append(("Login", """{"Token":"t"}""")).ToArray();
        app.Run(c => c.Response.WriteAsync(answers.First(a => c.Request.Path.Value!.EndsWith(a.Op)).Body));
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Provider_failure_flag_is_an_error_and_string_amounts_take_a_dot_as_decimal_point()
    {
        var s = await NewAsync();
        // Amounts arrive as strings. The assertions expect "1.500,50" to give 1500.50, where the
        // comma is the decimal point, while "2.000" and "12.50" give 2 and 12.50, where the dot is
        // the decimal point.
        const string invoice = """{"JsonFile":{"invmodel":{"invoiceheader":{"PayableAmount":"1.500,50"},"invoiceLines":[{"ID":"1","Item_Name":"Balata","Quantity_Amount":"2.000","Price_Amount":"12.50","Price_Total":"25.00"}]}}}""";
        await using var provider = await ProviderAsync(("GetDocumentList", """{"IsSucceeded":false,"Message":"Hatalı API Key!"}"""), ("GetDocumentFileJson", invoice));
        await s.Settings.SetAsync("Efatura.Hizli.BaseUrl", provider.Urls.First());

        // IsSucceeded false on an HTTP 200 answer still gives an empty list, and the provider's
        // message ends up in LastError.
        Assert.Empty(await s.Efatura.ListInboxAsync(new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), onlyNew: false));
        Assert.Contains("Hatalı API Key!", s.Efatura.LastError);
        // Any UUID works here, since the provider answers by path alone.
        var inv = (await s.Efatura.OpenAsync("u-1"))!;
        Assert.Equal((1500.50m, 2m, 12.50m, 25m), (inv.PayableAmount, inv.Lines[0].Quantity, inv.Lines[0].UnitPriceExclVat, inv.Lines[0].LineTotalExclVat));
    }

    [Fact]
    public async Task Issuer_checks_settings_and_recipient_and_issues_preview_draft_sale_and_return()
    {
        var s = await NewAsync(business: false);
        var (cfgOk, why) = await s.Issuer.CheckConfiguredAsync();
        Assert.False(cfgOk);
        // With the business settings unset, the check names each one that is not filled in. The
        // tax number must be 10 or 11 digits.
        Assert.Equal("⚙ Ayarlar'da eksik: İşletme adı/unvanı, İşletme VKN/TCKN (10/11 hane), Vergi dairesi, İl, İlçe", why);
        // Issuing is refused while the configuration check fails.
        Assert.False((await s.Issuer.IssueAsync(Sale(Person, "Ayşe Kara"), InvoiceIssueMode.Issue)).Ok);
        await s.Settings.SetAsync("Business.Name", "Usta Oto Servis"); await s.Settings.SetAsync("Business.TaxNo", "1234567890");
        await s.Settings.SetAsync("Business.TaxOffice", "Kadıköy"); await s.Settings.SetAsync("Business.City", "İstanbul");
        await s.Settings.SetAsync("Business.District", "Kadıköy");
        Assert.Equal((true, (string?)null), await s.Issuer.CheckConfiguredAsync());

        // A registered e-Fatura user gives true and its alias. A recipient that is not registered
        // gives (false, null), so the invoice goes out as e-Arşiv.
        Assert.Equal((true, "urn:mail:musteri@x"), await s.Issuer.CheckRecipientAsync(Company));
        Assert.Equal((false, (string?)null), await s.Issuer.CheckRecipientAsync(Person));

        // Her alıcı için önizleme (kayıt yok), taslak (ETTN, numarasız), kesin (ETTN + numara); e-Arşiv ARS, e-Fatura EFT serisi.
        var issued = new Dictionary<string, InvoiceIssueResult>();
        foreach (var (tax, name, isEfatura, prefix) in new[] { (Person, "Ayşe Kara", false, "ARS"), (Company, "Müşteri AŞ", true, "EFT") })
        {
            var preview = await s.Issuer.IssueAsync(Sale(tax, name), InvoiceIssueMode.Preview);
            var draft = await s.Issuer.IssueAsync(Sale(tax, name), InvoiceIssueMode.Draft);
            var issue = await s.Issuer.IssueAsync(Sale(tax, name), InvoiceIssueMode.Issue);
            Assert.True(preview.Ok && draft.Ok && issue.Ok, preview.Message + " / " + draft.Message + " / " + issue.Message);
            // The preview HTML is HTML-encoded, so it is decoded before the name is searched for.
            Assert.Contains(name, System.Net.WebUtility.HtmlDecode(preview.Html));
            Assert.Null(preview.Uuid);
            // Each draft and each issued invoice gets its own UUID. Previews get none, and drafts
            // get no number.
            Assert.True(Guid.TryParse(draft.Uuid, out _) && Guid.TryParse(issue.Uuid, out _) && draft.Uuid != issue.Uuid);
            Assert.Null(draft.InvoiceNo);
            // Numbers are the series prefix, the current year and a zero-padded counter. Both ARS
            // and EFT are at 1 here, so each series counts separately.
            Assert.Matches("^" + prefix + DateTime.Today.Year + "0{8}1$", issue.InvoiceNo);
            foreach (var r in new[] { preview, draft, issue })
                Assert.Equal((250m, 50m, 300m, isEfatura), (r.Net, r.Vat, r.Gross, r.IsEfatura));
            issued[tax] = issue;
        }
        var efatura = issued[Company];

        var noRef = ReturnOf(efatura, Company, "Müşteri AŞ"); noRef.ReturnOfInvoiceNo = null;
        // A return without the original invoice number is refused.
        Assert.False((await s.Issuer.IssueAsync(noRef, InvoiceIssueMode.Issue)).Ok);
        var retPreview = await s.Issuer.IssueAsync(ReturnOf(efatura, Company, "Müşteri AŞ"), InvoiceIssueMode.Preview);
        Assert.Contains(efatura.InvoiceNo!, retPreview.Html);
        var ret = await s.Issuer.IssueAsync(ReturnOf(efatura, Company, "Müşteri AŞ"), InvoiceIssueMode.Issue);
        Assert.True(ret.Ok, ret.Message);
        Assert.Equal((true, 100m, 20m, 120m), (ret.IsEfatura, ret.Net, ret.Vat, ret.Gross));
        // The return uses the EFT series of its sale and takes the next number, 2.
        Assert.Matches("^EFT" + DateTime.Today.Year + "0{8}2$", ret.InvoiceNo);
    }

    [Fact]
    public async Task Cancel_works_for_earsiv_and_efatura_once()
    {
        var s = await NewAsync();
        var archive = await s.Issuer.IssueAsync(Sale(Person, "Ayşe Kara"), InvoiceIssueMode.Issue);
        var efatura = await s.Issuer.IssueAsync(Sale(Company, "Müşteri AŞ"), InvoiceIssueMode.Issue);

        // The type argument is 1 for e-Fatura and 3 for e-Arşiv, the same mapping as in Ledger.
        // Cancelling an e-Fatura also passes the invoice number, the recipient name and a date.
        Assert.True((await s.Issuer.CancelAsync(archive.Uuid!, 3, "Hatalı tutar")).ok);
        Assert.True((await s.Issuer.CancelAsync(efatura.Uuid!, 1, "Hatalı alıcı", efatura.InvoiceNo, "Müşteri AŞ", DateTime.Today)).ok);
        // A second cancel of the same invoice fails, and so does a cancel with an unknown UUID.
        Assert.False((await s.Issuer.CancelAsync(archive.Uuid!, 3, "")).ok);
        Assert.False((await s.Issuer.CancelAsync(Guid.NewGuid().ToString(), 1, "")).ok);
    }

    [Fact]
    public async Task Ticket_side_records_sale_return_and_cancels_as_InvoiceFlow_chains_them()
    {
        var s = await NewAsync();
        var t = new ServiceTicket { Plate = "34 ABC 123", VatIncluded = true, VatRate = 20m };
        t.Items.Add(new ServiceTicketItem { Kind = ServiceItemKind.Labor, Description = "İşçilik", Quantity = 1, UnitPrice = 360m, LineTotal = 360m });
        int id = await s.Tickets.CreateAsync(t);

        // Satış: kes → iş emrine yaz (ikinci fatura yazılmaz) → deftere kaydet.
        var sale = await s.Issuer.IssueAsync(Sale(Company, "Müşteri AŞ"), InvoiceIssueMode.Issue);
        // The first SetInvoiceInfoAsync links the invoice to the ticket. A second call returns
        // false, because the ticket already has an invoice.
        Assert.True(await s.Tickets.SetInvoiceInfoAsync(id, sale.Uuid!, sale.InvoiceNo, 1));
        Assert.False(await s.Tickets.SetInvoiceInfoAsync(id, Guid.NewGuid().ToString(), "X", 3));
        await s.Ledger.RecordAsync(Ledger(IssuedInvoiceKind.Sale, id, sale, null));
        var tk = (await s.Tickets.GetByIdAsync(id))!;
        Assert.Equal((true, sale.InvoiceNo, (byte?)1), (tk.HasInvoice, tk.InvoiceNo, tk.InvoiceType));
        // Nothing has been returned yet, so the returned gross is 0.
        Assert.Equal(0m, await s.Ledger.GetReturnedGrossAsync(sale.Uuid!));

        // İade: orijinale atıfla kes → deftere → iş emri sayacı.
        var ret = await s.Issuer.IssueAsync(ReturnOf(sale, Company, "Müşteri AŞ"), InvoiceIssueMode.Issue);
        await s.Ledger.RecordAsync(Ledger(IssuedInvoiceKind.CustomerReturn, id, ret, sale));
        // SetReturnInvoiceAsync adds the given gross to the ticket's ReturnedGross, so the ticket
        // shows 120.
        await s.Tickets.SetReturnInvoiceAsync(id, ret.Uuid!, ret.InvoiceNo, ret.Gross);
        Assert.Equal(120m, await s.Ledger.GetReturnedGrossAsync(sale.Uuid!));
        tk = (await s.Tickets.GetByIdAsync(id))!;
        Assert.Equal((ret.InvoiceNo, 120m), (tk.ReturnInvoiceNo, tk.ReturnedGross));

        // İadenin iptali: entegratör → defter → sayaç geri.
        var retRow = (await s.Ledger.GetByUuidAsync(ret.Uuid!))!;
        Assert.True((await s.Issuer.CancelAsync(retRow.Uuid, retRow.InvoiceType, "Yanlış iade")).ok);
        await s.Ledger.MarkCancelledAsync(retRow.Uuid, "Yanlış iade", 7);
        // Passing the negative gross takes the cancelled return back off the ticket's counter. The
        // ledger already leaves out cancelled returns, so both read 0.
        await s.Tickets.SetReturnInvoiceAsync(id, retRow.Uuid, retRow.InvoiceNo, -retRow.Gross);
        Assert.Equal(0m, await s.Ledger.GetReturnedGrossAsync(sale.Uuid!));
        Assert.Equal(0m, (await s.Tickets.GetByIdAsync(id))!.ReturnedGross);

        // Satışın iptali: entegratör → defter → iş emri temizlenir, yeniden kesilebilir.
        Assert.True((await s.Issuer.CancelAsync(tk.InvoiceUuid!, tk.InvoiceType ?? 3, "Hatalı", tk.InvoiceNo, "Müşteri AŞ", tk.InvoicedAt)).ok);
        await s.Ledger.MarkCancelledAsync(tk.InvoiceUuid!, "Hatalı", 7);
        // Clearing the invoice removes the link and keeps the reason and the time of cancellation.
        // After that, SetInvoiceInfoAsync accepts a new invoice again.
        await s.Tickets.ClearInvoiceAsync(id, "Hatalı");
        tk = (await s.Tickets.GetByIdAsync(id))!;
        Assert.Equal((false, "Hatalı"), (tk.HasInvoice, tk.InvoiceCancelReason));
        Assert.NotNull(tk.InvoiceCancelledAt);
        Assert.Equal(IssuedInvoiceStatus.Cancelled, (await s.Ledger.GetByUuidAsync(sale.Uuid!))!.Status);
        Assert.True(await s.Tickets.SetInvoiceInfoAsync(id, Guid.NewGuid().ToString(), "ARS1", 3));
    }

    /// <summary>
    /// Builds a ledger row for an issued result. InvoiceType is 1 for e-Fatura and 3 for e-Arşiv.
    /// The reference fields are filled only when an original invoice is passed, as for returns.
    /// </summary>
    private static IssuedInvoice Ledger(IssuedInvoiceKind kind, int ticketId, InvoiceIssueResult r, InvoiceIssueResult? of) => new()
    {
        Kind = kind, ServiceTicketId = ticketId, CounterpartyName = "Müşteri AŞ", CounterpartyTaxNo = Company, Uuid = r.Uuid!, InvoiceNo = r.InvoiceNo,
        InvoiceType = (byte)(r.IsEfatura ? 1 : 3), Net = r.Net, Vat = r.Vat, Gross = r.Gross, RefUuid = of?.Uuid, RefInvoiceNo = of?.InvoiceNo,
        Status = IssuedInvoiceStatus.Issued, CreatedByUserId = 7,
    };
}
