using ZalbeTix.Core.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>
/// Serviste kullanılan iş emri kalemi — entity'i sarar ve değişiklikleri bildirir.
/// </summary>
public class ServiceLine : ObservableObject
{
    public ServiceTicketItem Item { get; }

    public ServiceLine(ServiceTicketItem item) => Item = item;

    public string Description
    {
        get => Item.Description;
        set { if (Item.Description != value) { Item.Description = value; OnPropertyChanged(); } }
    }

    public ServiceItemKind Kind
    {
        get => Item.Kind;
        set
        {
            if (Item.Kind != value) { Item.Kind = value; OnPropertyChanged(); OnPropertyChanged(nameof(KindLabel)); OnPropertyChanged(nameof(IsLabor)); }
        }
    }

    public decimal Quantity
    {
        get => Item.Quantity;
        set
        {
            if (Item.Quantity == value || value <= 0) return;
            Item.Quantity = value;
            Item.LineTotal = Math.Round(Item.UnitPrice * value, 2);
            OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); OnPropertyChanged(nameof(Profit)); OnPropertyChanged(nameof(CostTotal));
        }
    }

    /// <summary>Müşteriye yansıyan satış birim fiyatı.</summary>
    public decimal UnitPrice
    {
        get => Item.UnitPrice;
        set
        {
            if (Item.UnitPrice == value) return;
            Item.UnitPrice = value;
            Item.LineTotal = Math.Round(value * Item.Quantity, 2);
            OnPropertyChanged(); OnPropertyChanged(nameof(LineTotal)); OnPropertyChanged(nameof(Profit));
        }
    }

    /// <summary>Parçanın birim maliyeti — kalem için; müşteri tarafında görünmez.</summary>
    public decimal Cost
    {
        get => Item.Cost;
        set
        {
            if (Item.Cost == value) return;
            Item.Cost = value;
            OnPropertyChanged(); OnPropertyChanged(nameof(Profit)); OnPropertyChanged(nameof(HasCost)); OnPropertyChanged(nameof(CostTotal));
        }
    }

    public decimal LineTotal => Item.LineTotal;

    /// <summary>Toplam maliyet (birim × miktar).</summary>
    public decimal CostTotal => Math.Round(Item.Cost * Item.Quantity, 2);

    /// <summary>Kalemin kârı.</summary>
    public decimal Profit => Item.Profit;

    /// <summary>Maliyet bilgisi var mı?</summary>
    public bool HasCost => Item.Cost > 0.005m;

    /// <summary>Labor mı (UI rozeti için)?</summary>
    public bool IsLabor => Item.Kind == ServiceItemKind.Labor;

    /// <summary>Kalem ikonu: labor → 🛠, parça/diğer → 🔩.</summary>
    public string KindLabel => Item.Kind == ServiceItemKind.Labor ? "🛠" : "🔩";

    /// <summary>Kalemin ekleme tarihi.</summary>
    public DateTime CreatedAt => Item.CreatedAt;

    /// <summary>Bu kalem daha önce kaydedilmiş mi?</summary>
    public bool IsSaved => Item.Id > 0 && Item.CreatedAt != default;

    /// <summary>Kayıt tarihi/saati; kaydedilmemiş satırda "yeni" yazar.</summary>
    public string CreatedAtText => IsSaved ? Item.CreatedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "🆕 yeni";

    /// <summary>Kaydet ardından CreatedAt entity'ye yazıldığında bağlı bağlama bu metodla yenilenir.</summary>
    public void NotifySaved()
    {
        OnPropertyChanged(nameof(CreatedAt));
        OnPropertyChanged(nameof(IsSaved));
        OnPropertyChanged(nameof(CreatedAtText));
    }
}

/// <summary>Yeni servis kalemi (açıklama/miktar/fiyat) eklemek için forma bağlanan taslak.</summary>
public sealed class ServiceLineDraft
{
    public ServiceItemKind Kind { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Quantity { get; set; } = 1m;
    public decimal UnitPrice { get; set; }
    /// <summary>Parçanın maliyeti.</summary>
    public decimal Cost { get; set; }
}
