namespace ZalbeTix.WPF.ViewModels;

/// <summary>Bir servise atanmış usta seçeneği (Id + ad). Id=0 → atanmadı.</summary>
public sealed record UserOption(int Id, string Name)
{
    /// <summary>Boş / atanmadı seçeneği için sabit.</summary>
    public static readonly UserOption None = new(0, "— usta atanmadı —");

    public override string ToString() => Name;
}
