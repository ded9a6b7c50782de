// Stand-in for the Hızlı e-Fatura web service (REST), which cannot be reached here.
// Answers only what HizliEfaturaClient and HizliInvoiceIssuer call, under /HizliApi/RestApi/, keeping its state in memory.
// Start data (JSON, all parts optional):
//   { "users":    [ { "taxNo": "1234567890", "alias": "urn:mail:defaultpk@x", "title": "..." } ],   registered e-Fatura users
//     "accounts": [ { "username": "...", "password": "...", "taxNo": "1234567890" } ],              web service users
//     "invoices": [ { "uuid", "invoiceNo", "issueDate": "yyyy-MM-dd", "supplierTaxNo", "supplierName", "receiverTaxNo",
//                     "receiverName", "currency", "isRead", "isArchive", "lines": [ { "name", "sellerCode", "quantity", "unit",
//                     "unitPrice", "vatRate" } ] } ] }                                               incoming e-Faturas
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HizliEfatura;

public sealed class HizliStandIn
{
    private sealed record Account(string Username, string Password, string TaxNo);
    private sealed record GibUser(string TaxNo, string Alias, string Title);
    private sealed record Line(int Id, string Name, string? SellerCode, decimal Quantity, string Unit, decimal UnitPrice,
                               decimal Total, decimal VatRate, decimal VatAmount);
    private sealed class Doc
    {
        public string Uuid = "", SenderTax = "", SenderName = "", ReceiverTax = "", ReceiverName = "", Currency = "TRY";
        public string? Number, CancelReason;
        public int AppType = 1;
        public DateTime IssueDate, CreatedAt;
        public bool IsDraft, IsRead, IsArchive, Cancelled;
        public List<Line> Lines = new();
        public Dictionary<string, string> Flags = new();
        public decimal VatTotal => Lines.Sum(l => l.VatAmount);
        public decimal Payable => Lines.Sum(l => l.Total + l.VatAmount);
    }

