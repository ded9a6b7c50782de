/*
 * Records one customer payment against an outstanding balance. The amount box starts at the full
 * remaining sum, the quick buttons set or raise it, and Ok_Click checks the amount before setting
 * Amount, Method and Note. Those properties only carry the entered payment after the dialog
 * returns true.
 */
using ZalbeTix.Core.Entities;
using ZalbeTix.WPF.Helpers;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class PaymentDialog : DialogBase
{
    public decimal Amount { get; private set; }
    public PaymentMethod Method { get; private set; }
    public string? Note { get; private set; }

    private readonly decimal _remaining;

    public PaymentDialog(decimal remaining)
    {
        InitializeComponent();
        _remaining = remaining;
        RemainingText.Text = $"Kalan: {remaining:#,##0.00} ₺";
        AmountBox.Text = DecimalInput.Format(remaining);
        Loaded += (_, _) => { AmountBox.Focus(); AmountBox.SelectAll(); };
    }

    private void Full_Click(object s, System.Windows.RoutedEventArgs e) => AmountBox.Text = DecimalInput.Format(_remaining);
    /// <summary>
    /// The half uses banker's rounding, so a remaining 100.01 gives 50.005, which rounds to 50.00
    /// and not 50.01.
    /// </summary>
    private void Half_Click(object s, System.Windows.RoutedEventArgs e) => AmountBox.Text = DecimalInput.Format(Math.Round(_remaining / 2, 2));
    private void Plus100_Click(object s, System.Windows.RoutedEventArgs e) => AmountBox.Text = DecimalInput.Format(DecimalInput.Parse(AmountBox.Text) + 100);
    private void Plus500_Click(object s, System.Windows.RoutedEventArgs e) => AmountBox.Text = DecimalInput.Format(DecimalInput.Parse(AmountBox.Text) + 500);

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var a = DecimalInput.Parse(AmountBox.Text);
        if (a <= 0) { ErrText.Text = "Tutar 0'dan büyük olmalı."; return; }
        // An amount more than half a cent above the remaining balance needs confirmation;
        // declining leaves the dialog open for editing.
        if (a > _remaining + 0.005m)
        {
            if (!MessageDialog.Confirm("Fazla ödeme", $"Tutar kalandan ({_remaining:#,##0.00} ₺) fazla. Yine de kaydedilsin mi?")) return;
        }
        Amount = a;
        // Cash is the fallback when none of the card, transfer or other choices is checked.
        Method = MCard.IsChecked == true ? PaymentMethod.Card : MTransfer.IsChecked == true ? PaymentMethod.Transfer : MOther.IsChecked == true ? PaymentMethod.Other : PaymentMethod.Cash;
        // A blank note is stored as null rather than as an empty string.
        Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;
}
