/*
 * Holds a fixed set of six service-status choices, each with a display label and an ARGB hex
 * colour. The lookup helpers turn a status into its label or colour.
 */
using ZalbeTix.Core.Entities;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>Servis durumu seçenekleri (etiket + arkaplan renk hex'i).</summary>
public sealed class ServiceStatusOption
{
    public ServiceStatus Value { get; }
    public string Label { get; }
    public string Color { get; }

    private ServiceStatusOption(ServiceStatus value, string label, string color)
    {
        Value = value; Label = label; Color = color;
    }

    /// <summary>
    /// The order of this list is the order in which the choices are listed.
    /// </summary>
    public static readonly IReadOnlyList<ServiceStatusOption> All = new[]
    {
        new ServiceStatusOption(ServiceStatus.Open,       "🆕 Açık",        "#FF3B82F6"),
        new ServiceStatusOption(ServiceStatus.InProgress,"🔧 İşlemde",     "#FFE07B00"),
        new ServiceStatusOption(ServiceStatus.Waiting,   "⏸ Bekliyor",      "#FFB08800"),
        new ServiceStatusOption(ServiceStatus.Completed, "✅ Tamamlandı",   "#FF2E7D32"),
        new ServiceStatusOption(ServiceStatus.Delivered, "📦 Teslim Edildi","#FF607D8B"),
        new ServiceStatusOption(ServiceStatus.Cancelled, "❌ İptal",        "#FFC62828"),
    };

    /// <summary>
    /// Searches the six entries in turn. A status missing from the list shows its enum name.
    /// </summary>
    public static string LabelOf(ServiceStatus s) =>
        All.FirstOrDefault(o => o.Value == s)?.Label ?? s.ToString();

    /// <summary>
    /// A status missing from the list gets the fixed fallback colour instead.
    /// </summary>
    public static string ColorOf(ServiceStatus s) =>
        All.FirstOrDefault(o => o.Value == s)?.Color ?? "#FF424242";

    public override string ToString() => Label;
}
