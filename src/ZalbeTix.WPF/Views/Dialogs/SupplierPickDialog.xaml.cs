/*
 * Lists suppliers from the service, filtered by the search text, and reloads as the user types.
 * Each LoadAsync call cancels the previous one through the shared _cts field, so only the newest
 * query's results reach the list. The dialog ends in one of three ways: a supplier in Picked,
 * CreateNew set with Picked null, or a false DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Gelen faturayı mevcut tedarikçiye bağlama: aday satırı + canlı
/// arama + seçme. <see cref="Picked"/>: seçilen tedarikçi; boşsa
/// <see cref="CreateNew"/>=true ⇒ çağıran yeni oluşturmalı.</summary>
public partial class SupplierPickDialog : DialogBase
{
    private readonly ISupplierService _suppliers;
    /// <summary>
    /// Token source of the newest search. It is replaced on every call so that older calls can tell
    /// they are stale.
    /// </summary>
    private CancellationTokenSource? _cts;
    public Supplier? Picked { get; private set; }
    public bool CreateNew { get; private set; }

    public SupplierPickDialog(ISupplierService suppliers,
        string invoiceSupplierName, string invoiceTaxNo, string? subText = null)
    {
        InitializeComponent();
        _suppliers = suppliers;
        SubText.Text = subText ?? ("Faturadaki satıcı: " + invoiceSupplierName +
                                   (string.IsNullOrWhiteSpace(invoiceTaxNo) ? "" : "  ·  VKN " + invoiceTaxNo));
        // Long names are cut for the button. A 40-character name shows its first 28 characters
        // plus an ellipsis.
        NewBtn.Content = string.IsNullOrWhiteSpace(invoiceSupplierName)
            ? "➕ Yeni tedarikçi"
            : "➕ Yeni oluştur: " + (invoiceSupplierName.Length > 28 ? invoiceSupplierName[..28] + "…" : invoiceSupplierName);
        // Bağlama ekranı: aday unvanıyla ön arama (alt yazı verilmezse
        // tam liste).
        if (!string.IsNullOrWhiteSpace(invoiceSupplierName) && subText != null)
            SearchBox.Text = invoiceSupplierName;
        // Setting SearchBox.Text in the constructor already raises TextChanged and starts a
        // search. This Loaded call cancels that search and runs its own, so only one result lands.
        Loaded += async (_, _) =>
        {
            SearchBox.Focus();
            await LoadAsync(SearchBox.Text);
        };
    }

    private async Task LoadAsync(string term)
    {
        _cts?.Cancel();
        // The local copy keeps pointing at this call's source even after a later call replaces
        // _cts, so the checks below test the right token.
        var cts = _cts = new CancellationTokenSource();
        try
        {
            // Debounce: typing "abc" quickly starts three calls. The first two are cancelled
            // during this delay, and only the third queries the service.
            await Task.Delay(200, cts.Token);
            var data = await _suppliers.ListAsync(
                string.IsNullOrWhiteSpace(term) ? null : term.Trim(), top: 300);
            // ListAsync is not given the token, so a search cancelled while its query runs is
            // caught here. Its result is dropped instead of overwriting newer results.
            if (cts.IsCancellationRequested) return;
            List.ItemsSource = data;
            MsgText.Text = data.Count == 0 ? "Kayıtlı tedarikçi yok." : $"{data.Count} tedarikçi";
        }
        catch (OperationCanceledException) { /* yeni tuşla iptal */ }
        catch (Exception ex) { MsgText.Text = "Arama hatası: " + ex.Message; }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
        => _ = LoadAsync(SearchBox.Text);

    /// <summary>
    /// Double-click goes through the same selection check as the Seç button.
    /// </summary>
    private void List_DoubleClick(object sender, MouseButtonEventArgs e)
        => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Supplier s)
        {
            MsgText.Text = "Listeden bir tedarikçi seçin ya da 'Yeni oluştur'.";
            return;
        }
        Picked = s;
        CreateNew = false;
        DialogResult = true;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        Picked = null;
        CreateNew = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
