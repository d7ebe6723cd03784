/*
 * Supports a phone transfer over the local network. LocalTransferNetworkService finds this PC's
 * IPv4 addresses and renders a link as a QR image. LocalTransferServer listens on a system-chosen
 * port, builds one URL per address from its token and passes each request with a valid token to a
 * handler. Each connection carries one request: ServeAsync parses it with ReadRequestAsync, checks
 * the token prefix, calls the handler with the prefix removed and writes the TransferResponse with
 * Connection: close. One cancellation source ends the listener when the lifetime runs out or on
 * disposal.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;
using QRCoder;

namespace CalneFen.Desktop.Services;

/// <summary>
/// What the phone transfer needs from the local network: this PC's addresses and the QR code of a link.
/// </summary>
public static class LocalTransferNetworkService
{
    public static BitmapSource CreateQrCode(string url)
    {
        using var generator = new QRCodeGenerator();
        // The QR code uses error-correction level M, and GetGraphic(8) draws each module as 8 by 8
        // pixels.
        using var data = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(8);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the PNG completely during EndInit, and Freeze makes the image read-only
        // so threads other than the creating one can use it.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>IPv4 addresses of the active network adapters, private (home/office) networks first.</summary>
    public static IReadOnlyList<IPAddress> GetLocalAddresses()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
            .Distinct()
            .OrderBy(address => IsPrivate(address) ? 0 : 1)
            .ToArray();
        return addresses.Length > 0 ? addresses : [IPAddress.Loopback];
    }

    private static bool IsPrivate(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
    }
}

/// <summary>
/// A small HTTP server on the local network for the phone transfer: it answers only requests whose path
/// starts with its random token, and only until it expires.
/// </summary>
internal sealed class LocalTransferServer : IAsyncDisposable
{
    private const int MaximumHeaderBytes = 16 * 1024;
    /// <summary>
    /// Port 0 lets the system choose a free port, and Port returns it once the listener has
    /// started.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Any, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Func<TransferRequest, Task<TransferResponse>> _handler;
    private Task _acceptLoop = Task.CompletedTask;

    public LocalTransferServer(TimeSpan lifetime, Func<TransferRequest, Task<TransferResponse>> handler)
    {
        _handler = handler;
        // 16 random bytes give a 32-character lowercase hex token, which is the first path segment
        // of every accepted URL.
        Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        ExpiresLocal = DateTime.Now.Add(lifetime);
        // The lifetime counts from construction, not from Start.
        _stop.CancelAfter(lifetime);
    }

    public string Token { get; }
    public DateTime ExpiresLocal { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public IReadOnlyList<string> Start()
    {
        _listener.Start();
        // Cancelling, whether by the lifetime timer or by DisposeAsync, stops the listener, which
        // ends a pending accept.
        _stop.Token.Register(() => _listener.Stop());
        _acceptLoop = AcceptAsync();
        return LocalTransferNetworkService.GetLocalAddresses().Select(address => $"http://{address}:{Port}/{Token}/").ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync().ConfigureAwait(false);
        // The accept loop is awaited before _stop is disposed, so the loop never reads a disposed
        // token source.
        await _acceptLoop.ConfigureAwait(false);
        _stop.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                return;
            }

            // Each connection is served on its own task, so a slow phone does not hold up
            // accepting the next one.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var request = await ReadRequestAsync(stream, _stop.Token).ConfigureAwait(false);
                TransferResponse response;
                // For example, with token "ab12…", the path "/ab12…/upload" reaches the handler as
                // "upload". A path without the prefix gets 403 and never reaches the handler. The
                // check runs on the already unescaped path.
                var prefix = "/" + Token + "/";
                if (request is null)
                {
                    response = TransferResponse.Text(400, "Ungültige Anfrage.");
                }
                else if (!request.Path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    response = TransferResponse.Text(403, "Zugriff verweigert.");
                }
                else
                {
                    response = await _handler(request with { Path = request.Path[prefix.Length..] }).ConfigureAwait(false);
                }

                await WriteResponseAsync(stream, response).ConfigureAwait(false);
                // Sent runs only after the whole response has been written and flushed; if writing
                // throws, it is skipped.
                response.Sent?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
            {
                // The phone closed the connection or the session ended.
            }
        }
    }

    private static async Task<TransferRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[MaximumHeaderBytes];
        var length = 0;
        int headerEnd;
        while ((headerEnd = IndexOfHeaderEnd(buffer, length)) < 0)
        {
            // A header block that fills all 16 KiB without its blank line, or a connection closed
            // before that line, gives null, which ServeAsync answers with 400.
            if (length == buffer.Length) return null;
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken).ConfigureAwait(false);
            if (read == 0) return null;
            length += read;
        }

        // headerEnd points at the "\r\n\r\n", so these lines exclude the blank line and the body
        // starts 4 bytes later.
        var lines = Encoding.ASCII.GetString(buffer, 0, headerEnd).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        // The request line must be exactly "METHOD target version".
        if (requestLine.Length != 3) return null;
        var headers = lines.Skip(1)
            .Select(line => line.Split(':', 2))
            .Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        // A missing or unparsable Content-Length means no body, and a negative one is clamped to 0
        // below.
        var contentLength = headers.TryGetValue("Content-Length", out var value) && long.TryParse(value, out var parsed) ? parsed : 0;
        // Bytes read past the header end already belong to the body, so BodyStream hands them out
        // before it reads from the network.
        var leftover = buffer.AsMemory(headerEnd + 4, length - headerEnd - 4).ToArray();
        var body = new BodyStream(leftover, stream, Math.Max(0, contentLength));
        // For example, "get /t/a%20b?x=1 HTTP/1.1" gives Method "GET", Path "/t/a b" and Query
        // "x=1"; the query stays escaped.
        return new TransferRequest(requestLine[0].ToUpperInvariant(), Uri.UnescapeDataString(requestLine[1].Split('?')[0]),
            requestLine[1].Contains('?') ? requestLine[1][(requestLine[1].IndexOf('?') + 1)..] : string.Empty, body);
    }

    private static int IndexOfHeaderEnd(byte[] buffer, int length)
        => buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8);

    private static async Task WriteResponseAsync(NetworkStream stream, TransferResponse response)
    {
        // Statuses other than those listed are sent with the reason "Error", but the status code
        // itself is unchanged.
        var reason = response.Status switch { 200 => "OK", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found", 413 => "Payload Too Large", _ => "Error" };
        var header = new StringBuilder()
            .Append($"HTTP/1.1 {response.Status} {reason}\r\n")
            .Append($"Content-Type: {response.ContentType}\r\n")
            .Append($"Content-Length: {response.Length}\r\n")
            .Append("Cache-Control: no-store\r\nConnection: close\r\n");
        if (response.FileName is not null)
        {
            // filename* with UTF-8 percent-encoding lets non-ASCII names pass through a header
            // written as ASCII.
            header.Append($"Content-Disposition: attachment; filename*=UTF-8''{Uri.EscapeDataString(response.FileName)}\r\n");
        }

        await stream.WriteAsync(Encoding.ASCII.GetBytes(header.Append("\r\n").ToString())).ConfigureAwait(false);
        await response.WriteBody(stream).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>The request body: what arrived with the headers, then the rest of the declared length.</summary>
    private sealed class BodyStream(byte[] leftover, Stream inner, long length) : Stream
    {
        private long _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => _position; set => throw new NotSupportedException(); }

        /// <summary>
        /// The synchronous Read blocks on the async path.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
        {
            // Reads never go past the declared length. With length 100 and 30 leftover bytes, the
            // first reads come from leftover and the rest come from the network, up to 70 more,
            // and then Read returns 0. Leftover bytes beyond the length are never returned.
            var wanted = (int)Math.Min(destination.Length, length - _position);
            if (wanted <= 0) return 0;
            int read;
            if (_position < leftover.Length)
            {
                read = Math.Min(wanted, leftover.Length - (int)_position);
                leftover.AsMemory((int)_position, read).CopyTo(destination);
            }
            else
            {
                read = await inner.ReadAsync(destination[..wanted], cancellationToken).ConfigureAwait(false);
                // The connection ending before the declared length is treated as an error, not as
                // a normal end of stream.
                if (read == 0) throw new IOException("Die Übertragung wurde abgebrochen.");
            }

            _position += read;
            return read;
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// Path is unescaped and has no query; Query is the raw text after the first '?'.
/// </summary>
internal sealed record TransferRequest(string Method, string Path, string Query, Stream Body);

internal sealed record TransferResponse(int Status, string ContentType, long Length, Func<Stream, Task> WriteBody, string? FileName = null, Action? Sent = null)
{
    public static TransferResponse Text(int status, string text, string contentType = "text/plain; charset=utf-8")
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // Length is the UTF-8 byte count, not the character count, so "ü" counts as 2.
        return new TransferResponse(status, contentType, bytes.Length, stream => stream.WriteAsync(bytes).AsTask());
    }

    /// <summary>
    /// HTML pages are always sent with status 200.
    /// </summary>
    public static TransferResponse Html(string html) => Text(200, html, "text/html; charset=utf-8");
}
