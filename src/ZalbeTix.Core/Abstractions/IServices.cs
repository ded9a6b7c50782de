using ZalbeTix.Core.Entities;

namespace ZalbeTix.Core.Abstractions;

/// <summary>
/// Parça stok hareketleri ve stok bakiyesi.
/// </summary>
public interface IStockService
{
    /// <summary>Şemayı hazırlar.</summary>
    Task EnsureSchemaAsync();

    /// <summary>Güncel stok.</summary>
    Task<decimal> GetOnHandAsync(int catalogItemId);

    /// <summary>Birden çok parçanın stoğu.</summary>
    Task<IReadOnlyDictionary<int, decimal>> GetOnHandMapAsync(IEnumerable<int> catalogItemIds);

    /// <summary>Ham hareket kaydı.</summary>
    Task<long> RecordAsync(StockMovement movement);

    /// <summary>Alış.</summary>
    Task ReceiveAsync(int catalogItemId, decimal quantity, decimal unitCost,
                      string? refType, string? refUuid, int? userId, string? note = null);

    /// <summary>Satış.</summary>
    Task SellAsync(int catalogItemId, decimal quantity, int? serviceTicketId, int? userId);

    /// <summary>Bir kalemin hareket geçmişi.</summary>
    Task<IReadOnlyList<StockMovement>> HistoryAsync(int catalogItemId, int top = 100);
}

/// <summary>Takip listesi filtresi.</summary>
public enum FollowUpFilter
{
    Today = 0,
    Overdue = 1,
    Pending = 2,
    SmsSent = 3,
    Done = 4,
    All = 5,
}

/// <summary>
/// Müşteri takip listesi — hatırlatma kayıtları ve SMS durumu.
/// </summary>
public interface IFollowUpService
{
    /// <summary>Id=0 ise ekler, dolu ise günceller.</summary>
    Task<int> SaveAsync(CustomerFollowUp f);

    Task<CustomerFollowUp?> GetByIdAsync(int id);

    /// <summary>
    /// Filtreli liste: <see cref="FollowUpFilter.Today"/> bugün,
    /// <see cref="FollowUpFilter.Overdue"/> tarihi geçmiş,
    /// <see cref="FollowUpFilter.Pending"/> bekleyenler,
    /// <see cref="FollowUpFilter.SmsSent"/> SMS gönderilenler,
    /// <see cref="FollowUpFilter.Done"/> tamamlananlar,
    /// <see cref="FollowUpFilter.All"/> hepsi.
    /// </summary>
    Task<IReadOnlyList<CustomerFollowUp>> ListAsync(
        FollowUpFilter filter, string? term = null, int top = 500);

    /// <summary>Bir müşterinin takip kayıtları.</summary>
    Task<IReadOnlyList<CustomerFollowUp>> ListByCustomerAsync(int customerId, int top = 100);

    /// <summary>SMS zamanı gelmiş kayıtlar.</summary>
    Task<IReadOnlyList<CustomerFollowUp>> ListDueForSmsAsync(DateTime utcNow, int top = 50);

    /// <summary>Durumu günceller.</summary>
    Task SetStatusAsync(int id, FollowUpStatus status, int? userId);

    /// <summary>SMS sonucunu işler.</summary>
    Task MarkSmsAsync(int id, bool ok, string? result);

    /// <summary>(Bugün, geciken) — menü rozeti.</summary>
    Task<(int Today, int Overdue)> GetCountsAsync();

    Task<bool> HasOpenForTicketAsync(int serviceTicketId);
    Task<CustomerFollowUp?> GetOpenForTicketAsync(int serviceTicketId);
    Task<int> GetFollowUpMonthsAsync();
    Task<int?> EnsureForFinishedTicketAsync(int serviceTicketId);
    Task<(int Created, int Skipped)> BackfillAsync();
}

