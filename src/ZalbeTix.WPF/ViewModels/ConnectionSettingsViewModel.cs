/*
 * Edits, tests and saves the SQL Server connection the app uses. The constructor fills the
 * editable fields from a saved override connection, or else from the unprotected DefaultConnection
 * in configuration. Each command then builds a fresh connection string from those fields through
 * BuildConnString. SaveAsync first runs TestAsync and saves only when TestPassed comes back true,
 * then offers to restart the app. CreateDatabaseAsync connects to master so it can create the
 * named database before that database exists.
 */
using ZalbeTix.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace ZalbeTix.WPF.ViewModels;

public partial class ConnectionSettingsViewModel : ViewModelBase
{
    private readonly INavigationService _nav;

    public bool IsLoggedIn => CurrentSession.IsLoggedIn;

    [ObservableProperty] private string _server = "localhost";
    [ObservableProperty] private string _database = "ZalbeTix";
    [ObservableProperty] private string _userId = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _integratedSecurity;
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _testPassed;

    public ConnectionSettingsViewModel(INavigationService nav, IConfiguration config)
    {
        _nav = nav;
        // Kayıtlı bağlantı (override) varsa appsettings'teki bağlantıdan önce gelir.
        try
        {
            // The ?? falls back to configuration only when ReadOverride returns null; an empty
            // override string does not fall back and is treated as first-time setup.
            var src = Core.Security.ConnectionBootstrap.ReadOverride()
                      ?? Core.Security.SecretProtector.Unprotect(config.GetConnectionString("DefaultConnection"));
            if (!string.IsNullOrEmpty(src))
            {
                // A malformed string throws here, before any field is assigned, so the catch below
                // leaves every field at its default.
                var b = new SqlConnectionStringBuilder(src);
                Server = b.DataSource;
                Database = b.InitialCatalog;
                UserId = b.UserID;
                Password = b.Password;
                IntegratedSecurity = b.IntegratedSecurity;
            }
            else StatusMessage = "İlk kurulum: SQL Server bilgilerini girip Test Et → Kaydet.";
        }
        catch { /* parse edilemezse boş bırak */ }

        // Açılış/giriş başarısız olduysa sebebi göster (salt okunur şema denetimi).
        if (!string.IsNullOrWhiteSpace(App.SchemaError) && !CurrentSession.IsLoggedIn)
            StatusMessage = "⚠ " + App.SchemaError + "  (SQL Server çalışıyor mu? Bağlantıyı Test Et; sorun sürerse destek.)";
    }

    private string BuildConnString(bool withDatabase = true)
    {
        // Server, database and user id are trimmed, but the password is used exactly as typed.
        var b = new SqlConnectionStringBuilder
        {
            DataSource = (Server ?? "").Trim(),
            InitialCatalog = withDatabase ? (Database ?? "").Trim() : "master",
            TrustServerCertificate = true,
            ConnectTimeout = 10,
            Pooling = true,
            ApplicationName = "ZalbeTix",
            // SqlClient varsayılanı Encrypt=Mandatory; self-signed sertifikalı sunucularda
            // bağlantı reddedilmesin diye Optional.
            Encrypt = SqlConnectionEncryptOption.Optional
        };
        // With integrated security on, UserId and Password are left out, so the built string
        // carries no SQL credentials.
        if (IntegratedSecurity)
        {
            b.IntegratedSecurity = true;
        }
        else
        {
            b.UserID = (UserId ?? "").Trim();
            b.Password = Password ?? "";
        }
        return b.ConnectionString;
    }

    [RelayCommand]
    private async Task TestAsync()
    {
        if (string.IsNullOrWhiteSpace(Server) || string.IsNullOrWhiteSpace(Database))
        { StatusMessage = "⚠ Sunucu ve veritabanı zorunlu."; TestPassed = false; return; }

        IsBusy = true;
        StatusMessage = "Bağlanılıyor...";
        // This resets TestPassed before the attempt so an earlier success cannot outlive a failed
        // retry; SaveAsync reads this flag right after awaiting this method.
        TestPassed = false;
        try
        {
            await using var conn = new SqlConnection(BuildConnString());
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1";
            await cmd.ExecuteScalarAsync();
            TestPassed = true;
            StatusMessage = "✓ Bağlantı başarılı.";
        }
        catch (SqlException ex) when (ex.Number == 4060 || ex.Message.Contains("Cannot open database", StringComparison.OrdinalIgnoreCase))
        {
            // Error 4060 means the server was reached but the database could not be opened, so
            // this message points to creating it; TestPassed stays false.
            StatusMessage = $"Veritabanı '{Database}' yok. 'Veritabanını Oluştur' ile oluşturabilirsin.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Bağlantı başarısız: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task CreateDatabaseAsync()
    {
        if (string.IsNullOrWhiteSpace(Database)) { StatusMessage = "Veritabanı adı zorunlu."; return; }
        IsBusy = true;
        StatusMessage = "Veritabanı oluşturuluyor...";
        try
        {
            await using var conn = new SqlConnection(BuildConnString(withDatabase: false));
            await conn.OpenAsync();
            await using var cmd = conn.CreateCommand();
            // bracket-quote isim (sadece kolon/prefix değil burada tüm ad)
            var safe = Database.Trim().Replace("]", "]]");
            // The DB_ID check means an existing database is left untouched and the method still
            // reports it ready.
            cmd.CommandText = $"IF DB_ID(N'{safe.Replace("'", "''")}') IS NULL CREATE DATABASE [{safe}];";
            await cmd.ExecuteNonQueryAsync();
            StatusMessage = "✓ Veritabanı hazır. Şimdi Test Et → Kaydet.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Oluşturulamadı: {ex.Message}";
        }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Any failure text from the test is kept and prefixed, so the user still sees why saving
        // was refused.
        await TestAsync();
        if (!TestPassed) { StatusMessage = "Kaydetmeden önce bağlantı testi geçmeli. " + StatusMessage; return; }
        try
        {
            // The string is rebuilt from the current fields and saved only after the dialog
            // confirms a passing test; declining the restart still keeps the saved string.
            var cs = BuildConnString();
            Core.Security.ConnectionBootstrap.Save(cs);
            StatusMessage = "✓ Kaydedildi (DPAPI ile şifreli).";

            if (Views.Dialogs.MessageDialog.Confirm(
                    "Yeniden Başlat",
                    "Bağlantı kaydedildi. Etkili olması için uygulama yeniden başlatılmalı.\nŞimdi yeniden başlatılsın mı?",
                    "Yeniden Başlat", false))
            {
                RestartApp();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Kaydedilemedi: {ex.Message}";
        }
    }

    /// <summary>Bağlantı değiştiği için uygulamayı yeniden başlat.</summary>
    private static void RestartApp()
    {
        try
        {
            // A new copy of the current executable is started before shutdown, and shutdown
            // happens even when no path is available or starting fails.
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                System.Diagnostics.Process.Start(exe);
        }
        catch { /* yeni süreç başlatılamazsa yine de kapat */ }
        System.Windows.Application.Current?.Shutdown();
    }

    [RelayCommand]
    private void Back()
    {
        // Back leads to settings for a logged-in session and to the login screen otherwise, the
        // same check used to show the startup schema error.
        if (CurrentSession.IsLoggedIn) _nav.NavigateTo<SettingsViewModel>();
        else _nav.NavigateTo<LoginViewModel>();
    }

    [RelayCommand]
    private void Exit() => System.Windows.Application.Current?.Shutdown();
}
