/*
 * Backs the price and labor catalog screen: it lists catalog items, fills in stock balances for
 * parts, and computes summary counters. Every filter change, navigation or successful dialog goes
 * through LoadAsync. LoadAsync reads the catalog, merges the on-hand map, and optionally narrows
 * to out-of-stock parts before replacing Items. A shared sequence number makes sure only the most
 * recent overlapping load publishes its rows and clears IsBusy.
 */
using System.Collections.ObjectModel;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Services;
using ZalbeTix.WPF.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Fiyat &amp; İşçilik Cetveli — parça kartları (fiyat/maliyet/marj, alış-stok) ve işçilik
/// pozları. Alış/stok ekranı: bakiye görünürü + sayım düzeltmesi + seçili parçanın
/// hareket dökümü.
/// </summary>
public partial class CatalogViewModel : ViewModelBase, INavigatedTo
{
	private readonly ICatalogService _catalog;
	private readonly IStockService _stock;
	private readonly ISupplierService _suppliers;
	private readonly INavigationService _nav;
	private readonly ILogger<CatalogViewModel> _logger;
	/// <summary>
	/// Incremented by each LoadAsync call. A load whose captured value no longer matches was
	/// superseded and must not touch Items or IsBusy.
	/// </summary>
	private int _loadSeq;

	/// <summary>
	/// Read from CurrentSession on each access, not cached.
	/// </summary>
	public bool CanViewCost => CurrentSession.CanViewCost;
	public ObservableCollection<CatalogItem> Items { get; } = new();

	public IReadOnlyList<KindFilter> KindFilters { get; } = new[]
	{
		new KindFilter("Tümü", null),
		new KindFilter("🔩 Parça", ServiceItemKind.Part),
		new KindFilter("🛠 İşçilik", ServiceItemKind.Labor)
	};

	[ObservableProperty] private KindFilter _selectedKind;
	[ObservableProperty] private string _searchTerm = string.Empty;
	[ObservableProperty] private bool _includeInactive;
	[ObservableProperty] private bool _onlyOutOfStock;
	[ObservableProperty] private bool _isBusy;
	[ObservableProperty] private string _statusMessage = string.Empty;
	[ObservableProperty] private bool _isEmpty;
	[ObservableProperty] private int _partCount;
	[ObservableProperty] private int _outOfStockCount;
	[ObservableProperty] private decimal _stockValue;

	public CatalogViewModel(ICatalogService catalog, IStockService stock, INavigationService nav,
		ISupplierService suppliers, ILogger<CatalogViewModel> logger)
	{
		_suppliers = suppliers;
		_catalog = catalog;
		_stock = stock;
		_nav = nav;
		_logger = logger;
		// Assigns the backing field rather than the generated property, so OnSelectedKindChanged
		// does not fire and start a load during construction.
		_selectedKind = KindFilters[0];
	}

	public void OnNavigatedTo() => _ = LoadAsync();

	/// <summary>
	/// These handlers start loads without awaiting them. Each search keystroke can begin a new
	/// load, and the sequence check keeps the last one's result.
	/// </summary>
	partial void OnSelectedKindChanged(KindFilter value) => _ = LoadAsync();
	partial void OnSearchTermChanged(string value) => _ = LoadAsync();
	partial void OnIncludeInactiveChanged(bool value) => _ = LoadAsync();
	partial void OnOnlyOutOfStockChanged(bool value) => _ = LoadAsync();