/// <summary>
/// Teklif / İş Emri işlemleri — servis fişine dönüşüm dahil.
/// </summary>
public interface IQuoteService
{
    Task<int> CreateAsync(Quote q);
    Task SaveAsync(Quote q);
    /// <summary>Id ile detay.</summary>
    Task<Quote?> GetByIdAsync(int id);
    /// <summary>
    /// Listeleme: tür + durum + opsiyonel arama + <paramref name="onlyOpen"/>.
    /// </summary>
    Task<IReadOnlyList<Quote>> ListAsync(QuoteKind? kind = null, QuoteStatus? status = null,
                                         bool onlyOpen = false, string? term = null, int top = 300);
    /// <summary>Bir müşterinin teklifleri/iş emirleri.</summary>
    Task<IReadOnlyList<Quote>> ListByCustomerAsync(int customerId, int top = 50);
    Task SetStatusAsync(int id, QuoteStatus status, int? userId);
    /// <summary>Teklifi siler.</summary>
    Task DeleteAsync(int id);
    /// <summary>
    /// Teklifi yeni bir <see cref="ServiceTicket"/>'a dönüştürür.
    /// Dönüş: yeni servis fişi Id.
    /// </summary>
    Task<int> ConvertToTicketAsync(int quoteId, int? userId);
    /// <summary>Sayaçlar — (açık teklif sayısı, açık sipariş sayısı).</summary>
    Task<(int OpenQuotes, int OpenOrders)> GetCountsAsync();
}

/// <summary>
/// Fatura düzenleme ve iptal.
/// </summary>
public interface IInvoiceIssuer
{
    /// <summary>Yapılandırma kontrolü.</summary>
    Task<(bool ok, string? message)> CheckConfiguredAsync(CancellationToken ct = default);
    /// <summary>Alıcı kontrolü.</summary>
    Task<(bool isEfatura, string? alias)> CheckRecipientAsync(string taxNo, CancellationToken ct = default);
    /// <summary>Fatura düzenler (<paramref name="mode"/>).</summary>
    Task<InvoiceIssueResult> IssueAsync(InvoiceIssueRequest request, InvoiceIssueMode mode,
                                        CancellationToken ct = default);
    /// <summary>
    /// Faturayı iptal eder.
    /// </summary>
    Task<(bool ok, string? message)> CancelAsync(string uuid, byte invoiceType, string reason,
                                                string? invoiceNo = null, string? buyerName = null,
                                                DateTime? issueDate = null, CancellationToken ct = default);
}

/// <summary>Düzenlenmiş fatura arşivi.</summary>
public interface IIssuedInvoiceService
{
    /// <summary>Düzenlenen faturayı kaydeder.</summary>
    Task<int> RecordAsync(IssuedInvoice inv);
    Task<IssuedInvoice?> GetByUuidAsync(string uuid);
    Task<IReadOnlyList<IssuedInvoice>> ListByTicketAsync(int serviceTicketId);
    /// <summary>Son düzenlenmiş faturalar.</summary>
    Task<IReadOnlyList<IssuedInvoice>> ListRecentAsync(string? term, int top = 300);
    /// <summary>Faturayı iptal edildi olarak işaretler.</summary>
    Task MarkCancelledAsync(string uuid, string reason, int? userId);
    /// <summary>Satış faturasına bağlı iade faturalarının brüt toplamı.</summary>
    Task<decimal> GetReturnedGrossAsync(string refUuid);
}

/// <summary>
/// e-Fatura gelen kutusu.
/// </summary>
public interface IEfaturaService
{
    bool IsConfigured { get; }
    /// <summary>Son dış çağrı hatası.</summary>
    string? LastError { get; }
    /// <summary>
    /// Gelen faturalar.
    /// </summary>
    Task<IReadOnlyList<EfaturaInboxItem>> ListInboxAsync(DateTime start, DateTime end, bool onlyNew);
    /// <summary>UUID ile faturayı açar.</summary>
    Task<ParsedInvoice?> OpenAsync(string uuid);
    Task SaveItemMapAsync(string supplierTaxNo, string itemName, string? sellerItemCode, int catalogItemId);
    Task<EfaturaImportResult> ImportAsync(
        ParsedInvoice invoice, IReadOnlyList<EfaturaImportLineDecision> decisions, int? userId);
}

