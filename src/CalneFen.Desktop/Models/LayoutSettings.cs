namespace CalneFen.Desktop.Models;

public sealed class LayoutSettings
{
    public bool ShowSidebar { get; set; } = true;
    public bool ShowPreviewPane { get; set; } = true;
    public bool ShowSecondaryPane { get; set; }
    public bool ShowFileInformation { get; set; } = true;
    public bool ShowPaneTitles { get; set; } = true;
    public bool ShowPaneSearch { get; set; } = true;
    public bool ShowPaneQuickBar { get; set; } = true;
    public bool ShowPaneHeaderScannerControls { get; set; } = true;
    public bool ShowCommanderToolbar { get; set; } = true;
    public bool ShowFunctionKeyBar { get; set; } = true;
    public bool ShowCommanderPreviewButton { get; set; } = true;
    public bool ShowCommanderEditButton { get; set; } = true;
    public bool ShowCommanderCopyButton { get; set; } = true;
    public bool ShowCommanderMoveButton { get; set; } = true;
    public bool ShowCommanderNewFolderButton { get; set; } = true;
    public bool ShowCommanderRenameButton { get; set; } = true;
    public bool ShowCommanderDeleteButton { get; set; } = true;
    public bool ShowCommanderScanButton { get; set; } = true;
    public bool ShowCommanderImportButton { get; set; } = true;
    public bool ShowCommanderRefreshButton { get; set; } = true;
    public CommanderButtonDisplayMode CommanderButtonDisplayMode { get; set; } = CommanderButtonDisplayMode.IconAndText;
    public List<string> CommanderButtonOrder { get; set; } =
        ["Preview", "Edit", "Copy", "Move", "NewFolder", "Rename", "Delete", "Scan", "Import", "Refresh"];
    public double CommanderFontSize { get; set; } = 11;
    public bool EnableCommanderFunctionKeys { get; set; } = true;
    public bool EnableFileDragDrop { get; set; } = true;
    public bool EnableMarqueeSelection { get; set; } = true;
    public bool UseWindowsShellIcons { get; set; } = true;
    public bool SynchronizePaneLayout { get; set; } = true;
    public DualPaneArrangement DualPaneArrangement { get; set; } = DualPaneArrangement.SideBySide;
    public double DualPaneRatio { get; set; } = 0.5;
    public UiDensityMode UiDensity { get; set; } = UiDensityMode.Comfortable;
    public string PaneFontFamily { get; set; } = "Segoe UI Variable Text";
    public double PaneFontSize { get; set; } = 11;
    public double DetailsHeaderFontSize { get; set; } = 11;
    public List<string> DetailsColumnOrder { get; set; } = ["Name", "Modified", "Kind", "Size"];
    public double DetailsNameWidth { get; set; }
    public double DetailsModifiedWidth { get; set; } = 150;
    public double DetailsKindWidth { get; set; } = 130;
    public double DetailsSizeWidth { get; set; } = 90;
    public double SidebarWidth { get; set; } = 250;
    public double PreviewWidth { get; set; } = 360;
    public bool FolderTreeExpanded { get; set; } = true;
    public bool QuickAccessExpanded { get; set; } = true;
    public string? PrimaryStartupFolderPath { get; set; }
    public string? SecondaryStartupFolderPath { get; set; }
    public string? SecondaryFolderPath { get; set; }
    public DocumentListMode SecondaryListMode { get; set; } = DocumentListMode.Details;
    public ExplorerContentFilter SecondaryContentFilter { get; set; }

    public LayoutSettings Clone()
    {
        var clone = (LayoutSettings)MemberwiseClone();
        clone.CommanderButtonOrder = CommanderButtonOrder?.ToList() ?? [];
        clone.DetailsColumnOrder = DetailsColumnOrder?.ToList() ?? [];
        return clone;
    }
}
