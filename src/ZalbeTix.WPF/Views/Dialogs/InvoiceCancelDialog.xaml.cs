/*
 * Asks for the reason for cancelling an invoice and first shows one of three explanatory texts:
 * one where the cancellation is done in the portal and only the record here is marked, one for
 * e-invoices sent through the API, and one for e-archive documents sent through the API. The
 * caller reads Reason after a true dialog result.
 */
using System.Windows;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Fatura iptali — yalın tasarım: nedeni alır, kullanıcı önce iptalin hangi yoldan
/// yürüyeceğini okur.
/// </summary>
public partial class InvoiceCancelDialog : DialogBase
{
    /// <summary>Serbest metin — UI tarafında zorunluluğa karar verilir.</summary>
    public string Reason { get; private set; } = string.Empty;

    /// <param name="viaApi">true: iptal programın kendi yolundan (API) tamamlanır — portal
    /// adımı söz konusu değil; bilgi metni o yolu anlatır (kullanıcı kafası karışmasın).</param>
    public InvoiceCancelDialog(string typeLabel, string invoiceNo, bool isEfatura, string subtitle,
        bool viaApi = false)
    {
        InitializeComponent();
        SubText.Text = subtitle;
        // When viaApi is false, isEfatura is not looked at; the portal-first text is used for both
        // document types.
        var bilgi = !viaApi
        ? "Belgenin kendisi MUHASEBE / Hızlı portalında iptal edilir (program entegratöre gitmez). "
          + "Burada yalnız programdaki kayıt iptal olarak işaretlenir; fatura alanı temizlenir ve "
          + "iş emrine yeniden fatura kesilebilir.\n\nÖnce portalda iptal ettiğinizden emin olun."
          : isEfatura
            ? "e-FATURA iptali: Hızlı üzerinden GİB iptal talebi açılır; alıcı 8 gün içinde onaylarsa "
              + "belge iptal olur, onaylamazsa geçerli kalır. Alıcı kabul etmezse doğru yol alıcının "
              + "size İADE faturası kesmesi ya da sizin ↩ İade faturası düzenlemenizdir.\n\n"
              + "Programda fatura alanı hemen temizlenir ve yeniden kesilebilir; GİB sonucunu "
              + "entegratör panelinden takip edin."
            : "e-ARŞİV iptali: belge entegratörde iptal edilir ve GİB e-Arşiv raporunda iptal olarak "
              + "bildirilir. Aynı gün/dönem iptalleri sorunsuzdur; dönem kapandıysa iptal yerine "
              + "↩ İade faturası daha doğru olabilir.\n\nProgramda fatura alanı temizlenir ve iş "
              + "emrine yeniden fatura kesilebilir.";
        // The type label and invoice number head the text, so the user can see which document is
        // about to be cancelled.
        InfoText.Text = typeLabel + " " + invoiceNo + "\n\n" + bilgi;
        Loaded += (_, _) =>
        {
            ReasonBox.Focus();
            ReasonBox.SelectAll();
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Reason = ReasonBox.Text.Trim();
        // Reason is stored even when it is rejected. A trimmed text shorter than three characters,
        // such as "ok", keeps the dialog open.
        if (Reason.Length < 3) { ErrText.Text = "İptal nedeni yazın."; return; }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
