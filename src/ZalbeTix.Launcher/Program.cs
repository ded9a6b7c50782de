/*
 * Launcher entry point. Sits in the install root; the program lives in root\app. Shows the splash,
 * installs a ready update from root\pending (same readiness test and version rule as the
 * program's UpdateCheckService), then starts app\ZalbeTix.WPF.exe. Afterwards, started or not, it reads
 * launcher.json "UpdateUrl" as UpdateCheckService does and, if the manifest there names a newer version,
 * downloads manifest.sig and v{version}.zip from the same root into pending (manifest.json written last,
 * so a half-finished download never looks ready), then closes. If the program cannot be started the
 * splash says why for a few seconds. Each status line also goes to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalbeTix.Launcher
{
    internal static class Program
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var splash = new SplashForm();
            splash.Shown += async (_, __) =>
            {
                var error = await Task.Run(() => Run(splash));
                await Task.Run(() => Download(splash));
                if (error != null)
                {
                    Report(splash, error);
                    await Task.Delay(4000);
                }
                splash.Close();
            };
            Application.Run(splash);
        }

        /// <summary>Bekleyen güncellemeyi kurar ve programı başlatır; hata olursa nedenini döner.</summary>
        private static string Run(SplashForm splash)
        {
            try
            {
                var appDir = Path.Combine(Root, "app");
                var pendingDir = Path.Combine(Root, "pending");
                var versionFile = Path.Combine(Root, "version.txt");

                Report(splash, "Güncelleme denetleniyor...");
                var current = ReadText(versionFile);
                var vMatch = Regex.Match(ReadText(Path.Combine(pendingDir, "manifest.json")) ?? "",
                    @"""version""\s*:\s*""([^""]+)""");
                var latest = vMatch.Groups[1].Value;
                if (vMatch.Success && !string.IsNullOrWhiteSpace(current) && IsNewer(latest, current)
                    && IsPendingReady(Root, latest))
                {
                    Report(splash, $"Sürüm {latest} kuruluyor...");
                    using (var zip = ZipFile.OpenRead(Path.Combine(pendingDir, $"v{latest}.zip")))
                        foreach (var entry in zip.Entries)
                        {
                            var target = Path.Combine(appDir, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                        }
                    File.WriteAllText(versionFile, latest);
                    Directory.Delete(pendingDir, true);
                    Directory.CreateDirectory(pendingDir);
                }

                Report(splash, "Program başlatılıyor...");
                var exe = Path.Combine(appDir, "ZalbeTix.WPF.exe");
                if (!File.Exists(exe)) return "Program başlatılamadı: bulunamadı " + exe;
                Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = appDir, UseShellExecute = false });
                return null;
            }
            catch (Exception ex)
            {
                return "Program başlatılamadı: " + ex.Message;
            }
        }

        /// <summary>UpdateUrl'deki manifest daha yeni bir sürüm gösteriyorsa paketi pending\ altına indirir.</summary>
        private static void Download(SplashForm splash)
        {
            try
            {
                var current = ReadText(Path.Combine(Root, "version.txt"));
                var urlMatch = Regex.Match(ReadText(Path.Combine(Root, "launcher.json")) ?? "",
                    @"""UpdateUrl""\s*:\s*""([^""]*)""");
                if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(urlMatch.Groups[1].Value)) return;
                var url = urlMatch.Groups[1].Value.TrimEnd('/');
                if (!url.EndsWith("manifest", StringComparison.OrdinalIgnoreCase)) url += "/manifest";
                using (var web = new WebClient())
                {
                    var manifest = web.DownloadData(url);
                    var vMatch = Regex.Match(Encoding.UTF8.GetString(manifest), @"""version""\s*:\s*""([^""]+)""");
                    var latest = vMatch.Groups[1].Value;
                    if (!vMatch.Success || !IsNewer(latest, current)) return;
                    Report(splash, $"Sürüm {latest} indiriliyor...");
                    var sig = web.DownloadData(new Uri(new Uri(url), "manifest.sig"));
                    var zip = web.DownloadData(new Uri(new Uri(url), $"v{latest}.zip"));
                    var pendingDir = Directory.CreateDirectory(Path.Combine(Root, "pending")).FullName;
                    File.WriteAllBytes(Path.Combine(pendingDir, $"v{latest}.zip"), zip);
                    File.WriteAllBytes(Path.Combine(pendingDir, "manifest.sig"), sig);
                    File.WriteAllBytes(Path.Combine(pendingDir, "manifest.json"), manifest);
                }
            }
            catch (Exception ex)
            {
                Report(splash, "Güncelleme indirilemedi: " + ex.Message);
            }
        }

        private static void Report(SplashForm splash, string text)
        {
            splash.SetStatus(text);
            Console.WriteLine(text);
        }

        /// <summary>UpdateCheckService ile aynı: pending\ altında manifest.json, manifest.sig ve v{sürüm}.zip.</summary>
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

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
            catch { return null; }
        }

        /// <summary>UpdateCheckService ile aynı sürüm karşılaştırması.</summary>
        private static bool IsNewer(string candidate, string current)
        {
            return Version.TryParse(Clean(candidate), out var c)
                && Version.TryParse(Clean(current), out var cur)
                && c > cur;
        }

        private static string Clean(string v)
        {
            var m = Regex.Match(v ?? "", @"\d+(\.\d+){1,3}");
            return m.Success ? m.Value : "0.0";
        }
    }
}
