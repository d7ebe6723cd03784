namespace CalneFen.Desktop.Models;

/// <summary>
/// A recipient in the business office's customer list.
/// </summary>
public sealed class CustomerRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string CustomerNumber { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string CityLine { get; set; } = string.Empty;

    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "Neuer Kunde" : Name.Trim();

    public CustomerRecord Clone() => (CustomerRecord)MemberwiseClone();
}
