/*
 * Provides inbox view-model helpers: a labelled date range whose bounds come from a stored
 * delegate run on every Resolve call, a status filter pairing a label with an InboxStatus, and a
 * fixed list of follow-up modes. The mode lookup trims and lowercases the code, so " ASK " finds
 * "ask", while null, blank or unknown codes return the first entry, "auto".
 */
using ZalbeTix.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Basit bir tarih aralığı. <see cref="Resolve"/> her çağrıda aralığı verilen
/// fonksiyonla yeniden hesaplar.
/// </summary>
public sealed class InboxRange
{
    public string Label { get; }
    /// <summary>
    /// The function itself is kept, not its result, so each Resolve call computes the bounds again
    /// at call time.
    /// </summary>
    private readonly Func<(DateTime From, DateTime To)> _resolve;
    public InboxRange(string label, Func<(DateTime From, DateTime To)> resolve)
    {
        Label = label; _resolve = resolve;
    }
    public (DateTime From, DateTime To) Resolve() => _resolve();
}

/// <summary>Durum filtresi satırı.</summary>
public sealed record InboxStatusFilter(string Label, InboxStatus Value);

/// <summary>Bir takip davranış seçeneği. <see cref="ToString"/>
/// <see cref="FollowUpModeOption.Label"/>'ı döndürür.</summary>
public sealed record FollowUpModeOption(string Code, string Label)
{
    /// <summary>Seçenek listesi.</summary>
    public static readonly IReadOnlyList<FollowUpModeOption> All =
    [
        new("auto", "Otomatik planla (sormadan)"),
        new("ask", "Editörde sor (pencere aç)"),
        new("off", "Kapalı"),
    ];

    /// <summary>Kod karşılığı seçenek; boş veya tanınmayan değerde varsayılana ("auto") düşer.</summary>
    public static FollowUpModeOption Find(string? code)
        => All.FirstOrDefault(m => m.Code == (code ?? "").Trim().ToLowerInvariant()) ?? All[0];

    /// <summary>
    /// Returning Label makes list controls that fall back to ToString show the readable text
    /// instead of the record's generated member dump.
    /// </summary>
    public override string ToString() => Label;
}
