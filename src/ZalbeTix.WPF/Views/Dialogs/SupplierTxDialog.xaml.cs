/*
 * Collects one account movement (amount, document number, date and note) but stores nothing
 * itself. The caller reads the public properties once DialogResult is true. The title and document
 * label come from the caller, so the same form serves differently labelled movements.
 */
using ZalbeTix.WPF.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Tedarikçi hesabı hareketi: tarih + tutar + belge no + açıklama.</summary>
public partial class SupplierTxDialog : DialogBase
{
    public decimal Amount { get; private set; }
    public string? DocNo { get; private set; }
    public DateTime Date { get; private set; } = DateTime.Today;
    public string? Note { get; private set; }

    /// <param name="docLabel">Belge no alanı etiketi.</param>
    public SupplierTxDialog(string title, string docLabel)
    {
        InitializeComponent();
        TitleText.Text = title;
        DocLbl.Text = docLabel;
        DatePick.SelectedDate = DateTime.Today;
        Loaded += (_, _) => AmountBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var amount = Helpers.DecimalInput.Parse(AmountBox.Text, 0m);
        // Zero and negative amounts are refused. The properties keep their defaults until every
        // check passes.
        if (amount <= 0)
        {
            ErrText.Text = "Tutar 0'dan büyük olmalı.";
            AmountBox.Focus();
            return;
        }
        Amount = amount;
        // A blank document number or note becomes null rather than an empty string. A cleared date
        // picker falls back to today.
        DocNo = string.IsNullOrWhiteSpace(DocBox.Text) ? null : DocBox.Text.Trim();
        Date = DatePick.SelectedDate ?? DateTime.Today;
        Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
