/*
 * Loads and saves the whole OfficeData object as indented JSON and hands out invoice and reminder
 * numbers. Load does not throw on invalid JSON: it renames the file aside and returns defaults.
 * Save writes a temporary file and then replaces the real one. ReserveDocumentNumber saves right
 * after incrementing a counter, so a number is stored before it is returned.
 */
using System.Text.Json;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// The business office's data (letterheads, customers, drafts, number counters) in office-data.json.
/// </summary>
public sealed class OfficeRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly AppPaths _paths;

    public OfficeRepository(AppPaths paths)
    {
        _paths = paths;
    }

    public OfficeData Load()
    {
        if (!File.Exists(_paths.OfficeDataFile)) return OfficeData.CreateDefault();
        OfficeData? data;
        try
        {
            data = JsonSerializer.Deserialize<OfficeData>(File.ReadAllText(_paths.OfficeDataFile), JsonOptions);
        }
        catch (JsonException)
        {
            // Keep the damaged file for the user instead of overwriting it with the defaults.
            File.Move(_paths.OfficeDataFile, _paths.OfficeDataFile + $".defekt-{DateTime.Now:yyyyMMdd-HHmmss}", overwrite: false);
            return OfficeData.CreateDefault();
        }

        // A file holding only "null" deserialises to null. Null lists and null entries are
        // removed, and an empty profile list gets the default profiles.
        data ??= OfficeData.CreateDefault();
        data.Profiles = data.Profiles?.Where(item => item is not null).ToList() ?? [];
        data.Customers = data.Customers?.Where(item => item is not null).ToList() ?? [];
        data.Drafts = data.Drafts?.Where(item => item is not null).ToList() ?? [];
        if (data.Profiles.Count == 0) data.Profiles.AddRange(OfficeData.CreateDefault().Profiles);
        return data;
    }

    public void Save(OfficeData data)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        var temporary = _paths.OfficeDataFile + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(data, JsonOptions));
        File.Move(temporary, _paths.OfficeDataFile, overwrite: true);
    }

    public string ReserveDocumentNumber(OfficeData data, OfficeDocumentType type)
    {
        var (prefix, number) = type == OfficeDocumentType.Reminder
            ? ("MA", ++data.ReminderCounter)
            : ("RE", ++data.InvoiceCounter);
        Save(data);
        // Only Reminder uses the MA counter; every other type uses RE. With InvoiceCounter at 41
        // the result is "RE-", the current year, then "-0042". The counter itself does not restart
        // with the year here.
        return $"{prefix}-{DateTime.Today:yyyy}-{number:0000}";
    }
}
