using System.Text.Json;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Stores the virtual workspace ("Arbeitsfläche") with its boards as JSON in the app data folder.
/// </summary>
public sealed class VirtualWorkspaceService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _file = Path.Combine(new AppPaths().DataDirectory, "virtual-workspace.json");

    public VirtualWorkspaceState Load()
    {
        VirtualWorkspaceState? state = null;
        try
        {
            if (File.Exists(_file)) state = JsonSerializer.Deserialize<VirtualWorkspaceState>(File.ReadAllText(_file), JsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged file starts an empty workspace; it is replaced on the next save.
        }

        state ??= new VirtualWorkspaceState();
        state.Surfaces = state.Surfaces?.Where(surface => surface is not null).ToList() ?? [];
        foreach (var surface in state.Surfaces)
        {
            surface.Items = surface.Items?.Where(item => item is not null).ToList() ?? [];
        }

        if (state.Surfaces.Count == 0) state.Surfaces.Add(new VirtualWorkspaceSurface());
        return state;
    }

    public void Save(VirtualWorkspaceState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, JsonOptions));
        File.Move(temporary, _file, overwrite: true);
    }
}
