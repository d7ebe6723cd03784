namespace CalneFen.Desktop.Models;

/// <summary>
/// A letterhead of the business office: sender, default VAT rate, logo and signature (paths relative
/// to the office-assets folder).
/// </summary>
public sealed class BusinessProfile
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ProfileName { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public decimal DefaultVatRate { get; set; } = 19m;
    public string LogoPath { get; set; } = string.Empty;
    public string SignaturePath { get; set; } = string.Empty;

    public string DisplayName => !string.IsNullOrWhiteSpace(ProfileName)
        ? ProfileName.Trim()
        : string.IsNullOrWhiteSpace(SenderName) ? "Briefkopf" : SenderName.Trim();

    public BusinessProfile Clone() => (BusinessProfile)MemberwiseClone();
}
