/*
 * Collects one free-form service line (description, part or labour, quantity, unit price, cost)
 * and hands it back through Result once it passes validation. While the description is typed, each
 * change starts a suggestion lookup: through the supplied provider after a 250 ms pause, or else
 * by filtering the local list. Only the newest lookup may fill the popup. Choosing a suggestion
 * fills the description and kind, and fills price and cost only where the user has not already
 * entered them. Every programmatic write to the description is wrapped in _suppressSuggest so that
 * it does not start a new lookup.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;
using ZalbeTix.WPF.ViewModels;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Serbest servis kalemi dialogu (tüm servisler). Açıklama yazarken geçmiş eşleşmeleri
/// otomatik önerir; seçince fiyat/maliyet/tür alanlarını doldurur.</summary>
public partial class FreeLineDialog : DialogBase
{
    /// <summary>Cihaz/marka bilgisiyle öneri listesi sağlayıcı (term, top → öneriler). Verilirse
    /// yerel fallback yerine onu çağırır.</summary>
    public delegate Task<IReadOnlyList<ServiceLineSuggestion>> SuggestionProvider(string term, int top);

    /// <summary>
    /// Stays null unless OK passes every check, so callers should read it only after a true dialog
    /// result.
    /// </summary>
    public ServiceLineDraft? Result { get; private set; }

    private readonly SuggestionProvider? _provider;
    private readonly IReadOnlyList<ServiceLineSuggestion> _fallback;
    /// <summary>
    /// True while code itself writes DescBox; DescBox_TextChanged then skips the lookup so the
    /// popup does not open on prefill or after applying a suggestion.
    /// </summary>
    private bool _suppressSuggest;
    /// <summary>
    /// Token source of the newest lookup; it is cancelled by the next keystroke, by ApplySuggestion
    /// and when the window closes.
    /// </summary>
    private CancellationTokenSource? _sugCts;

    public FreeLineDialog(ServiceLineDraft? initial, IReadOnlyList<ServiceLineSuggestion> suggestions,
        string title, bool canViewCost, SuggestionProvider? provider = null)
    {
        InitializeComponent();
        _fallback = suggestions;
        _provider = provider;

        TitleText.Text = title;
        if (!canViewCost) CostPanel.Visibility = Visibility.Collapsed;

        if (initial != null)
        {
            _suppressSuggest = true;
            DescBox.Text = initial.Description;
            KindLabor.IsChecked = initial.Kind == ServiceItemKind.Labor;
            KindPart.IsChecked = initial.Kind != ServiceItemKind.Labor;
            QtyBox.Text = DecimalInput.Format(initial.Quantity);
            PriceBox.Text = DecimalInput.Format(initial.UnitPrice);
            // A zero cost is shown as empty, which lets a later suggestion fill it, because
            // ApplySuggestion only writes into an empty cost box.
            CostBox.Text = initial.Cost > 0 ? DecimalInput.Format(initial.Cost) : "";
            _suppressSuggest = false;
        }

        Loaded += (_, _) =>
        {
            // Popup kendi compose surface'i; ekrandaki büyütme buraya taşınsın,
            // genişlik de ölçülen hücreden (scale-korumalı) gelsin.
            var sc = UiScale.ScaleOf(this);
            // The popup renders on its own surface, so the window scale is copied onto its root; a
            // scale within 0.001 of 1 gets the identity transform.
            SugRoot.LayoutTransform = Math.Abs(sc - 1.0) > 0.001 ? new System.Windows.Media.ScaleTransform(sc, sc) : System.Windows.Media.Transform.Identity;
            SugRoot.Width = DescBox.ActualWidth;
            DescBox.Focus();
            DescBox.SelectAll();
        };
        Closed += (_, _) => _sugCts?.Cancel();
    }

    private void DescBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSuggest) return;
        var term = DescBox.Text.Trim();
        // An empty term closes the popup without cancelling the running lookup; that lookup's
        // result is later dropped by the text check in SuggestAsync.
        if (term.Length < 1) { SugPopup.IsOpen = false; return; }

        _sugCts?.Cancel();
        var cts = _sugCts = new CancellationTokenSource();
        // Fire-and-forget; SuggestAsync catches its own failures and reports nothing back.
        _ = SuggestAsync(term, cts.Token);
    }

    private async Task SuggestAsync(string term, CancellationToken ct)
    {
        IReadOnlyList<ServiceLineSuggestion> list;
        try
        {
            if (_provider != null)
            {
                // A keystroke within 250 ms cancels this delay, which throws
                // TaskCanceledException, so only a pause reaches the provider; the provider call
                // itself is not given the token.
                await Task.Delay(250, ct); // debounce — her tuşta ağ çağrısı atma
                list = await _provider(term, 15);
            }
            else
            {
                // Case-insensitive substring match in list order, capped at 15 like the provider
                // request.
                list = _fallback.Where(s => s.Description.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                                .Take(15).ToList();
            }
        }
        catch (TaskCanceledException) { return; }
        catch
        {
            // Any other provider failure falls back to the same local filter instead of showing an
            // error.
            list = _fallback.Where(s => s.Description.Contains(term, StringComparison.CurrentCultureIgnoreCase))
                            .Take(15).ToList();
        }

        // IsLoaded turns false once the window closes, so a late result never touches closed
        // controls.
        if (ct.IsCancellationRequested || !IsLoaded) return;
        // Bu arada yazı değiştiyse eski sonucu gösterme
        if (!string.Equals(DescBox.Text.Trim(), term, StringComparison.Ordinal)) return;

        SugList.ItemsSource = list;
        SugRoot.Width = DescBox.ActualWidth; // büyütme popup genişliğindeki farkı kompanse
        // Tek öneri zaten yazılanla birebir aynıysa açma
        SugPopup.IsOpen = list.Count > 0 && !(list.Count == 1 && string.Equals(list[0].Description, term, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Acts only while the popup is open; otherwise the keys keep their normal form behaviour.
    /// </summary>
    private void DescBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!SugPopup.IsOpen) return;
        if (e.Key == Key.Down)
        {
            SugList.Focus();
            // Down moves focus into the list and onto the first item, so Enter and Escape are then
            // handled by SugList_KeyDown.
            SugList.SelectedIndex = 0;
            (SugList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            SugPopup.IsOpen = false; // Enter sadece önerileri kapatsın, formdaki OK'a gitmesin
            e.Handled = true;
        }
        else if (e.Key == Key.Tab && SugList.Items.Count == 1)
        {
            // Tab with exactly one suggestion applies it directly; with several it moves on and
            // leaves the popup to close by itself.
            SugList.SelectedIndex = 0;
            ApplySuggestion();
            e.Handled = true;
        }
    }

    private void SugList_Click(object sender, MouseButtonEventArgs e) => ApplySuggestion();

    private void SugList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { ApplySuggestion(); e.Handled = true; }
        else if (e.Key == Key.Escape) { SugPopup.IsOpen = false; DescBox.Focus(); e.Handled = true; }
    }

    /// <summary>
    /// Fills the form from the selected suggestion. Example: if the price box holds 150 and the
    /// cost box is empty, a suggestion with LastUnitPrice 120 and LastCost 80 leaves the price at
    /// 150 and sets the cost to 80.
    /// </summary>
    private void ApplySuggestion()
    {
        if (SugList.SelectedItem is not ServiceLineSuggestion s) return;
        _sugCts?.Cancel();
        _suppressSuggest = true;
        DescBox.Text = s.Description;
        // Fiyat/maliyet kullanıcı zaten yazdıysa ezme
        if (string.IsNullOrWhiteSpace(PriceBox.Text) || DecimalInput.Parse(PriceBox.Text) == 0)
            PriceBox.Text = DecimalInput.Format(s.LastUnitPrice);
        if (string.IsNullOrWhiteSpace(CostBox.Text) && s.LastCost > 0)
            CostBox.Text = DecimalInput.Format(s.LastCost);
        KindLabor.IsChecked = s.Kind == (byte)ServiceItemKind.Labor;
        KindPart.IsChecked = s.Kind != (byte)ServiceItemKind.Labor;
        _suppressSuggest = false;
        SugPopup.IsOpen = false;
        // Focus jumps to the price, the field most often changed after choosing a suggestion.
        PriceBox.Focus();
        PriceBox.SelectAll();
    }

    /// <summary>
    /// Checks run in order, description, then quantity, then price and cost, and the first failure
    /// shows its message and stops; the cost box is read even when its panel is hidden.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var desc = DescBox.Text.Trim();
        // 1 is passed as the parse default for the quantity, so a blank field can still pass the
        // greater-than-zero check.
        var qty = DecimalInput.Parse(QtyBox.Text, 1m);
        var price = DecimalInput.Parse(PriceBox.Text);
        var cost = DecimalInput.Parse(CostBox.Text);

        if (desc.Length == 0) { ErrText.Text = "Açıklama zorunlu."; DescBox.Focus(); return; }
        if (qty <= 0) { ErrText.Text = "Adet 0'dan büyük olmalı."; QtyBox.Focus(); return; }
        if (price < 0 || cost < 0) { ErrText.Text = "Fiyat/maliyet negatif olamaz."; return; }

        Result = new ServiceLineDraft
        {
            Description = desc,
            Kind = KindLabor.IsChecked == true ? ServiceItemKind.Labor : ServiceItemKind.Part,
            Quantity = qty,
            UnitPrice = price,
            Cost = cost
        };
        // Setting DialogResult closes the dialog; the failing branches above leave it open for
        // correction.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
