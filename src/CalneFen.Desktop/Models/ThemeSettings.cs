/*
 * Mutable theme holding colours as hex strings, plus corner radius, font scale and density. The
 * property initializers define the default petrol-and-gold dark theme. The factory methods build
 * the default and two other presets. Clone produces a separate copy, and ApplyFrom overwrites an
 * existing instance in place, so any code holding that reference sees the new values.
 */
namespace CalneFen.Desktop.Models;

public sealed class ThemeSettings
{
    /// <summary>
    /// These initializers are the default theme, and CreateDefault relies on them entirely, so
    /// changing a value here changes the default preset.
    /// </summary>
    public string Name { get; set; } = "Darkmode Petrol & Gold";
    public string Accent { get; set; } = "#E4B94F";
    public string AccentHover { get; set; } = "#F3CD6A";
    public string AccentMuted { get; set; } = "#3B3220";
    public string OnAccentText { get; set; } = "#17130B";
    public string WindowBackground { get; set; } = "#07100F";
    public string Surface { get; set; } = "#0E1B19";
    public string SurfaceElevated { get; set; } = "#162623";
    public string Sidebar { get; set; } = "#0A1513";
    public string TopBar { get; set; } = "#0C1917";
    public string Input { get; set; } = "#081512";
    public string Hover { get; set; } = "#1E322E";
    public string Selection { get; set; } = "#29473F";
    public string Preview { get; set; } = "#050C0B";
    public string TextPrimary { get; set; } = "#F7FAF9";
    public string TextSecondary { get; set; } = "#CCD8D5";
    public string TextMuted { get; set; } = "#91A9A3";
    public string Border { get; set; } = "#35504A";
    public string Success { get; set; } = "#57D6A0";
    public string Warning { get; set; } = "#F2C35E";
    public string Danger { get; set; } = "#FF727C";
    public string OnWarningText { get; set; } = "#17130B";
    public string CloseHover { get; set; } = "#C42B1C";
    public string CloseHoverText { get; set; } = "#FFFFFF";
    /// <summary>
    /// Numeric layout values; neither factory preset sets FontScale or Density, so they stay at
    /// 1.0.
    /// </summary>
    public double CornerRadius { get; set; } = 12;
    public double FontScale { get; set; } = 1.0;
    public double Density { get; set; } = 1.0;

    /// <summary>
    /// MemberwiseClone is a shallow copy; that is enough here because every property is a string or
    /// a double, but any mutable reference-type property would end up shared between original and
    /// copy.
    /// </summary>
    public ThemeSettings Clone() => (ThemeSettings)MemberwiseClone();

    /// <summary>
    /// Copies all 27 properties one by one while keeping this object's identity. A new property
    /// must be added here, or the target keeps its old value. A null source throws on the first
    /// access.
    /// </summary>
    public void ApplyFrom(ThemeSettings source)
    {
        Name = source.Name; Accent = source.Accent; AccentHover = source.AccentHover; AccentMuted = source.AccentMuted; OnAccentText = source.OnAccentText;
        WindowBackground = source.WindowBackground; Surface = source.Surface; SurfaceElevated = source.SurfaceElevated; Sidebar = source.Sidebar;
        TopBar = source.TopBar; Input = source.Input; Hover = source.Hover; Selection = source.Selection; Preview = source.Preview;
        TextPrimary = source.TextPrimary; TextSecondary = source.TextSecondary; TextMuted = source.TextMuted; Border = source.Border;
        Success = source.Success; Warning = source.Warning; Danger = source.Danger; OnWarningText = source.OnWarningText;
        CloseHover = source.CloseHover; CloseHoverText = source.CloseHoverText; CornerRadius = source.CornerRadius;
        FontScale = source.FontScale; Density = source.Density;
    }

    /// <summary>
    /// Returns an instance made only from the initializer defaults.
    /// </summary>
    public static ThemeSettings CreateDefault() => new();

    /// <summary>
    /// Overrides every colour, the name and CornerRadius (7 instead of 12); FontScale and Density
    /// keep their default of 1.0.
    /// </summary>
    public static ThemeSettings CreateWindowsDark() => new()
    {
        Name = "Windows dunkel", Accent = "#60CDFF", AccentHover = "#8ADFFF", AccentMuted = "#17344A", OnAccentText = "#07111A",
        WindowBackground = "#202020", Surface = "#272727", SurfaceElevated = "#2D2D2D", Sidebar = "#1F1F1F", TopBar = "#202020", Input = "#1E1E1E",
        Hover = "#323232", Selection = "#164A63", Preview = "#181818", TextPrimary = "#FFFFFF", TextSecondary = "#D6D6D6", TextMuted = "#9D9D9D",
        Border = "#3D3D3D", Success = "#6CCB5F", Warning = "#FCE100", Danger = "#FF99A4", OnWarningText = "#1A1A1A",
        CloseHover = "#C42B1C", CloseHoverText = "#FFFFFF", CornerRadius = 7
    };

    /// <summary>
    /// Same shape as CreateWindowsDark with a light palette; CloseHover and CloseHoverText match
    /// the defaults.
    /// </summary>
    public static ThemeSettings CreateWindowsLight() => new()
    {
        Name = "Windows hell", Accent = "#0067C0", AccentHover = "#005A9E", AccentMuted = "#DCEAF7", OnAccentText = "#FFFFFF",
        WindowBackground = "#F3F3F3", Surface = "#FFFFFF", SurfaceElevated = "#F9F9F9", Sidebar = "#F3F3F3", TopBar = "#FFFFFF", Input = "#FFFFFF",
        Hover = "#F0F0F0", Selection = "#DDEEFF", Preview = "#F1F1F1", TextPrimary = "#1A1A1A", TextSecondary = "#3F3F3F", TextMuted = "#737373",
        Border = "#D6D6D6", Success = "#0F7B45", Warning = "#9D5D00", Danger = "#C42B1C", OnWarningText = "#FFFFFF",
        CloseHover = "#C42B1C", CloseHoverText = "#FFFFFF", CornerRadius = 7
    };
}
