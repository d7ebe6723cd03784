/*
 * Exercises the scanning stack: ScanPipelineService acquiring pages through ScanService and
 * committing them as one PDF, ScanService writing images or a PDF straight into a folder,
 * ScanFileNamingService building names from a pattern and a counter that restarts by period, and
 * VendorScanInboxService reporting files that appear in a watched folder. The class joins the
 * AppData collection because TestAppPaths changes a process-wide environment variable, and the
 * pipeline test reads the saved counter back through SettingsService. Each test works in its own
 * TempFolder, deleted when the test ends.
 */
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;
using PdfSharp.Pdf.IO;

namespace CalneFen.Desktop.Tests;

[Collection("AppData")]
public sealed class ScanTests
{
    [Fact]
    public async Task FlScanAcquiresFromTheStandInDeviceAndCommitsOnePdf()
    {
        // Two folders keep apart the program data, where settings and session folders live, and
        // the target, where the committed PDF must land.
        using var data = new TempFolder();
        using var target = new TempFolder();
        var paths = TestAppPaths.Create(data);
        var settingsService = new SettingsService(paths);
        var settings = settingsService.Load();
        // Advanced saving turns on pattern naming and the counter, which the file-name and counter
        // assertions below depend on.
        settings.Scanner.EnableAdvancedScanSaving = true;
        var pdf = new PdfService();
        var scan = new ScanService(pdf);
        var pipeline = new ScanPipelineService(paths, scan, pdf, settingsService);

        var devices = await scan.ProbeScannerDriverAsync(ScanDriverKind.Wia, CancellationToken.None);
        // The WIA probe must return exactly one device, and its id, name and driver are passed on
        // as the preferred device.
        var device = Assert.Single(devices);
        var options = new ScanAcquisitionOptions
        {
            Dpi = 150, Duplex = true, PageSize = ScanPageSizeKind.A4, ColorMode = ScanColorMode.Grayscale,
            PreferredDeviceId = device.Id, PreferredDeviceName = device.Name, PreferredDeviceDriver = device.Driver
        };
        var reported = new List<string>();
        // The callback collects each page path as it is reported, so the next assertions can check
        // that pages come back in the same order as the session's list. Duplex is what yields two
        // pages here.
        var session = await pipeline.AcquireAsync(settings.Scanner, false, options, CancellationToken.None, (_, page) => reported.Add(page));
        Assert.Equal(2, session.PageCount);
        Assert.Equal(session.PagePaths, reported);

        var result = await pipeline.CommitAsync(session, settings, target.Path, ScanOutputFormat.Pdf, null!, CancellationToken.None);

        Assert.True(result.Success, result.Detail);
        // With the counter starting at 1 and the format giving four digits, the first committed
        // scan is named with today's date and 0001.
        Assert.Equal($"Scan_{DateTime.Now:yyyy-MM-dd}_0001.pdf", Path.GetFileName(result.PrimaryOutputPath));
        using (var document = PdfReader.Open(result.PrimaryOutputPath!, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(2, document.PageCount);
            // A4 is 595 by 842 points, so the ranges allow a few points of rounding in the page
            // size written for 150 dpi grayscale pages.
            Assert.InRange(document.Pages[0].Width.Point, 590, 600);
            Assert.InRange(document.Pages[0].Height.Point, 837, 847);
        }

        // A successful commit must remove the temporary session folder.
        Assert.False(Directory.Exists(session.SessionDirectory));
        // Committing one file moves the saved counter from 1 to 2.
        Assert.Equal(2, settingsService.Load().Scanner.NextFileNameCounter);
    }

    [Fact]
    public async Task ScanServiceWritesOneImageFilePerPageOrOnePdf()
    {
        using var target = new TempFolder();
        var scan = new ScanService(new PdfService());
        var options = new ScanAcquisitionOptions { Dpi = 100, InterfacePreference = ScanInterfacePreference.Escl };
        var pages = new List<string>();

        // An empty string is passed where a device is named, and the eSCL preference picks the
        // interface; the page callback is pages.Add.
        var images = await scan.ScanAsync(target.Path, false, ScanOutputFormat.Jpeg, CancellationToken.None, string.Empty, options, pages.Add);
        Assert.True(images.Success, images.Detail);
        var page = Assert.Single(pages);
        Assert.Equal(page, images.OutputPath);
        // Checks that the file begins with a JPEG header rather than relying on its extension.
        Assert.Equal([0xFF, 0xD8, 0xFF, 0xE0], File.ReadAllBytes(page)[..4]);

        pages.Clear();
        options.Duplex = true;
        var document = await scan.ScanAsync(target.Path, false, ScanOutputFormat.Pdf, CancellationToken.None, string.Empty, options, pages.Add);
        Assert.True(document.Success, document.Detail);
        // For PDF output the callback fires once, with the whole document's path, not once per
        // scanned page.
        Assert.Equal([document.OutputPath], pages);
        using var pdf = PdfReader.Open(document.OutputPath!, PdfDocumentOpenMode.Import);
        Assert.Equal(2, pdf.PageCount);
        // Two files: the JPEG from the first scan plus the new PDF, so the PDF scan leaves no page
        // images behind.
        Assert.Equal(2, Directory.GetFiles(target.Path).Length);
    }

    [Fact]
    public void FileNamesFollowThePatternAndTheCounterRestartsByPeriod()
    {
        using var folder = new TempFolder();
        var settings = new ScannerIntegrationSettings { EnableAdvancedScanSaving = true, FileNamePattern = "Beleg {Datum:yyyyMMdd} {Zaehler:000}", CounterResetMode = ScanCounterResetMode.Monthly };
        var may = new DateTime(2024, 5, 31, 10, 0, 0);

        // The preview shows the first counter value without using it up.
        Assert.Equal("Beleg 20240531 001.pdf", ScanFileNamingService.CreatePreview(settings, may));
        var first = ScanFileNamingService.FinalizeScannedFile(settings, folder.File("a.pdf"), Path.Combine(folder.Path, "Ziel"), null, may, out var changed);
        Assert.True(changed);
        Assert.Equal("Beleg 20240531 001.pdf", Path.GetFileName(first));
        // An explicit name replaces the pattern, and ':' and '?' are each replaced with '_'.
        var second = ScanFileNamingService.FinalizeScannedFile(settings, folder.File("b.pdf"), Path.Combine(folder.Path, "Ziel"), "Strom: Mai?", may, out _);
        Assert.Equal("Strom_ Mai_.pdf", Path.GetFileName(second));
        // The suggestion is 003, so both finalized files advanced the counter, including the one
        // saved under an explicit name.
        Assert.Equal("Beleg 20240531 003", ScanFileNamingService.CreateSuggestedBaseName(settings, "x.pdf", may));
        // The next day falls in June, a new month, so the monthly reset brings the counter back to
        // 001.
        Assert.Equal("Beleg 20240601 001", ScanFileNamingService.CreateSuggestedBaseName(settings, "x.pdf", may.AddDays(1)));

        settings.CounterResetMode = ScanCounterResetMode.Never;
        settings.FileNameCounterPeriodKey = string.Empty;
        settings.NextFileNameCounter = 41;
        // With no reset and an empty period key, the stored 41 is used as is and padded by the 000
        // format to 041.
        Assert.Equal("Beleg 20240601 041", ScanFileNamingService.CreateSuggestedBaseName(settings, "x.pdf", may.AddDays(1)));
        settings.CounterResetMode = ScanCounterResetMode.Daily;
        settings.NextFileNameCounter = 7;
        Assert.Equal("Beleg 20240601 007", ScanFileNamingService.CreateSuggestedBaseName(settings, "x.pdf", may.AddDays(1)));

        // A name of only dots and spaces sanitizes to nothing and falls back to Scan.
        Assert.Equal("Scan", ScanFileNamingService.SanitizeBaseName(" .. "));
        // Trailing dots and spaces are trimmed.
        Assert.Equal("Rechnung", ScanFileNamingService.SanitizeBaseName("Rechnung. "));
        settings.EnableAdvancedScanSaving = false;
        // With advanced saving off the pattern is ignored and the name is the original base name
        // plus the date and time down to seconds.
        Assert.Equal("Scan 2024-05-31 10-00-00", ScanFileNamingService.CreateSuggestedBaseName(settings, "Scan.png", may));
    }

    [Fact]
    public async Task VendorScanInboxReportsAScanAgainWhenItsNameComesBackAfterTheImport()
    {
        using var folder = new TempFolder();
        using var inbox = new VendorScanInboxService();
        // Events are raised off the test thread, so an unbounded channel queues each reported path
        // for the awaits below.
        var reported = System.Threading.Channels.Channel.CreateUnbounded<string>();
        inbox.FileReady += (_, path) => reported.Writer.TryWrite(path);
        inbox.Watch(folder.Path);
        // The 30-second timeout makes a missing event fail the test instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var scan = folder.File("IMG_0001.pdf", "erster Scan");
        Assert.Equal(scan, await reported.Reader.ReadAsync(timeout.Token));
        // Deleting the file and writing a new one under the same name must be reported again, not
        // suppressed as already imported.
        File.Delete(scan);
        folder.File("IMG_0001.pdf", "zweiter Scan");
        Assert.Equal(scan, await reported.Reader.ReadAsync(timeout.Token));
    }
}
