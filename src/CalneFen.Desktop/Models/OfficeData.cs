/*
 * Gathers the office state into one object: a schema version starting at 1, invoice and reminder
 * counters, and lists of profiles, customers and drafts; CreateDefault adds one letterhead profile
 * with a 19% VAT default.
 */
using System.Text.Json;

namespace CalneFen.Desktop.Models;

public sealed class OfficeData
{
    public int SchemaVersion { get; set; } = 1;
    public int InvoiceCounter { get; set; }
    public int ReminderCounter { get; set; }
    public System.Collections.Generic.List<BusinessProfile> Profiles { get; set; } = [];
    public System.Collections.Generic.List<CustomerRecord> Customers { get; set; } = [];
    public System.Collections.Generic.List<BusinessDocumentDraft> Drafts { get; set; } = [];

    public static OfficeData CreateDefault() => new()
    {
        Profiles = [new BusinessProfile { ProfileName = "Mein erster Briefkopf", DefaultVatRate = 19m }]
    };
}
