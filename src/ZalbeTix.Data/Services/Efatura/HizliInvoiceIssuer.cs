/*
 * Issues and cancels outgoing invoices through a REST e-invoice service. Each public call re-reads
 * settings into a Cfg through LoadAsync, and that also sets the base URL every later request uses,
 * so LoadAsync has to run before any request. Authenticated calls go through SendAsync, which gets
 * a cached bearer token by a two-step encrypt-then-login exchange and logs in again once after a
 * 401. IssueAsync checks the settings, picks e-invoice or e-archive from a recipient lookup,
 * computes line and per-rate totals, and posts a one-element JSON array. Responses are read
 * leniently: the root may be an array or an object, and several field-name variants are accepted.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services.Efatura;

/// <summary>Hızlı e-Fatura (REST) giden-fatura adaptörü.
/// Token akışı: UtilEncrypt → Login → Bearer; 23 saatlik cache, 401'de bir kez yenile.
/// Test (econnecttest.hizliteknoloji.com.tr) / Prod (econnect.hizliteknoloji.com.tr).</summary>
public sealed class HizliInvoiceIssuer : IInvoiceIssuer
{
    /// <summary>
    /// Used only when no BaseUrl setting exists; the Test setting picks between these two.
    /// </summary>
    private const string BaseTest = "https://econnecttest.hizliteknoloji.com.tr";
    private const string BaseProd = "https://econnect.hizliteknoloji.com.tr";
    /// <summary>
    /// Sender URN when the Efatura.SourceUrn setting is empty; it is also the destination for
    /// e-archive invoices and for e-invoices whose alias couldn't be found.
    /// </summary>
    private const string DefaultSourceUrn = "urn:mail:defaultpk@hizliteknoloji.com.tr";
    /// <summary>
    /// Put in place of any customer number that doesn't have 10 or 11 digits; when it is in place,
    /// the recipient lookup is skipped and the invoice always goes out as e-archive.
    /// </summary>
    private const string DefaultTaxNo = "11111111111";

    private readonly IAppSettingsService _settings;
    private readonly ILogger<HizliInvoiceIssuer> _logger;
    /// <summary>
    /// One client per issuer instance; the 90-second timeout covers every call, login included.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
    /// <summary>
    /// Overwritten by every LoadAsync, so requests always use the URL from the latest settings
    /// read.
    /// </summary>
    private string _baseUrl = BaseTest;
    /// <summary>
    /// The token and its expiry live on the instance and are shared by all calls; SendAsync clears
    /// the token after a 401 to force a new login.
    /// </summary>
    private string? _token;
    private DateTime _tokenExpUtc;

    public HizliInvoiceIssuer(IAppSettingsService settings, ILogger<HizliInvoiceIssuer> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Settings snapshot for one operation; a field is null when its setting is missing or blank.
    /// </summary>
    private sealed class Cfg
    {
        public string? SecretKey, ApiKey, WsUser, WsPass, BaseUrl;
        public bool Test;
        public string? BizName, BizTaxNo, BizTaxOffice, BizAddress, BizCity, BizDistrict, BizEmail, BizPhone, SourceUrn;
        /// <summary>
        /// Counts only the four credential fields; business details are checked separately in
        /// CheckConfiguredAsync.
        /// </summary>
        public bool HasCreds => !string.IsNullOrWhiteSpace(SecretKey) && !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(WsUser) && !string.IsNullOrWhiteSpace(WsPass);
    }

    private async Task<Cfg> LoadAsync()
    {
        var all = await _settings.GetAllAsync().ConfigureAwait(false);
        // Trims values and turns missing or whitespace-only entries into null, so later checks
        // only need null or blank tests.
        string? G(string k) => all.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;
        // Test stays true unless the Test setting is "false" (any case) or "0"; with no setting at
        // all, the test environment is used.
        var cfg = new Cfg
        {
            SecretKey = G("Efatura.Hizli.SecretKey"),
            ApiKey = G("Efatura.Hizli.ApiKey"),
            WsUser = G("Efatura.Hizli.WsUser"),
            WsPass = G("Efatura.Hizli.WsPass"),
            BaseUrl = G("Efatura.Hizli.BaseUrl"),
            Test = !string.Equals(G("Efatura.Hizli.Test"), "false", StringComparison.OrdinalIgnoreCase) && G("Efatura.Hizli.Test") != "0",
            BizName = G("Business.Name"),
            BizTaxNo = G("Business.TaxNo"),
            BizTaxOffice = G("Business.TaxOffice"),
            BizAddress = G("Business.Address"),
            BizCity = G("Business.City"),
            BizDistrict = G("Business.District"),
            BizEmail = G("Business.Email"),
            BizPhone = G("Business.Phone"),
            SourceUrn = G("Efatura.SourceUrn"),
        };
        _baseUrl = !string.IsNullOrWhiteSpace(cfg.BaseUrl) ? cfg.BaseUrl!.TrimEnd('/') : (cfg.Test ? BaseTest : BaseProd);
        return cfg;
    }

    /// <summary>
    /// Credentials are checked first; after that, every missing business field is collected and
    /// reported in one comma-joined message.
    /// </summary>
    public async Task<(bool ok, string? message)> CheckConfiguredAsync(CancellationToken ct = default)
    {
        var c = await LoadAsync().ConfigureAwait(false);
        if (!c.HasCreds) return (false, "Hızlı e-Fatura kimlik bilgileri eksik (⚙ Ayarlar → e-Fatura).");
        var miss = new List<string>();
        if (string.IsNullOrWhiteSpace(c.BizName)) miss.Add("İşletme adı/unvanı");
        // The stored number is only trimmed, not digit-filtered, so "12345 67890" fails here; it
        // must be all digits and exactly 10 or 11 long.
        if (string.IsNullOrWhiteSpace(c.BizTaxNo) || !c.BizTaxNo!.All(char.IsDigit) || (c.BizTaxNo.Length != 10 && c.BizTaxNo.Length != 11)) miss.Add("İşletme VKN/TCKN (10/11 hane)");
        if (string.IsNullOrWhiteSpace(c.BizTaxOffice)) miss.Add("Vergi dairesi");
        if (string.IsNullOrWhiteSpace(c.BizCity)) miss.Add("İl");
        if (string.IsNullOrWhiteSpace(c.BizDistrict)) miss.Add("İlçe");
        return miss.Count == 0 ? (true, null) : (false, "⚙ Ayarlar'da eksik: " + string.Join(", ", miss));
    }

    // ------------------------------------------------------------------
    // Token
    // ------------------------------------------------------------------

    private async Task<(bool ok, string? err)> LoginAsync(Cfg c, CancellationToken ct)
    {
        // Any exception, including timeout, cancellation or a malformed login reply, is logged and
        // returned as a failed tuple instead of propagating.
        try
        {
            // 1) UtilEncrypt — şifresiz üçlüden şifreli kullanıcı/şifre çifti üret.
            using var encResp = await _http.PostAsJsonAsync($"{_baseUrl}/HizliApi/RestApi/UtilEncrypt",
                new { secretKey = c.SecretKey, username = c.WsUser, password = c.WsPass }, ct).ConfigureAwait(false);
            // The body is read before the status check so that error messages can quote it.
            var encRaw = await encResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!encResp.IsSuccessStatusCode)
                return (false, $"UtilEncrypt HTTP {(int)encResp.StatusCode}: {Trim(encRaw)}");

            string? encUser = null, encPass = null, encErr = null;
            // A parse failure is swallowed; both fields stay null and the check below reports the
            // raw body instead.
            try
            {
                using var d = JsonDocument.Parse(encRaw);
                encUser = Str(d.RootElement, "username");
                encPass = Str(d.RootElement, "password");
                encErr = Str(d.RootElement, "Message");
            }
            catch { }
            // Both encrypted values are needed; the error prefers the service's Message field over
            // the trimmed raw body.
            if (string.IsNullOrEmpty(encUser) || string.IsNullOrEmpty(encPass))
                return (false, "UtilEncrypt başarısız: " + (encErr ?? Trim(encRaw)));

            // 2) Login — güvenlik numarası (apikey) + şifrelenmiş kullanıcı/şifre.
            using var loginResp = await _http.PostAsJsonAsync($"{_baseUrl}/HizliApi/RestApi/Login",
                new { securityNumber = c.ApiKey, username = encUser, password = encPass }, ct).ConfigureAwait(false);
            var loginRaw = await loginResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!loginResp.IsSuccessStatusCode)
                return (false, $"Login HTTP {(int)loginResp.StatusCode}: {Trim(loginRaw)}");

            // Not in an inner try, so a non-JSON login reply ends up in the outer catch.
            using var ld = JsonDocument.Parse(loginRaw);
            // Yanıt dizi ([ { "Token": "..." } ]) ya da tek nesne olabilir.
            var first = ld.RootElement.ValueKind == JsonValueKind.Array && ld.RootElement.GetArrayLength() > 0
                ? ld.RootElement[0]
                : ld.RootElement;
            // When the root is an empty array, first is the array itself, Str returns null and
            // login fails.
            var token = Str(first, "Token");
            if (string.IsNullOrEmpty(token))
                return (false, "Login token alınamadı: " + (Str(first, "Message") ?? Trim(loginRaw)));
            _token = token;
            // The 23-hour lifetime is set locally, not read from the response.
            _tokenExpUtc = DateTime.UtcNow.AddHours(23);
            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hızlı (giden) auth hata");
            return (false, ex.Message);
        }
    }

    private async Task<(bool ok, string? err)> EnsureTokenAsync(Cfg c, CancellationToken ct)
    {
        // A cached token is reused while more than 5 minutes of its lifetime remain, i.e. for
        // about 22 h 55 min after login.
        if (!string.IsNullOrWhiteSpace(_token) && _tokenExpUtc > DateTime.UtcNow.AddMinutes(5)) return (true, null);
        return await LoginAsync(c, ct).ConfigureAwait(false);
    }

    /// <summary>Bearer-isteği + tek-kerelik 401 yenileme.</summary>
    private async Task<(bool ok, string body, string? err)> SendAsync(Cfg c, HttpMethod method, string pathAndQuery, string? jsonBody, CancellationToken ct)
    {
        var (ok, err) = await EnsureTokenAsync(c, ct).ConfigureAwait(false);
        if (!ok) return (false, "", err);
        // At most two attempts: the first with the cached token, the second after a forced login
        // if the first got 401; any other error status, or a second 401, returns the body with a
        // status-coded message.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            // A new request object is built on each attempt so that the retry carries the freshly
            // obtained token.
            using var req = new HttpRequestMessage(method, _baseUrl + pathAndQuery);
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            if (jsonBody != null) req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return (true, body, null);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 1)
            {
                // Clearing the token makes EnsureTokenAsync log in even though the expiry hasn't
                // passed.
                _token = null;
                (ok, err) = await EnsureTokenAsync(c, ct).ConfigureAwait(false);
                if (!ok) return (false, "", err);
                continue;
            }
            return (false, body, $"HTTP {(int)resp.StatusCode}: {Trim(body)}");
        }
        return (false, "", "İstek başarısız.");
    }

    // ------------------------------------------------------------------
    // E-Fatura mükellefi sorgusu
    // ------------------------------------------------------------------

    public async Task<(bool isEfatura, string? alias)> CheckRecipientAsync(string taxNo, CancellationToken ct = default)
    {
        // Keeps digits only, e.g. "123-456 7890" becomes "1234567890" (10 digits, accepted); a
        // wrong length or missing credentials answer "not e-invoice" without any network call.
        var tn = new string((taxNo ?? "").Where(char.IsDigit).ToArray());
        if (tn.Length != 10 && tn.Length != 11) return (false, null);
        var c = await LoadAsync().ConfigureAwait(false);
        if (!c.HasCreds) return (false, null);
        // Asks for PK-type entries for the identifier; the error text is dropped because any
        // failure simply counts as not e-invoice.
        var (ok, body, _) = await SendAsync(c, HttpMethod.Get,
            "/HizliApi/RestApi/GetGibUserList?AppType=1&Type=PK&Identifier=" + tn, null, ct).ConfigureAwait(false);
        if (!ok || string.IsNullOrWhiteSpace(body)) return (false, null);
        // Yanıt şekli: {"GibUserList":[…]} | […]
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            JsonElement arr = root;
            // For an object root, the first listed property that holds an array is used; otherwise
            // the root itself must be an array.
            if (root.ValueKind == JsonValueKind.Object)
            {
                foreach (var nm in new[] { "GibUserList", "gibUserList", "Data", "data", "List", "list" })
                    if (root.TryGetProperty(nm, out var p) && p.ValueKind == JsonValueKind.Array) { arr = p; break; }
            }
            if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0) return (false, null);
            // Only the first entry is read; the alias is the first non-null of the name variants
            // and may be null while the method still returns true.
            var one = arr[0];
            var alias = Str(one, "Alias") ?? Str(one, "alias") ?? Str(one, "Urn") ?? Str(one, "urn") ?? Str(one, "PostBoxAlias");
            return (true, alias);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetGibUserList parse");
            return (false, null);
        }
    }

    // ------------------------------------------------------------------
    // Düzenleme / Gönder
    // ------------------------------------------------------------------

    public async Task<InvoiceIssueResult> IssueAsync(InvoiceIssueRequest req, InvoiceIssueMode mode, CancellationToken ct = default)
    {
        // Every early return leaves Ok at its default, with only Message set.
        var res = new InvoiceIssueResult();
        // CheckConfiguredAsync loads settings itself; the second LoadAsync gives the Cfg used for
        // the payload.
        var (cfgOk, cfgMsg) = await CheckConfiguredAsync(ct).ConfigureAwait(false);
        if (!cfgOk) { res.Message = cfgMsg; return res; }
        var c = await LoadAsync().ConfigureAwait(false);

        var custTax = new string((req.CustomerTaxNo ?? "").Where(char.IsDigit).ToArray());
        // An invalid customer number silently becomes the placeholder instead of failing, whereas
        // a blank name or an empty line list stops the call.
        if (custTax.Length != 10 && custTax.Length != 11) custTax = DefaultTaxNo;
        if (string.IsNullOrWhiteSpace(req.CustomerName)) { res.Message = "Müşteri adı/unvanı boş."; return res; }
        if (req.Lines.Count == 0) { res.Message = "Fatura satırı yok."; return res; }

        // VKN mükellef ise e-Fatura, değilse e-Arşiv.
        bool isEfatura = false;
        string? alias = null;
        // Forcing e-invoice keeps a given DestinationUrn, or else takes the looked-up alias, which
        // may be null and then falls back to the default URN below; the placeholder number can
        // never be e-invoice.
        if (req.ForceEfatura == true && custTax != DefaultTaxNo)
        {
            isEfatura = true;
            alias = req.DestinationUrn;
            if (string.IsNullOrWhiteSpace(alias))
                alias = (await CheckRecipientAsync(custTax, ct).ConfigureAwait(false)).alias;
        }
        else if (custTax != DefaultTaxNo)
        {
            var rec = await CheckRecipientAsync(custTax, ct).ConfigureAwait(false);
            isEfatura = rec.isEfatura;
            alias = rec.alias;
        }
        res.IsEfatura = isEfatura;

        // İade faturası — orijinal fatura numarasına atıf ister.
        if (req.IsReturn && string.IsNullOrWhiteSpace(req.ReturnOfInvoiceNo))
        { res.Message = "İade faturası için orijinal fatura numarası gerekli."; return res; }

        // --- Satırlar + toplamlar (tutarlılık: yuvarla → topla) ---
        decimal net = 0, vatTotal = 0;
        var prods = new List<object>();
        var byRate = new Dictionary<decimal, (decimal sub, decimal vat)>();
        int no = 0;
        foreach (var l in req.Lines)
        {
            // Each line is rounded to 2 decimals using .NET's default banker's rounding, e.g. 3 ×
            // 33.333 = 99.999 → 100.00, and VAT at rate 20 → 20.00; a midpoint like 0.125 rounds
            // to 0.12.
            var lineNet = Math.Round(l.Quantity * l.UnitPrice, 2);
            var lineVat = Math.Round(lineNet * l.VatRate / 100m, 2);
            net += lineNet; vatTotal += lineVat;
            // GetValueOrDefault yields (0, 0) for a new rate, so two 20-rate lines with nets 100
            // and 50 accumulate to (150, 30).
            var agg = byRate.GetValueOrDefault(l.VatRate);
            byRate[l.VatRate] = (agg.sub + lineNet, agg.vat + lineVat);
            // Sequence numbers start at "1"; a blank unit becomes "C62".
            prods.Add(new
            {
                ProductSequence = (++no).ToString(), ProductName = l.Name,
                ProductQuantity = l.Quantity, ProductUnit = string.IsNullOrWhiteSpace(l.Unit) ? "C62" : l.Unit,
                ProductUnitPrice = l.UnitPrice, LineTotalPrice = lineNet,
                ProductTaxes = new[] { new { ProductTaxTypeCode = "0015", ProductTaxName = "KDV", ProductTaxAmount = lineNet, ProductTaxPercent = lineVat, ProductTaxRate = l.VatRate } },
            });
        }
        // Totals are sums of already-rounded line amounts, so they agree to the cent with the
        // per-line and per-rate figures.
        var gross = net + vatTotal;
        res.Net = net; res.Vat = vatTotal; res.Gross = gross;

        // One subtotal entry per distinct VatRate, in dictionary enumeration order.
        var taxSubTotals = byRate.Select(kv => new { ProductTaxTypeCode = "0015", ProductTaxName = "KDV", ProductTaxAmount = kv.Value.sub, ProductTaxPercent = kv.Value.vat, ProductTaxRate = kv.Key }).ToArray();

        var sourceUrn = string.IsNullOrWhiteSpace(c.SourceUrn) ? DefaultSourceUrn : c.SourceUrn!;
        var destUrn = isEfatura ? (alias ?? DefaultSourceUrn) : DefaultSourceUrn;   // e-Arşiv'de Destination = default PK etiketi

        // Local time is used for the invoice date and time.
        var now = DateTime.Now;
        // 11-digit numbers are sent as a person with Name and Surname, 10-digit ones as
        // CompanyName.
        bool isTaxpayer = custTax.Length == 11;
        // Ad ayrıştırma (TCKN): son boşluktan önce ad, sonrası soyad.
        var nameTrim = req.CustomerName.Trim();
        string lastName = "";
        if (isTaxpayer)
        {
            // The last word becomes the surname, e.g. "A B C" gives Name "A B" and Surname "C"; a
            // one-word name has no space, so the surname stays empty.
            var sp = nameTrim.LastIndexOf(' ');
            if (sp > 0) { lastName = nameTrim[(sp + 1)..]; nameTrim = nameTrim[..sp]; }
        }

        // Number and prefix are left empty; Type follows isEfatura, Profile follows IsReturn, and
        // SalesPlatform is only set for e-archive.
        var invoice = new
        {
            InvoiceNumber = "", Prefix = "",
            Source = sourceUrn,
            Destination = destUrn,
            IsApproved = false,
            UUID = Guid.NewGuid().ToString(),
            TargetName = "Otomatik",
            Type = isEfatura ? "TEMELFATURA" : "EARSIVFATURA",
            Profile = req.IsReturn ? "IADE" : "SATIS",
            Date = now.ToString("yyyy-MM-dd"), Time = now.ToString("HH:mm:ss"),
            CurrencyCode = "TRY", Hour = 1, BuyersReferenceNo = "general",
            Gross = net, Net = net, Amount = gross, TaxableAmount = gross,
            SalesPlatform = isEfatura ? (string?)null : "ELEKTRONIK",
            Notes = BuildNotes(req),
            TaxSubTotals = taxSubTotals,
            Payment = "false",
        };
        var customer = new
        {
            TaxNo = custTax,
            CompanyName = isTaxpayer ? null : req.CustomerName.Trim(),
            Name = isTaxpayer ? nameTrim : null,
            Surname = isTaxpayer ? lastName : null,
            TaxOffice = req.TaxOffice ?? "",
            BuildingName = req.Address ?? "", CitySubdivision = req.District ?? "", CityName = req.City ?? "", Country = "TÜRKİYE",
            Email = req.Email ?? "", Phone = req.Phone ?? "",
            IsMainAddress = true,
        };
        var users = Array.Empty<object>();
        var admins = Array.Empty<object>();
        var senderTaxpayer = new
        {
            TaxNo = c.BizTaxNo, CompanyName = c.BizName, TaxOffice = c.BizTaxOffice,
            BuildingName = c.BizAddress ?? "", CitySubdivision = c.BizDistrict ?? "", CityName = c.BizCity ?? "", Country = "TÜRKİYE",
            Email = c.BizEmail ?? "", Phone = c.BizPhone ?? "", IsMainAddress = true,
        };
        // Only returns carry a billing reference; a missing original issue date falls back to now.
        var billingReference = req.IsReturn
            ? new object[]
            {
                new
                {
                    // Cannot be null here, because returns without ReturnOfInvoiceNo were rejected
                    // earlier.
                    InvoiceNumber = req.ReturnOfInvoiceNo.Trim(),
                    IssueDate = (req.ReturnOfIssueDate ?? now).ToString("yyyy-MM-dd"),
                    DocumentType = "IADE",
                },
            }
            : Array.Empty<object>();

        // AppType 1 or 3 matches the invoiceType value CancelAsync later checks; modes other than
        // Draft and Preview send both flags false, which means a real send.
        var request = new
        {
            AppType = isEfatura ? 1 : 3,   // 1 e-Fatura, 3 e-Arşiv
            SourceUrn = sourceUrn,
            DestinationIdentifier = custTax,
            DestinationUrn = destUrn,
            InvoiceModel = new
            {
                Invoice = invoice,
                Customer = customer,
                InvoiceProducts = prods,
                Users = users,
                Administrators = admins,
                Taxpayer = new { Party = senderTaxpayer },
                DeliveryDetails = (object?)null,
                OrderReference = (object?)null,
                BillingReference = billingReference,
                AdditionalDocumentReference = Array.Empty<object>(),
            },
            LocalId = (string?)null,
            UpdateDocument = false,
            IsDraft = mode == InvoiceIssueMode.Draft,
            IsDraftSend = false,
            IsPreview = mode == InvoiceIssueMode.Preview,
            IsInternetSale = false,
        };
        // Serialized by runtime type because the object is anonymous; JsonIgnoreCondition.Never
        // writes null fields explicitly, and the brackets wrap the request as a one-element array.
        var payload = "[" + JsonSerializer.Serialize(request, request.GetType(),
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.Never }) + "]";

        // The raw body is stored on the result even when the send fails.
        var (ok, body, err) = await SendAsync(c, HttpMethod.Post, "/HizliApi/RestApi/SendInvoiceModel", payload, ct).ConfigureAwait(false);
        res.Raw = body;
        if (!ok) { res.Message = err ?? "Gönderim başarısız."; return res; }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var el = doc.RootElement.ValueKind == JsonValueKind.Array && doc.RootElement.GetArrayLength() > 0 ? doc.RootElement[0] : doc.RootElement;
            // Only a JSON true counts; a string "true" or a missing field means not succeeded.
            var succeeded = el.TryGetProperty("IsSucceeded", out var sp) && sp.ValueKind == JsonValueKind.True;
            res.Message = Str(el, "Message");
            res.Html = Str(el, "HtmlContent") ?? Str(el, "Html");
            // Alan adı "UUID" ya da "Uuid" olabilir; ikisi de okunur.
            res.Uuid = Str(el, "UUID") ?? Str(el, "Uuid") ?? Str(el, "ETTN");
            // The invoice number comes from the first of three field names that is present.
            res.InvoiceNo = Str(el, "DocumentId") ?? Str(el, "InvoiceNumber") ?? Str(el, "Invoice_ID");
            if (!succeeded && string.IsNullOrWhiteSpace(res.Message)) res.Message = Trim(body);
            // Önizlemede HTML dönmesi de başarı sayılır.
            res.Ok = succeeded || (mode == InvoiceIssueMode.Preview && !string.IsNullOrWhiteSpace(res.Html));
            if (res.Ok && string.IsNullOrWhiteSpace(res.Message))
                res.Message = mode == InvoiceIssueMode.Preview ? "Önizleme hazır." : "Fatura gönderildi.";
            return res;
        }
        catch (Exception ex)
        {
            // A body that can't be parsed leaves Ok false even though the HTTP status was a
            // success.
            _logger.LogWarning(ex, "SendInvoiceModel yanıtı çözümlenemedi: {Body}", Trim(body));
            res.Message = "Yanıt çözümlenemedi: " + Trim(body);
            return res;
        }
    }

    /// <summary>
    /// For returns, a reference note comes first, with the original date and ETTN added only when
    /// given; any free-text note follows.
    /// </summary>
    private static string[] BuildNotes(InvoiceIssueRequest req)
    {
        var notes = new List<string>();
        if (req.IsReturn)
        {
            notes.Add($"İADE FATURASI — {req.ReturnOfInvoiceNo} no.lu" +
                      (req.ReturnOfIssueDate != null ? $" {req.ReturnOfIssueDate:dd.MM.yyyy} tarihli" : "") +
                      " faturaya istinaden" + (string.IsNullOrWhiteSpace(req.ReturnOfUuid) ? "" : $" (ETTN {req.ReturnOfUuid})"));
        }
        if (!string.IsNullOrWhiteSpace(req.Note)) notes.Add(req.Note!);
        return notes.ToArray();
    }

    // ------------------------------------------------------------------
    // İptal
    // ------------------------------------------------------------------

    public async Task<(bool ok, string? message)> CancelAsync(string uuid, byte invoiceType, string reason,
        string? invoiceNo = null, string? buyerName = null, DateTime? issueDate = null, CancellationToken ct = default)
    {
        // Rejects a blank ETTN before any settings or network work.
        if (string.IsNullOrWhiteSpace(uuid)) return (false, "ETTN boş.");
        var (cfgOk, cfgMsg) = await CheckConfiguredAsync(ct).ConfigureAwait(false);
        if (!cfgOk) return (false, cfgMsg ?? "Ayarlar eksik.");
        var c = await LoadAsync().ConfigureAwait(false);
        // A blank reason gets a default text; any other reason is trimmed.
        reason = string.IsNullOrWhiteSpace(reason) ? "Hatalı düzenlendiği için iptal" : reason.Trim();

        (bool ok, string body, string? err) resp;
        // Only type 3 uses the e-archive GET with URI-escaped query values; every other byte value
        // takes the e-invoice POST.
        if (invoiceType == 3)   // e-Arşiv — GET ...?Uuid&CancelReason
        {
            resp = await SendAsync(c, HttpMethod.Get,
                $"/HizliApi/RestApi/CancelEArsivInvoice?Uuid={Uri.EscapeDataString(uuid)}&CancelReason={Uri.EscapeDataString(reason)}", null, ct).ConfigureAwait(false);
        }
        else                    // e-Fatura — POST /RestApi/CancelDocument
        {
            // The cancel date is today's local date; invoiceYear comes from issueDate, or the
            // current year when none is given.
            var dt = DateTime.Now;
            var payload = JsonSerializer.Serialize(new
            {
                documentType = 1,   // 1 e-Fatura
                documentUUID = uuid, documentCancelReason = reason,
                documentCancelDate = dt.ToString("yyyy-MM-dd"),
                senderMail = c.BizEmail ?? "",
                invoiceId = invoiceNo ?? "", targetTitle = buyerName ?? "",
                invoiceYear = (issueDate ?? dt).Year,
            });
            resp = await SendAsync(c, HttpMethod.Post, "/HizliApi/RestApi/CancelDocument", payload, ct).ConfigureAwait(false);
        }

        if (!resp.ok) return (false, resp.err ?? "İptal isteği başarısız.");
        try
        {
            // Same array-or-object handling as IssueAsync; success requires IsSucceeded to be JSON
            // true, and rejections are logged with the ETTN and type.
            using var d = JsonDocument.Parse(resp.body);
            var root = d.RootElement;
            var el = root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0 ? root[0] : root;
            var succeeded = el.TryGetProperty("IsSucceeded", out var sp) && sp.ValueKind == JsonValueKind.True;
            var msg = Str(el, "Message") ?? (succeeded ? "İptal edildi." : Trim(resp.body));
            if (!succeeded) _logger.LogWarning("Hızlı iptal reddedildi {Uuid} tip {T}: {Msg}", uuid, invoiceType, msg);
            return (succeeded, msg);
        }
        catch { return (false, "Yanıt çözümlenemedi: " + Trim(resp.body)); }
    }

    // ------------------------------------------------------------------
    // Yardımcılar
    // ------------------------------------------------------------------

    private static string? Str(JsonElement el, string name)
        => el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p)
            ? (p.ValueKind switch { JsonValueKind.String => p.GetString(), JsonValueKind.Null => null, JsonValueKind.Undefined => null, _ => p.ToString() })
            : null;

    /// <summary>
    /// Caps text for messages and logs at 300 characters plus an ellipsis; null or empty input
    /// gives "".
    /// </summary>
    private static string Trim(string? s) => string.IsNullOrEmpty(s) ? "" : (s.Length <= 300 ? s : s[..300] + "…");
}