	private async Task LoadAsync()
	{
		var seq = ++_loadSeq;
		IsBusy = true;
		try
		{
			// A null Kind from the "all" filter is passed through as is. At most 2000 rows are
			// requested.
			var rows = await _catalog.ListAsync(SearchTerm, SelectedKind?.Kind, IncludeInactive, 2000);

			// Parçaların bakiyesini tek seferde doldur. Okunamazsa değer değişmez.
			try
			{
				// Only part ids are sent. A part missing from the returned map gets 0. If this
				// call throws, OnHand keeps whatever value the rows arrived with.
				var map = await _stock.GetOnHandMapAsync(rows.Where(r => r.Kind == ServiceItemKind.Part).Select(r => r.Id));
				foreach (var r in rows)
					if (r.Kind == ServiceItemKind.Part)
						r.OnHand = map.TryGetValue(r.Id, out var q) ? q : 0m;
			}
			catch (Exception ex) { _logger.LogWarning(ex, "Stok miktarları okunamadı"); }

			// "Sadece negatif/sıfır bakiyeli parçalar" filtresi (istemci tarafı; işçilik elenir).
			if (OnlyOutOfStock)
				rows = rows.Where(r => r.Kind == ServiceItemKind.Part && (r.OnHand ?? 0m) <= 0).ToList();

			// Checked after all awaits and before mutating Items, so a slower earlier load cannot
			// overwrite a newer one's rows.
			if (seq != _loadSeq) return;
			Items.Clear();
			foreach (var r in rows) Items.Add(r);
			IsEmpty = Items.Count == 0;
			// Özet sayaçlar (aktif parçalar üzerinden; işçilik bilerek hariç).
			var parts = Items.Where(i => i.Kind == ServiceItemKind.Part && i.IsActive).ToList();
			// Counted from Items, so while OnlyOutOfStock is on these reflect the filtered list.
			PartCount = parts.Count;
			OutOfStockCount = parts.Count(p => (p.OnHand ?? 0m) <= 0);
			// Negative balances count as zero. For example, OnHand 5 at Cost 12 adds 60, while
			// OnHand -3 adds 0.
			StockValue = parts.Sum(p => Math.Max(0m, p.OnHand ?? 0m) * p.Cost); // toplam stok maliyeti
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Envanter yüklenemedi");
			StatusMessage = $"Yükleme hatası: {ex.Message}";
		}
		finally
		{
			// A superseded load leaves IsBusy set, because the newer load still running owns it.
			if (seq == _loadSeq) IsBusy = false;
		}
	}

	[RelayCommand]
	private async Task AddAsync()
	{
		// A new item takes the selected filter's kind, falling back to Part when "all" is
		// selected.
		var dlg = new CatalogItemEditDialog(_catalog, null, SelectedKind?.Kind ?? ServiceItemKind.Part);
		if (dlg.ShowDialog() == true) await LoadAsync();
	}

	[RelayCommand]
	private async Task EditAsync(CatalogItem? i)
	{
		if (i is null) return;
		var dlg = new CatalogItemEditDialog(_catalog, i, i.Kind);
		if (dlg.ShowDialog() == true) await LoadAsync();
	}

	[RelayCommand]
	private async Task ToggleActiveAsync(CatalogItem? i)
	{
		if (i is null) return;
		// Flips the current IsActive value and reloads. On failure the list is not reloaded.
		try { await _catalog.SetActiveAsync(i.Id, !i.IsActive); await LoadAsync(); }
		catch (Exception ex) { StatusMessage = $"Hata: {ex.Message}"; }
	}

	/// <summary>Perakende alış (stok girişi) diyalogu.</summary>
	[RelayCommand]
	private async Task PurchaseAsync()
	{
		var dlg = new StockPurchaseDialog(_catalog, _stock, _suppliers);
		if (dlg.ShowDialog() == true)
		{
			StatusMessage = dlg.Summary;
			await LoadAsync();
		}
	}

	/// <summary>Parça bazlı sayım düzeltmesi (seçili parça).</summary>
	[RelayCommand]
	private async Task AdjustAsync(CatalogItem? i)
	{
		// Adjustment applies only to parts, since labor rows carry no stock.
		if (i is null || i.Kind != ServiceItemKind.Part) return;
		var dlg = new StockAdjustDialog(_stock, i);
		if (dlg.ShowDialog() == true)
		{
			StatusMessage = dlg.Summary;
			await LoadAsync();
		}
	}

	/// <summary>Seçili parçanın envanter hareket dökümü.</summary>
	[RelayCommand]
	private void History(CatalogItem? i)
	{
		if (i is null || i.Kind != ServiceItemKind.Part) return;
		try { new StockHistoryDialog(_stock, i).ShowDialog(); }
		catch (Exception ex) { StatusMessage = $"Geçmiş açılamadı: {ex.Message}"; }
	}

	/// <summary>"Sadece sıfır ve altı bakiyeli parçalar" görünümünü aç/kapat.</summary>
	[RelayCommand]
	private void ToggleOutOfStock() => OnlyOutOfStock = !OnlyOutOfStock;

	/// <summary>Toplu envanter sayımı diyalogu.</summary>
	[RelayCommand]
	private async Task CountAsync()
	{
		var dlg = new StockCountDialog(_catalog, _stock);
		if (dlg.ShowDialog() == true)
		{
			StatusMessage = dlg.Summary;
			await LoadAsync();
		}
	}

	/// <summary>
	/// Returns the load task directly, so the command stays busy until the reload finishes.
	/// </summary>
	[RelayCommand] private Task Refresh() => LoadAsync();
}
