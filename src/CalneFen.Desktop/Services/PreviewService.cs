/*
 * Produces page images for the preview and for other services. LoadAsync chooses by document type.
 * PDFs are rendered through pdfium into a BGRA pixel array and wrapped in a frozen BitmapSource.
 * Images are decoded and only scaled down. Text files are drawn on an STA thread. Every pdfium use
 * goes through WithDocument, which opens the document, runs the work and closes it while holding
 * PdfDirectEditService.NativeGate. RenderPdfPageToPngAsync uses the same rendering, blackens
 * redaction areas in the pixels, and writes the PNG itself, including a density chunk that lets
 * readers recover the page size in points.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Page images of documents: PDFs rendered by pdfium (the page's /Rotate applied), images decoded,
/// text files set as a page. pdfium is not thread-safe: every call holds the lock PdfDirectEditService
/// shares.
/// </summary>
public sealed class PreviewService
{
    /// <summary>
    /// The longest side in pixels when LoadAsync is called without a size.
    /// </summary>
    private const int DefaultMaxPixels = 1600;
    private const int BgraFormat = 4;
    /// <summary>
    /// Passed as the render flags so annotations are drawn with the page.
    /// </summary>
    private const int RenderAnnotations = 0x01;

    public Task<PreviewResult> LoadAsync(DocumentItem document, int pageIndex, CancellationToken cancellationToken)
        => LoadAsync(document, pageIndex, DefaultMaxPixels, cancellationToken);

    public async Task<PreviewResult> LoadAsync(DocumentItem document, int pageIndex, int maxPixels, CancellationToken cancellationToken)
    {
        try
        {
            if (document.IsPdf)
            {
                var page = await Task.Run(() => RenderPdfPage(document.FullPath, pageIndex, maxPixels, cancellationToken), cancellationToken).ConfigureAwait(false);
                // The stride is width × 4 because RenderPdfPage copies the rows without padding.
                // Freeze lets the image be used on the UI thread although it is built here.
                var image = BitmapSource.Create(page.Width, page.Height, page.DpiX, page.DpiY, PixelFormats.Bgra32, null, page.Pixels, page.Width * 4);
                image.Freeze();
                return new PreviewResult(image, page.PageIndex, page.PageCount, $"Seite {page.PageIndex + 1} von {page.PageCount}");
            }

            if (document.IsImage)
            {
                var image = await Task.Run(() => LoadImage(document.FullPath, maxPixels), cancellationToken).ConfigureAwait(false);
                return new PreviewResult(image, 0, 1, $"{image.PixelWidth} × {image.PixelHeight} Pixel");
            }

            if (document.IsText)
            {
                var text = await ReadTextAsync(document.FullPath, cancellationToken).ConfigureAwait(false);
                var image = await OnStaThread(() => RenderText(text, maxPixels)).ConfigureAwait(false);
                return new PreviewResult(image, 0, 1, "Textvorschau");
            }

            return PreviewResult.Empty("Für diesen Dateityp gibt es keine Vorschau.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException
                                       or InvalidOperationException or ArgumentException or FileFormatException)
        {
            // The listed file and format errors become a result with no image and page count 0.
            // OperationCanceledException is not in the filter and reaches the caller.
            return new PreviewResult(null, pageIndex, 0, "Keine Vorschau möglich: " + ex.Message);
        }
    }

    public Task<int> GetPdfPageCountAsync(string path, CancellationToken cancellationToken)
        => Task.Run(() => WithDocument(path, document => PdfiumNative.FPDF_GetPageCount(document), cancellationToken), cancellationToken);

    /// <summary>
    /// Writes the page as PNG, at most maxPixels on its longer side, with the resolution that keeps the
    /// page's size (72 × pixels ÷ points). Redaction areas are painted black into the pixels themselves.
    /// </summary>
    public Task RenderPdfPageToPngAsync(
        string pdfPath,
        int pageIndex,
        string pngPath,
        int maxPixels = 2600,
        CancellationToken cancellationToken = default,
        IReadOnlyList<PdfPageEdit>? redactions = null)
        => Task.Run(() =>
        {
            var page = RenderPdfPage(pdfPath, pageIndex, maxPixels, cancellationToken);
            foreach (var area in redactions ?? [])
            {
                // Redaction areas are fractions of the page, clamped to 0..1, and floor and
                // ceiling take in every partly covered pixel. On a 1000-pixel width, X 0.25 and
                // Width 0.5 paint columns 250 to 749.
                var left = (int)Math.Floor(Math.Clamp(area.X, 0, 1) * page.Width);
                var top = (int)Math.Floor(Math.Clamp(area.Y, 0, 1) * page.Height);
                var right = (int)Math.Ceiling(Math.Clamp(area.X + area.Width, 0, 1) * page.Width);
                var bottom = (int)Math.Ceiling(Math.Clamp(area.Y + area.Height, 0, 1) * page.Height);
                for (var y = top; y < bottom; y++)
                {
                    for (var x = left; x < right; x++)
                    {
                        var offset = ((y * page.Width) + x) * 4;
                        // Opaque black. WritePng keeps only RGB, so these pixels are black in the
                        // PNG whatever the page showed there.
                        page.Pixels[offset] = page.Pixels[offset + 1] = page.Pixels[offset + 2] = 0;
                        page.Pixels[offset + 3] = 255;
                    }
                }
            }

            // FileMode.Create replaces an existing PNG at that path.
            using var stream = new FileStream(pngPath, FileMode.Create, FileAccess.Write, FileShare.None);
            WritePng(stream, page);
        }, cancellationToken);

    private static RenderedPage RenderPdfPage(string path, int pageIndex, int maxPixels, CancellationToken cancellationToken)
        => WithDocument(path, document =>
        {
            var pageCount = PdfiumNative.FPDF_GetPageCount(document);
            if (pageCount <= 0) throw new IOException("Das PDF enthält keine Seite.");
            // An out-of-range index is clamped, so −1 shows the first page and a too-large index
            // the last. The returned PageIndex is the clamped one.
            pageIndex = Math.Clamp(pageIndex, 0, pageCount - 1);
            if (PdfiumNative.FPDF_GetPageSizeByIndexF(document, pageIndex, out var size) == 0 || size.Width <= 0 || size.Height <= 0)
            {
                throw new IOException("Die Seitengröße des PDFs ist ungültig.");
            }

            // The page size is in points, and the longer side becomes maxPixels (at least 16). A4
            // (595 × 842) at 1600 gives a scale of about 1.900 and 1131 × 1600 pixels.
            var scale = Math.Max(16, maxPixels) / Math.Max(size.Width, size.Height);
            var width = Math.Max(1, (int)Math.Round(size.Width * scale));
            var height = Math.Max(1, (int)Math.Round(size.Height * scale));
            var page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
            if (page == IntPtr.Zero) throw new IOException("PDFium konnte die Seite nicht laden.");
            var bitmap = IntPtr.Zero;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                bitmap = PdfiumNative.FPDFBitmap_CreateEx(width, height, BgraFormat, IntPtr.Zero, 0);
                if (bitmap == IntPtr.Zero) throw new IOException("Für die Seite steht nicht genug Speicher bereit.");
                // Filled white first, so areas the page leaves transparent come out white.
                PdfiumNative.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                PdfiumNative.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, RenderAnnotations);
                var stride = PdfiumNative.FPDFBitmap_GetStride(bitmap);
                var buffer = PdfiumNative.FPDFBitmap_GetBuffer(bitmap);
                var pixels = new byte[width * height * 4];
                for (var row = 0; row < height; row++)
                {
                    // pdfium rows may be padded to the stride, so each row is copied separately
                    // into an array packed at width × 4 bytes per row.
                    Marshal.Copy(buffer + (row * stride), pixels, row * width * 4, width * 4);
                }

                // The DPI preserves the physical size: 72 × 1131 / 595 ≈ 136.9 for the A4 example.
                return new RenderedPage(pixels, width, height, 72.0 * width / size.Width, 72.0 * height / size.Height, pageIndex, pageCount);
            }
            finally
            {
                // The bitmap and the page are released even when rendering throws, before
                // WithDocument closes the document.
                if (bitmap != IntPtr.Zero) PdfiumNative.FPDFBitmap_Destroy(bitmap);
                PdfiumNative.FPDF_ClosePage(page);
            }
        }, cancellationToken);

    private static T WithDocument<T>(string path, Func<nint, T> work, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        PdfDirectEditService.EnsureInitialized();
        // Loading, the work and closing all happen under the lock shared with
        // PdfDirectEditService, and the handle is closed when work returns, so work must not keep
        // it.
        lock (PdfDirectEditService.NativeGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var document = PdfiumNative.FPDF_LoadDocument(Path.GetFullPath(path), null);
            if (document == IntPtr.Zero)
            {
                throw new IOException($"PDFium konnte '{Path.GetFileName(path)}' nicht öffnen (Fehler {PdfiumNative.FPDF_GetLastError()}). Geschützte PDFs benötigen ggf. zuerst das Kennwort.");
            }

            try
            {
                return work(document);
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
    }

    private static BitmapSource LoadImage(string path, int maxPixels)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        // Only scales down. A 4000 × 3000 image at 1600 gets 0.4 and becomes 1600 × 1200; smaller
        // images stay as they are. OnLoad reads the pixels before the stream is disposed.
        var scale = Math.Min(1.0, (double)maxPixels / Math.Max(frame.PixelWidth, frame.PixelHeight));
        BitmapSource image = scale < 1 ? new TransformedBitmap(frame, new ScaleTransform(scale, scale)) : frame;
        image.Freeze();
        return image;
    }

    private static async Task<string> ReadTextAsync(string path, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
        // Only the first 20,000 characters are previewed.
        var buffer = new char[20_000];
        var read = await reader.ReadBlockAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);
        return new string(buffer, 0, read);
    }

    private static BitmapSource RenderText(string text, int maxPixels)
    {
        // The width is clamped to 200–1200 pixels. The height grows with the text up to 1.41 ×
        // width, and text beyond MaxTextHeight is cut off.
        var width = Math.Clamp(maxPixels, 200, 1200);
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface("Consolas"), 13, Brushes.Black, 1.0)
        {
            MaxTextWidth = width - 40,
            MaxTextHeight = width * 1.41 - 40
        };
        var height = (int)Math.Min(width * 1.41, formatted.Height + 40);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
            context.DrawText(formatted, new Point(20, 20));
        }

        var bitmap = new RenderTargetBitmap(width, Math.Max(1, height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static Task<T> OnStaThread<T>(Func<T> work)
    {
        // WPF drawing objects need an STA thread, which thread-pool threads are not.
        // RunContinuationsAsynchronously keeps the awaiting code from continuing on this
        // short-lived thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { completion.SetResult(work()); }
            catch (Exception ex) { completion.SetException(ex); }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private static void WritePng(Stream stream, RenderedPage page)
    {
        // The PNG signature, then IHDR with bit depth 8 and colour type 2 (truecolour RGB without
        // alpha); compression, filter and interlace stay 0.
        stream.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, page.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), page.Height);
        header[8] = 8;
        header[9] = 2;
        WriteChunk(stream, "IHDR", header);
        var density = new byte[9];
        // pHYs stores pixels per metre with unit 1 (metre); 72 dpi, for example, gives 72 / 0.0254
        // ≈ 2835.
        BinaryPrimitives.WriteInt32BigEndian(density, (int)Math.Round(page.DpiX / 0.0254));
        BinaryPrimitives.WriteInt32BigEndian(density.AsSpan(4), (int)Math.Round(page.DpiY / 0.0254));
        density[8] = 1;
        WriteChunk(stream, "pHYs", density);

        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            // Each row begins with filter byte 0 (none), which stays 0 because the loop only
            // overwrites the pixel bytes. BGRA is reordered to RGB here.
            var row = new byte[1 + (page.Width * 3)];
            for (var y = 0; y < page.Height; y++)
            {
                for (var x = 0; x < page.Width; x++)
                {
                    var source = ((y * page.Width) + x) * 4;
                    row[1 + (x * 3)] = page.Pixels[source + 2];
                    row[2 + (x * 3)] = page.Pixels[source + 1];
                    row[3 + (x * 3)] = page.Pixels[source];
                }

                zlib.Write(row);
            }
        }

        WriteChunk(stream, "IDAT", compressed.ToArray());
        WriteChunk(stream, "IEND", []);
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        var chunk = new byte[4 + data.Length];
        System.Text.Encoding.ASCII.GetBytes(type, chunk);
        data.CopyTo(chunk, 4);
        stream.Write(chunk);
        // The CRC covers the chunk type and data but not the length field, as the PNG format
        // defines.
        BinaryPrimitives.WriteUInt32BigEndian(number, System.IO.Hashing.Crc32.HashToUInt32(chunk));
        stream.Write(number);
    }

    private sealed record RenderedPage(byte[] Pixels, int Width, int Height, double DpiX, double DpiY, int PageIndex, int PageCount);
}
