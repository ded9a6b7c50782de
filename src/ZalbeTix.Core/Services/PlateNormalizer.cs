using System.Linq;

namespace ZalbeTix.Core.Services;

/// <summary>
/// Müşteri tekilleştirme anahtarları.
/// </summary>
public static class PlateNormalizer
{
    /// <summary>Plakayı saf alfanümerik büyük harfe indirger: "34 abc 123" → "34ABC123".</summary>
    public static string Normalize(string plate) =>
        (plate ?? string.Empty)
        .Replace(" ", "").Replace("-", "").Replace(".", "")
        .ToUpperInvariant();

    /// <summary>
    /// Telefonun son 10 hanesi: +90534…, 0534…, 534… → "534…".
    /// </summary>
    public static string PhoneCore(string phone)
    {
        var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
        return digits.Length <= 10 ? digits : digits[^10..];
    }
}
