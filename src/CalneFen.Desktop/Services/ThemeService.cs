using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Puts the theme's brushes and metrics into the application's resources. Windows reach them as
/// DynamicResource, so a change shows at once; Apply is cheap enough for every slider tick.
/// </summary>
public sealed class ThemeService
{
    private Style? _commanderButtonStyle;

    public void Apply(ThemeSettings theme)
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;

        foreach (var (key, value) in ColorsOf(theme))
        {
            if (!TryNormalizeHex(value, out var hex)) continue;
            // Only normalized hex reaches the converter, so bad input cannot throw. An invalid
            // color keeps the previous brush.
            var color = (Color)ColorConverter.ConvertFromString(hex);
            // Replacing a resource makes every DynamicResource user re-evaluate. Skipping
            // unchanged colors keeps slider ticks cheap.
            if (resources[key + "Brush"] is SolidColorBrush current && current.Color == color) continue;
            var brush = new SolidColorBrush(color);
            // A frozen brush has no change tracking and can be shared across threads.
            brush.Freeze();
            resources[key + "Brush"] = brush;
        }

        // Out-of-range values are pulled into range, e.g. 2.0 becomes 1.30. At 1.2 the font sizes
        // are 15.6, 13.2 and 21.6.
        var fontScale = Math.Clamp(theme.FontScale, 0.85, 1.30);
        var density = Math.Clamp(theme.Density, 0.80, 1.30);
        resources["ThemeCornerRadius"] = new CornerRadius(Math.Clamp(theme.CornerRadius, 0, 28));
        resources["ThemeFontScale"] = fontScale;
        resources["ThemeDensity"] = density;
        resources["ThemeFontSize"] = Math.Round(13 * fontScale, 1);
        resources["ThemeSmallFontSize"] = Math.Round(11 * fontScale, 1);
        resources["ThemeHeadingFontSize"] = Math.Round(18 * fontScale, 1);
        // At density 1.0 this is 8,4,8,4, the same as the commander button default.
        resources["ThemeControlPadding"] = new Thickness(8 * density, 4 * density, 8 * density, 4 * density);

        // Defaults until the main window sets them by its density mode.
        if (!resources.Contains("IconFont")) resources["IconFont"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        if (!resources.Contains("UiInputMinHeight")) resources["UiInputMinHeight"] = 29.0;
        if (!resources.Contains("UiCommanderButtonPadding")) resources["UiCommanderButtonPadding"] = new Thickness(8, 4, 8, 4);
        if (!resources.Contains("UiCommanderButtonMinHeight")) resources["UiCommanderButtonMinHeight"] = 29.0;
        if (!resources.Contains("UiCommanderButtonFontSize")) resources["UiCommanderButtonFontSize"] = 11.5;
        // Built once and reused. Its setters use DynamicResource, so they follow later changes
        // without a rebuild.
        resources["CommanderButton"] = _commanderButtonStyle ??= CreateCommanderButtonStyle();
    }

    /// <summary>
    /// Builds a new list and new settings objects on every call.
    /// </summary>
    public static IReadOnlyList<ThemePreset> GetPresets() =>
    [
        new("Windows hell", "Helles Windows-Design mit blauem Akzent", ThemeSettings.CreateWindowsLight()),
        new("Windows dunkel", "Dunkles Windows-Design mit hellblauem Akzent", ThemeSettings.CreateWindowsDark()),
        new("Darkmode Petrol & Gold", "Dunkles Petrol mit goldenem Akzent", ThemeSettings.CreateDefault())
    ];

    /// <summary>Accepts #RRGGBB and #AARRGGBB (the # may be left out) and returns it as upper-case #-form.</summary>
    public static bool TryNormalizeHex(string? value, out string normalized)
    {
        var hex = (value ?? string.Empty).Trim().TrimStart('#');
        // Three-digit shorthand such as "#abc" is rejected. Only 6 or 8 hex digits pass.
        if (hex.Length is 6 or 8 && hex.All(Uri.IsHexDigit))
        {
            normalized = "#" + hex.ToUpperInvariant();
            return true;
        }

        normalized = string.Empty;
        return false;
    }

    private static IEnumerable<(string Key, string Value)> ColorsOf(ThemeSettings theme) =>
    [
        ("Accent", theme.Accent), ("AccentHover", theme.AccentHover), ("AccentMuted", theme.AccentMuted),
        ("OnAccentText", theme.OnAccentText), ("WindowBackground", theme.WindowBackground), ("Surface", theme.Surface),
        ("SurfaceElevated", theme.SurfaceElevated), ("Sidebar", theme.Sidebar), ("TopBar", theme.TopBar),
        ("Input", theme.Input), ("Hover", theme.Hover), ("Selection", theme.Selection), ("Preview", theme.Preview),
        ("TextPrimary", theme.TextPrimary), ("TextSecondary", theme.TextSecondary), ("TextMuted", theme.TextMuted),
        ("Border", theme.Border), ("Success", theme.Success), ("Warning", theme.Warning), ("Danger", theme.Danger),
        ("OnWarningText", theme.OnWarningText), ("CloseHover", theme.CloseHover), ("CloseHoverText", theme.CloseHoverText)
    ];

    private static Style CreateCommanderButtonStyle()
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SurfaceElevatedBrush")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush")));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
        style.Setters.Add(new Setter(Control.PaddingProperty, new DynamicResourceExtension("UiCommanderButtonPadding")));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, new DynamicResourceExtension("UiCommanderButtonMinHeight")));
        style.Setters.Add(new Setter(Control.FontSizeProperty, new DynamicResourceExtension("UiCommanderButtonFontSize")));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 4, 4)));
        return style;
    }
}
