namespace CalneFen.Desktop.Models;

/// <summary>
/// Eine Arbeitsfläche mit Verknüpfungen auf Dateien, Ordner und virtuelle Ordner.
/// </summary>
public sealed class VirtualWorkspaceSurface
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Arbeitsfläche";
    public VirtualWorkspaceViewMode ViewMode { get; set; } = VirtualWorkspaceViewMode.Icons;
    public List<VirtualWorkspaceItem> Items { get; set; } = [];
}
