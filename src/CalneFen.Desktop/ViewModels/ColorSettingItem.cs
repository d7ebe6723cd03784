/*
 * Holds one color setting with a fixed key, category, title and description, and a mutable string
 * value that also raises its own ValueChanged event.
 */
namespace CalneFen.Desktop.ViewModels;

public sealed class ColorSettingItem : ObservableObject
{
    private string _value;

    public ColorSettingItem(string key, string category, string title, string description, string value)
    {
        Key = key;
        Category = category;
        Title = title;
        Description = description;
        _value = value;
    }

    public string Key { get; }
    public string Category { get; }
    public string Title { get; }
    public string Description { get; }
    public string Value
    {
        get => _value;
        set
        {
            // ValueChanged is raised only when SetProperty reports that the value actually
            // changed.
            if (!SetProperty(ref _value, value))
                return;

            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? ValueChanged;
}
