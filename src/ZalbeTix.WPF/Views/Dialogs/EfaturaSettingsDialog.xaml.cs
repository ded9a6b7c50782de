/*
 * Loads e-invoice provider credentials and two flags from the settings service into the form, then
 * writes them back as strings under the same keys. Save and Test both run Validate and then
 * SaveAsync, so a connection test always stores what was typed before calling the client. The test
 * result replaces ErrText and switches its brush between warning, success and danger.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ZalbeTix.Core.Abstractions;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class EfaturaSettingsDialog : DialogBase
{
    private readonly IAppSettingsService _settings;
    private readonly IHizliEfaturaClient? _client;

    public EfaturaSettingsDialog(IAppSettingsService settings, IHizliEfaturaClient? client = null)
    {
        InitializeComponent();
        _settings = settings;
        _client = client;

        // Paired with the null check in Test_Click, so an absent client is never called.
        if (client is null) TestBtn.Visibility = Visibility.Collapsed;

        Loaded += async (_, _) =>
        {
            // Any exception while reading is swallowed: the boxes keep what was already filled and
            // focus still moves to the API key.
            try
            {
                ApiKeyBox.Text = await _settings.GetAsync("Efatura.Hizli.ApiKey") ?? string.Empty;
                SecretBox.Text = await _settings.GetAsync("Efatura.Hizli.SecretKey") ?? string.Empty;
                WsUserBox.Text = await _settings.GetAsync("Efatura.Hizli.WsUser") ?? string.Empty;
                WsPassBox.Password = await _settings.GetAsync("Efatura.Hizli.WsPass") ?? string.Empty;
                // A missing value reads as true, matching the "true"/"false" strings SaveAsync
                // writes.
                TestBox.IsChecked = await _settings.GetBoolAsync("Efatura.Hizli.Test", true);
                // Checked unless the stored mode is "local" in any casing, so an absent mode means
                // API.
                ApiOpsBox.IsChecked =
                    !string.Equals(await _settings.GetAsync("Efatura.InvoiceOpsMode"), "local", StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            ApiKeyBox.Focus();
        };
    }

    /// <summary>
    /// Stops at the first failed rule and reports it in ErrText. The user name is trimmed but the
    /// password is not, so user "123 " with password "123" is rejected while "123" with "123 "
    /// passes.
    /// </summary>
    private bool Validate()
    {
        if (string.IsNullOrWhiteSpace(ApiKeyBox.Text) || string.IsNullOrWhiteSpace(SecretBox.Text)
            || string.IsNullOrWhiteSpace(WsUserBox.Text) || string.IsNullOrWhiteSpace(WsPassBox.Password))
        {
            ErrText.Text = "Partner API Key + Secret Key ve WS kullanıcı/şifre zorunlu.";
            return false;
        }
        // Yaygın hata: VKN şifre alanına yazılıyor → 3025
        if (WsUserBox.Text.Trim() == WsPassBox.Password)
        {
            ErrText.Text = "WS kullanıcı adı ile şifre aynı olamaz — şifre alanına Hızlı web servis şifresini yazın (VKN değil).";
            return false;
        }
        return true;
    }

    private async Task SaveAsync()
    {
        await _settings.SetAsync("Efatura.Hizli.ApiKey", ApiKeyBox.Text.Trim());
        await _settings.SetAsync("Efatura.Hizli.SecretKey", SecretBox.Text.Trim());
        await _settings.SetAsync("Efatura.Hizli.WsUser", WsUserBox.Text.Trim());
        // Şifre boşluk kırpılmaz: bazen sonda/başta boşluk parçası olarak geçer.
        // Kullanıcı yazdığı gibi saklanır.
        await _settings.SetAsync("Efatura.Hizli.WsPass", WsPassBox.Password);
        await _settings.SetAsync("Efatura.Hizli.Test", TestBox.IsChecked == true ? "true" : "false");
        await _settings.SetAsync("Efatura.InvoiceOpsMode", ApiOpsBox.IsChecked == true ? "api" : "local");
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate()) return;
        // Re-enabled only on failure, since success closes the dialog through DialogResult.
        OkBtn.IsEnabled = false;
        try
        {
            await SaveAsync();
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrText.Text = "Kayıt hatası: " + ex.Message;
            OkBtn.IsEnabled = true;
        }
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || !Validate()) return;
        TestBtn.IsEnabled = false;
        // Both stay disabled until finally, so Save cannot overlap the test's own save and
        // connection attempt.
        OkBtn.IsEnabled = false;
        ErrText.Foreground = (System.Windows.Media.Brush)FindResource("Text.Warn");
        ErrText.Text = "Hızlı'ya bağlanılıyor…";
        try
        {
            await SaveAsync(); // test, az önce girilen bilgilerle yapılır
            // The credentials are already stored here, so they stay saved even if the test fails.
            var (ok, msg) = await _client.TestConnectionAsync(CancellationToken.None);
            ErrText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Text.Success" : "Text.Danger");
            ErrText.Text = ok
                ? "✓ Bağlantı başarılı — giriş yapıldı (" + (TestBox.IsChecked == true ? "test" : "canlı") + " ortam). Kaydet ile kapatın."
                : "✗ " + msg;
        }
        catch (Exception ex)
        {
            ErrText.Foreground = (System.Windows.Media.Brush)FindResource("Text.Danger");
            ErrText.Text = "✗ " + ex.Message;
        }
        finally
        {
            TestBtn.IsEnabled = true;
            OkBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
