using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalneFen.Desktop.Tests;

/// <summary>A small HTTP server on this machine's loopback, answering by path, counting requests.</summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string ContentType, byte[] Body)> _routes = new();

    public LoopbackServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }
    public List<(string Path, string Body)> Requests { get; } = [];

    public Uri Serve(string path, string body, string contentType = "application/json") => Serve(path, Encoding.UTF8.GetBytes(body), contentType);

    public Uri Serve(string path, byte[] body, string contentType = "application/octet-stream")
    {
        lock (_routes) _routes[path] = (contentType, body);
        return new Uri(BaseUri, path);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((path, reader.ReadToEnd()));
            (string ContentType, byte[] Body) route;
            bool found;
            lock (_routes) found = _routes.TryGetValue(path, out route);
            context.Response.StatusCode = found ? 200 : 404;
            if (found)
            {
                context.Response.ContentType = route.ContentType;
                context.Response.ContentLength64 = route.Body.Length;
                await context.Response.OutputStream.WriteAsync(route.Body);
            }

            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
