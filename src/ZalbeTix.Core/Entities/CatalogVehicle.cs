namespace ZalbeTix.Core.Entities;

/// <summary>
/// Araç marka kataloğu — servis fişinde marka/model seçimine kaynak olur.
/// </summary>
public sealed class VehicleBrand
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public override string ToString() => Name;
}

/// <summary>Bir markaya bağlı model.</summary>
public sealed class VehicleModel
{
    public int Id { get; set; }
    public int BrandId { get; set; }
    public string Name { get; set; } = string.Empty;
    public override string ToString() => Name;
}
