/*
 * Lets the user search customers and return one: each text change restarts a 200 ms wait and then
 * a query for up to 200 matches. Only the newest query fills the list, and OK or a double-click
 * stores the selected customer in Picked and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>
/// Müşteri seçici: arama kutusu açılınca müşterileri (200 ms debounce) çeker.
/// Çift tık / Enter seçer; seçim <see cref="Picked"/>'da.
/// </summary>
public partial class CustomerPickDialog : DialogBase
{
    private readonly ICustomerService _customers;
    /// <summary>
    /// Token source of the newest search; each LoadAsync cancels it and replaces it, so older
    /// searches stop early or drop their results.
    /// </summary>
    private CancellationTokenSource? _cts;

    public Customer? Picked { get; private set; }

    public CustomerPickDialog(ICustomerService customers, string? initialTerm = null)
    {
        InitializeComponent();
        _customers = customers;
        // Runs the first search once the window has loaded, with the initial term selected so that
        // typing replaces it.
        Loaded += async (_, _) =>
        {
            SearchBox.Text = initialTerm ?? "";
            SearchBox.Focus();
            SearchBox.SelectAll();
            await LoadAsync(SearchBox.Text);
        };
    }

    private async System.Threading.Tasks.Task LoadAsync(string? term)
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        try
        {
            await System.Threading.Tasks.Task.Delay(200, cts.Token);
            IReadOnlyList<Customer> data = await _customers.ListAsync(
                string.IsNullOrWhiteSpace(term) ? null : term.Trim(), top: 200);
            // ListAsync gets no token, so a search that is superseded while it runs still
            // finishes, and this check drops its result. Typing "a" then "ab" within 200 ms
            // cancels the first delay, and only "ab" is queried.
            if (cts.IsCancellationRequested) return;
            List.ItemsSource = data;
            MsgText.Text = data.Count == 0 ? "Müşteri bulunamadı." : $"{data.Count} müşteri";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MsgText.Text = "Arama hatası: " + ex.Message; }
    }

    private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => _ = LoadAsync(SearchBox.Text);

    private void List_DoubleClick(object sender, MouseButtonEventArgs e) => Ok_Click(sender, e);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (List.SelectedItem is not Customer c)
        {
            MsgText.Text = "Listeden bir müşteri seçin.";
            return;
        }
        Picked = c;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