    private const string P = "/HizliApi/RestApi/";
    private static readonly JsonSerializerOptions Out = new() { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly JsonNodeOptions In = new() { PropertyNameCaseInsensitive = true };

    private readonly object _lock = new();
    private readonly List<Account> _accounts = new();
    private readonly Dictionary<string, GibUser> _gibUsers = new();
    private readonly Dictionary<string, Doc> _docs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _tokens = new();
    private readonly Dictionary<string, int> _sequences = new();
    private WebApplication? _app;

    /// <summary>Starts listening on 127.0.0.1 (port 0 = a free one); returns the base URL for Efatura.Hizli.BaseUrl.</summary>
    public string Start(int port = 0, string? dataJson = null)
    {
        if (!string.IsNullOrWhiteSpace(dataJson)) Load(JsonNode.Parse(dataJson, In)!);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost(P + "UtilEncrypt", (Delegate)UtilEncrypt);
        app.MapPost(P + "Login", (Delegate)Login);
        app.MapGet(P + "GetDocumentList", GetDocumentList);
        app.MapGet(P + "GetDocumentFileJson", GetDocumentFileJson);
        app.MapGet(P + "SetDocumentFlag", SetDocumentFlag);
        app.MapGet(P + "GetGibUserList", GetGibUserList);
        app.MapPost(P + "SendInvoiceModel", (Delegate)SendInvoiceModel);
        app.MapGet(P + "CancelEArsivInvoice", (HttpContext c) =>
            Cancel(c, c.Request.Query["Uuid"].ToString(), 3, c.Request.Query["CancelReason"].ToString()));
        app.MapPost(P + "CancelDocument", async Task<IResult> (HttpContext c) =>
        {
            var b = await Body(c);
            return b == null ? Bad() : Cancel(c, S(b["documentUUID"]), (int)D(b["documentType"]), S(b["documentCancelReason"]));
        });
        app.StartAsync().GetAwaiter().GetResult();
        _app = app;
        return app.Urls.First().TrimEnd('/');
    }

    public void Stop()
    {
        if (_app == null) return;
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _app = null;
    }

    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    // ---------- Start data ----------
    private void Load(JsonNode data)
    {
        foreach (var u in Arr(data["users"]))
            _gibUsers[S(u["taxNo"])] = new GibUser(S(u["taxNo"]), S(u["alias"]), S(u["title"]));
        foreach (var a in Arr(data["accounts"]))
            _accounts.Add(new Account(S(a["username"]), S(a["password"]), S(a["taxNo"])));
        foreach (var i in Arr(data["invoices"]))
        {
            var doc = new Doc
            {
                Uuid = S(i["uuid"]) is { Length: > 0 } u ? u : Guid.NewGuid().ToString(),
                SenderTax = S(i["supplierTaxNo"]), SenderName = S(i["supplierName"]),
                ReceiverTax = S(i["receiverTaxNo"]), ReceiverName = S(i["receiverName"]),
                Currency = S(i["currency"]) is { Length: > 0 } cur ? cur : "TRY",
                IssueDate = Date(S(i["issueDate"])), IsRead = i["isRead"]?.GetValue<bool>() == true, IsArchive = i["isArchive"]?.GetValue<bool>() == true,
            };
            doc.CreatedAt = doc.IssueDate;
            var n = 0;
            foreach (var l in Arr(i["lines"]))
            {
                var q = D(l["quantity"]); var price = D(l["unitPrice"]); var rate = D(l["vatRate"]);
                var total = Math.Round(q * price, 2);
                doc.Lines.Add(new Line(++n, S(l["name"]), S(l["sellerCode"]) is { Length: > 0 } sc ? sc : null, q,
                    S(l["unit"]) is { Length: > 0 } un ? un : "C62", price, total, rate, Math.Round(total * rate / 100m, 2)));
            }
            doc.Number = S(i["invoiceNo"]) is { Length: > 0 } no ? no : NextNumber(doc.SenderTax, "EFT", doc.IssueDate.Year);
            _docs[doc.Uuid] = doc;
        }
    }

    // ---------- Login: UtilEncrypt → Login → Bearer token ----------
    private async Task<IResult> UtilEncrypt(HttpContext c)
    {
        var b = await Body(c);
        if (b == null) return Bad();
        string secret = S(b["secretKey"]), user = S(b["username"]), pass = S(b["password"]);
        if (secret.Length == 0 || user.Length == 0 || pass.Length == 0)
            return Json(new { IsSucceeded = false, Message = "secretKey, username ve password boş olamaz." });
        return Json(new { IsSucceeded = true, Message = "", username = Enc(user), password = Enc(pass) });
    }

    private async Task<IResult> Login(HttpContext c)
    {
        var b = await Body(c);
        if (b == null) return Bad();
        string user = Dec(S(b["username"])), pass = Dec(S(b["password"]));
        lock (_lock)
        {
            var acc = _accounts.FirstOrDefault(a => a.Username == user && a.Password == pass);
            if (acc == null) return Json(new { IsSucceeded = false, Message = "Kullanıcı adı veya şifre hatalı.", Token = (string?)null });
            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = acc;
            return Json(new { IsSucceeded = true, Message = "", Token = token });
        }
    }

    private Account? Auth(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        lock (_lock)
            return h.StartsWith("Bearer ") && _tokens.TryGetValue(h[7..].Trim(), out var a) ? a : null;
    }

    private static IResult Unauthorized() => Json(new { IsSucceeded = false, Message = "Oturum geçersiz, yeniden giriş yapın." }, 401);

    // ---------- Incoming list, document, flags ----------
    private IResult GetDocumentList(HttpContext c)
    {
        var acc = Auth(c);
        if (acc == null) return Unauthorized();
        var q = c.Request.Query;
        var appType = int.TryParse(q["AppType"], out var at) ? at : 1;
        var start = Date(q["StartDate"].ToString());
        var end = Date(q["EndDate"].ToString());
        var onlyNew = q["IsNew"] == "true";
        lock (_lock)
        {
            var docs = _docs.Values
                .Where(d => d.ReceiverTax == acc.TaxNo && d.AppType == appType && !d.IsDraft && !d.Cancelled
                            && d.CreatedAt.Date >= start && d.CreatedAt.Date <= end && (!onlyNew || !d.IsRead))
                .OrderBy(d => d.CreatedAt)
                .Select(d => new
                {
                    UUID = d.Uuid, d.AppType, DocumentId = d.Number, DocumentCurrencyCode = d.Currency,
                    TargetTitle = d.SenderName, TargetIdentifier = d.SenderTax, TaxTotal = d.VatTotal,
                    IssueDate = d.IssueDate, PayableAmount = d.Payable, d.IsArchive, d.IsRead,
                }).ToList();
            return Json(new { IsSucceeded = true, Message = "", documents = docs });
        }
    }

    private Doc? Find(Account acc, string uuid)
        => _docs.TryGetValue(uuid, out var d) && (d.ReceiverTax == acc.TaxNo || d.SenderTax == acc.TaxNo) ? d : null;

    private IResult GetDocumentFileJson(HttpContext c)
    {
        var acc = Auth(c);
        if (acc == null) return Unauthorized();
        lock (_lock)
        {
            var d = Find(acc, c.Request.Query["Uuid"].ToString());
            if (d == null) return Json(new { IsSucceeded = false, Message = "Belge bulunamadı." });
            var invmodel = new
            {
                invoiceheader = new
                {
                    Invoice_ID = d.Number, UUID = d.Uuid, IssueDate = d.IssueDate.ToString("yyyy-MM-dd"),
                    DocumentCurrencyCode = d.Currency, PayableAmount = d.Payable, TaxTotal = d.VatTotal,
                },
                supplier = new { supplierParty = new { PartyName = d.SenderName, IdentificationID = d.SenderTax } },
                customer = new { PartyName = d.ReceiverName, IdentificationID = d.ReceiverTax },
                invoiceLines = d.Lines.Select(l => new
                {
                    ID = l.Id, Item_Name = l.Name, Item_ID_Seller = l.SellerCode, Quantity_Amount = l.Quantity,
                    Quantity_Unit_User = l.Unit, Price_Amount = l.UnitPrice, Price_Total = l.Total,
                    lineTaxes = new[] { new { Tax_Name = "KDV", Tax_Perc = l.VatRate, Tax_Amnt = l.VatAmount } },
                }),
            };
            return Json(new { IsSucceeded = true, Message = "", JsonFile = new { invmodel } });
        }
    }

    private IResult SetDocumentFlag(HttpContext c)
    {
        var acc = Auth(c);
        if (acc == null) return Unauthorized();
        var q = c.Request.Query;
        lock (_lock)
        {
            var d = Find(acc, q["Uuid"].ToString());
            if (d == null) return Json(new { IsSucceeded = false, Message = "Belge bulunamadı." }, 404);
            var name = q["Flag_Name"].ToString();
            d.Flags[name] = q["Flag_Value"].ToString();
            if (name == "OKUNDU") d.IsRead = d.Flags[name] == "1";
            return Json(new { IsSucceeded = true, Message = "" });
        }
    }

    private IResult GetGibUserList(HttpContext c)
    {
        if (Auth(c) == null) return Unauthorized();
        lock (_lock)
        {
            var list = _gibUsers.TryGetValue(c.Request.Query["Identifier"].ToString(), out var u)
                ? new[] { new { Identifier = u.TaxNo, Alias = u.Alias, Title = u.Title, Type = "PK", AppType = 1 } }
                : Array.Empty<object>();
            return Json(new { IsSucceeded = true, Message = "", GibUserList = list });
        }
    }

    // ---------- Outgoing: send / draft / preview ----------
    private async Task<IResult> SendInvoiceModel(HttpContext c)
    {
        var acc = Auth(c);
        if (acc == null) return Unauthorized();
        var b = await Body(c);
        if (b is not JsonArray requests) return Bad();
        var results = new List<object>();
        foreach (var r in requests) results.Add(SendOne(acc, r!));
        return Json(results);
    }

    private object SendOne(Account acc, JsonNode r)
    {
        var m = r["InvoiceModel"];
        var inv = m?["Invoice"];
        var cust = m?["Customer"];
        var party = m?["Taxpayer"]?["Party"];
        var uuid = S(inv?["UUID"]);
        var d = new Doc
        {
            Uuid = Guid.TryParse(uuid, out _) ? uuid : Guid.NewGuid().ToString(),
            AppType = (int)D(r["AppType"]),
            SenderTax = acc.TaxNo, SenderName = S(party?["CompanyName"]),
            ReceiverTax = S(r["DestinationIdentifier"]),
            ReceiverName = S(cust?["CompanyName"]) is { Length: > 0 } cn ? cn : (S(cust?["Name"]) + " " + S(cust?["Surname"])).Trim(),
            Currency = S(inv?["CurrencyCode"]) is { Length: > 0 } cur ? cur : "TRY",
            IssueDate = Date(S(inv?["Date"])), CreatedAt = DateTime.Now,
            IsDraft = r["IsDraft"]?.GetValue<bool>() == true,
        };
        foreach (var p in Arr(m?["InvoiceProducts"]))
        {
            var total = D(p["LineTotalPrice"]);
            var rate = D(Arr(p["ProductTaxes"]).FirstOrDefault()?["ProductTaxRate"]);
            d.Lines.Add(new Line((int)D(p["ProductSequence"]), S(p["ProductName"]), null, D(p["ProductQuantity"]),
                S(p["ProductUnit"]) is { Length: > 0 } un ? un : "C62", D(p["ProductUnitPrice"]), total, rate,
                Math.Round(total * rate / 100m, 2)));
        }
        if (r["IsPreview"]?.GetValue<bool>() == true)
            return new { IsSucceeded = true, Message = "", HtmlContent = Html(d, S(party?["TaxNo"]), Arr(inv?["Notes"]).Select(n => S(n))) };
        if (d.AppType != 1 && d.AppType != 3) return new { IsSucceeded = false, Message = "AppType 1 (e-Fatura) ya da 3 (e-Arşiv) olmalı." };
        if (d.Lines.Count == 0) return new { IsSucceeded = false, Message = "Fatura satırı yok." };
        lock (_lock)
        {
            if (d.AppType == 1 && !_gibUsers.ContainsKey(d.ReceiverTax))
                return new { IsSucceeded = false, Message = $"{d.ReceiverTax} e-Fatura mükellefi değil." };
            if (_docs.ContainsKey(d.Uuid)) return new { IsSucceeded = false, Message = $"{d.Uuid} UUID'li belge zaten var." };
            if (!d.IsDraft)
            {
                var prefix = S(inv?["Prefix"]) is { Length: 3 } px ? px.ToUpperInvariant() : d.AppType == 1 ? "EFT" : "ARS";
                d.Number = NextNumber(d.SenderTax, prefix, d.IssueDate.Year);
            }
            _docs[d.Uuid] = d;
            return new { IsSucceeded = true, Message = "", UUID = d.Uuid, DocumentId = d.Number };
        }
    }

    /// <summary>Prefix (3) + year (4) + sequence (9) = 16 characters, per sender, prefix and year.</summary>
    private string NextNumber(string senderTax, string prefix, int year)
    {
        var key = $"{senderTax}|{prefix}|{year}";
        _sequences[key] = _sequences.GetValueOrDefault(key) + 1;
        return $"{prefix}{year}{_sequences[key]:D9}";
    }

    private static string Html(Doc d, string senderTax, IEnumerable<string> notes)
    {
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        static string N(decimal v) => v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Önizleme</title></head><body>");
        sb.Append($"<h2>{(d.AppType == 1 ? "e-Fatura" : "e-Arşiv Fatura")} (önizleme)</h2>");
        sb.Append($"<p>Satıcı: {E(d.SenderName)} — VKN/TCKN {E(senderTax)}<br>Alıcı: {E(d.ReceiverName)} — VKN/TCKN {E(d.ReceiverTax)}<br>");
        sb.Append($"Tarih: {d.IssueDate:dd.MM.yyyy}<br>ETTN: {E(d.Uuid)}</p>");
        sb.Append("<table border=\"1\"><tr><th>#</th><th>Mal/Hizmet</th><th>Miktar</th><th>Birim</th><th>Birim Fiyat</th><th>KDV %</th><th>KDV</th><th>Tutar</th></tr>");
        foreach (var l in d.Lines)
            sb.Append($"<tr><td>{l.Id}</td><td>{E(l.Name)}</td><td>{l.Quantity}</td><td>{E(l.Unit)}</td><td>{N(l.UnitPrice)}</td><td>{l.VatRate}</td><td>{N(l.VatAmount)}</td><td>{N(l.Total)}</td></tr>");
        sb.Append($"</table><p>Mal/Hizmet Toplamı: {N(d.Payable - d.VatTotal)} {E(d.Currency)}<br>KDV: {N(d.VatTotal)} {E(d.Currency)}<br>");
        sb.Append($"<b>Ödenecek Tutar: {N(d.Payable)} {E(d.Currency)}</b></p>");
        foreach (var n in notes) sb.Append($"<p>Not: {E(n)}</p>");
        sb.Append("</body></html>");
        return sb.ToString();
    }

    // ---------- Cancel ----------
    private IResult Cancel(HttpContext c, string uuid, int appType, string reason)
    {
        var acc = Auth(c);
        if (acc == null) return Unauthorized();
        lock (_lock)
        {
            if (!_docs.TryGetValue(uuid, out var d) || d.SenderTax != acc.TaxNo || d.AppType != appType)
                return Json(new { IsSucceeded = false, Message = "Belge bulunamadı." });
            if (d.Cancelled) return Json(new { IsSucceeded = false, Message = "Belge zaten iptal edilmiş." });
            d.Cancelled = true;
            d.CancelReason = reason;
            return Json(new { IsSucceeded = true, Message = "Belge iptal edildi." });
        }
    }

    // ---------- Helpers ----------
    private static IResult Json(object o, int status = 200) => Results.Json(o, Out, statusCode: status);
    private static IResult Bad() => Json(new { IsSucceeded = false, Message = "Geçersiz istek." }, 400);

    private static async Task<JsonNode?> Body(HttpContext c)
    {
        try { return await JsonNode.ParseAsync(c.Request.Body, In); }
        catch (JsonException) { return null; }
    }

    private static IEnumerable<JsonNode> Arr(JsonNode? n) => n is JsonArray a ? a.Where(x => x != null).Select(x => x!) : Enumerable.Empty<JsonNode>();

    private static string S(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() != JsonValueKind.Null ? (v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString()).Trim() : "";

    private static decimal D(JsonNode? n)
        => decimal.TryParse(S(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static DateTime Date(string s)
        => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;

    private static string Enc(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes("hz:" + s));

    private static string Dec(string s)
    {
        try { var t = Encoding.UTF8.GetString(Convert.FromBase64String(s)); return t.StartsWith("hz:") ? t[3..] : ""; }
        catch (FormatException) { return ""; }
    }
}
