using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using ZalbeTix.WPF.Views.Dialogs;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Uygulama çalışırken launcher.json'daki "UpdateUrl" adresinden sürüm manifest'ini
/// periyodik olarak okur. Manifest'teki sürüm kurulu sürümden (version.txt) <b>büyükse</b>
/// ve paket <c>pending\</c> klasöründe kurulmaya hazırsa kullanıcıya "Şimdi güncelle?"
/// diye sorar; onaylanırsa Launcher başlatılıp uygulama kapatılır.
/// Aynı sürüm için bu oturumda tekrar sorulmaz.
/// Ağ hatası / manifest parse hatası → sessizce yutulur (LogDebug); uygulama akışı
/// bozulmaz.
/// </summary>
public sealed class UpdateCheckService : BackgroundService
{
    // Kontroller arası süre.
    private static readonly TimeSpan Interval = TimeSpan.FromHours(3);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ILogger<UpdateCheckService> _logger;
    /// <summary>Son sorulan sürüm; aynı sürüm için tekrar popup açılmaz.
    /// Kalıcı değildir → her yeniden başlatmada bir kez sorulur.</summary>
    private string? _notifiedVersion;

    public UpdateCheckService(ILogger<UpdateCheckService> logger) => _logger = logger;

    private static string? RootDir
        => Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // İlk kontrol açılıştan 2 dk sonra; sonra her Interval'da bir.
        try { await Task.Delay(TimeSpan.FromMinutes(2), ct); } catch { return; }

        while (!ct.IsCancellationRequested)
        {
            try { await CheckOnceAsync(); }
            catch (Exception ex) { _logger.LogDebug(ex, "Sürüm kontrolü hata (yoksayıldı)"); }

            try { await Task.Delay(Interval, ct); } catch { break; }
        }
    }

    /// <summary>Manifest'i okur; versiyon büyükse ve paket hazırsa kullanıcıya sorar.</summary>
    private async Task CheckOnceAsync()
    {
        var root = RootDir;
        if (root is null) return;

        var current = ReadText(Path.Combine(root, "version.txt"));
        if (string.IsNullOrWhiteSpace(current)) return;

        var config = ReadText(Path.Combine(root, "launcher.json"));
        if (string.IsNullOrWhiteSpace(config)) return;

        // "UpdateUrl" manifest adresi ya da kökü; sonu "manifest" değilse eklenir.
        var urlMatch = Regex.Match(config, @"""UpdateUrl""\s*:\s*""([^""]*)""");
        if (!urlMatch.Success || string.IsNullOrWhiteSpace(urlMatch.Groups[1].Value)) return;
        var url = urlMatch.Groups[1].Value.TrimEnd('/');
        if (!url.EndsWith("manifest", StringComparison.OrdinalIgnoreCase)) url += "/manifest";

        string json;
        using (var resp = await Http.GetAsync(url))
        {
            if (!resp.IsSuccessStatusCode) return;
            json = await resp.Content.ReadAsStringAsync();
        }

        var vMatch = Regex.Match(json, @"""version""\s*:\s*""([^""]+)""");
        var latest = vMatch.Success ? vMatch.Groups[1].Value : null;
        if (latest is null || !IsNewer(latest, current)) return;

        if (!IsPendingReady(root, latest))
        {
            _logger.LogInformation("Yeni sürüm {L} var ama pending hazır değil — Launcher açılışta kuracak", latest);
            return;
        }

        // Aynı sürüm için tekrar popup gösterme.
        if (string.Equals(_notifiedVersion, latest, StringComparison.OrdinalIgnoreCase)) return;
        _notifiedVersion = latest;

        // UI thread — "Şimdi güncelle" derse Launcher ile yeniden başlatılır; aksi halde bir şey yapılmaz.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try
            {
                if (MessageDialog.Confirm(
                        "🆙 Yeni Sürüm Hazır",
                        $"Yeni sürüm {latest} indirildi, kurulmaya hazır.\nUygulama kapanıp yeniden açılacak. Açık iş varsa kaydedin.",
                        "⬇ Şimdi Güncelle"))
                {
                    TriggerUpdateRestart(root);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Güncelleme popup hata");
            }
        });
    }

    /// <summary>
    /// <c>pending\</c> klasöründe manifest.json, manifest.sig ve sürüm paketi
    /// (v{sürüm}.zip) birlikte varsa paket kurulmaya hazırdır.
    /// </summary>
    private static bool IsPendingReady(string root, string latest)
    {
        try
        {
            var pendingDir = Path.Combine(root, "pending");
            return File.Exists(Path.Combine(pendingDir, "manifest.json"))
                && File.Exists(Path.Combine(pendingDir, "manifest.sig"))
                && File.Exists(Path.Combine(pendingDir, $"v{latest}.zip"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Launcher'ı ~2 saniye gecikmeyle başlatan gizli bir cmd süreci açıp
    /// (<c>timeout /t 2 /nobreak</c>) kendi prosesini kapatır; gecikme, bu sürecin
    /// kapanıp dosya kilitlerini bırakmasına zaman tanır.
    /// </summary>
    private void TriggerUpdateRestart(string root)
    {
        try
        {
            var launcherPath = Path.Combine(root, "ZalbeTix.Launcher.exe");
            if (!File.Exists(launcherPath))
            {
                _logger.LogWarning("Launcher yok: {P}", launcherPath);
                return;
            }
            Process.Start(new ProcessStartInfo("cmd.exe",
                    $"/c timeout /t 2 /nobreak >nul & start \"\" \"{launcherPath}\"")
            { CreateNoWindow = true, UseShellExecute = false });
            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Yeniden başlatma hata"); }
    }

    private static string? ReadText(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }

    /// <summary>
    /// Sürüm karşılaştırma. "2026.07.20.222800" ve "1.1.36.0" gibi sürümleri
    /// <c>System.Version</c>'a çevirir; önek/sonek parçaları <see cref="Clean"/> ile sıyrılır.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
    {
        return Version.TryParse(Clean(candidate), out var c)
            && Version.TryParse(Clean(current), out var cur)
            && c > cur;
    }

    /// <summary>
    /// Sürüm dizesinden regex ile sadece <c>\d+(\.\d+){1,3}</c> deseni yakalar.
    /// Böylece "v1.1.36" → "1.1.36", "2026.07.20.222800 (beta)" → "2026.07.20.222800",
    /// "1.1.36.0-rc.1" → "1.1.36.0". Eşleşme yoksa "0.0".
    /// </summary>
    private static string Clean(string? v)
    {
        var m = Regex.Match(v ?? "", @"\d+(\.\d+){1,3}");
        return m.Success ? m.Value : "0.0";
    }
}
