/*
 * Shows a searchable list of recently issued invoices and lets the user cancel one, issue a return
 * for one, or open its linked service ticket. Navigation to the view and each search-term change
 * start a reload from the ledger service, as does a successful cancel or return. Overlapping loads
 * share _loadSeq so that only the newest one fills Items and the summary.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

public partial class IssuedInvoicesViewModel : ViewModelBase, INavigatedTo
{
    private readonly IIssuedInvoiceService _ledger;
    private readonly IInvoiceFlow _flow;
    private readonly INavigationService _nav;
    private readonly Func<int?, int?, ServiceTicketEditorViewModel> _editorFactory;
    private readonly ILogger<IssuedInvoicesViewModel> _logger;
    /// <summary>
    /// Each load increments this counter, so a load can tell when a newer load has started.
    /// </summary>
    private int _loadSeq;

    public IssuedInvoicesViewModel(
        IIssuedInvoiceService ledger, IInvoiceFlow flow,
        INavigationService nav, Func<int?, int?, ServiceTicketEditorViewModel> editorFactory,
        ILogger<IssuedInvoicesViewModel> logger)
    {
        _ledger = ledger; _flow = flow; _nav = nav; _editorFactory = editorFactory; _logger = logger;
    }

    public bool CanManage => _flow.CanIssue;
    public ObservableCollection<IssuedInvoice> Items { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _searchTerm = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private string _summaryText = string.Empty;

    public void OnNavigatedTo() => _ = LoadAsync();

    partial void OnSearchTermChanged(string value) => _ = LoadAsync();

    [RelayCommand]
    private async Task LoadAsync()
    {
        var seq = ++_loadSeq;
        IsBusy = true;
        try
        {
            var list = await _ledger.ListRecentAsync(SearchTerm, 500);
            // If load 1 is still awaiting when a keystroke starts load 2, _loadSeq is 2. Load 1
            // returns here and drops its results, and its finally block leaves IsBusy to load 2.
            if (seq != _loadSeq) return;
            Items.Clear();
            foreach (var i in list) Items.Add(i);
            IsEmpty = Items.Count == 0;

            // Basit özet: satış - iade
            decimal sales = list.Where(r => r.Kind == IssuedInvoiceKind.Sale && r.Status == IssuedInvoiceStatus.Issued).Sum(r => r.Gross);
            // Any kind other than Sale counts as a return. Only Issued rows enter either total,
            // while rows flagged IsCancelled are only counted.
            decimal returns = list.Where(r => r.Kind != IssuedInvoiceKind.Sale && r.Status == IssuedInvoiceStatus.Issued).Sum(r => r.Gross);
            int cancelled = list.Count(r => r.IsCancelled);
            SummaryText = $"{list.Count} belge · satış {sales:#,##0.00} ₺ · iade {returns:#,##0.00} ₺" +
                          (cancelled > 0 ? $" · {cancelled} iptal" : "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Faturalar yüklenemedi");
            StatusMessage = "Yükleme hatası: " + ex.Message;
        }
        finally { if (seq == _loadSeq) IsBusy = false; }
    }

    /// <summary>Faturayı iptal et.</summary>
    [RelayCommand]
    private async Task CancelAsync(IssuedInvoice? inv)
    {
        if (inv == null || !inv.CanCancel) return;
        if (await _flow.CancelIssuedAsync(inv))
        {
            StatusMessage = "✖ İptal edildi: " + (inv.InvoiceNo ?? inv.Uuid);
            await LoadAsync();
        }
    }

    /// <summary>Bu satışın iadesini kes.</summary>
    [RelayCommand]
    private async Task ReturnAsync(IssuedInvoice? inv)
    {
        if (inv == null || !inv.CanReturn) return;
        // Returns are issued per service ticket, so an invoice without a ServiceTicketId does
        // nothing even when CanReturn is true.
        if (inv.ServiceTicketId is int ticketId && await _flow.ReturnForTicketAsync(ticketId))
        {
            StatusMessage = "✓ İade faturası kesildi";
            await LoadAsync();
        }
    }

    /// <summary>İlişkili servis fişini aç.</summary>
    [RelayCommand]
    private void OpenTicket(IssuedInvoice? inv)
    {
        // Invoices with no linked ticket are ignored. Otherwise the editor factory gets the ticket
        // id and null.
        if (inv?.ServiceTicketId is { } id)
            _nav.NavigateTo(_editorFactory(id, null));
    }
}
