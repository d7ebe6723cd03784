/*
 * Holds one folder in a tree that loads lazily: a node built to show an expander gets a
 * placeholder child, and ReplaceChildren later swaps in the real subfolders, marks them loaded and
 * ends the loading state. Name, IsLoading and IsSelected raise change notifications through
 * SetProperty.
 */
using System.Collections.ObjectModel;

namespace CalneFen.Desktop.ViewModels;

/// <summary>
/// A folder in the explorer tree. Its subfolders load when it is expanded; until then a placeholder
/// child makes the tree show an expander.
/// </summary>
public sealed class FolderTreeNode : ObservableObject
{
    private string _name;
    private bool _isLoading;
    private bool _isSelected;

    public FolderTreeNode(string name, string fullPath)
        : this(name, fullPath, false, true)
    {
    }

    /// <summary>
    /// The placeholder child is itself built without an expander, so creating it does not nest
    /// further.
    /// </summary>
    public FolderTreeNode(string name, string fullPath, bool isPlaceholder, bool showExpander)
    {
        _name = name;
        FullPath = fullPath;
        IsPlaceholder = isPlaceholder;
        if (showExpander) Children.Add(new FolderTreeNode("Wird geladen …", string.Empty, true, false));
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public string FullPath { get; }
    public bool IsPlaceholder { get; }
    /// <summary>
    /// Only ReplaceChildren sets this, and it never returns to false.
    /// </summary>
    public bool ChildrenLoaded { get; private set; }
    public ObservableCollection<FolderTreeNode> Children { get; } = [];

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Clearing removes the placeholder as well, so an empty list leaves a folder with no expander.
    /// </summary>
    public void ReplaceChildren(IEnumerable<FolderTreeNode> children)
    {
        Children.Clear();
        foreach (var child in children) Children.Add(child);
        ChildrenLoaded = true;
        IsLoading = false;
    }
}
