/*
 * Each test takes a fresh database from the shared SqlStandIn fixture, builds the data services
 * over its connection factory, writes through them and asserts what comes back. The areas covered
 * are settings, users and roles, customers, catalogue, vehicle brands, tickets, payments, stock
 * and home-screen counts. TicketKit builds a ServiceTicketService over a StockService and a
 * FollowUpService, so ticket saves also move stock, plus helpers that fill in ticket lines. Tests
 * in the "db" collection share the fixture, and xUnit runs tests in one collection one after
 * another.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Services;
using ZalbeTix.Data;
using ZalbeTix.Data.Services;

namespace ZalbeTix.Tests;

/// <summary>Services joined as the program joins them, and small ticket builders.</summary>
internal static class TicketKit
{
    /// <summary>
    /// When a test passes its own StockService, it can read stock through the same instance the
    /// ticket service writes with. Otherwise a new one is made over the same factory.
    /// </summary>
    public static ServiceTicketService Tickets(SqlConnectionFactory f, StockService? stock = null) =>
        new(f, stock ?? new StockService(f), new FollowUpService(f, new AppSettingsService(f)), NullLogger<ServiceTicketService>.Instance);

    /// <summary>
    /// Items is copied into a new list, so tests can later add or remove lines on the ticket
    /// without touching the params array.
    /// </summary>
    public static ServiceTicket Ticket(int? customerId, string plate, params ServiceTicketItem[] items) =>
        new() { CustomerId = customerId, Plate = plate, Items = items.ToList() };

    // LineTotal is set here as the ticket editor sets it: the service sums LineTotal before it writes the lines.
    public static ServiceTicketItem Labor(string text, decimal price) =>
        new() { Kind = ServiceItemKind.Labor, Description = text, UnitPrice = price, LineTotal = price };

    /// <summary>
    /// LineTotal is rounded to two places, for example 2 × 350 gives 700. Cost defaults to zero, so
    /// a part made without it adds nothing to the ticket's CostTotal.
    /// </summary>
    public static ServiceTicketItem Part(int? catalogItemId, string text, decimal qty, decimal price, decimal cost = 0m) =>
        new() { Kind = ServiceItemKind.Part, CatalogItemId = catalogItemId, Description = text, Quantity = qty, UnitPrice = price, LineTotal = Math.Round(qty * price, 2), Cost = cost };

    /// <summary>
    /// Keeps the service's row order, so assertions on these arrays also check sorting.
    /// </summary>
    public static int[] Ids(IEnumerable<ServiceTicket> rows) => rows.Select(r => r.Id).ToArray();
}

/// <summary>Issue 8: settings, users/roles, customers, catalogue, vehicles, tickets, payments, stock, home-screen figures.</summary>
[Collection("db")]
public sealed class WorkshopJobsTests
{
    /// <summary>
    /// The fixture is injected by the xUnit collection. Each test still calls NewDatabaseAsync, so
    /// counts start from the seeded state rather than from earlier tests.
    /// </summary>
    private readonly SqlStandIn _db;
    public WorkshopJobsTests(SqlStandIn db) => _db = db;

    [Fact]
    public async Task Settings_are_set_and_read_back_under_any_key_case()
    {
        // A new database already holds seeded settings: a VAT rate of 20 and VAT-included set to
        // true. Here they are read under all-lower and all-upper key spellings.
        var s = new AppSettingsService(await _db.NewDatabaseAsync());
        Assert.Equal(20m, await s.GetDecimalAsync("service.defaultvatrate", 0m));
        Assert.True(await s.GetBoolAsync("SERVICE.VATINCLUDEDBYDEFAULT", false));

        await s.SetAsync("Business.Name", "Usta Oto");
        await s.SetAsync("business.NAME", "Usta Oto Servis");
        await s.SetAsync("Labor.Rate", "450.5");
        Assert.Equal("Usta Oto Servis", await s.GetAsync("Business.Name"));
        // A key that was never set returns the fallback, here 7.
        Assert.Equal((450.5m, 7m), (await s.GetDecimalAsync("Labor.Rate", 0m), await s.GetDecimalAsync("Yok", 7m)));
        // The stored value is plain text, not a boolean. The test expects true, which is the
        // fallback passed in.
        Assert.True(await s.GetBoolAsync("Business.Name", true));

        var all = await s.GetAllAsync();
        // The dictionary is indexed with yet another casing, so it must compare keys without
        // regard to case. The seeded follow-up months value reads as the text "6".
        Assert.Equal(("Usta Oto Servis", "6"), (all["BUSINESS.name"], all["Sms.FollowUpMonths"]));
        Assert.Single(all.Keys, k => k.Equals("Business.Name", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task Users_get_unique_pins_roles_keep_permission_sets_and_new_pin_logs_in()
    {
        var f = await _db.NewDatabaseAsync();
        var users = new UserService(f);
        var auth = new AuthService(f, NullLogger<AuthService>.Instance);
        // Seeded roles: the first is the admin system role, and the "Usta" role holds only
        // ManageCustomers.
        var roles = await users.GetRolesAsync();
        var admin = roles[0];
        Assert.Equal(("Yönetici", true, true), (admin.Name, admin.IsAdmin, admin.IsSystem));
        Assert.Equal(new[] { "ManageCustomers" }, roles.Single(r => r.Name == "Usta").Permissions);

        // The padded name must come back trimmed. Saving the same object a second time must update
        // it in place: ViewReports is dropped and ManageCatalog added, under the same id.
        var role = new Role { Name = " Kasiyer ", Permissions = { PermissionCodes.TakePayment, PermissionCodes.ViewReports } };
        int roleId = await users.SaveRoleAsync(role);
        role.Permissions = new() { PermissionCodes.TakePayment, PermissionCodes.ManageCatalog };
        await users.SaveRoleAsync(role);
        var saved = (await users.GetRolesAsync()).Single(r => r.Id == roleId);
        Assert.Equal(("Kasiyer", "ManageCatalog TakePayment"), (saved.Name, string.Join(" ", saved.Permissions.Order())));

        // The PIN is the second argument, and the phone is stored trimmed. A second user with the
        // same PIN is rejected with InvalidOperationException.
        int id = await users.SaveAsync(new User { Name = "Mehmet", RoleId = roleId, Phone = " 0555 " }, "4321");
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SaveAsync(new User { Name = "Ayşe", RoleId = roleId }, "4321"));
        // LoginAsync returns the user together with the permission codes of that user's role.
        var (user, perms) = await auth.LoginAsync("4321");
        Assert.Equal((id, "Kasiyer", false, "0555"), (user!.Id, user.RoleName, user.IsAdmin, user.Phone));
        Assert.Equal(new[] { "ManageCatalog", "TakePayment" }, perms.Order());
        // The seeded admin account logs in with PIN 1234.
        var boss = (await auth.LoginAsync("1234")).User!;
        Assert.Equal(("Yönetici", true), (boss.Name, boss.IsAdmin));

        // A deactivated user can no longer log in. The default list hides them, but they still
        // appear with IsActive false when inactive users are asked for.
        await users.SetActiveAsync(id, false);
        Assert.Null((await auth.LoginAsync("4321")).User);
        Assert.DoesNotContain(await users.ListAsync(), u => u.Id == id);
        Assert.Contains(await users.ListAsync(includeInactive: true), u => u.Id == id && !u.IsActive);
        // Deactivating the seeded admin is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => users.SetActiveAsync(boss.Id, false));

        int advisor = roles.Single(r => r.Name == "Danışman").Id;
        // Deletion returns false for the system admin role and for the role still held by the
        // deactivated user. It returns true for the unused seeded advisor role, which then
        // disappears.
        Assert.False(await users.DeleteRoleAsync(admin.Id));
        Assert.False(await users.DeleteRoleAsync(roleId));
        Assert.True(await users.DeleteRoleAsync(advisor));
        Assert.DoesNotContain(await users.GetRolesAsync(), r => r.Id == advisor);
    }

    [Fact]
    public async Task Customers_show_ticket_figures_and_are_found_by_name_phone_and_past_plate()
    {
        var f = await _db.NewDatabaseAsync();
        var customers = new CustomerService(f);
        var tickets = TicketKit.Tickets(f);
        int ali = await customers.SaveAsync(new Customer { Name = "Ali Yılmaz", Phone = "+90 (532) 111 22 33" });
        int ayse = await customers.SaveAsync(new Customer { Name = "Ayşe Demir", Phone = "0212 555 66 77" });
        int t1 = await tickets.CreateAsync(TicketKit.Ticket(ali, "34 ABC 123", TicketKit.Labor("Bakım", 1000m)));
        await tickets.CreateAsync(TicketKit.Ticket(ali, "34-XYZ-9", TicketKit.Labor("Balata", 500m)));
        // After 300 is paid and invoice info is set on the first ticket, that ticket counts as
        // invoiced and the second does not.
        await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = t1, Amount = 300m });
        await tickets.SetInvoiceInfoAsync(t1, "0b1c2d3e-0000-4000-8000-000000000001", "ABC2026000000001", 3);

        var c = await customers.GetByIdAsync(ali);
        // Worked figures: tickets of 1000 and 500 make 1500, less 300 paid gives a balance of
        // 1200. LastPlate comes from the newer ticket. PhoneCore keeps the digits that remain once
        // the +90 prefix is dropped.
        Assert.Equal((2, 1200m, "34-XYZ-9", 1, 1, "5321112233"),
            (c!.TicketCount, c.Balance, c.LastPlate, c.InvoicedCount, c.UninvoicedCount, c.PhoneCore));
        c.Note = "Filo";
        await customers.SaveAsync(c);
        Assert.Equal("Filo", (await customers.GetByIdAsync(ali))!.Note);

        // A phone written with a leading 0 and other spacing still matches. A plate typed with no
        // spaces, in lower case, finds the customer through a past ticket, and name search ignores
        // case.
        Assert.Equal(new[] { ali }, (await customers.SearchAsync("0532 111 2233")).Select(x => x.Id));
        Assert.Equal(new[] { ali }, (await customers.SearchAsync("34abc123")).Select(x => x.Id));
        Assert.Equal(new[] { ayse }, (await customers.SearchAsync("demir")).Select(x => x.Id));
        // Only the customer with a positive balance is a debtor, since the other has no tickets.
        // The plain list returns both in save order.
        Assert.Equal(new[] { ali }, (await customers.ListAsync(onlyDebtors: true)).Select(x => x.Id));
        Assert.Equal(new[] { ali, ayse }, (await customers.ListAsync()).Select(x => x.Id));
        // Once deactivated, a customer leaves both the list and search results.
        await customers.DeactivateAsync(ayse);
        Assert.Equal(new[] { ali }, (await customers.ListAsync()).Select(x => x.Id));
        Assert.Empty(await customers.SearchAsync("Demir"));
    }

    [Fact]
    public async Task Catalogue_lists_by_kind_term_and_inactive_and_saves_changes()
    {
        // Items are saved in order: a part with a padded unit, a second part that is then
        // deactivated, and a labor item with an empty unit.
        var cat = new CatalogService(await _db.NewDatabaseAsync());
        int oil = await cat.SaveAsync(new CatalogItem { Name = "Motor Yağı 5W30", Code = "YG-530", UnitPrice = 900m, Cost = 600m, Unit = " Litre " });
        int filter = await cat.SaveAsync(new CatalogItem { Name = "Yağ Filtresi", Code = "FLT-1", UnitPrice = 250m });
        int labor = await cat.SaveAsync(new CatalogItem { Kind = ServiceItemKind.Labor, Name = "Yağ Değişimi", UnitPrice = 400m, Unit = "" });
        await cat.SetActiveAsync(filter, false);

        int[] Ids(IEnumerable<CatalogItem> rows) => rows.Select(r => r.Id).ToArray();
        // Listings skip inactive items unless asked and can filter by kind. Unfiltered results
        // come in id order.
        Assert.Equal(new[] { oil }, Ids(await cat.ListAsync(kind: ServiceItemKind.Part)));
        Assert.Equal(new[] { oil, filter }, Ids(await cat.ListAsync(kind: ServiceItemKind.Part, includeInactive: true)));
        Assert.Equal(new[] { oil, labor }, Ids(await cat.ListAsync()));
        // The term is trimmed and matched without regard to case inside the name, Turkish letters
        // included. It also matches the start of a code, as "yg-5" finds "YG-530".
        Assert.Equal(new[] { labor }, Ids(await cat.ListAsync(" değişim ")));
        Assert.Equal(new[] { oil }, Ids(await cat.ListAsync("yg-5")));

        var item = (await cat.GetByIdAsync(labor))!;
        // An empty unit is stored as "Adet", and a padded unit is trimmed.
        Assert.Equal(("Adet", 400m), (item.Unit, item.UnitPrice));
        Assert.Equal("Litre", (await cat.GetByIdAsync(oil))!.Unit);
        // Saving an item that already has an id updates it: the name is trimmed, the new price is
        // kept, and it stays active.
        item.Name = "  Yağ Değişimi İşçiliği "; item.UnitPrice = 450m;
        await cat.SaveAsync(item);
        item = (await cat.GetByIdAsync(labor))!;
        Assert.Equal(("Yağ Değişimi İşçiliği", 450m, true), (item.Name, item.UnitPrice, item.IsActive));
    }

    [Fact]
    public async Task Vehicle_brands_are_seeded_and_ensure_adds_brand_and_model_once()
    {
        var v = new VehicleCatalogService(await _db.NewDatabaseAsync());
        // Brands come seeded with Renault first. EnsureBrandAsync finds an existing brand despite
        // padding and letter case and returns its id.
        var brands = await v.GetBrandsAsync();
        Assert.Equal("Renault", brands[0].Name);
        var fiat = brands.Single(b => b.Name == "Fiat");
        Assert.Contains("Egea", (await v.GetModelsAsync(fiat.Id)).Select(m => m.Name));
        Assert.Equal(fiat.Id, await v.EnsureBrandAsync(" fiat "));

        // A new brand is added once; other casings return the same id.
        int anadol = await v.EnsureBrandAsync("Anadol");
        Assert.Equal(anadol, await v.EnsureBrandAsync("ANADOL"));
        // The brand is found whatever its case, and "a1" counts as the existing "A1", so only two
        // models exist.
        await v.EnsureModelAsync("anadol", "SV-1600");
        await v.EnsureModelAsync("Anadol", "A1");
        await v.EnsureModelAsync("ANADOL", "a1");
        var after = await v.GetBrandsAsync();
        // The added brand sorts last with SortOrder 500. Its models come back sorted by name, not
        // in the order they were added.
        Assert.Equal((brands.Count + 1, anadol, 500), (after.Count, after[^1].Id, after[^1].SortOrder));
        Assert.Equal(new[] { "A1", "SV-1600" }, await v.GetModelNamesAsync("Anadol"));
    }

    [Fact]
    public async Task Create_numbers_from_1001_with_lines_and_totals_and_save_replaces_lines()
    {
        var tickets = TicketKit.Tickets(await _db.NewDatabaseAsync());
        // Worked totals: part 2 × 350 = 700 plus labor 500 gives 1200. With VAT included at 20%,
        // VAT is 1200 − 1200 / 1.2 = 200. CostTotal is 2 × 200 = 400.
        var t = TicketKit.Ticket(null, "34 abc 123", TicketKit.Part(null, "Balata", 2m, 350m, 200m), TicketKit.Labor("İşçilik", 500m));
        t.VatIncluded = true; t.Brand = "Fiat"; t.Model = "Egea"; t.Km = 120000; t.CreatedByUserId = 1;
        int id = await tickets.CreateAsync(t);
        int id2 = await tickets.CreateAsync(TicketKit.Ticket(null, "06 X 1"));

        var r = (await tickets.GetByIdAsync(id))!;
        // Service numbers start at 1001 and rise by one for each new ticket.
        Assert.Equal((1001, 1002), (r.ServiceNo, (await tickets.GetByIdAsync(id2))!.ServiceNo));
        Assert.Equal((1200m, 1200m, 200m, 400m), (r.Subtotal, r.Total, r.VatAmount, r.CostTotal));
        // The summary shows a part's quantity to two decimals with "×" and joins lines with " · ".
        // The plate is kept as typed.
        Assert.Equal((2, "2.00× Balata · İşçilik", "34 abc 123", (int?)120000), (r.ItemCount, r.ItemsSummary, r.Plate, r.Km));
        Assert.Equal(new[] { 700m, 500m }, r.Items.Select(i => i.LineTotal));
        Assert.NotEqual(Guid.Empty, r.PublicId);

        // SaveAsync replaces the whole line set: the removed part is gone, the edited labor
        // becomes 600 and the new line adds 100. That gives a total of 700, a cost of 0 with no
        // part left, and an unchanged number.
        r.Items.RemoveAt(0);
        r.Items[0].UnitPrice = r.Items[0].LineTotal = 600m;
        r.Items.Add(TicketKit.Labor("Yıkama", 100m));
        r.Diagnosis = "Fren";
        await tickets.SaveAsync(r);
        var s = (await tickets.GetByIdAsync(id))!;
        Assert.Equal(new[] { ("İşçilik", 600m), ("Yıkama", 100m) }, s.Items.Select(i => (i.Description, i.LineTotal)));
        Assert.Equal((700m, 0m, "Fren", 1001), (s.Total, s.CostTotal, s.Diagnosis, s.ServiceNo));
    }

    [Fact]
    public async Task Tickets_are_found_by_status_plate_any_way_customer_and_search()
    {
        var f = await _db.NewDatabaseAsync();
        var tickets = TicketKit.Tickets(f);
        int ali = await new CustomerService(f).SaveAsync(new Customer { Name = "Ali Yılmaz", Phone = "0532 111 22 33" });
        int a = await tickets.CreateAsync(TicketKit.Ticket(ali, "34 ABC 123", TicketKit.Labor("Yağ değişimi", 400m)));
        var tb = TicketKit.Ticket(null, "06-DEF-45", TicketKit.Labor("Yağ değişimi", 450m), TicketKit.Part(null, "Yağ filtresi", 1m, 200m));
        tb.Status = ServiceStatus.InProgress; tb.Brand = "Ford"; tb.Model = "Focus";
        int b = await tickets.CreateAsync(tb);
        // The same plate is written another way, and that ticket is delivered. The status change
        // must stamp DeliveredAt with the current UTC time.
        int c = await tickets.CreateAsync(TicketKit.Ticket(ali, "34abc123", TicketKit.Labor("Balata", 300m)));
        await tickets.UpdateStatusAsync(c, ServiceStatus.Delivered, 1);

        var delivered = (await tickets.GetByIdAsync(c))!;
        Assert.Equal(ServiceStatus.Delivered, delivered.Status);
        Assert.InRange(delivered.DeliveredAt!.Value, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(5));
        // The default list leaves out the delivered ticket and shows newest first; includeClosed
        // adds it back.
        Assert.Equal(new[] { b, a }, TicketKit.Ids(await tickets.ListAsync()));
        Assert.Equal(new[] { c, b, a }, TicketKit.Ids(await tickets.ListAsync(includeClosed: true)));
        Assert.Equal(new[] { b }, TicketKit.Ids(await tickets.ListAsync(ServiceStatus.InProgress)));
        // Plate lookups ignore case, spaces, dashes and dots, so both spellings match. The
        // last-by-plate lookup returns the newest ticket.
        Assert.Equal(new[] { c, a }, TicketKit.Ids(await tickets.GetByPlateAsync("34-abc 123")));
        Assert.Equal(c, (await tickets.GetLastByPlateAsync("34 ABC.123"))!.Id);
        Assert.Equal(new[] { c, a }, TicketKit.Ids(await tickets.GetByCustomerAsync(ali)));
        // Search finds tickets by customer name, by phone in +90 form, by brand and model word
        // starts, and by "#" plus the service number. Ticket b is the second one, so it is number
        // 1002.
        Assert.Equal(new[] { c, a }, TicketKit.Ids(await tickets.SearchAsync("yılmaz")));
        Assert.Equal(new[] { c, a }, TicketKit.Ids(await tickets.SearchAsync("+90 532 111 2233")));
        Assert.Equal(new[] { b }, TicketKit.Ids(await tickets.SearchAsync("ford foc")));
        Assert.Equal(new[] { b }, TicketKit.Ids(await tickets.SearchAsync("#1002")));
        // Only statuses that occur appear, each with its count.
        Assert.Equal(new Dictionary<ServiceStatus, int> { [ServiceStatus.Open] = 1, [ServiceStatus.InProgress] = 1, [ServiceStatus.Delivered] = 1 },
            await tickets.GetStatusCountsAsync());

        // Suggestions group lines by description and filter them by the term. They count uses,
        // take the price from the newest use (450 after the earlier 400) and give the kind as a
        // byte: 1 for labor, 0 for part. The more used line comes first.
        var hints = await tickets.GetLineSuggestionsAsync("yağ");
        Assert.Equal(new[] { ("Yağ değişimi", 2, 450m, (byte)1), ("Yağ filtresi", 1, 200m, (byte)0) },
            hints.Select(h => (h.Description, h.UseCount, h.LastUnitPrice, h.Kind)));
        // With no term, all three distinct descriptions come back.
        Assert.Equal(3, (await tickets.GetLineSuggestionsAsync()).Count);
    }

    [Fact]
    public async Task Payments_add_void_and_list_and_a_paid_ticket_is_not_deleted()
    {
        var f = await _db.NewDatabaseAsync();
        var tickets = TicketKit.Tickets(f);
        int ali = await new CustomerService(f).SaveAsync(new Customer { Name = "Ali" });
        int t = await tickets.CreateAsync(TicketKit.Ticket(ali, "34 ABC 123", TicketKit.Labor("Bakım", 1000m)));
        // The second payment gives no method, so it reads back as Cash; it is then voided.
        int p1 = await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = t, Amount = 400m, Method = PaymentMethod.Card, Note = "ilk", CreatedByUserId = 1 });
        int p2 = await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = t, Amount = 100m });
        await tickets.VoidPaymentAsync(p2, 1);

        var r = (await tickets.GetByIdAsync(t))!;
        // A voided payment is not counted: 400 paid leaves 1000 − 400 = 600. The payment list
        // still shows it. The creator name comes from seeded user 1.
        Assert.Equal((400m, 600m), (r.PaidAmount, r.RemainingAmount));
        Assert.Equal(new[] { (p1, false, PaymentMethod.Card, "Yönetici"), (p2, true, PaymentMethod.Cash, (string?)null) },
            r.Payments.Select(p => (p.Id, p.IsVoid, p.Method, p.CreatedByUserName)));
        // A customer's payments come newest first, each labelled with "#number · plate".
        Assert.Equal(new[] { (p2, "#1001 · 34 ABC 123"), (p1, "#1001 · 34 ABC 123") },
            (await tickets.GetPaymentsByCustomerAsync(ali)).Select(p => (p.Id, p.TicketLabel)));

        // Deletion fails while a live payment exists. Once every payment is voided it succeeds,
        // and the ticket and its payments vanish from the lists.
        Assert.False(await tickets.DeleteAsync(t, 1));
        await tickets.VoidPaymentAsync(p1, 1);
        Assert.True(await tickets.DeleteAsync(t, 1));
        Assert.Empty(await tickets.ListAsync(includeClosed: true));
        Assert.Empty(await tickets.GetPaymentsByCustomerAsync(ali));
    }

    [Fact]
    public async Task Customer_payment_is_spread_over_open_tickets_oldest_first()
    {
        var f = await _db.NewDatabaseAsync();
        var tickets = TicketKit.Tickets(f);
        int ali = await new CustomerService(f).SaveAsync(new Customer { Name = "Ali" });
        // The cancelled ticket takes number 1001 and receives nothing. The two open tickets are
        // 1002 (300, with 100 already paid) and 1003 (500).
        var cancelled = TicketKit.Ticket(ali, "34 A 1", TicketKit.Labor("İptal", 200m));
        cancelled.Status = ServiceStatus.Cancelled;
        await tickets.CreateAsync(cancelled);
        int t1 = await tickets.CreateAsync(TicketKit.Ticket(ali, "34 A 1", TicketKit.Labor("Bakım", 300m)));
        int t2 = await tickets.CreateAsync(TicketKit.Ticket(ali, "34 A 1", TicketKit.Labor("Fren", 500m)));
        await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = t1, Amount = 100m });

        // 600 is spread oldest first: 200 clears 1002 and 400 goes to 1003, leaving 100 owed. The
        // note gets the "Cari tahsilat · " prefix plus the trimmed text.
        var applied = await tickets.AddCustomerPaymentAsync(ali, 600m, PaymentMethod.Transfer, " havale ", 1);
        Assert.Equal(new[] { (t1, 1002, 200m), (t2, 1003, 400m) }, applied);
        var last = (await tickets.GetPaymentsAsync(t2)).Single();
        Assert.Equal(("Cari tahsilat · havale", PaymentMethod.Transfer, (int?)1), (last.Note, last.Method, last.CreatedByUserId));
        // The balance of 100 is what remains on 1003; the cancelled ticket's 200 is not counted.
        Assert.Equal(100m, (await new CustomerService(f).GetByIdAsync(ali))!.Balance);

        // All 150 lands on 1003 although only 100 was owed, so its paid amount becomes 400 + 150 =
        // 550 against a total of 500.
        Assert.Equal(new[] { (t2, 1003, 150m) }, await tickets.AddCustomerPaymentAsync(ali, 150m, PaymentMethod.Cash, null, null));
        Assert.Equal(550m, (await tickets.GetByIdAsync(t2))!.PaidAmount);
    }

    [Fact]
    public async Task Stock_follows_receipts_sales_and_ticket_part_lines()
    {
        var f = await _db.NewDatabaseAsync();
        var stock = new StockService(f);
        var tickets = TicketKit.Tickets(f, stock);
        var cat = new CatalogService(f);
        int pad = await cat.SaveAsync(new CatalogItem { Name = "Balata", UnitPrice = 350m, Cost = 200m });
        int oil = await cat.SaveAsync(new CatalogItem { Name = "Motor Yağı", UnitPrice = 900m });
        // Four screens open at once, then each asks for stock: none reads the ledger table before it is made.
        await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => cat.GetByIdAsync(pad)));
        // With no movements yet, each parallel read returns 0 on hand.
        Assert.Equal(new[] { 0m, 0m, 0m, 0m }, await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => stock.GetOnHandAsync(pad))));
        await stock.ReceiveAsync(pad, 10m, 200m, "EfaturaInbox", "uuid-1", 1, "ilk alış");
        await stock.ReceiveAsync(oil, 4m, 600m, null, null, null);
        // 4 received less 1.5 sold leaves 2.5.
        await stock.SellAsync(oil, 1.5m, null, null);
        Assert.Equal(2.5m, await stock.GetOnHandAsync(oil));

        var t = TicketKit.Ticket(null, "34 ABC 1", TicketKit.Part(pad, "Balata", 4m, 350m), TicketKit.Labor("İşçilik", 300m));
        // A part line linked to a catalog item takes stock: 10 − 4 = 6. Cutting it to 2 returns 2
        // (8), removing it returns 2 (10), and adding a line of 3 takes 3 (7).
        int id = await tickets.CreateAsync(t);
        Assert.Equal(6m, await stock.GetOnHandAsync(pad));
        t.Items[0].Quantity = 2m;
        await tickets.SaveAsync(t);
        Assert.Equal(8m, await stock.GetOnHandAsync(pad));
        t.Items.RemoveAt(0);
        await tickets.SaveAsync(t);
        Assert.Equal(10m, await stock.GetOnHandAsync(pad));
        t.Items.Add(TicketKit.Part(pad, "Balata", 3m, 350m));
        await tickets.SaveAsync(t);
        Assert.Equal(7m, await stock.GetOnHandAsync(pad));
        // Cancelling the ticket returns its 3 units, so the pad is back at 10.
        await tickets.UpdateStatusAsync(id, ServiceStatus.Cancelled, 1);

        // The duplicate id collapses into one entry, and the unknown id 9999 is left out of the
        // map.
        var map = await stock.GetOnHandMapAsync(new[] { pad, oil, pad, 9999 });
        Assert.Equal(new Dictionary<int, decimal> { [pad] = 10m, [oil] = 2.5m }, map);
        var h = await stock.HistoryAsync(pad);
        // History runs newest first: +3 from the cancellation, −3, +2, +2, −4, then the +10
        // receipt. The cancellation is an Adjustment that points at the ticket and user 1; the
        // line usage is ServiceUsage.
        Assert.Equal(new[] { 3m, -3m, 2m, 2m, -4m, 10m }, h.Select(m => m.Delta));
        Assert.Equal((StockMoveReason.Adjustment, "ServiceTicket", (int?)id, (int?)1), (h[0].Reason, h[0].RefType, h[0].RefId, h[0].UserId));
        Assert.Equal((StockMoveReason.ServiceUsage, id), (h[1].Reason, h[1].RefId));
        Assert.Equal((StockMoveReason.Receipt, "uuid-1", 200m, "ilk alış"), (h[^1].Reason, h[^1].RefUuid, h[^1].UnitCost, h[^1].Note));
        // The second argument caps how many moves come back.
        Assert.Single(await stock.HistoryAsync(pad, 1));
    }

    [Fact]
    public async Task Home_screen_figures_count_todays_tickets_payments_and_empty_parts()
    {
        var f = await _db.NewDatabaseAsync();
        var tickets = TicketKit.Tickets(f);
        var stock = new StockService(f);
        var cat = new CatalogService(f);
        var customers = new CustomerService(f);
        int ali = await customers.SaveAsync(new Customer { Name = "Ali" });
        // Figures expected: one active customer, and two active parts (labor and inactive items
        // are excluded). Only the filter has no stock, and the seeded admin is the one user.
        await customers.DeactivateAsync(await customers.SaveAsync(new Customer { Name = "Eski" }));
        int pad = await cat.SaveAsync(new CatalogItem { Name = "Balata" });
        await cat.SaveAsync(new CatalogItem { Name = "Filtre" });
        await cat.SaveAsync(new CatalogItem { Name = "Eski parça", IsActive = false });
        await cat.SaveAsync(new CatalogItem { Name = "İşçilik", Kind = ServiceItemKind.Labor });
        await stock.ReceiveAsync(pad, 5m, 100m, null, null, null);

        var ids = new List<int>();
        // The tickets end up as: Open, InProgress, Waiting, Completed, one later delivered and one
        // later deleted.
        foreach (var st in new[] { ServiceStatus.Open, ServiceStatus.InProgress, ServiceStatus.Waiting, ServiceStatus.Completed, ServiceStatus.Open, ServiceStatus.Open })
        {
            var t = TicketKit.Ticket(ali, "34 ABC " + ids.Count, TicketKit.Labor("İş", 100m));
            t.Status = st;
            ids.Add(await tickets.CreateAsync(t));
        }
        await tickets.UpdateStatusAsync(ids[4], ServiceStatus.Delivered, 1);
        await tickets.DeleteAsync(ids[5], 1);
        await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = ids[0], Amount = 250m });
        int voided = await tickets.AddPaymentAsync(new ServiceTicketPayment { ServiceTicketId = ids[1], Amount = 100m });
        await tickets.VoidPaymentAsync(voided, 1);

        // Five tickets remain accepted today and one was delivered. Only the 250 counts as
        // collected, since the 100 payment was voided.
        var s = await new ShellStatsService(f).GetAsync();
        Assert.Equal((3, 1, 1), (s.OpenTickets, s.InProgress, s.AwaitingDelivery));
        Assert.Equal((5, 1, 250m), (s.TodayAccepted, s.TodayDelivered, s.TodayCollected));
        Assert.Equal((1, 2, 1, 1), (s.CustomerCount, s.PartCount, s.OutOfStockParts, s.UserCount));
    }
}
