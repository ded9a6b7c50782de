using System.Data;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.Core.Abstractions;

/// <summary>Veritabanı bağlantısı üretir.</summary>
public interface IDbConnectionFactory
{
    IDbConnection Create();
    bool IsConfigured { get; }
}

/// <summary>Veritabanına erişilebilirlik kontrolü.</summary>
public interface IConnectionHealthService
{
    Task<bool> IsDbReachableAsync(CancellationToken ct = default);
}

/// <summary>Yapılandırma anahtar/değer deposu.</summary>
public interface IAppSettingsService
{
    Task<string?> GetAsync(string key);
    Task<decimal> GetDecimalAsync(string key, decimal fallback);
    Task<bool> GetBoolAsync(string key, bool fallback);
    Task SetAsync(string key, string? value);
    Task<IReadOnlyDictionary<string, string?>> GetAllAsync();
}

/// <summary>PIN ile giriş; kullanıcıyı ve yetki kodlarını döner.</summary>
public interface IAuthService
{
    Task<(User? User, IReadOnlyList<string> Permissions)> LoginAsync(string pin);
}

/// <summary>Donanım kimliği sağlayıcısı.</summary>
public interface IHardwareIdProvider
{
    /// <summary>Donanım kimliği.</summary>
    string GetHardwareId();
}


/// <summary>Lisans kontrolü.</summary>
public interface ILicenseService
{
    LicenseCheckResult Check();
    /// <summary>Lisans metnini doğrular ve kurar.</summary>
    LicenseCheckResult TryInstall(string licenseFileText);
    string GetHardwareId();
    LicenseCheckResult? Current { get; }
}

/// <summary>
/// Cari (müşteri kartı) işlemleri.
/// </summary>
public interface ICustomerService
{
    Task<Customer?> GetByIdAsync(int id);
    /// <summary>Müşteri araması.</summary>
    Task<IReadOnlyList<Customer>> SearchAsync(string term, int maxResults = 20);
    /// <summary>Listele — opsiyonel terim filtresi + en fazla <paramref name="top"/>.</summary>
    Task<IReadOnlyList<Customer>> ListAsync(string? term = null, int top = 500, bool onlyDebtors = false);
    Task<int> SaveAsync(Customer customer);
    /// <summary>Pasifleştir.</summary>
    Task DeactivateAsync(int id);
}

/// <summary>
/// Hizmet Kalemi işlemleri — işçilik ve parça kalemleri.
/// </summary>
public interface ICatalogService
{
    /// <summary>Kayıtların listesi, opsiyonel tür filtresi.</summary>
    Task<IReadOnlyList<CatalogItem>> ListAsync(
        string? term = null, ServiceItemKind? kind = null, bool includeInactive = false, int top = 1000);
    Task<CatalogItem?> GetByIdAsync(int id);
    Task<int> SaveAsync(CatalogItem item);
    /// <summary>Aktif/pasif yap.</summary>
    Task SetActiveAsync(int id, bool isActive);
}

/// <summary>
/// Servis fişi işlemleri.
/// </summary>
public interface IServiceTicketService
{
    Task<int> CreateAsync(ServiceTicket ticket);
    Task SaveAsync(ServiceTicket ticket);
    Task<ServiceTicket?> GetByIdAsync(int id);

    /// <summary>Listeleme — durum filtresi + opsiyonel "kapalı dahil".</summary>
    Task<IReadOnlyList<ServiceTicket>> ListAsync(
        ServiceStatus? statusFilter = null, bool includeClosed = false, int top = 200);

    /// <summary>Fiş araması.</summary>
    Task<IReadOnlyList<ServiceTicket>> SearchAsync(string term, int maxResults = 50);

    /// <summary>Aynı plakaya ait kayıtlar.</summary>
    Task<IReadOnlyList<ServiceTicket>> GetByPlateAsync(string plate, int top = 20);

    /// <summary>Bir müşterinin son servisleri.</summary>
    Task<IReadOnlyList<ServiceTicket>> GetByCustomerAsync(int customerId, int top = 50);

    Task UpdateStatusAsync(int id, ServiceStatus status, int? userId);
    Task<bool> DeleteAsync(int id, int? userId);

    /// <summary>Durum bazında fiş sayıları.</summary>
    Task<IReadOnlyDictionary<ServiceStatus, int>> GetStatusCountsAsync();

    /// <summary>Fişe bağlı tahsilat/iade kayıtları.</summary>
    Task<IReadOnlyList<ServiceTicketPayment>> GetPaymentsAsync(int ticketId);

