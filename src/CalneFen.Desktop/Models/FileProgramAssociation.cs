namespace CalneFen.Desktop.Models;

/// <summary>
/// Programme, mit denen Dateien einer Endung angezeigt und bearbeitet werden.
/// </summary>
public sealed class FileProgramAssociation
{
    public string Extension { get; set; } = string.Empty;
    public string ViewerPath { get; set; } = string.Empty;
    public string EditorPath { get; set; } = string.Empty;

    public string NormalizedExtension
    {
        get
        {
            var extension = (Extension ?? string.Empty).Trim().ToLowerInvariant();
            if (extension.Length == 0) return string.Empty;
            return extension.StartsWith('.') ? extension : "." + extension;
        }
    }

    public FileProgramAssociation Clone() => new() { Extension = Extension, ViewerPath = ViewerPath, EditorPath = EditorPath };
}
