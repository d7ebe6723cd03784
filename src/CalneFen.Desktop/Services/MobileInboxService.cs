/*
 * Accepts file uploads from a phone into one folder. StartAsync creates the folder and starts a
 * LocalTransferServer whose handler serves an upload page on GET and stores each POST to
 * "upload?name=…". A body is first written in full to a temporary file. Then, under a lock shared
 * by all instances, it gets a free name and is moved into place, so no file appears half-written
 * under its final name. FileReceived reports the final full path.
 */
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Receives files from a phone: for 15 minutes an upload page on the local network writes each file
/// into the target folder, never outside it, as "Name (2)" when the name is taken.
/// </summary>
public sealed class MobileInboxService : IAsyncDisposable
{
    /// <summary>
    /// 2 GiB (2,147,483,648 bytes), compared with the body length before anything is written.
    /// </summary>
    private const long MaximumFileBytes = 2L * 1024 * 1024 * 1024;
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static, so that two uploads running at once, even in different instances, cannot both pick
    /// the same free name between the existence check and the move.
    /// </summary>
    private static readonly object NameGate = new();
    private readonly string _targetFolder;
    private readonly LocalTransferServer _server;

    public MobileInboxService(string targetFolder)
    {
        _targetFolder = Path.GetFullPath(targetFolder);
        _server = new LocalTransferServer(Lifetime, HandleAsync);
    }

    public event Action<string>? FileReceived;

    public async Task<MobileTransferSession> StartAsync()
    {
        var urls = await StartServerAsync().ConfigureAwait(false);
        return new MobileTransferSession(urls[0], LocalTransferNetworkService.CreateQrCode(urls[0]), _server.ExpiresLocal, _targetFolder, urls);
    }

    public ValueTask DisposeAsync() => _server.DisposeAsync();

    internal Task<IReadOnlyList<string>> StartServerAsync()
    {
        Directory.CreateDirectory(_targetFolder);
        return Task.Run(_server.Start);
    }

    private async Task<TransferResponse> HandleAsync(TransferRequest request)
    {
        if (request.Method == "GET" && request.Path.Length == 0) return TransferResponse.Html(UploadPage);
        if (request.Method != "POST" || request.Path != "upload") return TransferResponse.Text(404, "Nicht gefunden.");
        if (request.Body.Length > MaximumFileBytes) return TransferResponse.Text(413, "Die Datei ist größer als 2 GB.");

        // Uses the first "name" parameter. '+' becomes a space before unescaping, so
        // "Scan+Brief%2B.pdf" yields "Scan Brief+.pdf".
        var requested = request.Query.Split('&')
            .Select(part => part.Split('=', 2))
            .Where(pair => pair.Length == 2 && pair[0] == "name")
            .Select(pair => Uri.UnescapeDataString(pair[1].Replace('+', ' ')))
            .FirstOrDefault();
        var name = SafeFileName(requested);
        if (name is null) return TransferResponse.Text(400, "Der Dateiname fehlt.");

        // Placed in the target folder so the final move stays in that folder. The leading dot
        // makes it a name SafeFileName never accepts, so no upload can be given that name.
        var temporary = Path.Combine(_targetFolder, ".dptmp-" + Guid.NewGuid().ToString("N"));
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await request.Body.CopyToAsync(output).ConfigureAwait(false);
            }

            string target;
            lock (NameGate)
            {
                target = UniquePath(name);
                File.Move(temporary, target, overwrite: false);
            }

            FileReceived?.Invoke(target);
            return TransferResponse.Text(200, "Empfangen: " + Path.GetFileName(target));
        }
        finally
        {
            // The file still exists only when copying or moving failed; after a successful move
            // the temporary name is gone.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private string? SafeFileName(string? requested)
    {
        // Keeps only the part after the last slash or backslash, so "../../Brief?.pdf" becomes
        // "Brief?.pdf" and then "Brief_.pdf". Trailing dots and spaces are removed.
        var name = (requested ?? string.Empty).Split('/', '\\').Last().Trim().TrimEnd('.', ' ');
        name = string.Concat(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) || ":*?\"<>|".Contains(character) ? '_' : character));
        // Empty names, names starting with a dot, and types DocumentItem.IsSupported rejects all
        // give null, which the handler answers with 400.
        return name.Length == 0 || name.StartsWith('.') || !DocumentItem.IsSupported(name) ? null : name;
    }

    private string UniquePath(string name)
    {
        var candidate = Path.Combine(_targetFolder, name);
        // A taken name gets a counter before the extension: "Brief.pdf" becomes "Brief (2).pdf",
        // then "Brief (3).pdf", and so on.
        for (var number = 2; File.Exists(candidate); number++)
        {
            candidate = Path.Combine(_targetFolder, $"{Path.GetFileNameWithoutExtension(name)} ({number}){Path.GetExtension(name)}");
        }

        // Checks that the resolved path lies inside the target folder. The IOException leaves
        // HandleAsync, and its finally block still removes the temporary file.
        if (!Path.GetFullPath(candidate).StartsWith(_targetFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Der Dateiname zeigt aus dem Zielordner hinaus.");
        }

        return candidate;
    }

    private const string UploadPage = """
        <!DOCTYPE html><html lang="de"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width">
        <title>DokumentenPilot</title></head><body style="font-family:sans-serif">
        <h1>An DokumentenPilot senden</h1>
        <input id="files" type="file" multiple><p id="status"></p>
        <script>
        document.getElementById('files').addEventListener('change', async e => {
          const status = document.getElementById('status');
          for (const file of e.target.files) {
            status.textContent = file.name + ' wird gesendet …';
            const response = await fetch('upload?name=' + encodeURIComponent(file.name), { method: 'POST', body: file });
            status.textContent = await response.text();
          }
        });
        </script></body></html>
        """;
}
