/*
 * Asks for one line of text, with the title, subtitle, label, starting value and OK caption all
 * given by the caller. On OK the trimmed text goes into Value, and the dialog closes unless the
 * field is required and empty.
 */
using System.Windows;

namespace ZalbeTix.WPF.Views.Dialogs;

/// <summary>Generic single-line input dialog.</summary>
public partial class TextInputDialog : DialogBase
{
    private readonly bool _required;

    /// <summary>The typed value, trimmed.</summary>
    public string Value { get; private set; } = string.Empty;

    public TextInputDialog(string title, string subtitle, string label,
        string? initial = null, string okText = "Tamam", bool required = true)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        SubText.Text = subtitle;
        LabelText.Text = label;
        ValueBox.Text = initial ?? "";
        OkBtn.Content = okText;
        _required = required;
        // Selecting the whole initial value lets the user replace it by typing straight away.
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Value is set before the check, so it holds the trimmed text even when the dialog stays
        // open. An input of "   " trims to empty and is refused when required.
        Value = ValueBox.Text.Trim();
        if (_required && Value.Length == 0)
        {
            ErrText.Text = "Bu alan boş bırakılamaz.";
            return;
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
