/*
 * Builds the right-side module panel: a fixed tile catalogue, a live row per tile, and helpers
 * that relate screens to tiles. NavMenu.Catalogue sets the panel order, and Visible filters it by
 * the current session's permissions. Each shown tile can be wrapped in a MenuEntry, whose Info,
 * Badge, BadgeColor and IsSelected change at runtime. CodeFor maps the active view model to one of
 * the same code constants the tiles carry; a ticket editor maps to NEW only while IsNew, otherwise
 * to DASHBOARD. IsShellScreen is false whenever no one is logged in, whatever the screen.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalbeTix.Core.Services;

namespace ZalbeTix.WPF.ViewModels;

/// <summary>Sağ taraftaki modül panelinin kataloğu — sıra ve görünüm.</summary>
public sealed record NavTile(string Code, string Title, string Subtitle, string Icon, string Color, string PermissionCode);

/// <summary>Panelde bir hedef için gösterilen satır + anlık bilgileri (sıra sayısı vb.).</summary>
public partial class MenuEntry : ObservableObject
{
    /// <summary>
    /// Seeds the live fields from the tile, so a row has text and a badge colour before any runtime
    /// counts are set.
    /// </summary>
    public MenuEntry(NavTile tile)
    {
        Tile = tile;
        // varsayılan 1. satır: tile açıklaması
        _info = tile.Subtitle;
        // Runs after the field initializer, so every entry built here takes the tile's Color
        // instead of the default blue.
        _badgeColor = tile.Color;
    }

    /// <summary>
    /// Fixed for the entry's lifetime; only the observable fields below change.
    /// </summary>
    public NavTile Tile { get; }

    /// <summary>
    /// The generated IsSelected property raises change notifications, so the panel's highlight
    /// follows updates to it.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    /// <summary>Tile'ın altında ince yazan bilgi (örn. "3 bekliyor · 1 hazır / İzmir Plaka" veya "Konuklar").</summary>
    [ObservableProperty] private string _info;

    /// <summary>Rozet sayısı (sıra sayısı). Boş ise rozet gösterilmez.</summary>
    [ObservableProperty] private string _badge = string.Empty;

    /// <summary>Rozet rengi — varsayılan olarak tile'ın Color değeri.</summary>
    [ObservableProperty] private string _badgeColor = "#FF3B82F6";
}

/// <summary>Modül → sağ panel haritası. Yeni modül eklenince buraya bir kayıt daha.</summary>
public static class NavMenu
{
    /// <summary>
    /// These codes are shared by the tiles' Code values and by CodeFor, so a renamed constant
    /// changes both sides together.
    /// </summary>
    public const string Dashboard = "DASHBOARD";
    public const string NewTicket = "NEW";
    public const string Customers = "CUSTOMERS";
    public const string Catalog = "CATALOG";
    public const string Reports = "REPORTS";
    public const string Efatura = "EFATURA";
    public const string Invoices = "INVOICES";
    public const string Suppliers = "SUPPLIERS";
    public const string Quotes = "QUOTES";
    public const string FollowUps = "FOLLOWUPS";
    public const string Users = "USERS";
    public const string Settings = "SETTINGS";
    /// <summary>
    /// Has no tile in Catalogue, and CodeFor never returns it.
    /// </summary>
    public const string Logout = "LOGOUT";

    /// <summary>
    /// Array order is display order. An empty PermissionCode means the tile is always shown.
    /// Efatura and Invoices share ManageEfatura, so they appear or hide together.
    /// </summary>
    public static readonly NavTile[] Catalogue =
    {
        new(Dashboard, "Servis Panosu", "Açık işler, durumlar, arama", "🔧", "#FF3B82F6", ""),
        new(NewTicket, "Yeni İş Emri", "Araç kabul, arıza kaydı", "➕", "#FF2E7D32", ""),
        new(Customers, "Müşteriler", "Cari kartlar, geçmiş", "👤", "#FF0F766E", ""),
        new(Quotes, "Teklif & Sipariş", "Teklif ver, siparişi iş emrine çevir", "📝", "#FF1D4ED8", PermissionCodes.ManageQuotes),
        new(FollowUps, "Müşteri Takip", "Hatırlatma, SMS, arama planı", "📞", "#FFBE123C", ""),
        new(Catalog, "Envanter", "Parça / işçilik, stok, alım", "📦", "#FF7C3AED", PermissionCodes.ManageCatalog),
        new(Reports, "Raporlar", "Ciro, kâr, tahsilat", "📊", "#FF00838F", PermissionCodes.ViewReports),
        new(Efatura, "e-Fatura (Gelen)", "Alış faturası → ürün + stok", "🧾", "#FFB45309", PermissionCodes.ManageEfatura),
        new(Invoices, "Kesilen Faturalar", "Satış, iade, iptal", "🧾", "#FF6D28D9", PermissionCodes.ManageEfatura),
        new(Suppliers, "Tedarikçiler", "Alış carisi, borç, ödeme", "🏭", "#FF6D4C41", PermissionCodes.ManageSuppliers),
        new(Users, "Kullanıcılar", "Kullanıcı ve roller", "🔐", "#FF8E24AA", PermissionCodes.ManageUsers),
        new(Settings, "Ayarlar", "İşletme, KDV, yazıcı, SQL", "⚙", "#FF455A64", PermissionCodes.ManageSettings),
    };

    /// <summary>
    /// Where is deferred, so permissions are checked each time the result is enumerated. Example: a
    /// session lacking only ViewReports yields 11 of the 12 tiles.
    /// </summary>
    public static IEnumerable<NavTile> Visible() =>
        Catalogue.Where(t => string.IsNullOrEmpty(t.PermissionCode) || Services.CurrentSession.HasPermission(t.PermissionCode));

    /// <summary>ViewModel → modül kodu. Kod tanımlanmayan ekranlar null döndürür.</summary>
    public static string? CodeFor(object? vm) => vm switch
    {
        ServiceDashboardViewModel => NavMenu.Dashboard,
        ServiceTicketEditorViewModel t => t.IsNew ? NavMenu.NewTicket : NavMenu.Dashboard,
        CustomersViewModel => NavMenu.Customers,
        QuotesViewModel => NavMenu.Quotes,
        FollowUpsViewModel => NavMenu.FollowUps,
        CatalogViewModel => NavMenu.Catalog,
        ReportsViewModel => NavMenu.Reports,
        EfaturaInboxViewModel => NavMenu.Efatura,
        IssuedInvoicesViewModel => NavMenu.Invoices,
        SuppliersViewModel => NavMenu.Suppliers,
        UsersViewModel => NavMenu.Users,
        SettingsViewModel => NavMenu.Settings,
        _ => null,
    };

    /// <summary>Oturum açıkken ve ekran boş ya da Login/Lisans/Bağlantı değilken true döner.</summary>
    public static bool IsShellScreen(object? vm) =>
        Services.CurrentSession.IsLoggedIn && vm is not (null or LoginViewModel or LicenseViewModel or ConnectionSettingsViewModel);
}
