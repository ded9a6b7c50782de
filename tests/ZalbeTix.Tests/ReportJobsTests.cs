/*
 * Checks ReportService figures against a fixed world built once and shared by every test. The
 * world has a technician, two stocked catalog parts, five tickets, five payments (one voided), and
 * four purchase invoices imported through the e-invoice service. Ticket and payment CreatedAt
 * values are moved to chosen local times after the services write them. Each test reads reports
 * over the local window of the last 40 days up to today. Tests only read the world, so their order
 * does not change the results.
 */
using Dapper;
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Data.Services;
using ZalbeTix.Data.Services.Efatura;

namespace ZalbeTix.Tests;

/// <summary>Issue 9: reports on data the test makes; every figure below is worked out by hand in the comments.</summary>
[Collection("db")]
public sealed class ReportJobsTests
{
    /// <summary>
    /// Fixture injected by the "db" collection; BuildAsync takes a database from it once.
    /// </summary>
    private readonly SqlStandIn _db;
    public ReportJobsTests(SqlStandIn db) => _db = db;

    // Rapor penceresi: yerel [bugün-40, bugün].
    private static readonly DateTime L = DateTime.Today, From = L.AddDays(-40), To = L;

    /// <summary>
    /// Holds the report service and the ids the assertions compare against.
    /// </summary>
    private sealed record World(ReportService Reports, int T1, int T2, int T3, int Tech, int Balata, int Filtre);
    private static Task<World>? _world;
    /// <summary>
    /// Static and cached with ??=, so the world is built by the first test that asks and reused by
    /// the rest.
    /// </summary>
    private Task<World> WorldAsync() => _world ??= BuildAsync(_db);

    /// <summary>
    /// LineTotal is set here as quantity × price, and Cost is per unit.
    /// </summary>
    private static ServiceTicketItem Part(int? catalogId, string text, decimal qty, decimal price, decimal cost) =>
        new() { Kind = ServiceItemKind.Part, CatalogItemId = catalogId, Description = text, Quantity = qty, UnitPrice = price, LineTotal = qty * price, Cost = cost };
    /// <summary>
    /// No quantity is set; a labour line's total is its price.
    /// </summary>
    private static ServiceTicketItem Labor(string text, decimal price) =>
        new() { Kind = ServiceItemKind.Labor, Description = text, UnitPrice = price, LineTotal = price };

