/*
 * Defines the permission keys as string constants and pairs each with a Turkish display label in
 * All, whose array order is the order in which they are listed.
 */
namespace ZalbeTix.Core.Services;

/// <summary>
/// İzin anahtarları ve ekranda gösterilen etiketleri.
/// </summary>
public static class PermissionCodes
{
    /// <summary>
    /// The key is the string value, not the field name, so changing a value creates a different
    /// key.
    /// </summary>
    public const string ViewCost = "ViewCost";
    public const string TakePayment = "TakePayment";
    public const string DeleteTicket = "DeleteTicket";
    public const string ManageCustomers = "ManageCustomers";
    public const string ManageCatalog = "ManageCatalog";
    public const string ManageUsers = "ManageUsers";
    public const string ManageSettings = "ManageSettings";
    public const string ViewReports = "ViewReports";
    public const string ManageEfatura = "ManageEfatura";
    public const string ManageSuppliers = "ManageSuppliers";
    public const string ManageQuotes = "ManageQuotes";
    public const string ManageFollowUps = "ManageFollowUps";

    /// <summary>
    /// Holds twelve entries, one for each constant above. A new permission appears in this list
    /// only if it is added here as well as declared as a constant.
    /// </summary>
    public static readonly (string Code, string Label)[] All =
    {
        (ViewCost, "Maliyet / net kâr görebilir"),
        (TakePayment, "Ödeme alabilir / iptal edebilir"),
        (DeleteTicket, "İş emri silebilir"),
        (ManageCustomers, "Müşteri kartı ekler/düzenler"),
        (ManageCatalog, "Parça / işçilik kataloğunu yönetir"),
        (ManageUsers, "Kullanıcı ve rolleri yönetir"),
        (ManageSettings, "İşletme ayarları + SQL bağlantısı"),
        (ViewReports, "Raporları görür"),
        (ManageEfatura, "e-Fatura gelen kutusu / stok girişi"),
        (ManageSuppliers, "Tedarikçi carisi (alış faturası, ödeme)"),
        (ManageQuotes, "Teklif & Sipariş belgeleri"),
        (ManageFollowUps, "Müşteri takip + SMS gönderimi"),
    };
}
