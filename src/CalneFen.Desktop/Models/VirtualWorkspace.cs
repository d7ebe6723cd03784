/*
 * Declares the kinds of virtual workspace items and their view modes.
 */
namespace CalneFen.Desktop.Models;

public enum VirtualWorkspaceItemKind
{
    File,
    Folder,
    VirtualFolder,
}

public enum VirtualWorkspaceViewMode
{
    Icons,
    List,
    Details,
}
