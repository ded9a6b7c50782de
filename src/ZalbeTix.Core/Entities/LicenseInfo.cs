namespace ZalbeTix.Core.Entities;

/// <summary>
/// Lisans payload'ı (JSON).
/// </summary>
public class LicenseInfo
{
    public string Customer { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;

    /// <summary>Varsayılan "standart"; "trial" deneme lisansıdır.</summary>
    public string Edition { get; set; } = "standart";

    /// <summary>Bitiş tarihi, yyyy-MM-dd (yerel). Bu tarihin sonuna kadar geçerli.</summary>
    public string ValidUntil { get; set; } = string.Empty;

    /// <summary>İkinci bitiş sınırı, yyyy-MM-dd (yerel).</summary>
    public string? LeaseUntil { get; set; }

    public List<string> Features { get; set; } = new();

    /// <summary>ISO-8601.</summary>
    public string IssuedAtUtc { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string? LicenseId { get; set; }

    public bool IsTrial => string.Equals(Edition, "trial", StringComparison.OrdinalIgnoreCase);

    /// <summary>ValidUntil'i yerel DateTime olarak döner (parse edilemezse null).</summary>
    public DateTime? ValidUntilDate =>
        DateTime.TryParseExact(ValidUntil, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;

    /// <summary>IssuedAtUtc → UTC DateTime.</summary>
    public DateTime? IssuedAtDate =>
        DateTime.TryParse(IssuedAtUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.ToUniversalTime() : null;

    /// <summary>LeaseUntil'i yerel DateTime olarak döner (boş veya parse edilemezse null).</summary>
    public DateTime? LeaseUntilDate =>
        !string.IsNullOrWhiteSpace(LeaseUntil) &&
        DateTime.TryParseExact(LeaseUntil, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out var d) ? d.Date : null;

    /// <summary>Payload'taki üst sınırların HANGİSİ önce dolarsa lisans o anda bitmiş sayılır (hakları yalnızca eksiltir, genişletemez).</summary>
    public DateTime? EffectiveUntilDate => LeaseUntilDate is { } l && ValidUntilDate is { } v
        ? (l < v ? l : v)
        : ValidUntilDate;

    public bool HasFeature(string code) =>
        Features.Any(f => string.Equals(f, code, StringComparison.OrdinalIgnoreCase));
}

public enum LicenseStatus
{
    /// <summary>Lisans dosyası yok.</summary>
    Missing,

    /// <summary>Dosya bozuk / imza tutmuyor / donanım eşleşmiyor.</summary>
    Invalid,

    Expired,

    ExpiringSoon = 4,
    Active,
    Trial,

    /// <summary>Süre doldu; ek süre boyunca uygulama çalışmaya devam eder.</summary>
    InGrace,

    /// <summary>Sistem saati geri alınmış.</summary>
    ClockAnomaly,

    /// <summary>Lisans bu makineye ait değil.</summary>
    HardwareMismatch
}

public sealed class LicenseCheckResult
{
    public LicenseStatus Status { get; init; }
    public string Message { get; init; } = string.Empty;
    public LicenseInfo? Info { get; init; }

    /// <summary>Uygulama çalışmaya devam edebilir mi?</summary>
    public bool IsAllowed => Status is LicenseStatus.Active or LicenseStatus.ExpiringSoon
                                    or LicenseStatus.Trial or LicenseStatus.InGrace;

    /// <summary>Negatifse payload'taki tarih aşılmış demektir.</summary>
    public int DaysLeft { get; init; }

    public string Summary => Info is null
        ? Message
        : $"{Info.Customer} · {(Info.IsTrial ? "Deneme" : Info.Edition)} · " +
          (Info.ValidUntilDate is { } v ? $"{v:dd.MM.yyyy}'e kadar" : "");
}
