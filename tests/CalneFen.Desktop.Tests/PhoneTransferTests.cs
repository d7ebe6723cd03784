using System.Net;
using CalneFen.Desktop.Models;
using CalneFen.Desktop.Services;

namespace CalneFen.Desktop.Tests;

// The QR code of StartAsync is a WPF image: the tests start the same server without it and reach it
// on this machine's loopback.
public sealed class PhoneTransferTests
{
    private static Uri OnLoopback(string url)
    {
        var uri = new Uri(url);
        return new UriBuilder(uri) { Host = "127.0.0.1" }.Uri;
    }

    [Fact]
    public async Task UploadsLandInTheTargetFolderWithoutLeavingItAndNeedTheToken()
    {
        using var folder = new TempFolder();
        var target = Path.Combine(folder.Path, "Posteingang", "Handy");
        var received = new List<string>();
        await using var inbox = new MobileInboxService(target);
        inbox.FileReceived += received.Add;
        var urls = await inbox.StartServerAsync();
        var page = OnLoopback(urls[0]);
        using var http = new HttpClient();

        Assert.Contains("upload?name=", await http.GetStringAsync(page));
        var first = await http.PostAsync(new Uri(page, "upload?name=" + Uri.EscapeDataString("Foto 1.jpg")), new ByteArrayContent([1, 2, 3]));
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        await http.PostAsync(new Uri(page, "upload?name=Foto%201.jpg"), new ByteArrayContent([4]));
        var escape = await http.PostAsync(new Uri(page, "upload?name=" + Uri.EscapeDataString("../../../boese.pdf")), new ByteArrayContent([5]));
        Assert.Equal(HttpStatusCode.OK, escape.StatusCode);

        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(target, "Foto 1.jpg")));
        Assert.Equal([4], File.ReadAllBytes(Path.Combine(target, "Foto 1 (2).jpg")));
        Assert.True(File.Exists(Path.Combine(target, "boese.pdf")));
        Assert.False(File.Exists(Path.Combine(folder.Path, "boese.pdf")));
        Assert.Equal(3, received.Count);
        Assert.All(received, path => Assert.StartsWith(target, path));

        var withoutToken = new UriBuilder(page) { Path = "/upload", Query = "name=x.pdf" }.Uri;
        Assert.Equal(HttpStatusCode.Forbidden, (await http.PostAsync(withoutToken, new ByteArrayContent([6]))).StatusCode);
        var wrongToken = new UriBuilder(page) { Path = "/" + new string('0', 32) + "/" }.Uri;
        Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync(wrongToken)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync(new Uri(page, "upload?name=.versteckt"), new ByteArrayContent([7]))).StatusCode);
        Assert.Equal(3, Directory.GetFiles(target).Length);
    }

    [Fact]
    public async Task SharedFilesDownloadIntactUntilTheSessionEnds()
    {
        using var folder = new TempFolder();
        var file = folder.File("Vertrag äöü.pdf", "Inhalt des Vertrags");
        var document = DocumentItem.FromFileInfo(new FileInfo(file), folder.Path);
        var downloaded = new List<string>();
        var share = new MobileFileShareService([document]);
        share.FileDownloaded += downloaded.Add;
        var page = OnLoopback((await share.StartServerAsync())[0]);
        using var http = new HttpClient();

        Assert.Contains("Vertrag äöü.pdf", WebUtility.HtmlDecode(await http.GetStringAsync(page)));
        using (var response = await http.GetAsync(new Uri(page, "file/0")))
        {
            Assert.Equal("Inhalt des Vertrags", await response.Content.ReadAsStringAsync());
            Assert.Equal("Vertrag äöü.pdf", response.Content.Headers.ContentDisposition?.FileNameStar);
        }

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(new Uri(page, "file/1"))).StatusCode);
        Assert.Equal(["Vertrag äöü.pdf"], downloaded);

        await share.DisposeAsync();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(page));
    }
}
