/*
 * Decides whether the app may run by evaluating a license text read from ProgramData or supplied
 * for installation. Evaluation parses the text with LicenseVerifier, checks the hardware id, and
 * compares the clock against a last-seen time. It then turns the end date into a day count and
 * picks Active, ClockAnomaly, InGrace or Expired. The last-seen time is kept as two
 * DPAPI-protected copies, one in the current user's registry and one in a hidden file beside the
 * license, and the later of the two is used. Each evaluation rewrites both copies unless tampering
 * was flagged, so Check and TryInstall both have that side effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.Core.Security;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.Data.Services;

/// <summary>
/// Lisans kontrolü + manipülasyon emaresi: "şimdi" zamanının ASLA son görüleni geçmesine izin verme.
/// Saat geri alınınca geçerlilik inmez → "7 günlük deneme" kötüye kullanılamaz.
/// Alan en az iki yerde tutulur (Kayıt Defteri + gizli dosya); okurken en YENİ olanı kullanır.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class LicenseService : ILicenseService
{
    const int GraceDays = 7;
    readonly IHardwareIdProvider _hw;
    readonly ILogger<LicenseService> _logger;
    const string RegPath = @"Software\ZalbeTix";

    /// <summary>
    /// Null until Check runs or TryInstall succeeds. Check sets it even when the result is a
    /// failure.
    /// </summary>
    public LicenseCheckResult? Current { get; private set; }

    public LicenseService(IHardwareIdProvider hw, ILogger<LicenseService> logger)
    {
        _hw = hw; _logger = logger;
    }

    /// <summary>Lisans dosyasının yeri — ProgramData (tüm kullanıcılar/yönetici için ortak).</summary>
    public static string ProgramDataPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalbeTix", "license.lic");
    /// <summary>
    /// Yields a single path, so the loop in Check tries only the ProgramData file.
    /// </summary>
    static IEnumerable<string> CandidatePaths() { yield return ProgramDataPath; }

    public string GetHardwareId()
    {
        // A failing provider is logged and replaced by a constant id, so Evaluate never throws
        // here and the hardware comparison decides the outcome.
        try { return _hw.GetHardwareId(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Hardware id alınamadı"); return "00000000-00000000-00000000-00000000"; }
    }

    public LicenseCheckResult Check()
    {
        string? text = null; string? foundAt = null;
        foreach (var p in CandidatePaths())
        {
            // Read errors are swallowed, so an unreadable file is reported as Missing, just like
            // an absent one.
            try { if (File.Exists(p)) { text = File.ReadAllText(p); foundAt = p; break; } }
            catch { }
        }
        var result = text is null
            ? new LicenseCheckResult { Status = LicenseStatus.Missing, Message = "Lisans yok. Hesabınızla etkinleştirin (e-posta + şifre)." }
            : Evaluate(text);
        _logger.LogInformation("Lisans: {Status} ({Path}) — {Msg}", result.Status, foundAt ?? "-", result.Message);
        Current = result;
        return result;
    }

    public LicenseCheckResult TryInstall(string licenseFileText)
    {
        var result = Evaluate(licenseFileText);
        // The file is written only when the evaluation allows running. Evaluate has already
        // updated the last-seen copies by this point.
        if (!result.IsAllowed) return result; // yanlış makine / geçersiz / süresi dolmuş
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProgramDataPath)!);
            File.WriteAllText(ProgramDataPath, licenseFileText.Trim());
            _logger.LogInformation("Lisans kuruldu: {Customer} → {Path}", result.Info?.Customer, ProgramDataPath);
            Current = result;
            return result;
        }
        catch (Exception ex) { return new LicenseCheckResult { Status = LicenseStatus.Invalid, Message = "Lisans dosyası yazılamadı: " + ex.Message }; }
    }

    LicenseCheckResult Evaluate(string text)
    {
        var info = LicenseVerifier.Parse(text, out var error);
        if (info is null) return new LicenseCheckResult { Status = LicenseStatus.Invalid, Message = error };

        string hw = GetHardwareId();
        if (!LicenseVerifier.HardwareMatches(info.HardwareId, hw, 2))   // sabit (anakart) kısmı eşleşmeli
            return new LicenseCheckResult { Status = LicenseStatus.HardwareMismatch, Info = info,
                Message = "Lisans bu makineye ait değil. Makine kimliğinizi iletip yeni lisans alın." };

        var now = DateTime.UtcNow;
        bool clockTampered = false;

        // 1) Geriye esneme: son görülen andan 24 saatten fazla geriye dönüş → manipülasyon
        try
        {
            var lastSeen = ReadLastSeen();
            var statement = info.IssuedAtDate;           // lisansın kendi damgası da alt sınır olsun
            // The license's issue time also acts as a floor, so a clock set before the license was
            // issued is flagged even when nothing was stored yet.
            if (statement is not null && (lastSeen is null || statement > lastSeen)) lastSeen = statement;

            // This check allows 24 hours of slack. With last-seen at 12:00, a clock reading of
            // 11:00 the previous day is flagged, but 13:00 the previous day is not.
            if (lastSeen is not null && now < lastSeen.Value.AddHours(-24)) clockTampered = true;

            // 2) "Görülen an" alanını YALNIZCA ileri yönde güncelle.
            if (!clockTampered) WriteLastSeen(now);
        }
        catch { }

        // The result is the number of whole local calendar days left after today. For an end date
        // equal to today's date: (1 day) gives ceiling 1, minus 1, so 0, which is still Active.
        // For yesterday's date: 0 days gives ceiling 0, minus 1, so -1, which is one day past.
        var daysLeft = (int)Math.Ceiling(((info.EffectiveUntilDate ?? info.ValidUntilDate!.Value).AddDays(1) - now.ToLocalTime().Date).TotalDays) - 1;
        if (daysLeft >= 0)
        {
            // The clock anomaly is reported only while the license is in date. Once expired, the
            // grace and expiry branches below ignore the flag.
            if (clockTampered)
                return new LicenseCheckResult { Status = LicenseStatus.ClockAnomaly, Info = info, DaysLeft = daysLeft,
                    Message = "⚠ Sistem saati geri alınmış görünüyor. Lütfen tarih/saati düzeltin." };
            var msg = info.IsTrial ? $"Deneme sürümü — {daysLeft} gün kaldı"
                    : daysLeft <= 30 ? $"Lisans {daysLeft} gün sonra doluyor"
                    : "Lisans geçerli";
            return new LicenseCheckResult { Status = LicenseStatus.Active, Info = info, DaysLeft = daysLeft, Message = msg };
        }

        // Süre doldu: ek süre penceresini ve kiralama durumunu kontrol et.
        int pastDays = -daysLeft;   // dünden itibaren kaç gün geçti
        // A lease end before the validity end changes only the wording of the messages, not the
        // status.
        bool leased = info.LeaseUntilDate is not null && info.ValidUntilDate is not null && info.LeaseUntilDate < info.ValidUntilDate;

        // With GraceDays at 7: pastDays 1 shows 7 days left, pastDays 7 shows 1 day, and pastDays
        // 8 falls through to Expired.
        if (pastDays <= GraceDays)
            return new LicenseCheckResult { Status = LicenseStatus.InGrace, Info = info, DaysLeft = daysLeft,
                Message = leased ? $"⚠ Lisans sunucuyla doğrulanamadı — internete bağlanıp 'Etkinleştir / Yenile' deyin ({GraceDays - pastDays + 1} gün)."
                                 : $"⚠ Lisans süresi doldu — {GraceDays - pastDays + 1} gün içinde yenilenmezse uygulama kapanacak." };

        return new LicenseCheckResult { Status = LicenseStatus.Expired, Info = info, DaysLeft = daysLeft,
            Message = leased ? "Lisans sunucuyla doğrulanamadı. İnternete bağlanıp hesabınızla yeniden etkinleştirin."
                             : "Lisans süresi doldu. Yeni lisans yükleyin." };
    }

    // ---- anti-tampering: last-seen, [Kayıt Defteri + gizli dosya], DPAPI ----
    static readonly byte[] Entropy = "ENTROPY_PLACEHOLDER"u8.ToArray();
    /// <summary>
    /// Kept in the same folder as the license file.
    /// </summary>
    static string LastSeenFile => Path.Combine(Path.GetDirectoryName(ProgramDataPath)!, ".ls");

    /// <summary>
    /// Each copy is read on its own and any failure leaves it null. Both hold UTC ticks.
    /// </summary>
    static DateTime? ReadLastSeen()
    {
        DateTime? a = null, b = null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath);
            if (key?.GetValue("ls") is string s)
            {
                // The registry copy uses CurrentUser scope, while the file copy uses LocalMachine
                // scope, and both use the same Entropy bytes.
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(s), Entropy, DataProtectionScope.CurrentUser);
                a = new DateTime(BitConverter.ToInt64(bytes, 0), DateTimeKind.Utc);
            }
        }
        catch { }
        try { if (File.Exists(LastSeenFile)) { var bytes = ProtectedData.Unprotect(File.ReadAllBytes(LastSeenFile), Entropy, DataProtectionScope.LocalMachine); b = new DateTime(BitConverter.ToInt64(bytes, 0), DateTimeKind.Utc); } } catch { }
        // Returns the later of the two values, or whichever one exists, or null when neither can
        // be read.
        return a is null ? b : (b is null || a > b) ? a : b;       // en yeni olanı
    }

    static void WriteLastSeen(DateTime utc)
    {
        var bytes = BitConverter.GetBytes(utc.Ticks);
        // Each store sits in its own try, so a failure in one still lets the other be written.
        try { using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath); key?.SetValue("ls", Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser))); } catch { }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LastSeenFile)!);
            // Writing over a hidden file through File.WriteAllBytes throws on Windows, so the
            // attributes are reset first and the file is hidden again after the write.
            if (File.Exists(LastSeenFile)) File.SetAttributes(LastSeenFile, FileAttributes.Normal);
            File.WriteAllBytes(LastSeenFile, ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
            File.SetAttributes(LastSeenFile, FileAttributes.Hidden);
        }
        catch { }
    }
}
