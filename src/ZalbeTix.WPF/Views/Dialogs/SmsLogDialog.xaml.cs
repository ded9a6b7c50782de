/*
 * Once the window is shown, loads SMS records from the service, passing 300 and the optional
 * customer id. It binds them to the list and summarises the total and how many failed; a load
 * error replaces that summary.
 */
namespace ZalbeTix.WPF.Views.Dialogs;

using System.Windows;
using ZalbeTix.Core.Abstractions;
using ZalbeTix.Core.Entities;

/// <summary>SMS bildirim günlüğü — isteğe bağlı olarak tek müşteriye göre süzülür.</summary>
public partial class SmsLogDialog : DialogBase
{
    public SmsLogDialog(ISmsService sms, int? customerId = null, string? customerName = null)
    {
        InitializeComponent();
        // The title changes only when a customer id is given; a null name leaves the title ending
        // in the dash.
        if (customerId != null) TitleText.Text = "📨 SMS günlüğü — " + customerName;
        Loaded += async (_, _) =>
        {
            try
            {
                var list = await sms.ListAsync(300, customerId);
                List.ItemsSource = list;
                CountText.Text = list.Count == 0 ? "Henüz SMS yok" : $"{list.Count} kayıt · {list.Count(r => r.Status == SmsStatus.Failed)} hata";
            }
            catch (Exception ex) { CountText.Text = "Hata: " + ex.Message; }
        };
    }

    private void Close_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
