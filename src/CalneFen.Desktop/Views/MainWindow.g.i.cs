#pragma warning disable CS1591

namespace CalneFen.Desktop.Views {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector {
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="Generated code.")]
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification="Generated code.")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.11.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.PreviewKeyDown += new global::System.Windows.Input.KeyEventHandler(this.Window_PreviewKeyDown);
            this.Drop += new global::System.Windows.DragEventHandler(this.Window_Drop);
            this.DragOver += new global::System.Windows.DragEventHandler(this.Window_DragOver);
            return;
            case 2:
            this.StatusBarRow = ((global::System.Windows.Controls.RowDefinition)(target));
            return;
            case 3:
            this.MainMenuBar = ((global::System.Windows.Controls.Menu)(target));
            return;
            case 4:
            
            #line 220 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.Exit_Click);
            
            #line default
            #line hidden
            return;
            case 5:
            this.SidebarPaneMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 230 "..\..\..\Views\MainWindow.xaml"
            this.SidebarPaneMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.ToggleSidebarPane_Click);
            
            #line default
            #line hidden
            return;
            case 6:
            this.DualPaneMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 234 "..\..\..\Views\MainWindow.xaml"
            this.DualPaneMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.ToggleDualPane_Click);
            
            #line default
            #line hidden
            return;
            case 7:
            this.PreviewPaneMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 238 "..\..\..\Views\MainWindow.xaml"
            this.PreviewPaneMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.TogglePreviewPane_Click);
            
            #line default
            #line hidden
            return;
            case 8:
            this.FileInfoMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 242 "..\..\..\Views\MainWindow.xaml"
            this.FileInfoMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.ToggleFileInfo_Click);
            
            #line default
            #line hidden
            return;
            case 9:
            this.WindowsCompactDensityMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 247 "..\..\..\Views\MainWindow.xaml"
            this.WindowsCompactDensityMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.SetWindowsCompactDensity_Click);
            
            #line default
            #line hidden
            return;
            case 10:
            this.ComfortableDensityMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            
            #line 251 "..\..\..\Views\MainWindow.xaml"
            this.ComfortableDensityMenuItem.Click += new global::System.Windows.RoutedEventHandler(this.SetComfortableDensity_Click);
            
            #line default
            #line hidden
            return;
            case 11:
            
            #line 257 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.EqualizePanes_Click);
            
            #line default
            #line hidden
            return;
            case 12:
            
            #line 261 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.PaneFontDecrease_Click);
            
            #line default
            #line hidden
            return;
            case 13:
            
            #line 262 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.PaneFontReset_Click);
            
            #line default
            #line hidden
            return;
            case 14:
            
            #line 263 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.PaneFontIncrease_Click);
            
            #line default
            #line hidden
            return;
            case 15:
            
            #line 268 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenSettings_Click);
            
            #line default
            #line hidden
            return;
            case 16:
            
            #line 273 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.DecreaseFont_Click);
            
            #line default
            #line hidden
            return;
            case 17:
            
            #line 274 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.ResetFont_Click);
            
            #line default
            #line hidden
            return;
            case 18:
            
            #line 275 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.IncreaseFont_Click);
            
            #line default
            #line hidden
            return;
            case 19:
            
            #line 309 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenThemeEditor_Click);
            
            #line default
            #line hidden
            return;
            case 20:
            this.VendorScanMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            return;
            case 21:
            this.WiaScanMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            return;
            case 22:
            this.CameraMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            return;
            case 23:
            this.LaunchScannerMenuItem = ((global::System.Windows.Controls.MenuItem)(target));
            return;
            case 24:
            
            #line 346 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenNewPdfStudio_Click);
            
            #line default
            #line hidden
            return;
            case 25:
            
            #line 347 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenBusinessOffice_Click);
            
            #line default
            #line hidden
            return;
            case 26:
            
            #line 348 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenMobileInbox_Click);
            
            #line default
            #line hidden
            return;
            case 27:
            
            #line 349 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenBluetoothReceive_Click);
            
            #line default
            #line hidden
            return;
            case 28:
            
            #line 351 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenWorkspaceManager_Click);
            
            #line default
            #line hidden
            return;
            case 29:
            
            #line 356 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenSettings_Click);
            
            #line default
            #line hidden
            return;
            case 30:
            
            #line 365 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenProductInfoSection_Click);
            
            #line default
            #line hidden
            return;
            case 31:
            
            #line 366 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenPrices_Click);
            
            #line default
            #line hidden
            return;
            case 32:
            
            #line 367 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenLicense_Click);
            
            #line default
            #line hidden
            return;
            case 33:
            
            #line 368 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.CheckUpdates_Click);
            
            #line default
            #line hidden
            return;
            case 34:
            
            #line 369 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenProductInfoSection_Click);
            
            #line default
            #line hidden
            return;
            case 35:
            
            #line 370 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenProductInfoSection_Click);
            
            #line default
            #line hidden
            return;
            case 36:
            
            #line 371 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenProductInfoSection_Click);
            
            #line default
            #line hidden
            return;
            case 37:
            
            #line 372 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenErrorLogFolder_Click);
            
            #line default
            #line hidden
            return;
            case 38:
            this.TopFunctionKeyBar = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 39:
            
            #line 428 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 40:
            
            #line 429 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 41:
            
            #line 430 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 42:
            
            #line 431 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 43:
            
            #line 432 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 44:
            
            #line 433 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.FunctionKeyButton_Click);
            
            #line default
            #line hidden
            return;
            case 45:
            
            #line 443 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.PaneFontDecrease_Click);
            
            #line default
            #line hidden
            return;
            case 46:
            
            #line 445 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.PaneFontIncrease_Click);
            
            #line default
            #line hidden
            return;
            case 47:
            
            #line 446 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.EqualizePanes_Click);
            
            #line default
            #line hidden
            return;
            case 48:
            this.UpdateBanner = ((global::System.Windows.Controls.Border)(target));
            return;
            case 49:
            this.UpdateBannerTitle = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 50:
            this.UpdateBannerDetail = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 51:
            this.UpdateProgressBar = ((global::System.Windows.Controls.ProgressBar)(target));
            return;
            case 52:
            this.UpdateNotesButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 473 "..\..\..\Views\MainWindow.xaml"
            this.UpdateNotesButton.Click += new global::System.Windows.RoutedEventHandler(this.UpdateNotes_Click);
            
            #line default
            #line hidden
            return;
            case 53:
            this.UpdatePrimaryButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 474 "..\..\..\Views\MainWindow.xaml"
            this.UpdatePrimaryButton.Click += new global::System.Windows.RoutedEventHandler(this.UpdatePrimary_Click);
            
            #line default
            #line hidden
            return;
            case 54:
            this.UpdateLaterButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 475 "..\..\..\Views\MainWindow.xaml"
            this.UpdateLaterButton.Click += new global::System.Windows.RoutedEventHandler(this.UpdateLater_Click);
            
            #line default
            #line hidden
            return;
            case 55:
            
            #line 517 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenLicense_Click);
            
            #line default
            #line hidden
            return;
            case 56:
            this.SidebarColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 57:
            this.SidebarSplitterColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 58:
            this.PreviewSplitterColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 59:
            this.PreviewColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 60:
            this.SidebarSplitter = ((global::System.Windows.Controls.GridSplitter)(target));
            return;
            case 61:
            this.PreviewSplitter = ((global::System.Windows.Controls.GridSplitter)(target));
            return;
            case 62:
            this.SidebarPane = ((global::System.Windows.Controls.Border)(target));
            return;
            case 63:
            this.ExplorerExpander = ((global::System.Windows.Controls.Expander)(target));
            
            #line 546 "..\..\..\Views\MainWindow.xaml"
            this.ExplorerExpander.Expanded += new global::System.Windows.RoutedEventHandler(this.SidebarSection_ExpandedChanged);
            
            #line default
            #line hidden
            
            #line 546 "..\..\..\Views\MainWindow.xaml"
            this.ExplorerExpander.Collapsed += new global::System.Windows.RoutedEventHandler(this.SidebarSection_ExpandedChanged);
            
            #line default
            #line hidden
            return;
            case 64:
            this.FolderTree = ((global::System.Windows.Controls.TreeView)(target));
            
            #line 562 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.PreviewDragOver += new global::System.Windows.DragEventHandler(this.SidebarFolder_DragOver);
            
            #line default
            #line hidden
            
            #line 563 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.Drop += new global::System.Windows.DragEventHandler(this.FolderTree_Drop);
            
            #line default
            #line hidden
            
            #line 565 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.FolderTree_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 566 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.FolderTree_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 567 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.PreviewMouseRightButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.FolderTree_PreviewMouseRightButtonDown);
            
            #line default
            #line hidden
            
            #line 568 "..\..\..\Views\MainWindow.xaml"
            this.FolderTree.SelectedItemChanged += new global::System.Windows.RoutedPropertyChangedEventHandler<object>(this.FolderTree_SelectedItemChanged);
            
            #line default
            #line hidden
            return;
            case 65:
            
            #line 616 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.TreeCopy_Click);
            
            #line default
            #line hidden
            return;
            case 66:
            
            #line 619 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.TreeCut_Click);
            
            #line default
            #line hidden
            return;
            case 67:
            
            #line 622 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.TreePasteHere_Click);
            
            #line default
            #line hidden
            return;
            case 69:
            
            #line 721 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.RefreshExplorerTree_Click);
            
            #line default
            #line hidden
            return;
            case 70:
            this.QuickAccessExpander = ((global::System.Windows.Controls.Expander)(target));
            
            #line 777 "..\..\..\Views\MainWindow.xaml"
            this.QuickAccessExpander.Expanded += new global::System.Windows.RoutedEventHandler(this.SidebarSection_ExpandedChanged);
            
            #line default
            #line hidden
            
            #line 777 "..\..\..\Views\MainWindow.xaml"
            this.QuickAccessExpander.Collapsed += new global::System.Windows.RoutedEventHandler(this.SidebarSection_ExpandedChanged);
            
            #line default
            #line hidden
            return;
            case 78:
            
            #line 884 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenWorkspaceManager_Click);
            
            #line default
            #line hidden
            return;
            case 79:
            
            #line 887 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenBusinessOffice_Click);
            
            #line default
            #line hidden
            return;
            case 80:
            
            #line 890 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenMobileInbox_Click);
            
            #line default
            #line hidden
            return;
            case 81:
            
            #line 892 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenBluetoothReceive_Click);
            
            #line default
            #line hidden
            return;
            case 82:
            
            #line 893 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.OpenVirtualWorkspace_Click);
            
            #line default
            #line hidden
            return;
            case 83:
            this.FileManagerGrid = ((global::System.Windows.Controls.Grid)(target));
            
            #line 1055 "..\..\..\Views\MainWindow.xaml"
            this.FileManagerGrid.SizeChanged += new global::System.Windows.SizeChangedEventHandler(this.FileManagerGrid_SizeChanged);
            
            #line default
            #line hidden
            return;
            case 84:
            this.PrimaryPaneRow = ((global::System.Windows.Controls.RowDefinition)(target));
            return;
            case 85:
            this.DualPaneSplitterRow = ((global::System.Windows.Controls.RowDefinition)(target));
            return;
            case 86:
            this.SecondaryPaneRow = ((global::System.Windows.Controls.RowDefinition)(target));
            return;
            case 87:
            this.PrimaryPaneColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 88:
            this.DualPaneSplitterColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 89:
            this.SecondaryPaneColumn = ((global::System.Windows.Controls.ColumnDefinition)(target));
            return;
            case 90:
            this.PrimaryFilePane = ((global::System.Windows.Controls.Border)(target));
            
            #line 1064 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryFilePane.PreviewMouseDown += new global::System.Windows.Input.MouseButtonEventHandler(this.PrimaryPane_PreviewMouseDown);
            
            #line default
            #line hidden
            
            #line 1065 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryFilePane.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.PrimaryPane_GotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 1066 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryFilePane.SizeChanged += new global::System.Windows.SizeChangedEventHandler(this.FilePane_SizeChanged);
            
            #line default
            #line hidden
            return;
            case 91:
            this.PrimaryHeaderRow = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 92:
            this.PrimaryPaneTitle = ((global::System.Windows.Controls.StackPanel)(target));
            return;
            case 93:
            this.PrimarySearchPanel = ((global::System.Windows.Controls.Border)(target));
            return;
            case 94:
            this.SearchBox = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 95:
            this.PrimarySearchToggleButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1110 "..\..\..\Views\MainWindow.xaml"
            this.PrimarySearchToggleButton.Click += new global::System.Windows.RoutedEventHandler(this.PrimarySearchToggle_Click);
            
            #line default
            #line hidden
            return;
            case 96:
            this.PrimaryScannerHeaderControls = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 97:
            this.PrimaryScannerModeCombo = ((global::System.Windows.Controls.ComboBox)(target));
            return;
            case 98:
            this.PrimaryScanFormatCombo = ((global::System.Windows.Controls.ComboBox)(target));
            return;
            case 99:
            this.PrimaryHeaderScanButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 100:
            this.PrimaryNavigationBlock = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 101:
            this.FolderAddressBox = ((global::System.Windows.Controls.TextBox)(target));
            
            #line 1164 "..\..\..\Views\MainWindow.xaml"
            this.FolderAddressBox.KeyDown += new global::System.Windows.Input.KeyEventHandler(this.FolderAddressBox_KeyDown);
            
            #line default
            #line hidden
            
            #line 1165 "..\..\..\Views\MainWindow.xaml"
            this.FolderAddressBox.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.AddressBox_GotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 1166 "..\..\..\Views\MainWindow.xaml"
            this.FolderAddressBox.LostKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.AddressBox_LostKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 102:
            this.PrimaryQuickBar = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 103:
            this.PrimarySearchRow = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 104:
            this.PrimaryCommanderBar = ((global::System.Windows.Controls.Border)(target));
            return;
            case 105:
            this.PrimaryCommanderButtons = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 106:
            this.PrimaryPreviewButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 107:
            this.PrimaryEditButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 108:
            this.PrimaryCopyButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 109:
            this.PrimaryMoveButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 110:
            this.PrimaryNewFolderButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 111:
            this.PrimaryRenameButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 112:
            this.PrimaryDeleteButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 113:
            this.PrimaryScanButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 114:
            this.PrimaryImportButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 115:
            this.PrimaryRefreshButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 116:
            this.PrimaryDetailsHeaderGrid = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 117:
            this.PrimaryNameHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1274 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryNameHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1275 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryNameHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1276 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryNameHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 118:
            this.PrimaryModifiedHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1279 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryModifiedHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1280 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryModifiedHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1281 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryModifiedHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 119:
            this.PrimaryKindHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1284 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryKindHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1285 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryKindHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1286 "..\..\..\Views\MainWindow.xaml"
            this.PrimaryKindHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 120:
            this.PrimarySizeHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1289 "..\..\..\Views\MainWindow.xaml"
            this.PrimarySizeHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1290 "..\..\..\Views\MainWindow.xaml"
            this.PrimarySizeHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1291 "..\..\..\Views\MainWindow.xaml"
            this.PrimarySizeHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 121:
            this.DocumentList = ((global::System.Windows.Controls.ListBox)(target));
            
            #line 1329 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.SelectionChanged += new global::System.Windows.Controls.SelectionChangedEventHandler(this.DocumentList_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 1330 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.MouseDoubleClick += new global::System.Windows.Input.MouseButtonEventHandler(this.DocumentList_MouseDoubleClick);
            
            #line default
            #line hidden
            
            #line 1331 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewTextInput += new global::System.Windows.Input.TextCompositionEventHandler(this.DocumentList_PreviewTextInput);
            
            #line default
            #line hidden
            
            #line 1332 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewKeyDown += new global::System.Windows.Input.KeyEventHandler(this.DocumentList_PreviewKeyDown);
            
            #line default
            #line hidden
            
            #line 1333 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewMouseDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DocumentList_PreviewMouseDown);
            
            #line default
            #line hidden
            
            #line 1334 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DocumentList_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1335 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewMouseUp += new global::System.Windows.Input.MouseButtonEventHandler(this.DocumentList_PreviewMouseUp);
            
            #line default
            #line hidden
            
            #line 1336 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewDragOver += new global::System.Windows.DragEventHandler(this.DocumentList_DragOver);
            
            #line default
            #line hidden
            
            #line 1337 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.Drop += new global::System.Windows.DragEventHandler(this.DocumentList_Drop);
            
            #line default
            #line hidden
            
            #line 1338 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.PreviewMouseRightButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DocumentList_PreviewMouseRightButtonDown);
            
            #line default
            #line hidden
            
            #line 1339 "..\..\..\Views\MainWindow.xaml"
            this.DocumentList.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.PrimaryPane_GotKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 123:
            this.PrimarySelectionMarquee = ((global::System.Windows.Controls.Border)(target));
            return;
            case 124:
            this.DualPaneSplitter = ((global::System.Windows.Controls.GridSplitter)(target));
            
            #line 1374 "..\..\..\Views\MainWindow.xaml"
            this.DualPaneSplitter.DragCompleted += new global::System.Windows.Controls.Primitives.DragCompletedEventHandler(this.DualPaneSplitter_DragCompleted);
            
            #line default
            #line hidden
            
            #line 1375 "..\..\..\Views\MainWindow.xaml"
            this.DualPaneSplitter.MouseDoubleClick += new global::System.Windows.Input.MouseButtonEventHandler(this.DualPaneSplitter_MouseDoubleClick);
            
            #line default
            #line hidden
            return;
            case 125:
            this.SecondaryPane = ((global::System.Windows.Controls.Border)(target));
            
            #line 1378 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryPane.SizeChanged += new global::System.Windows.SizeChangedEventHandler(this.FilePane_SizeChanged);
            
            #line default
            #line hidden
            
            #line 1379 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryPane.PreviewMouseDown += new global::System.Windows.Input.MouseButtonEventHandler(this.SecondaryPane_PreviewMouseDown);
            
            #line default
            #line hidden
            
            #line 1380 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryPane.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.SecondaryPane_GotKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 126:
            this.SecondaryHeaderRow = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 127:
            this.SecondaryPaneTitle = ((global::System.Windows.Controls.StackPanel)(target));
            return;
            case 128:
            this.SecondarySearchPanel = ((global::System.Windows.Controls.Border)(target));
            return;
            case 129:
            this.SecondarySearchBox = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 130:
            this.SecondarySearchToggleButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1429 "..\..\..\Views\MainWindow.xaml"
            this.SecondarySearchToggleButton.Click += new global::System.Windows.RoutedEventHandler(this.SecondarySearchToggle_Click);
            
            #line default
            #line hidden
            return;
            case 131:
            this.SecondaryScannerHeaderControls = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 132:
            this.SecondaryScannerModeCombo = ((global::System.Windows.Controls.ComboBox)(target));
            return;
            case 133:
            this.SecondaryScanFormatCombo = ((global::System.Windows.Controls.ComboBox)(target));
            return;
            case 134:
            this.SecondaryHeaderScanButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 135:
            this.SecondaryHeaderImportButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 136:
            this.SecondaryNavigationBlock = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 137:
            this.SecondaryAddressBox = ((global::System.Windows.Controls.TextBox)(target));
            
            #line 1469 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryAddressBox.KeyDown += new global::System.Windows.Input.KeyEventHandler(this.SecondaryAddressBox_KeyDown);
            
            #line default
            #line hidden
            
            #line 1470 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryAddressBox.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.AddressBox_GotKeyboardFocus);
            
            #line default
            #line hidden
            
            #line 1471 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryAddressBox.LostKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.AddressBox_LostKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 138:
            this.SecondaryQuickBar = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 139:
            this.SecondarySearchRow = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 140:
            this.SecondaryCommanderBar = ((global::System.Windows.Controls.Border)(target));
            return;
            case 141:
            this.SecondaryCommanderButtons = ((global::System.Windows.Controls.WrapPanel)(target));
            return;
            case 142:
            this.SecondaryPreviewButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1492 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryPreviewButton.Click += new global::System.Windows.RoutedEventHandler(this.SecondaryPreview_Click);
            
            #line default
            #line hidden
            return;
            case 143:
            this.SecondaryEditButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1495 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryEditButton.Click += new global::System.Windows.RoutedEventHandler(this.SecondaryEdit_Click);
            
            #line default
            #line hidden
            return;
            case 144:
            this.SecondaryCopyButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 145:
            this.SecondaryMoveButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 146:
            this.SecondaryNewFolderButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 147:
            this.SecondaryRenameButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 148:
            this.SecondaryDeleteButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 149:
            this.SecondaryScanButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 150:
            this.SecondaryImportButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 151:
            this.SecondaryRefreshButton = ((global::System.Windows.Controls.Button)(target));
            return;
            case 152:
            this.SecondaryDetailsHeaderGrid = ((global::System.Windows.Controls.Grid)(target));
            return;
            case 153:
            this.SecondaryNameHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1545 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryNameHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1546 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryNameHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1547 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryNameHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 154:
            this.SecondaryModifiedHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1550 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryModifiedHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1551 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryModifiedHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1552 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryModifiedHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 155:
            this.SecondaryKindHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1555 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryKindHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1556 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryKindHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1557 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryKindHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 156:
            this.SecondarySizeHeader = ((global::System.Windows.Controls.Button)(target));
            
            #line 1560 "..\..\..\Views\MainWindow.xaml"
            this.SecondarySizeHeader.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.DetailsHeader_PreviewMouseLeftButtonDown);
            
            #line default
            #line hidden
            
            #line 1561 "..\..\..\Views\MainWindow.xaml"
            this.SecondarySizeHeader.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.DetailsHeader_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1562 "..\..\..\Views\MainWindow.xaml"
            this.SecondarySizeHeader.Drop += new global::System.Windows.DragEventHandler(this.DetailsHeader_Drop);
            
            #line default
            #line hidden
            return;
            case 157:
            this.SecondaryDocumentList = ((global::System.Windows.Controls.ListBox)(target));
            
            #line 1566 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.SelectionChanged += new global::System.Windows.Controls.SelectionChangedEventHandler(this.SecondaryDocumentList_SelectionChanged);
            
            #line default
            #line hidden
            
            #line 1567 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewMouseDown += new global::System.Windows.Input.MouseButtonEventHandler(this.SecondaryDocumentList_PreviewMouseDown);
            
            #line default
            #line hidden
            
            #line 1568 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewMouseMove += new global::System.Windows.Input.MouseEventHandler(this.SecondaryDocumentList_PreviewMouseMove);
            
            #line default
            #line hidden
            
            #line 1569 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewMouseUp += new global::System.Windows.Input.MouseButtonEventHandler(this.SecondaryDocumentList_PreviewMouseUp);
            
            #line default
            #line hidden
            
            #line 1570 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewDragOver += new global::System.Windows.DragEventHandler(this.SecondaryDocumentList_DragOver);
            
            #line default
            #line hidden
            
            #line 1571 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.Drop += new global::System.Windows.DragEventHandler(this.SecondaryDocumentList_Drop);
            
            #line default
            #line hidden
            
            #line 1572 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.MouseDoubleClick += new global::System.Windows.Input.MouseButtonEventHandler(this.SecondaryDocumentList_MouseDoubleClick);
            
            #line default
            #line hidden
            
            #line 1573 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewMouseRightButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(this.SecondaryDocumentList_PreviewMouseRightButtonDown);
            
            #line default
            #line hidden
            
            #line 1574 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewTextInput += new global::System.Windows.Input.TextCompositionEventHandler(this.SecondaryDocumentList_PreviewTextInput);
            
            #line default
            #line hidden
            
            #line 1575 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.PreviewKeyDown += new global::System.Windows.Input.KeyEventHandler(this.SecondaryDocumentList_PreviewKeyDown);
            
            #line default
            #line hidden
            
            #line 1576 "..\..\..\Views\MainWindow.xaml"
            this.SecondaryDocumentList.GotKeyboardFocus += new global::System.Windows.Input.KeyboardFocusChangedEventHandler(this.SecondaryPane_GotKeyboardFocus);
            
            #line default
            #line hidden
            return;
            case 158:
            
            #line 1637 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.SecondaryPdfEdit_Click);
            
            #line default
            #line hidden
            return;
            case 159:
            
            #line 1641 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.SecondaryMobileShare_Click);
            
            #line default
            #line hidden
            return;
            case 161:
            this.SecondarySelectionMarquee = ((global::System.Windows.Controls.Border)(target));
            return;
            case 162:
            this.VirtualWorkspacePanel = ((global::System.Windows.Controls.Border)(target));
            return;
            case 163:
            
            #line 1654 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.CloseVirtualWorkspace_Click);
            
            #line default
            #line hidden
            return;
            case 164:
            this.VirtualSurfaceCombo = ((global::System.Windows.Controls.ComboBox)(target));
            
            #line 1659 "..\..\..\Views\MainWindow.xaml"
            this.VirtualSurfaceCombo.SelectionChanged += new global::System.Windows.Controls.SelectionChangedEventHandler(this.VirtualSurfaceCombo_SelectionChanged);
            
            #line default
            #line hidden
            return;
            case 165:
            
            #line 1665 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualSurfaceAdd_Click);
            
            #line default
            #line hidden
            return;
            case 166:
            
            #line 1666 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualSurfaceRename_Click);
            
            #line default
            #line hidden
            return;
            case 167:
            this.VirtualIconsButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1672 "..\..\..\Views\MainWindow.xaml"
            this.VirtualIconsButton.Click += new global::System.Windows.RoutedEventHandler(this.VirtualViewMode_Click);
            
            #line default
            #line hidden
            return;
            case 168:
            this.VirtualListButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1673 "..\..\..\Views\MainWindow.xaml"
            this.VirtualListButton.Click += new global::System.Windows.RoutedEventHandler(this.VirtualViewMode_Click);
            
            #line default
            #line hidden
            return;
            case 169:
            this.VirtualDetailsButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1674 "..\..\..\Views\MainWindow.xaml"
            this.VirtualDetailsButton.Click += new global::System.Windows.RoutedEventHandler(this.VirtualViewMode_Click);
            
            #line default
            #line hidden
            return;
            case 170:
            
            #line 1679 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualAddSelection_Click);
            
            #line default
            #line hidden
            return;
            case 171:
            
            #line 1680 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualAddFiles_Click);
            
            #line default
            #line hidden
            return;
            case 172:
            
            #line 1681 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualAddRealFolder_Click);
            
            #line default
            #line hidden
            return;
            case 173:
            
            #line 1682 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualAddFolder_Click);
            
            #line default
            #line hidden
            return;
            case 174:
            
            #line 1683 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Primitives.ButtonBase)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualSurfaceDelete_Click);
            
            #line default
            #line hidden
            return;
            case 175:
            this.VirtualBackButton = ((global::System.Windows.Controls.Button)(target));
            
            #line 1687 "..\..\..\Views\MainWindow.xaml"
            this.VirtualBackButton.Click += new global::System.Windows.RoutedEventHandler(this.VirtualBack_Click);
            
            #line default
            #line hidden
            return;
            case 176:
            this.VirtualBreadcrumbText = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 177:
            
            #line 1692 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Grid)(target)).PreviewDragOver += new global::System.Windows.DragEventHandler(this.VirtualWorkspace_DragOver);
            
            #line default
            #line hidden
            
            #line 1693 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.Grid)(target)).Drop += new global::System.Windows.DragEventHandler(this.VirtualWorkspace_Drop);
            
            #line default
            #line hidden
            return;
            case 178:
            this.VirtualItemsList = ((global::System.Windows.Controls.ListView)(target));
            
            #line 1697 "..\..\..\Views\MainWindow.xaml"
            this.VirtualItemsList.MouseDoubleClick += new global::System.Windows.Input.MouseButtonEventHandler(this.VirtualItems_MouseDoubleClick);
            
            #line default
            #line hidden
            
            #line 1698 "..\..\..\Views\MainWindow.xaml"
            this.VirtualItemsList.PreviewDragOver += new global::System.Windows.DragEventHandler(this.VirtualWorkspace_DragOver);
            
            #line default
            #line hidden
            
            #line 1699 "..\..\..\Views\MainWindow.xaml"
            this.VirtualItemsList.Drop += new global::System.Windows.DragEventHandler(this.VirtualWorkspace_Drop);
            
            #line default
            #line hidden
            return;
            case 179:
            
            #line 1715 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualItemOpen_Click);
            
            #line default
            #line hidden
            return;
            case 180:
            
            #line 1716 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualItemExplorer_Click);
            
            #line default
            #line hidden
            return;
            case 181:
            
            #line 1718 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualItemRename_Click);
            
            #line default
            #line hidden
            return;
            case 182:
            
            #line 1721 "..\..\..\Views\MainWindow.xaml"
            ((global::System.Windows.Controls.MenuItem)(target)).Click += new global::System.Windows.RoutedEventHandler(this.VirtualItemRemove_Click);
            
            #line default
            #line hidden
            return;
            case 183:
            this.VirtualEmptyPanel = ((global::System.Windows.Controls.StackPanel)(target));
            return;
            case 184:
            this.VirtualWorkspaceStatusText = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 185:
            this.PreviewPane = ((global::System.Windows.Controls.Border)(target));
            return;
            case 186:
            this.FileInfoExpander = ((global::System.Windows.Controls.Expander)(target));
            
            #line 1763 "..\..\..\Views\MainWindow.xaml"
            this.FileInfoExpander.Expanded += new global::System.Windows.RoutedEventHandler(this.FileInfoExpander_ExpandedChanged);
            
            #line default
            #line hidden
            
            #line 1763 "..\..\..\Views\MainWindow.xaml"
            this.FileInfoExpander.Collapsed += new global::System.Windows.RoutedEventHandler(this.FileInfoExpander_ExpandedChanged);
            
            #line default
            #line hidden
            return;
            case 187:
            this.HoverPreviewPopup = ((global::System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 188:
            this.HoverPreviewName = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 189:
            this.HoverPreviewImage = ((global::System.Windows.Controls.Image)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore CS1591
