/*
 * The licence-server calls the licence screen and LicenseWatchdog make (implemented by
 * OnlineLicenseClient).
 */
namespace ZalbeTix.WPF.Services;

/// <summary>Merkezi lisans sunucusu istemcisi (aktivasyon, kayıt, satın alma, yenileme).</summary>
public interface IOnlineLicenseClient
{
    string ServerUrl { get; }

    bool IsConfigured { get; }

    Task<ServerInfo?> GetInfoAsync(CancellationToken ct = default);

    Task<ActivateResult> ActivateAsync(string email, string password, string hardwareId,
        string? deviceName, CancellationToken ct = default);

    Task<ActivateResult> RegisterAsync(string email, string password, string companyName,
        string? phone, string hardwareId, string? deviceName,
        BillingInfo? billing = null, CancellationToken ct = default);

    Task<PaymentStartResult> StartPaymentAsync(string email, string password, CancellationToken ct = default);

    Task<ActivateResult> RefreshAsync(string hardwareId, string deviceToken, CancellationToken ct = default);
}
