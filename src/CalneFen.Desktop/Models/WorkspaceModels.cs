/*
 * Declares the option sets for command button display, document views, list modes, dual-pane
 * arrangement, explorer filtering and viewer choice.
 */
namespace CalneFen.Desktop.Models;

public enum CommanderButtonDisplayMode
{
    IconAndText,
    TextOnly,
    ShortText,
    IconOnly,
    IconAboveText,
}

public enum DocumentViewMode
{
    Folder,
    Overview,
    All,
    Inbox,
    Favorites,
    Recent,
    RecentScans,
    EInvoices,
    Trash,
}

/// <summary>
/// The values are set explicitly and do not follow declaration order. Details is 0, so
/// default(DocumentListMode) is Details, not Content.
/// </summary>
public enum DocumentListMode
{
    Content = 1,
    Details = 0,
    Tiles = 7,
    MediumIcons = 4,
    SmallIcons = 5,
    List = 6,
    LargeIcons = 3,
    ExtraLargeIcons = 2,
}

public enum DualPaneArrangement
{
    SideBySide,
    Stacked,
}

public enum ExplorerContentFilter
{
    FilesAndFolders,
    FilesOnly,
    FoldersOnly,
}

public enum ViewerMode
{
    Internal,
    SystemDefault,
    CustomProgram,
    PdfStudio,
}
