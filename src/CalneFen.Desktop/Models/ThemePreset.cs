/*
 * Named theme preset; ToString returns Name, so text displays show the name.
 */
namespace CalneFen.Desktop.Models;

public sealed record ThemePreset(string Name, string Description, ThemeSettings Theme)
{
    public override string ToString() => Name;
}
