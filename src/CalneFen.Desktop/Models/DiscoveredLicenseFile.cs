/*
 * Pairs a discovered license file path with its token and modification time.
 */
using System.IO;

namespace CalneFen.Desktop.Models;

public sealed record DiscoveredLicenseFile(string FilePath, string Token, DateTime ModifiedLocal)
{
    public string FileName => Path.GetFileName(FilePath);
}
