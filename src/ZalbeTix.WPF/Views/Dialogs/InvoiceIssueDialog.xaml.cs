/*
 * Edits and issues one invoice request through IInvoiceIssuer. The constructor fills the fields
 * and rounded totals from the request, and the recipient check runs on load and again on each
 * tax-number edit. Preview and Issue both call Collect first, which writes the edited fields back
 * into the same request and validates them. The request is then sent with a mode. Only a
 * successful draft or issue sets FinalResult and WasDraft and closes the dialog, so the caller
 * reads those after it returns true.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Views;

namespace ZalbeTix.WPF.Views.Dialogs
{
    /// <summary>
    /// e-Fatura / e-Arşiv kesme — cariyi GİB'den doğrular (e-FATURA/e-ARŞİV),
    /// taslak/önizleme/kes akışı. Kayıt eden tarafından FinalResult okunur.
    /// </summary>
    public partial class InvoiceIssueDialog : DialogBase
    {
        private readonly IInvoiceIssuer _issuer;
        /// <summary>
        /// Collect changes this object in place, so the caller's request reflects every edit, even
        /// when validation fails.
        /// </summary>
        private readonly InvoiceIssueRequest _req;
        /// <summary>
        /// Belongs to the newest recipient check; each new check cancels the one before it.
        /// </summary>
        private CancellationTokenSource? _gibCts;

        public InvoiceIssueResult FinalResult { get; private set; }
        public bool WasDraft { get; private set; }

        public InvoiceIssueDialog(IInvoiceIssuer issuer, InvoiceIssueRequest req, string? buttonText = null)
        {
            InitializeComponent();
            _issuer = issuer;
            _req = req;

            if (req.IsReturn)
            {
                TitleText.Text = "↩ İade Faturası Kes (InvoiceTypeCode=IADE)";
                Title = "İade Faturası";
                ReturnInfoText.Text = "İade edilen belge: " + req.ReturnOfInvoiceNo
                    + (req.ReturnOfIssueDate.HasValue ? $" · {req.ReturnOfIssueDate:dd.MM.yyyy}" : "")
                    + " — faturaya billingReference olarak yazılır.";
                ReturnInfoText.Visibility = Visibility.Visible;
            }
            if (!string.IsNullOrWhiteSpace(buttonText)) IssueBtn.Content = buttonText;

            NameBox.Text = req.CustomerName;
            TaxNoBox.Text = req.CustomerTaxNo;
            TaxOfficeBox.Text = req.TaxOffice;
            CityBox.Text = req.City;
            DistrictBox.Text = req.District;
            EmailBox.Text = req.Email;
            AddressBox.Text = req.Address;
            NoteBox.Text = req.Note;

            // Each displayed line total is rounded to 2 decimals, the same way the totals below
            // are rounded.
            LineList.ItemsSource = req.Lines.Select(l => new LineRow(
                l.Name, l.Quantity, l.UnitPrice, l.VatRate,
                Math.Round(l.Quantity * l.UnitPrice, 2))).ToList();

            var net = req.Lines.Sum(l => Math.Round(l.Quantity * l.UnitPrice, 2));
            // VAT is rounded per line on the already rounded net, then summed. For example, 3 ×
            // 1.111 = 3.333 gives 3.33, and 20% VAT on that is 0.666, which rounds to 0.67.
            // Decimal Math.Round rounds a midpoint to even.
            var vat = req.Lines.Sum(l => Math.Round(Math.Round(l.Quantity * l.UnitPrice, 2) * l.VatRate / 100m, 2));
            NetText.Text = $"Matrah: {net:#,##0.00} ₺";
            VatText.Text = $"KDV: {vat:#,##0.00} ₺";
            GrossText.Text = $"Toplam: {net + vat:#,##0.00} ₺";
            ModeText.Text = "GİB kontrolü…";

            // The first check waits for Loaded. Setting TaxNoBox.Text above already raised
            // TextChanged before the window loaded.
            Loaded += (_, _) => _ = CheckGibAsync();
        }

        private void TaxNo_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The IsLoaded guard drops the TextChanged raised while the constructor fills the box.
            if (IsLoaded) _ = CheckGibAsync();
        }

        private async Task CheckGibAsync()
        {
            _gibCts?.Cancel();
            // The local copy lets this call tell its own token apart from any later check's token.
            var cts = _gibCts = new CancellationTokenSource();
            // Only digits count, so spaces and punctuation are ignored. Lengths other than 10 or
            // 11 (empty included) skip the service and show e-Arşiv.
            var tn = new string((TaxNoBox.Text ?? "").Where(char.IsDigit).ToArray());
            if (tn.Length != 10 && tn.Length != 11)
            {
                ModeText.Text = "→ e-Arşiv (nihai tüketici)";
                return;
            }
            try
            {
                // Each keystroke cancels the pending delay, so the service is queried only after
                // 400 ms without typing.
                await Task.Delay(400, cts.Token); // yazma bitince sorgula
                var (isEfatura, alias) = await _issuer.CheckRecipientAsync(tn, cts.Token);
                // A result that arrives after a newer check has started is discarded so it cannot
                // overwrite newer text.
                if (cts.IsCancellationRequested) return;
                ModeText.Text = isEfatura
                    ? "→ e-FATURA (alıcı GİB mükellefi)" + (string.IsNullOrWhiteSpace(alias) ? "" : " · " + alias)
                    : "→ e-ARŞİV (alıcı e-fatura mükellefi değil)";
            }
            catch (TaskCanceledException) { }
            catch (Exception ex) { ModeText.Text = "GİB kontrolü yapılamadı: " + ex.Message; }
        }

        /// <summary>
        /// Returns false on the first failed rule, showing a message and focusing that box. The tax
        /// number may be empty; if given, it must be 10 or 11 digits. City and district are
        /// required.
        /// </summary>
        private bool Collect()
        {
            _req.CustomerName = NameBox.Text.Trim();
            _req.CustomerTaxNo = new string((TaxNoBox.Text ?? "").Where(char.IsDigit).ToArray());
            _req.TaxOffice = TaxOfficeBox.Text.Trim();
            _req.City = CityBox.Text.Trim();
            _req.District = DistrictBox.Text.Trim();
            _req.Email = EmailBox.Text.Trim();
            _req.Address = AddressBox.Text.Trim();
            _req.Note = NoteBox.Text.Trim();

            if (_req.CustomerName.Length == 0) { MsgText.Text = "Alıcı adı zorunlu."; NameBox.Focus(); return false; }
            if (_req.CustomerTaxNo.Length > 0 && _req.CustomerTaxNo.Length != 10 && _req.CustomerTaxNo.Length != 11)
            { MsgText.Text = "VKN 10, TCKN 11 hane olmalı."; TaxNoBox.Focus(); return false; }
            if (_req.City.Length == 0 || _req.District.Length == 0)
            { MsgText.Text = "Alıcı il / ilçe zorunlu (müşteri kartına da kaydedin)."; CityBox.Focus(); return false; }
            return true;
        }

        /// <summary>
        /// A preview never creates a document. A successful preview with HTML opens it in a
        /// separate window; any failure stays in MsgText.
        /// </summary>
        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!Collect()) return;
            SetBusy(true, "Önizleme hazırlanıyor…");
            try
            {
                var res = await _issuer.IssueAsync(_req, InvoiceIssueMode.Preview);
                if (res.Ok && !string.IsNullOrWhiteSpace(res.Html))
                {
                    ShowPreviewWindow(res.Html!, res.IsEfatura);
                    MsgText.Text = "Önizleme açıldı (" + (res.IsEfatura ? "e-Fatura" : "e-Arşiv") + "). " +
                                   "Belge henüz OLUŞMADI.";
                }
                else MsgText.Text = "Önizleme alınamadı: " + (res.Message ?? "bilinmeyen hata");
            }
            catch (Exception ex) { MsgText.Text = "Önizleme hatası: " + ex.Message; }
            finally { SetBusy(false, null); }
        }

        private async void Issue_Click(object sender, RoutedEventArgs e)
        {
            if (!Collect()) return;
            // The check box picks Draft or Issue mode. Only a real issue is confirmed as
            // destructive.
            var draft = DraftCheck.IsChecked == true;
            if (!MessageDialog.Confirm(draft ? "Taslak Gönder" : "Faturayı Kes", $"{_req.CustomerName}\n{GrossText.Text}\n\n" +
                (draft ? "Entegratörde TASLAK oluşturulacak." : "GERÇEK fatura kesilecek; bu işlem geri alınamaz."),
                draft ? "Taslak Gönder" : "Faturayı Kes", danger: !draft))
                return;

            SetBusy(true, "Gönderiliyor…");
            try
            {
                var res = await _issuer.IssueAsync(_req, draft ? InvoiceIssueMode.Draft : InvoiceIssueMode.Issue);
                // Setting DialogResult closes the dialog. On failure it stays open so the user can
                // retry.
                if (res.Ok)
                {
                    FinalResult = res;
                    WasDraft = draft;
                    DialogResult = true;
                }
                else MsgText.Text = "Fatura kesilemedi: " + (res.Message ?? "bilinmeyen hata");
            }
            catch (Exception ex) { MsgText.Text = "Gönderim hatası: " + ex.Message; }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// Opens modelessly, owned by this dialog. The HTML is loaded only once the window has
        /// loaded.
        /// </summary>
        private void ShowPreviewWindow(string html, bool isEfatura)
        {
            var browser = new WebBrowser();
            var win = new Window
            {
                Title = (isEfatura ? "e-Fatura" : "e-Arşiv") + " önizleme — belge oluşmadı",
                Width = 900, Height = 1000, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this, Content = browser, ShowInTaskbar = false
            };
            win.Loaded += (_, _) => browser.NavigateToString(html);
            win.Show();
        }

        /// <summary>
        /// Disables Preview and Issue while a call runs so sends cannot overlap; Cancel stays
        /// usable. A null msg keeps the result message set inside the try.
        /// </summary>
        private void SetBusy(bool busy, string? msg)
        {
            PreviewBtn.IsEnabled = IssueBtn.IsEnabled = !busy;
            if (msg != null) MsgText.Text = msg;
        }

        /// <summary>
        /// Leaves FinalResult unset.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// A display-only row bound by the ListBox template.
        /// </summary>
        private sealed record LineRow(string Name, decimal Quantity, decimal UnitPrice, decimal VatRate, decimal LineTotal);
    }
}
