/*
 * Shows a modal message with an icon, a title, a body and an OK button, plus an optional cancel
 * button. The constructor is private, so callers go through Info, Error or Confirm, which build
 * and show the dialog in one call.
 */
using System.Windows;

namespace ZalbeTix.WPF.Views.Dialogs;

public partial class MessageDialog : DialogBase
{
    private MessageDialog(string icon, string title, string message, string okText, string? cancelText, bool danger)
    {
        InitializeComponent();
        IconText.Text = icon;
        TitleText.Text = title;
        BodyText.Text = message;
        OkBtn.Content = okText;
        // Dangerous confirmations swap the OK button to the BtnDanger style resource.
        if (danger) OkBtn.Style = (System.Windows.Style)FindResource("BtnDanger");
        if (cancelText == null) CancelBtn.Visibility = Visibility.Collapsed;
        else CancelBtn.Content = cancelText;
        // Odak doğru butonda olsun
        Loaded += (_, _) => OkBtn.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    public static void Info(string title, string message) =>
        new MessageDialog("ℹ", title, message, "Tamam", null, false).ShowDialog();

    public static void Error(string title, string message) =>
        new MessageDialog("⚠", title, message, "Tamam", null, false).ShowDialog();

    public static bool Confirm(string title, string message, string okText = "Evet", bool danger = false) =>
        new MessageDialog(danger ? "⚠" : "❓", title, message, okText, "Vazgeç", danger).ShowDialog() == true;
}
