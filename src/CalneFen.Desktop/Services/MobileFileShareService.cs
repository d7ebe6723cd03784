/*
 * Offers a fixed set of files for download on the local network. The constructor keeps the
 * non-directory documents and binds HandleAsync to a LocalTransferServer with a 15-minute
 * lifetime. StartAsync starts that server on the thread pool and returns a session with the first
 * URL, its QR code, the expiry time, the file names and all URLs. HandleAsync answers each GET
 * with either an HTML list of links or one file's bytes. Disposing the service disposes the
 * server.
 */
using System.Net;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Sends files to a phone: for 15 minutes a page on the local network lists them for download.
/// </summary>
public sealed class MobileFileShareService : IAsyncDisposable
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    private readonly IReadOnlyList<DocumentItem> _documents;
    private readonly LocalTransferServer _server;

    public MobileFileShareService(IReadOnlyList<DocumentItem> documents)
    {
        // Taken as an array because a document's index here is the number in its download link, so
        // the order must stay fixed for the whole session.
        _documents = documents.Where(document => !document.IsDirectory).ToArray();
        _server = new LocalTransferServer(Lifetime, HandleAsync);
    }

    public event Action<string>? FileDownloaded;

    public async Task<MobileShareSession> StartAsync()
    {
        var urls = await StartServerAsync().ConfigureAwait(false);
        return new MobileShareSession(urls[0], LocalTransferNetworkService.CreateQrCode(urls[0]), _server.ExpiresLocal,
            _documents.Select(document => document.Name).ToArray(), urls);
    }

    public ValueTask DisposeAsync() => _server.DisposeAsync();

    internal Task<IReadOnlyList<string>> StartServerAsync() => Task.Run(_server.Start);

    private Task<TransferResponse> HandleAsync(TransferRequest request)
    {
        if (request.Method != "GET") return Task.FromResult(TransferResponse.Text(400, "Nur Downloads sind möglich."));
        if (request.Path.Length == 0)
        {
            var links = string.Join("", _documents.Select((document, index) =>
                $"<li><a href=\"file/{index}\">{WebUtility.HtmlEncode(document.Name)}</a> <small>{WebUtility.HtmlEncode(document.DisplaySize)}</small></li>"));
            return Task.FromResult(TransferResponse.Html(
                $"<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width\">" +
                $"<title>DokumentenPilot</title></head><body style=\"font-family:sans-serif\"><h1>Dateien von DokumentenPilot</h1><ul>{links}</ul></body></html>"));
        }

        // Only "file/N" is served, where N is inside the list and the file is still on disk.
        // "file/2" sends the third document, while "file/-1", "file/x" or a deleted file fall
        // through to 404.
        if (request.Path.StartsWith("file/", StringComparison.Ordinal)
            && int.TryParse(request.Path["file/".Length..], out var number) && number >= 0 && number < _documents.Count
            && File.Exists(_documents[number].FullPath))
        {
            var document = _documents[number];
            return Task.FromResult(new TransferResponse(200, "application/octet-stream", new FileInfo(document.FullPath).Length,
                async stream =>
                {
                    // Opened per request with FileShare.ReadWrite, so a file another program holds
                    // open for writing can still be read.
                    await using var file = new FileStream(document.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    await file.CopyToAsync(stream).ConfigureAwait(false);
                },
                document.Name,
                () => FileDownloaded?.Invoke(document.Name)));
        }

        return Task.FromResult(TransferResponse.Text(404, "Datei nicht gefunden."));
    }
}