    /// <summary>Fişe tahsilat/iade ekler.</summary>
    Task<int> AddPaymentAsync(ServiceTicketPayment payment);

    /// <summary>Tahsilat kaydını geçersiz kılar.</summary>
    Task VoidPaymentAsync(int paymentId, int? userId);

    /// <summary>Müşterinin fişlerine ait tahsilat/iade kayıtları.</summary>
    Task<IReadOnlyList<ServiceTicketPayment>> GetPaymentsByCustomerAsync(int customerId, int top = 200);

    /// <summary>Müşteri tahsilatını fişlere dağıtır; her fiş için (fiş, servis no, dağıtılan tutar) döner.</summary>
    Task<IReadOnlyList<(int TicketId, int ServiceNo, decimal Amount)>> AddCustomerPaymentAsync(
        int customerId, decimal amount, PaymentMethod method, string? note, int? userId);

    /// <summary>Kesilen faturanın bilgilerini fişe işler.</summary>
    Task<bool> SetInvoiceInfoAsync(int ticketId, string uuid, string? invoiceNo, byte? invoiceType);
    /// <summary>Fişteki fatura bilgisini iptal gerekçesiyle temizler.</summary>
    Task ClearInvoiceAsync(int ticketId, string? cancelReason);
    /// <summary>İade faturasını fişe işler.</summary>
    Task SetReturnInvoiceAsync(int ticketId, string uuid, string? invoiceNo, decimal gross);

    /// <summary>Geçmiş servis kalemlerinden satır önerileri.</summary>
    Task<IReadOnlyList<ServiceLineSuggestion>> GetLineSuggestionsAsync(string? term = null, int maxResults = 30);

    /// <summary>Plakaya ait en son fiş.</summary>
    Task<ServiceTicket?> GetLastByPlateAsync(string plate);
}

/// <summary>Dönem raporu özeti.</summary>
public class ServiceReportSummary
{
    public int TicketCount { get; set; }
    public int DeliveredCount { get; set; }
    public int OpenCount { get; set; }
    public decimal Revenue { get; set; }
    public decimal VatTotal { get; set; }
    public decimal CostTotal { get; set; }
    public decimal NetProfit => Revenue - VatTotal - CostTotal;
    public decimal PaidTotal { get; set; }
    public decimal Receivable => Math.Max(0m, Revenue - PaidTotal);
    public decimal CashTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal TransferTotal { get; set; }
    public decimal OtherTotal { get; set; }
    public decimal PartsTotal { get; set; }
    public decimal LaborTotal { get; set; }
}

/// <summary>
/// Servis ve stok raporları. <paramref name="fromLocal"/>/<paramref name="toLocal"/> yerel saattir.
/// </summary>
public interface IReportService
{
    /// <summary>Finansal özet.</summary>
    Task<ServiceReportSummary> GetSummaryAsync(DateTime fromLocal, DateTime toLocal);

    /// <summary>Pencere içindeki fişler.</summary>
    Task<IReadOnlyList<ServiceTicket>> GetTicketsAsync(DateTime fromLocal, DateTime toLocal, int top = 1000);

    /// <summary>Dönem dökümü — Günlük (monthly=false) veya Aylık (monthly=true) kırılım.</summary>
    Task<IReadOnlyList<ReportPeriodRow>> GetPeriodBreakdownAsync(DateTime fromLocal, DateTime toLocal, bool monthly = false);

    /// <summary>Teknisyen performansı.</summary>
    Task<IReadOnlyList<TechnicianReportRow>> GetTechnicianPerformanceAsync(DateTime fromLocal, DateTime toLocal);

    /// <summary>En çok satan kalemler.</summary>
    Task<IReadOnlyList<TopItemReportRow>> GetTopItemsAsync(DateTime fromLocal, DateTime toLocal, ServiceItemKind? kind = null, int top = 50);

    /// <summary>Araç marka/model dağılımı.</summary>
    Task<IReadOnlyList<VehicleReportRow>> GetVehicleDistributionAsync(DateTime fromLocal, DateTime toLocal, bool byModel = false);

    /// <summary>Stok değeri.</summary>
    Task<IReadOnlyList<StockValueRow>> GetStockValueAsync();

    /// <summary>Dönem içindeki alışlar.</summary>
    Task<IReadOnlyList<PurchaseReportRow>> GetPurchasesAsync(DateTime fromLocal, DateTime toLocal);
}