/// <summary>e-Fatura servis istemcisi.</summary>
public interface IHizliEfaturaClient
{
    bool IsConfigured { get; }
    string? LastError { get; }
    Task<(bool ok, string? error)> TestConnectionAsync(CancellationToken ct = default);
    Task<(bool ok, string? error)> LoginAsync(CancellationToken ct = default);
    Task<IReadOnlyList<EfaturaInboxItem>> GetIncomingAsync(DateTime start, DateTime end, bool onlyNew,
                                                           CancellationToken ct = default);
    Task<ParsedInvoice?> GetInvoiceAsync(string uuid, CancellationToken ct = default);
    Task<bool> MarkAccountedAsync(string uuid, CancellationToken ct = default);
}

/// <summary>Tedarikçi kartı, ekstre ve borç işlemleri.</summary>
public interface ISupplierService
{
    Task<IReadOnlyList<Supplier>> ListAsync(string? term = null, int top = 500, bool onlyWithDebt = false);
    Task<Supplier?> GetByIdAsync(int id);
    Task<int> SaveAsync(Supplier s);
    Task DeactivateAsync(int id);
    /// <summary>Vergi no, yoksa ad ile bulur; yoksa ekler.</summary>
    Task<Supplier?> FindOrCreateAsync(string? taxNo, string? name);
    Task<IReadOnlyList<SupplierTransaction>> GetTransactionsAsync(int supplierId, int top = 500);
    /// <summary>Alış faturası (borç); aynı belge UUID'si bir kez kaydedilir.</summary>
    Task<bool> AddInvoiceAsync(int supplierId, decimal amount, string? docNo, string? docUuid, DateTime docDate, string? note, int? userId);
    Task<int> AddPaymentAsync(int supplierId, decimal amount, PaymentMethod method, string? note, int? userId, DateTime? date = null);
    Task<int> AddReturnAsync(int supplierId, decimal amount, string? docNo, string? note, int? userId, DateTime? date = null);
    Task VoidTransactionAsync(int txId, int? userId);
    /// <summary>Verilen UUID'lerden kaydı olanlar.</summary>
    Task<IReadOnlySet<string>> GetRecordedDocUuidsAsync(IEnumerable<string?> uuids);
    /// <summary>(Borçlu tedarikçi sayısı, toplam borç).</summary>
    Task<(int Count, decimal Toplam)> GetDebtSummaryAsync();
}

/// <summary>Kullanıcılar, roller ve yetkiler.</summary>
public interface IUserService
{
    Task<IReadOnlyList<User>> ListAsync(bool includeInactive = false);
    Task<User?> GetByIdAsync(int id);
    /// <summary>Id=0 ise ekler; <paramref name="newPin"/> doluysa PIN'i değiştirir.</summary>
    Task<int> SaveAsync(User user, string? newPin);
    Task SetActiveAsync(int id, bool isActive);
    Task<IReadOnlyList<Role>> GetRolesAsync();
    Task<IReadOnlyList<Permission>> GetPermissionsAsync();
    Task<int> SaveRoleAsync(Role role);
    Task<bool> DeleteRoleAsync(int roleId);
}

/// <summary>Araç marka/model kataloğu.</summary>
public interface IVehicleCatalogService
{
    Task<IReadOnlyList<VehicleBrand>> GetBrandsAsync();
    Task<IReadOnlyList<VehicleModel>> GetModelsAsync(int brandId);
    Task<IReadOnlyList<string>> GetModelNamesAsync(string brandName);
    Task<int> EnsureBrandAsync(string name);
    Task EnsureModelAsync(string brandName, string modelName);
}
