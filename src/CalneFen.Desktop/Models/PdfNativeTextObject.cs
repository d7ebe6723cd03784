namespace CalneFen.Desktop.Models;

/// <summary>
/// Text that can actually be loaded from the PDF's own text layer.
/// </summary>
public sealed record PdfNativeTextObject(
    string ObjectPath,
    string Text,
    double X,
    double Y,
    double Width,
    double Height,
    double FontSize,
    string FontName,
    bool IsNested)
{
    /// <summary>
    /// Defaults to the object's own path, so an ungrouped object has one member and IsGrouped is
    /// false.
    /// </summary>
    public string[] MemberPaths { get; init; } = [ObjectPath];
    public int MemberCount => MemberPaths.Length;
    public bool IsGrouped => MemberCount > 1;
    public string StableKey => string.Join("|", MemberPaths);
    public string DisplayText => string.IsNullOrWhiteSpace(Text) ? "(leeres Textobjekt)" : Text;
}
