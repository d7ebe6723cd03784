/*
 * Checks that settings survive a save and load, fall back to defaults when the file is damaged or
 * has null sections, and that colour and extension values are normalised.
 * ThemeService.TryNormalizeHex must accept six- or eight-digit hex in any case and refuse
 * everything else, and FileProgramAssociation must normalise an extension the same way
 * DocumentItem reports it. Tests that write the settings file share the AppData collection because
 * the data folder is redirected through an environment variable.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Tests;

[Collection("AppData")]
public sealed class SettingsTests
{
    [Fact]
    public void ChangedLayoutAndThemeSurviveSaveAndLoad()
    {
        using var folder = new TempFolder();
        var paths = TestAppPaths.Create(folder);
        // Confirms the redirected profile really puts the settings file inside the test's folder
        // before anything is written.
        Assert.StartsWith(folder.Path, paths.SettingsFile);
        var settings = new SettingsService(paths).Load();
        settings.Layout.ShowSecondaryPane = true;
        settings.Layout.DualPaneRatio = 0.3;
        settings.Layout.DetailsColumnOrder = ["Size", "Name", "Modified", "Kind"];
        settings.Layout.UiDensity = UiDensityMode.WindowsCompact;
        settings.Theme = ThemeSettings.CreateWindowsDark();
        settings.Theme.FontScale = 1.2;
        settings.Viewer.FileAssociations.Add(new FileProgramAssociation { Extension = ".docx", EditorPath = "winword.exe" });

        // Separate SettingsService instances for saving and loading make the values come from the
        // file, not from memory.
        new SettingsService(paths).Save(settings);
        // Clone is applied as well, so any field Clone failed to copy would also fail the
        // assertions.
        var loaded = new SettingsService(paths).Load().Clone();

        Assert.True(loaded.Layout.ShowSecondaryPane);
        Assert.Equal(0.3, loaded.Layout.DualPaneRatio);
        Assert.Equal(["Size", "Name", "Modified", "Kind"], loaded.Layout.DetailsColumnOrder);
        Assert.Equal(UiDensityMode.WindowsCompact, loaded.Layout.UiDensity);
        Assert.Equal(("Windows dunkel", 1.2), (loaded.Theme.Name, loaded.Theme.FontScale));
        Assert.Equal("winword.exe", Assert.Single(loaded.Viewer.FileAssociations).EditorPath);
    }

    [Fact]
    public void DamagedOrIncompleteSettingsGiveDefaults()
    {
        using var folder = new TempFolder();
        var paths = TestAppPaths.Create(folder);
        Directory.CreateDirectory(paths.DataDirectory);

        // Unparsable JSON must not throw; Load returns the default theme and the sidebar shown.
        File.WriteAllText(paths.SettingsFile, "{ kaputt");
        var damaged = new SettingsService(paths).Load();
        Assert.Equal(new AppSettings().Theme.Name, damaged.Theme.Name);
        Assert.True(damaged.Layout.ShowSidebar);

        // Every section is null here, so Load must replace each with defaults while keeping the
        // one value that is set, the schema version.
        File.WriteAllText(paths.SettingsFile, """{ "SchemaVersion": 30, "Theme": null, "Layout": null, "Viewer": { "FileAssociations": null }, "Scanner": null, "Workspaces": null, "Telemetry": null }""");
        var partial = new SettingsService(paths).Load();
        Assert.Equal(30, partial.SchemaVersion);
        Assert.Equal(30, partial.Clone().SchemaVersion);
        Assert.Empty(partial.Viewer.FileAssociations);
        // Telemetry falls back to off when its section is null.
        Assert.False(partial.Telemetry.Enabled);
    }

    [Fact]
    public void ThemeColoursAreNormalisedOrRefused()
    {
        // Surrounding spaces are trimmed, the digits are upper-cased and a leading # is added.
        Assert.True(ThemeService.TryNormalizeHex(" #d8ad48 ", out var rgb));
        Assert.Equal("#D8AD48", rgb);
        // Eight digits are accepted as alpha plus RGB.
        Assert.True(ThemeService.TryNormalizeHex("80ffffff", out var argb));
        Assert.Equal("#80FFFFFF", argb);
        // Five and seven digits, a non-hex digit, empty and null are all refused, and the out
        // value is then an empty string rather than null.
        foreach (var invalid in new[] { "#12345", "#GG0000", "#1234567", "", null })
        {
            Assert.False(ThemeService.TryNormalizeHex(invalid, out var none));
            Assert.Equal(string.Empty, none);
        }

        // Every built-in preset's accent colour must itself pass the check.
        Assert.All(ThemeService.GetPresets(), preset => Assert.True(ThemeService.TryNormalizeHex(preset.Theme.Accent, out _)));
    }

    [Fact]
    public void ProgramAssociationMatchesTheDocumentsExtension()
    {
        using var folder = new TempFolder();
        var document = DocumentItem.FromFileInfo(new FileInfo(folder.File("Brief.DOCX")), folder.Path);

        // Spaces are trimmed, a dot is added and the case matches the document's own extension, so
        // a lookup by extension finds the association.
        Assert.Equal(document.Extension, new FileProgramAssociation { Extension = " DOCX " }.NormalizedExtension);
        Assert.Equal(document.Extension, new FileProgramAssociation { Extension = ".Docx" }.NormalizedExtension);
        // A blank extension normalises to empty.
        Assert.Equal(string.Empty, new FileProgramAssociation { Extension = "  " }.NormalizedExtension);
    }
}
