using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ZalbeTix.WPF.Services;

/// <summary>
/// Koyu / açık tema çalışma-zamanı geçişi. Renkler uygulama kaynaklarında aynı
/// anahtarlarla (Bg.Primary, Accent.Blue, …) durur; arayüz bunlara <c>DynamicResource</c>
/// ile bağlıdır → burada bu kaynakları değiştirince tüm yüzey anında güncellenir;
/// yeniden başlatma yok.
/// </summary>
public static class ThemeService
{
    public static event Action<AppTheme>? ThemeChanged;

    public static AppTheme Current { get; private set; } = AppTheme.Dark;

    /// <summary>Palet: (anahtar, koyu, açık).</summary>
    private static readonly (string Key, string Dark, string Light)[] Palette =
    {
        // ── Arka plan & yüzey ──
        ("Bg.Primary",   "#FF1E1F24", "#FFF1F4F8"),
        ("Bg.TopBar",    "#FF15161A", "#FFE3E8EF"),
        ("Bg.Panel",     "#FF26272E", "#FFFFFFFF"),
        ("Bg.Card",      "#FF2E2F37", "#FFEAEEF3"),
        ("Bg.Input",     "#FF1A1B20", "#FFFFFFFF"),
        // ── Metin ──
        ("Fg.Primary",   "#FFF3F4F6", "#FF16191D"),
        ("Fg.Muted",     "#FFA3A8B3", "#FF5B6470"),
        ("Fg.Faint",     "#FF7B8190", "#FF7C8594"),
        // ── Marka & durum vurguları ──
        ("Accent.Blue",  "#FF3B82F6", "#FF2563EB"),
        ("Accent.Green", "#FF2E7D32", "#FF2E7D32"),
        ("Accent.Red",   "#FFC62828", "#FFC62828"),
        ("Accent.Amber", "#FFD97706", "#FFB45309"),
        ("Accent.Purple","#FF7C3AED", "#FF6D28D9"),
        ("Accent.Teal",  "#FF0F766E", "#FF0F766E"),
        // ── Buton / border / overlay / seçim ──
        ("Surface.Button",  "#FF3A3B45", "#FFD5DBE3"),
        ("Surface.Hover",   "#FF454652", "#FFC6CED8"),
        ("Surface.Pressed", "#FF52535F", "#FFB7C0CC"),
        ("Border.Subtle",   "#FF34353D", "#FFD2D9E2"),
        ("Border.Strong",   "#FF484952", "#FFA9B4C2"),
        ("Overlay.Hover",   "#22FFFFFF", "#14000000"),
        ("Overlay.Press",   "#33000000", "#22000000"),
        ("Select.Bg",       "#FF1E3A5F", "#FFDBEAFE"),
        // ── Anlamsal metin renkleri ──
        ("Text.Success",    "#FF81C784", "#FF2E7D32"),
        ("Text.Danger",     "#FFEF9A9A", "#FFB71C1C"),
        ("Text.Warn",       "#FFFFB300", "#FF8D5A00"),
        ("Text.Info",       "#FF90CAF9", "#FF1565C0"),
        ("Text.Money",      "#FF69F0AE", "#FF1B7A3E"),
        // ── Büyük meblağ şeridi ──
        ("Total.Bg",        "#FF1B5E20", "#FF2E7D32"),
        ("Total.Fg",        "#FFFFFFFF", "#FFFFFFFF"),
        ("Total.FgSoft",    "#FFC8E6C9", "#FFE8F5E9"),
    };

    public static void Apply(AppTheme theme, bool persist = false)
    {
        var app = Application.Current;
        var res = app?.Resources;
        if (res == null) return;

        // Kaynaktaki fırçalar donmuş olabilir: rengini değiştirmek yerine her anahtar için
        // yeni, dondurulmuş bir SolidColorBrush konur.
        foreach (var e in Palette)
        {
            var hex = theme == AppTheme.Dark ? e.Dark : e.Light;
            try
            {
                var parsed = (Color)ColorConverter.ConvertFromString(hex);
                var brush = new SolidColorBrush(parsed);
                brush.Freeze();
                res[e.Key] = brush;
            }
            catch { /* tek bir renk hatası uygulamayı yıkmasın; mevcut fırça kalır */ }
        }
        Current = theme;
        if (persist) Save(theme);
        try { ThemeChanged?.Invoke(theme); } catch { }
    }

    /// <summary>Koyu ↔ açık tema arasında geçiş yapar.</summary>
    public static void Toggle(bool persist = true)
        => Apply(Current == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark, persist);

    /// <summary>Açılışta Apply — son seçilen tema (varsayılan: Dark).</summary>
    public static void ApplySaved()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var line = File.ReadAllText(ConfigPath).Trim();
                if (Enum.TryParse<AppTheme>(line, ignoreCase: true, out var t) && t != AppTheme.Dark)
                    Apply(t);
            }
        }
        catch { }
    }

    private static void Save(AppTheme theme)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, theme.ToString());
        }
        catch { }
    }

    private static string ConfigPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZalbeTix", "theme.cfg");
}