    // Fişler ve ödemeler programın servisleriyle yazılır; yalnız zamanları (CreatedAt, UTC) yerel saate göre elle yerleştirilir.
    private static async Task<World> BuildAsync(SqlStandIn db)
    {
        // A separate database from the other test classes, so their rows never enter these sums.
        var f = await db.NewDatabaseAsync();
        var settings = new AppSettingsService(f);
        var stock = new StockService(f);
        var catalog = new CatalogService(f);
        var tickets = new ServiceTicketService(f, stock, new FollowUpService(f, settings), NullLogger<ServiceTicketService>.Instance);
        var users = new UserService(f);
        // Single throws if no role is named "Usta".
        int tech = await users.SaveAsync(new User { Name = "Usta Ali", RoleId = (await users.GetRolesAsync()).Single(r => r.Name == "Usta").Id }, "4321");
        int balata = await catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Part, Name = "Balata", Code = "BL-1", UnitPrice = 500m, Cost = 150m });
        int filtre = await catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Part, Name = "Filtre", UnitPrice = 80m, Cost = 40m });
        await catalog.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Labor, Name = "Rot ayarı", UnitPrice = 300m });
        // Stock on hand starts at 10 balata and 5 filtre; the stock value test subtracts what T1
        // uses.
        await stock.ReceiveAsync(balata, 10m, 150m, null, null, null);
        await stock.ReceiveAsync(filtre, 5m, 40m, null, null, null);

        // Services stamp CreatedAt when they write. This overwrites it with the given local time
        // as UTC, so rows land on chosen local days.
        async Task At(string table, int id, DateTime local)
        {
            using var conn = f.Create();
            await conn.ExecuteAsync($"UPDATE dbo.{table} SET CreatedAt = @At WHERE Id = @Id;",
                new { Id = id, At = DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime() });
        }
        async Task<int> Ticket(DateTime local, string brand, string model, ServiceStatus status, int? user, decimal discount, params ServiceTicketItem[] items)
        {
            int id = await tickets.CreateAsync(new ServiceTicket
            {
                Plate = "35 RP 35", Brand = brand, Model = model, Status = status, AssignedUserId = user,
                VatIncluded = true, VatRate = 20m, DiscountAmount = discount, Items = items.ToList(),
            });
            await At("ServiceTickets", id, local);
            return id;
        }
        async Task Pay(int ticket, decimal amount, PaymentMethod method, DateTime local, bool voided = false)
        {
            int id = await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = ticket, Amount = amount, Method = method });
            await At("ServiceTicketPayments", id, local);
            // Voiding happens after the time is moved, so the voided payment sits on its day but
            // is not counted.
            if (voided) await tickets.VoidPaymentAsync(id, null);
        }

        // T1 dün 23:30, teslim: 2×500 balata (maliyet 150) + 600 işçilik − 100 iskonto = 1500, KDV 1500−1250 = 250, maliyet 300/1,2 = 250.
        int t1 = await Ticket(L.AddDays(-1).AddHours(23.5), "Fiat", "Egea", ServiceStatus.Delivered, tech, 100m, Part(balata, "Balata", 2, 500m, 150m), Labor("İşçilik", 600m));
        // T2 bugün 00:30, açık: 4×150 yağ (maliyet 90) + 240 işçilik = 840, KDV 140, maliyet 360/1,2 = 300.
        int t2 = await Ticket(L.AddMinutes(30), "Fiat", "Doblo", ServiceStatus.Open, null, 0m, Part(null, "Yağ", 4, 150m, 90m), Labor("İşçilik", 240m));
        // T3 35 gün önce, hazır: 1200 işçilik, KDV 200.
        int t3 = await Ticket(L.AddDays(-35).AddHours(12), " Renault", "", ServiceStatus.Completed, tech, 0m, Labor("Triger seti değişimi", 1200m));
        await Ticket(L.AddDays(-1).AddHours(12), "Fiat", "Egea", ServiceStatus.Cancelled, tech, 0m, Labor("İşçilik", 999m));   // iade: sayılmaz
        // Ten minutes before the window starts, so it falls outside every report.
        await Ticket(From.AddMinutes(-10), "Fiat", "Egea", ServiceStatus.Delivered, tech, 0m, Labor("İşçilik", 700m));          // pencereden önce
        // 23:45 yesterday: this payment counts toward yesterday's collection, not today's.
        await Pay(t1, 1000m, PaymentMethod.Cash, L.AddDays(-1).AddHours(23.75));
        // 00:15 today: counted today, even though it belongs to a ticket created yesterday.
        await Pay(t1, 200m, PaymentMethod.Card, L.AddMinutes(15));
        await Pay(t2, 300m, PaymentMethod.Transfer, L.AddHours(10));
        await Pay(t2, 50m, PaymentMethod.Cash, L.AddHours(10), voided: true);
        await Pay(t3, 100m, PaymentMethod.Other, L.AddDays(-35).AddHours(12.5));

        // Alış faturaları e-Fatura aktarımıyla (ayarsız Hızlı istemcisi dışarı çıkmaz).
        var efatura = new EfaturaService(new HizliEfaturaClient(settings, NullLogger<HizliEfaturaClient>.Instance), catalog, stock, f, NullLogger<EfaturaService>.Instance);
        // Imports a purchase invoice with no line decisions; each one carries a single line with
        // the given VAT.
        async Task Buy(string uuid, string name, string taxNo, DateTime date, decimal payable, decimal vat) =>
            await efatura.ImportAsync(new ParsedInvoice
            {
                Uuid = uuid, InvoiceNo = uuid, SupplierName = name, SupplierTaxNo = taxNo, IssueDate = date, PayableAmount = payable,
                Lines = { new ParsedInvoiceLine { LineId = 1, ItemName = "Parça", VatAmount = vat } },
            }, Array.Empty<EfaturaImportLineDecision>(), null);
        await Buy("E1", "Oto Parça A.Ş.", "1234567890", L.AddDays(-20), 1200m, 200m);
        await Buy("E2", "Oto Parça A.Ş.", "1234567890", L.AddDays(-2), 600m, 100m);
        await Buy("E3", "Yağcı Ltd.", "5555555555", L.AddDays(-5), 300m, 50m);
        // 50 days ago, before the window; the purchases report must leave it out.
        await Buy("E4", "Oto Parça A.Ş.", "1234567890", L.AddDays(-50), 999m, 99m);
        return new World(new ReportService(f), t1, t2, t3, tech, balata, filtre);
    }

    [Fact]
    public async Task Summary_and_ticket_list_cover_the_window_without_returned_tickets()
    {
        var w = await WorldAsync();
        var s = await w.Reports.GetSummaryAsync(From, To);
        // Ciro 1500+840+1200, KDV 250+140+200, maliyet 250+300, parça 1000+600, işçilik 600+240+1200; iptal edilen 50 sayılmaz.
        Assert.Equal((3, 1, 2), (s.TicketCount, s.DeliveredCount, s.OpenCount));
        // Revenue 1500 + 840 + 1200 = 3540. VAT 250 + 140 + 200 = 590. Cost 250 + 300 = 550. Net
        // profit 3540 − 590 − 550 = 2400.
        Assert.Equal((3540m, 590m, 550m, 2400m), (s.Revenue, s.VatTotal, s.CostTotal, s.NetProfit));
        Assert.Equal((1600m, 2040m), (s.PartsTotal, s.LaborTotal));
        // Paid 1000 + 200 + 300 + 100 = 1600 (the voided 50 is left out); receivable 3540 − 1600 =
        // 1940.
        Assert.Equal((1600m, 1940m, 1000m, 200m, 300m, 100m), (s.PaidTotal, s.Receivable, s.CashTotal, s.CardTotal, s.TransferTotal, s.OtherTotal));

        // Expected order is newest id first. Costs here are the raw line costs (T1 2×150 = 300, T2
        // 4×90 = 360), not divided by 1.2. T1's paid 1200 is cash 1000 + card 200.
        Assert.Equal(new[] { (w.T3, 100m, 0m, 1, "Usta Ali"), (w.T2, 300m, 360m, 2, null), (w.T1, 1200m, 300m, 2, "Usta Ali") },
            (await w.Reports.GetTicketsAsync(From, To)).Select(t => (t.Id, t.PaidAmount, t.CostTotal, t.ItemCount, t.AssignedUserName)));
    }

    [Fact]
    public async Task Daily_and_monthly_breakdown_group_by_local_day()
    {
        var w = await WorldAsync();
        // (gün, fiş, teslim, ciro, KDV, maliyet, tahsilat, nakit, kart, havale, diğer) — tahsilat ödeme gününe yazılır.
        var days = new[]
        {
            (D: L, N: 1, Del: 0, Rev: 840m, Vat: 140m, Cost: 300m, Col: 500m, Cash: 0m, Card: 200m, Tr: 300m, Oth: 0m),
            (D: L.AddDays(-1), N: 1, Del: 1, Rev: 1500m, Vat: 250m, Cost: 250m, Col: 1000m, Cash: 1000m, Card: 0m, Tr: 0m, Oth: 0m),
            (D: L.AddDays(-35), N: 1, Del: 0, Rev: 1200m, Vat: 200m, Cost: 0m, Col: 100m, Cash: 0m, Card: 0m, Tr: 0m, Oth: 100m),
        };
        static object Row(ReportPeriodRow r) => (r.Period, r.TicketCount, r.DeliveredCount, r.Revenue, r.VatTotal, r.CostTotal, r.Collected, r.Cash, r.Card, r.Transfer, r.Other);
        // Days come newest first. Today's collection is card 200 + transfer 300 = 500.
        Assert.Equal(days.Select(d => (object)d), (await w.Reports.GetPeriodBreakdownAsync(From, To)).Select(Row));

        // The expected monthly rows come from grouping the daily rows by first-of-month, newest
        // month first.
        var months = days.GroupBy(d => new DateTime(d.D.Year, d.D.Month, 1)).OrderByDescending(g => g.Key).Select(g => (object)(g.Key,
            g.Sum(d => d.N), g.Sum(d => d.Del), g.Sum(d => d.Rev), g.Sum(d => d.Vat), g.Sum(d => d.Cost), g.Sum(d => d.Col), g.Sum(d => d.Cash), g.Sum(d => d.Card), g.Sum(d => d.Tr), g.Sum(d => d.Oth)));
        Assert.Equal(months, (await w.Reports.GetPeriodBreakdownAsync(From, To, monthly: true)).Select(Row));
    }

    [Fact]
    public async Task Technicians_top_items_and_vehicles_sum_the_window_lines()
    {
        var w = await WorldAsync();
        // Usta Ali: T1+T3; atanmamış: T2. Maliyet burada KDV ayrılmadan (300 / 360).
        Assert.Equal(new[] { ((int?)w.Tech, "Usta Ali", 2, 1, 1800m, 1000m, 2700m, 300m), (null, "(Atanmamış)", 1, 0, 240m, 600m, 840m, 360m) },
            (await w.Reports.GetTechnicianPerformanceAsync(From, To)).Select(r => (r.UserId, r.UserName, r.TicketCount, r.DeliveredCount, r.LaborTotal, r.PartsTotal, r.Revenue, r.CostTotal)));

        var all = await w.Reports.GetTopItemsAsync(From, To);
        // Ordered by total, highest first. The two "İşçilik" lines combine: 600 + 240 = 840 over 2
        // tickets. Costs are raw: balata 2×150, oil 4×90.
        Assert.Equal(new[]
        {
            ("Triger seti değişimi", ServiceItemKind.Labor, 1, 1m, 1200m, 0m), ("Balata", ServiceItemKind.Part, 1, 2m, 1000m, 300m),
            ("İşçilik", ServiceItemKind.Labor, 2, 2m, 840m, 0m), ("Yağ", ServiceItemKind.Part, 1, 4m, 600m, 360m),
        }, all.Select(r => (r.Description, r.Kind, r.TicketCount, r.Quantity, r.Total, r.CostTotal)));
        Assert.Equal(new[] { "Balata", "Yağ" }, (await w.Reports.GetTopItemsAsync(From, To, ServiceItemKind.Part)).Select(r => r.Description));
        Assert.Equal(new[] { "Triger seti değişimi" }, (await w.Reports.GetTopItemsAsync(From, To, ServiceItemKind.Labor, top: 1)).Select(r => r.Description));

        // " Renault" is grouped as "Renault". Fiat revenue is 1500 + 840 = 2340; the brand
        // grouping leaves Model null.
        Assert.Equal(new[] { ("Fiat", (string?)null, 2, 2340m), ("Renault", null, 1, 1200m) },
            (await w.Reports.GetVehicleDistributionAsync(From, To)).Select(r => (r.Brand, r.Model, r.TicketCount, r.Revenue)));
        // T3's empty model reads back as null.
        Assert.Equal(new[] { ("Fiat", (string?)"Egea", 1, 1500m), ("Renault", null, 1, 1200m), ("Fiat", "Doblo", 1, 840m) },
            (await w.Reports.GetVehicleDistributionAsync(From, To, byModel: true)).OrderByDescending(r => r.Revenue).Select(r => (r.Brand, r.Model, r.TicketCount, r.Revenue)));
    }

    [Fact]
    public async Task Stock_value_and_purchases_by_supplier()
    {
        var w = await WorldAsync();
        // Balata 10 giriş − 2 (T1) = 8 × 150; filtre 5 × 40; işçilik kalemi stok dışı.
        Assert.Equal(new[] { (w.Balata, "Balata", 8m, 150m, 1200m), (w.Filtre, "Filtre", 5m, 40m, 200m) },
            (await w.Reports.GetStockValueAsync()).Select(r => (r.CatalogItemId, r.Name, r.OnHand, r.UnitCost, r.Value)));
        // E1+E2 aynı tedarikçi; E4 pencereden önce.
        Assert.Equal(new[] { ("Oto Parça A.Ş.", (string?)"1234567890", 2, 300m, 1800m, (DateTime?)L.AddDays(-2)), ("Yağcı Ltd.", "5555555555", 1, 50m, 300m, L.AddDays(-5)) },
            (await w.Reports.GetPurchasesAsync(From, To)).Select(r => (r.SupplierName, r.SupplierTaxNo, r.InvoiceCount, r.TaxTotal, r.PayableTotal, r.LastIssueDate)));
    }
}
