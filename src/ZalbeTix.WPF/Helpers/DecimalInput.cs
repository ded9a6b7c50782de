/*
 * Reads and writes the amounts and quantities typed into text boxes. A comma or a dot may be the
 * decimal mark; when both appear, the last one is the decimal mark and the others group thousands,
 * so "1.234,5" and "1,234.5" both read 1234.5.
 */
using System.Globalization;

namespace ZalbeTix.WPF.Helpers;

public static class DecimalInput
{
    /// <summary>Metni sayıya çevirir; boş ya da okunamayan metinde <paramref name="fallback"/>.</summary>
    public static decimal Parse(string? text, decimal fallback = 0m)
    {
        var s = (text ?? "").Replace(" ", "").Replace("\u00a0", "");
        if (s.Length == 0) return fallback;
        var mark = Math.Max(s.LastIndexOf(','), s.LastIndexOf('.'));
        if (mark >= 0)
            s = s[..mark].Replace(",", "").Replace(".", "") + "." + s[(mark + 1)..];
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : fallback;
    }

    /// <summary>Kutuya yazılacak biçim: en çok iki ondalık, sıfırlar atılır (12,5).</summary>
    public static string Format(decimal value) => value.ToString("0.##", CultureInfo.CurrentCulture);
}
