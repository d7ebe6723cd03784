using System.Windows.Media.Imaging;

namespace CalneFen.Desktop.Models;

/// <summary>
/// One scanned page in the FL Scan window's page list.
/// </summary>
public sealed class FLScanPageItem(string path, int number, BitmapSource? preview)
{
    public string Path { get; } = path;
    public int Number { get; set; } = number;
    public BitmapSource? Preview { get; set; } = preview;
    public string Title => "Seite " + Number;
}
