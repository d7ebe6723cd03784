/*
 * Runs the PDF tools and the library backup and restore. Each handler first collects its inputs
 * through dialogs and stops without a message when any dialog is cancelled. It then hands the work
 * to the PDF or backup service. The PDF handlers share RunPdfActionAsync, which sets IsBusy, shows
 * progress and success text, reloads the document list and turns a failure into a warning box.
 * Backup and restore repeat that busy/try/finally pattern themselves and write the backup
 * service's progress messages into StatusText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.ViewModels;

public sealed partial class MainViewModel
{
    private async Task MergePdfsAsync()
    {
        var selected = _dialogService.PickPdfDocuments(multiple: true);
        // Merging needs at least two files, so picking one or none ends the handler without a
        // message.
        if (selected.Count < 2) return;
        // The ordering dialog returns null when cancelled; otherwise the order it returns becomes
        // the order of the documents in the merged output.
        var orderedInputs = _dialogService.OrderPdfs(selected);
        if (orderedInputs is null)
            return;
        var output = _dialogService.PickSaveFile("Zusammengeführtes PDF speichern", "PDF-Dokument|*.pdf", "Zusammengeführt.pdf", ".pdf");
        if (output is null) return;
        await RunPdfActionAsync(() => _pdfService.MergeAsync(orderedInputs, output, CancellationToken.None), "PDFs zusammengeführt");
    }

    private async Task SplitPdfAsync()
    {
        if (SelectedDocument is null) return;
        // The folder picker opens at the selected document's own directory.
        var folder = _dialogService.PickFolder(Path.GetDirectoryName(SelectedDocument.FullPath));
        if (folder is null) return;
        await RunPdfActionAsync(async () =>
        {
            // The split returns the files it wrote, and their count goes into the status text.
            var output = await _pdfService.SplitAsync(SelectedDocument.FullPath, folder, CancellationToken.None);
            StatusText = $"{output.Count} einzelne PDF-Seiten gespeichert";
        }, "PDF geteilt");
    }

    private async Task RotatePdfAsync()
    {
        if (SelectedDocument is null) return;
        var output = _dialogService.PickSaveFile("Gedrehtes PDF speichern", "PDF-Dokument|*.pdf",
            Path.GetFileNameWithoutExtension(SelectedDocument.Name) + " - gedreht.pdf", ".pdf");
        if (output is null) return;
        // The rotation angle is fixed at 90 degrees, and the result goes to a new file instead of
        // replacing the source.
        await RunPdfActionAsync(() => _pdfService.RotateAsync(SelectedDocument.FullPath, output, 90, CancellationToken.None), "PDF um 90° gedreht");
    }

    private async Task ExtractPdfPagesAsync()
    {
        if (SelectedDocument is null) return;
        // The prompt is prefilled with "1", so confirming it unchanged extracts only the first
        // page.
        var selection = _dialogService.Prompt("PDF-Seiten auswählen", "Beispiele: 1,3,5-8", "1");
        if (selection is null) return;
        IReadOnlyList<int> pages;
        try
        {
            // The selection is parsed before the save dialog opens, so a malformed entry is
            // reported without first asking for an output file.
            pages = PdfService.ParsePageSelection(selection);
        }
        catch (FormatException ex)
        {
            MessageBox.Show(ex.Message, "Ungültige Seitenauswahl", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var output = _dialogService.PickSaveFile("Ausgewählte Seiten speichern", "PDF-Dokument|*.pdf",
            Path.GetFileNameWithoutExtension(SelectedDocument.Name) + " - Auszug.pdf", ".pdf");
        if (output is null) return;
        await RunPdfActionAsync(() => _pdfService.ExtractPagesAsync(SelectedDocument.FullPath, output, pages, CancellationToken.None), "PDF-Auszug gespeichert");
    }

    private async Task RunPdfActionAsync(Func<Task> action, string successText)
    {
        // IsBusy is set before the action starts and is cleared in finally whether the action
        // succeeds or fails.
        IsBusy = true;
        StatusText = "PDF wird verarbeitet …";
        try
        {
            await action();
            // The success text is written after the action returns, so it replaces any status text
            // the action set itself.
            StatusText = successText;
            // The document list is reloaded only after a successful action, so the new output
            // files appear in it.
            await LoadDocumentsAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Every exception except OutOfMemoryException becomes a warning box;
            // OutOfMemoryException propagates to the caller.
            MessageBox.Show(ex.Message, "PDF-Verarbeitung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CreateBackupAsync()
    {
        // The suggested file name contains today's date in yyyy-MM-dd form.
        var output = _dialogService.PickSaveFile(
            "Bibliothek sichern",
            "DokumentenPilot-Sicherung|*.dpbackup",
            $"DokumentenPilot-Sicherung-{DateTime.Now:yyyy-MM-dd}.dpbackup",
            ".dpbackup");
        if (output is null) return;

        IsBusy = true;
        try
        {
            // Progress<T> captures the synchronization context at construction, so progress
            // messages reach StatusText on the UI thread.
            var progress = new Progress<string>(message => StatusText = message);
            // Only file entries are handed to the backup; directory entries are filtered out.
            await _backupService.CreateAsync(
                CurrentLibraryPath,
                _globalDocuments.Where(item => !item.IsDirectory).ToArray(),
                output,
                progress,
                CancellationToken.None);
            StatusText = "Sicherung erfolgreich erstellt: " + output;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(ex.Message, "Sicherung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RestoreBackupAsync()
    {
        var backup = _dialogService.PickOpenBackup();
        if (backup is null) return;
        var target = _dialogService.PickFolder();
        if (target is null) return;

        // Confirmation is asked only after both the backup file and the target folder have been
        // chosen.
        var confirmation = MessageBox.Show(
            "Die Sicherung wird in den gewählten Ordner entpackt. Vorhandene gleichnamige Dateien werden nicht überschrieben. Fortfahren?",
            "Sicherung wiederherstellen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes) return;

        IsBusy = true;
        try
        {
            var progress = new Progress<string>(message => StatusText = message);
            var restored = await _backupService.RestoreAsync(backup, target, progress, CancellationToken.None);
            // The metadata for the restored entries is imported into the target folder before the
            // library switches to it.
            await _indexService.ImportBackupMetadataAsync(target, restored, CancellationToken.None);
            // After the restore, the target folder becomes the current library.
            await ChangeLibraryAsync(target);
            StatusText = "Sicherung wiederhergestellt";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            MessageBox.Show(ex.Message, "Wiederherstellung fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsBusy = false;
        }
    }
}
