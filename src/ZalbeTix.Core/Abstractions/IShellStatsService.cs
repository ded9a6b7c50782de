using ZalbeTix.Core.Entities;

namespace ZalbeTix.Core.Abstractions;

/// <summary>
/// Ana sayfa kartlarına özet istatistik.
/// </summary>
public sealed class ShellStats
{
    public int OpenTickets { get; set; }
    /// <summary>Tamirde durumda olan fiş sayısı.</summary>
    public int InProgress { get; set; }
    /// <summary>Tamamlanmış ama henüz teslim edilmemiş fiş sayısı.</summary>
    public int AwaitingDelivery { get; set; }
    /// <summary>Bugün teslim alınan fiş sayısı.</summary>
    public int TodayAccepted { get; set; }
    /// <summary>Bugün teslim edilen fiş sayısı.</summary>
    public int TodayDelivered { get; set; }
    /// <summary>Bugün tahsil edilen toplam.</summary>
    public decimal TodayCollected { get; set; }

    public int CustomerCount { get; set; }
    public int PartCount { get; set; }
    public int OutOfStockParts { get; set; }
    /// <summary>Aktif kullanıcı sayısı.</summary>
    public int UserCount { get; set; }
}

/// <summary>Ana sayfa istatistiklerini üretir.</summary>
public interface IShellStatsService
{
    Task<ShellStats> GetAsync(CancellationToken ct = default);
}
