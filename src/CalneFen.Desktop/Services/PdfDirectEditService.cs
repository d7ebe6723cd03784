/*
 * Reads, replaces and deletes native text objects on one PDF page through PDFium, with the same
 * load-change-save flow for each operation. Reading walks the page objects and recurses into form
 * objects. Each text object becomes a record with page-normalized bounds (0..1, measured from the
 * top-left) and a dotted index path, then fragments are clustered into rows and neighbours are
 * merged into blocks. Edits parse those dotted paths back into index chains, resolve them on a
 * freshly loaded page, and change or remove the objects. They then regenerate the page content,
 * save a full copy to a temporary file and move it over the original. Native work runs on
 * thread-pool tasks under one static lock, after a one-time library start that is undone when the
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalneFen.Desktop.Models;
using static System.Math;

namespace CalneFen.Desktop.Services;

/// <summary>
/// Directly edits PDFium page objects as PDF content, without converting the PDF to an image/raster first.
/// Only selectable, native text objects are shown and can be replaced or removed by PDF object path.
/// </summary>
public sealed class PdfDirectEditService
{
    /// <summary>
    /// Static lock taken around the load, edit and save sequences in this class, so PDFium calls
    /// from concurrent tasks do not interleave.
    /// </summary>
    internal static readonly object NativeGate = new();
    /// <summary>
    /// InitGate guards _initialized for both library startup and the process-exit shutdown handler;
    /// the flag is set only after FPDF_InitLibrary returns without throwing.
    /// </summary>
    private static readonly object InitGate = new();
    private static bool _initialized;

    /// <summary>
    /// Runs the synchronous read on the thread pool; because the token is passed to Task.Run, a
    /// token that is already cancelled yields a cancelled task without touching the file.
    /// </summary>
    public Task<IReadOnlyList<PdfNativeTextObject>> GetTextObjectsAsync(
        string path,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        return Task.Run(() => GetTextObjects(path, pageIndex, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Same thread-pool wrapper as above; validation errors thrown by ReplaceText surface as a
    /// faulted task rather than a synchronous throw.
    /// </summary>
    public Task ReplaceTextAsync(
        string path,
        int pageIndex,
        IReadOnlyList<string> objectPaths,
        string newText,
        double? fontSize,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () => ReplaceText(path, pageIndex, objectPaths, newText, fontSize, cancellationToken),
            cancellationToken);
    }
    public Task RemoveTextAsync(
        string path,
        int pageIndex,
        IReadOnlyList<string> objectPaths,
        CancellationToken cancellationToken)
    {
        return Task.Run(
            () => RemoveText(path, pageIndex, objectPaths, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Returns the page's text blocks. Each native text object is read with its transformed bounds,
    /// and empty or zero-size ones are dropped. The rest are sorted top to bottom and left to
    /// right, then merged by GroupTextFragments. A page whose text page cannot be loaded yields an
    /// empty list.
    /// </summary>
    private static IReadOnlyList<PdfNativeTextObject> GetTextObjects(
        string path,
        int pageIndex,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        }

        EnsureInitialized();

        lock (NativeGate)
        {
            // Checked inside the lock so that a request which waited for another operation can
            // still stop before the file is loaded.
            cancellationToken.ThrowIfCancellationRequested();
            var document = PdfiumNative.FPDF_LoadDocument(Path.GetFullPath(path), null);
            if (document == IntPtr.Zero)
            {
                throw CreateLoadException(path);
            }

            try
            {
                var pageCount = PdfiumNative.FPDF_GetPageCount(document);
                // The index is checked against the page count before any page load, so
                // out-of-range values throw instead of producing an empty list.
                if (pageIndex < 0 || pageIndex >= pageCount)
                {
                    throw new ArgumentOutOfRangeException(nameof(pageIndex));
                }

                var page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    throw new IOException("PDFium konnte die ausgewählte Seite nicht laden.");
                }

                try
                {
                    // Clamping width and height to at least 1 point keeps the later divisions in
                    // EnumerateObject finite for degenerate page sizes.
                    var pageWidth = Max(1f, PdfiumNative.FPDF_GetPageWidthF(page));
                    var pageHeight = Max(1f, PdfiumNative.FPDF_GetPageHeightF(page));
                    // The text page is needed only by ReadText to extract each object's Unicode
                    // text; it is closed before the page, in the nested finally blocks.
                    var textPage = PdfiumNative.FPDFText_LoadPage(page);
                    if (textPage == IntPtr.Zero)
                    {
                        return Array.Empty<PdfNativeTextObject>();
                    }

                    try
                    {
                        var result = new List<PdfNativeTextObject>();
                        var count = PdfiumNative.FPDFPage_CountObjects(page);
                        for (var i = 0; i < count; i++)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            var obj = PdfiumNative.FPDFPage_GetObject(page, i);
                            if (obj == IntPtr.Zero)
                            {
                                continue;
                            }

                            // Each top-level object starts with the one-element path [i] and the
                            // identity matrix, because top-level bounds are already in page space.
                            EnumerateObject(
                                obj,
                                textPage,
                                [i],
                                PdfiumNative.FsMatrix.Identity,
                                pageWidth,
                                pageHeight,
                                result,
                                cancellationToken,
                                0);
                        }

                        // The size filter works in normalized units, so 0.0001 is one
                        // ten-thousandth of the page width or height; whitespace-only text is
                        // removed before grouping.
                        return GroupTextFragments(result
                            .Where(static item => !string.IsNullOrWhiteSpace(item.Text)
                                                  && item.Width > 0.0001
                                                  && item.Height > 0.0001)
                            .OrderBy(static item => item.Y)
                            .ThenBy(static item => item.X)
                            .ToArray());
                    }
                    finally
                    {
                        PdfiumNative.FPDFText_ClosePage(textPage);
                    }
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }
        }
    }

    /// <summary>
    /// Recursively collects text objects below one page object. Text objects become records. Form
    /// objects combine their own matrix with the inherited one and recurse into their children,
    /// with the child index appended to the path, so "2.0.3" is child 3 of child 0 of page object
    /// 2. Other object types are ignored.
    /// </summary>
    private static void EnumerateObject(
        IntPtr obj,
        IntPtr textPage,
        IReadOnlyList<int> path,
        PdfiumNative.FsMatrix parentMatrix,
        float pageWidth,
        float pageHeight,
        List<PdfNativeTextObject> result,
        CancellationToken cancellationToken,
        int depth)
    {
        // Recursion ends once depth passes 8, so objects whose path would be longer than nine
        // indices are left out of the result.
        if (depth > 8)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var type = PdfiumNative.FPDFPageObj_GetType(obj);
        if (type == PdfiumNative.FpdfPageObjText)
        {
            // Objects whose bounds PDFium cannot report are skipped rather than added with a
            // guessed position.
            if (PdfiumNative.FPDFPageObj_GetBounds(obj, out var left, out var bottom, out var right, out var top) == 0)
            {
                return;
            }

            // Bounds of a nested object are in its form's space; transforming the four corners
            // with the accumulated matrix gives page-space bounds.
            var bounds = TransformBounds(left, bottom, right, top, parentMatrix);
            var text = ReadText(obj, textPage);
            // A font size PDFium cannot report is stored as 0, which the grouping code treats as
            // unknown and does not compare.
            var fontSize = PdfiumNative.FPDFTextObj_GetFontSize(obj, out var size) != 0 ? size : 0f;
            var fontName = ReadFontName(obj);
            // Coordinates are rescaled to 0..1 and Y is flipped to measure from the top edge.
            // Example on a 600×800 page with bounds left 60, bottom 680, right 180, top 700: X =
            // 0.1, Y = 1 − 700/800 = 0.125, width = 120/600 = 0.2, height = 20/800 = 0.025. Width
            // and height are clamped so the box never runs past the page edge.
            var normalizedX = Clamp(bounds.Left / pageWidth, 0, 1);
            var normalizedY = Clamp(1 - (bounds.Top / pageHeight), 0, 1);
            var normalizedWidth = Clamp((bounds.Right - bounds.Left) / pageWidth, 0, 1 - normalizedX);
            var normalizedHeight = Clamp((bounds.Top - bounds.Bottom) / pageHeight, 0, 1 - normalizedY);
            result.Add(new PdfNativeTextObject(
                string.Join('.', path),
                text,
                normalizedX,
                normalizedY,
                normalizedWidth,
                normalizedHeight,
                fontSize,
                fontName,
                path.Count > 1));
            return;
        }

        if (type != PdfiumNative.FpdfPageObjForm)
        {
            return;
        }

        // The form's own matrix is multiplied onto the inherited one; if it cannot be read, the
        // children use the parent matrix unchanged.
        var childMatrix = parentMatrix;
        if (PdfiumNative.FPDFPageObj_GetMatrix(obj, out var localMatrix) != 0)
        {
            childMatrix = Multiply(parentMatrix, localMatrix);
        }

        var childCount = PdfiumNative.FPDFFormObj_CountObjects(obj);
        if (childCount <= 0)
        {
            return;
        }

        for (var childIndex = 0; childIndex < childCount; childIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var child = PdfiumNative.FPDFFormObj_GetObject(obj, unchecked((uint)childIndex));
            if (child == IntPtr.Zero)
            {
                continue;
            }

            // A fresh array per child keeps each record's path independent of the caller's list
            // and of its siblings' paths.
            var childPath = new int[path.Count + 1];
            for (var i = 0; i < path.Count; i++)
            {
                childPath[i] = path[i];
            }

            childPath[^1] = childIndex;
            EnumerateObject(child, textPage, childPath, childMatrix, pageWidth, pageHeight, result, cancellationToken, depth + 1);
        }
    }

    /// <summary>
    /// Replaces a merged text block in the file. The paths are resolved on a freshly loaded page,
    /// and the first one that resolves to a text object receives newText and, optionally, a new
    /// font size. The other resolved objects are removed, and the page is saved through a temporary
    /// file. Any exception before the save leaves the original file untouched, because the modified
    /// document is only closed, not written.
    /// </summary>
    private static void ReplaceText(
        string path,
        int pageIndex,
        IReadOnlyList<string> objectPaths,
        string newText,
        double? fontSize,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        }

        // Whitespace-only text is refused here; removing a block goes through RemoveText instead.
        if (string.IsNullOrWhiteSpace(newText))
        {
            throw new ArgumentException("Der neue Text darf nicht leer sein. Verwende zum Entfernen die Löschfunktion.", nameof(newText));
        }

        if (objectPaths is null || objectPaths.Count == 0)
        {
            throw new ArgumentException("Es wurde kein PDF-Textobjekt ausgewählt.", nameof(objectPaths));
        }

        // Paths are parsed before library setup and before the lock, so a malformed path fails
        // with ArgumentException and no file is opened.
        var parsedPaths = objectPaths.Select(ParseObjectPath).ToArray();
        EnsureInitialized();

        lock (NativeGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = Path.GetFullPath(path);
            // The temporary file is placed next to the original, and a random GUID suffix keeps
            // its name unique.
            var tempPath = fullPath + ".pdfium-edit-" + Guid.NewGuid().ToString("N") + ".tmp";
            var document = PdfiumNative.FPDF_LoadDocument(fullPath, null);
            if (document == IntPtr.Zero)
            {
                throw CreateLoadException(path);
            }

            try
            {
                var page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    throw new IOException("PDFium konnte die ausgewählte Seite nicht laden.");
                }

                try
                {
                    // Paths that no longer resolve, or that now lead to something other than a
                    // text object, are dropped without error. The remaining objects keep the order
                    // of objectPaths, which decides which one becomes the primary object below.
                    var objects = parsedPaths
                        .Select(indexes => ResolveObjectWithParent(page, indexes))
                        .Where(item => item.Object != IntPtr.Zero && PdfiumNative.FPDFPageObj_GetType(item.Object) == PdfiumNative.FpdfPageObjText)
                        .ToArray();
                    if (objects.Length == 0)
                    {
                        throw new InvalidOperationException("Der ursprüngliche PDF-Textblock wurde nicht mehr gefunden. Bitte die Seite neu laden.");
                    }

                    var primary = objects[0].Object;
                    // PDFium receives a null-terminated UTF-16LE buffer, which is freed in the
                    // finally block whether SetText succeeds or not.
                    var textPointer = ToUtf16Le(newText);
                    try
                    {
                        if (PdfiumNative.FPDFText_SetText(primary, textPointer) == 0)
                        {
                            throw new InvalidOperationException("PDFium konnte den Text in diesem PDF-Objekt nicht ersetzen. Das kann bei geschützten oder ungewöhnlich eingebetteten Schriften vorkommen.");
                        }
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(textPointer);
                    }

                    // A null size, or one outside the open range 0.1 to 1000, leaves the object's
                    // size as it is. If setting the size fails, the exception also discards the
                    // text change, because nothing has been saved yet.
                    if (fontSize is > 0.1 and < 1000 && PdfiumNative.FPDFTextObj_SetFontSize(primary, (float)fontSize.Value) == 0)
                    {
                        throw new InvalidOperationException("Der Text wurde geändert, die gewünschte Schriftgröße konnte für dieses PDF-Objekt aber nicht gesetzt werden.");
                    }

                    // The first object keeps its position and font and receives the new text;
                    // the remaining selected fragments of the merged block are removed.
                    for (var i = 1; i < objects.Length; i++)
                    {
                        var item = objects[i];
                        // Top-level objects (no parent) are removed from the page, and nested ones
                        // from their containing form object. After removal the object no longer
                        // belongs to either, so it is destroyed below.
                        var removed = item.Parent == IntPtr.Zero
                            ? PdfiumNative.FPDFPage_RemoveObject(page, item.Object)
                            : PdfiumNative.FPDFFormObj_RemoveObject(item.Parent, item.Object);
                        if (removed == 0)
                        {
                            throw new InvalidOperationException("Ein Fragment des ursprünglichen PDF-Textblocks konnte nicht zusammengeführt werden.");
                        }

                        PdfiumNative.FPDFPageObj_Destroy(item.Object);
                    }

                    // Regenerating writes the object changes into the page's content stream;
                    // without this step the saved copy would still carry the old content.
                    if (PdfiumNative.FPDFPage_GenerateContent(page) == 0)
                    {
                        throw new IOException("Der geänderte PDF-Seiteninhalt konnte nicht neu erzeugt werden.");
                    }
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }

                // Saved after the page is closed but while the document is still open; the
                // document handle is released in the finally block below, before the temporary
                // file replaces the original.
                SaveDocument(document, tempPath);
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }

            // The move runs only after the document is closed. A cancellation at this point skips
            // the move, and the finally block deletes the temp file, leaving the original
            // unchanged. After a successful move the temp path no longer exists, so the delete is
            // skipped.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(tempPath, fullPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }

    /// <summary>
    /// Follows an index chain from a page object down through nested form objects. It returns the
    /// object and its direct form parent, with Parent zero for top-level objects. An index that
    /// fails to resolve, or an intermediate object that is not a form, yields a pair of zero
    /// pointers instead of an exception, so callers can filter out the miss.
    /// </summary>
    private static (IntPtr Object, IntPtr Parent) ResolveObjectWithParent(IntPtr page, IReadOnlyList<int> indexes)
    {
        if (indexes.Count == 0)
        {
            return (IntPtr.Zero, IntPtr.Zero);
        }

        var obj = PdfiumNative.FPDFPage_GetObject(page, indexes[0]);
        if (obj == IntPtr.Zero)
        {
            return (IntPtr.Zero, IntPtr.Zero);
        }

        var parent = IntPtr.Zero;
        for (var i = 1; i < indexes.Count; i++)
        {
            if (PdfiumNative.FPDFPageObj_GetType(obj) != PdfiumNative.FpdfPageObjForm)
            {
                return (IntPtr.Zero, IntPtr.Zero);
            }

            parent = obj;
            obj = PdfiumNative.FPDFFormObj_GetObject(obj, unchecked((uint)indexes[i]));
            if (obj == IntPtr.Zero)
            {
                return (IntPtr.Zero, IntPtr.Zero);
            }
        }

        return (obj, parent);
    }

    /// <summary>
    /// Merges fragments in two passes. First, every fragment joins the closest existing row whose
    /// vertical centre is within tolerance. Then each row is scanned left to right, and neighbours
    /// with a compatible font, matching centre and small gap are combined by MergeGroup. Input with
    /// fewer than two items is returned as it is, without passing through MergeGroup.
    /// </summary>
    private static IReadOnlyList<PdfNativeTextObject> GroupTextFragments(IReadOnlyList<PdfNativeTextObject> source)
    {
        if (source.Count < 2)
        {
            return source;
        }

        // First cluster objects on the same baseline. This merges fragments such as
        // "Nutzungs" + "ausfall" while still keeping separate table columns distinct.
        var rows = new List<List<PdfNativeTextObject>>();
        // Items are visited in order of vertical centre, so rows are built top to bottom, and each
        // row's average centre is recomputed from its members as they join.
        foreach (var item in source.OrderBy(static x => x.Y + (x.Height * 0.5)).ThenBy(static x => x.X))
        {
            var center = item.Y + (item.Height * 0.5);
            List<PdfNativeTextObject>? home = null;
            var bestDistance = double.MaxValue;
            foreach (var row in rows)
            {
                var rowCenter = row.Average(x => x.Y + (x.Height * 0.5));
                var rowHeight = Max(item.Height, row.Average(x => x.Height));
                var distance = Abs(center - rowCenter);
                // The tolerance is 42 % of the larger of the item's height and the row's average
                // height, but at least 0.0045 of the page. Example: a height of 0.02 gives 0.0084,
                // so a fragment whose centre is 0.006 from the row centre joins that row, while
                // one 0.01 away starts a new row. Among several candidate rows, the nearest wins.
                if (distance <= Max(0.0045, rowHeight * 0.42) && distance < bestDistance)
                {
                    home = row;
                    bestDistance = distance;
                }
            }

            if (home is null)
            {
                rows.Add([item]);
            }
            else
            {
                home.Add(item);
            }
        }

        var result = new List<PdfNativeTextObject>(source.Count);
        // Rows are emitted in order of their topmost member.
        foreach (var row in rows.OrderBy(static l => l.Min(x => x.Y)))
        {
            var items = row.OrderBy(static x => x.X).ToArray();
            var current = new List<PdfNativeTextObject>();
            foreach (var item in items)
            {
                if (current.Count == 0)
                {
                    current.Add(item);
                    continue;
                }

                var previous = current[^1];
                // Example: two fragments each 0.1 wide with 10 characters have a character width
                // of 0.01, so maximumGap = 0.0155; a gap of 0.012 merges and a gap of 0.02 splits.
                // The clamp keeps the limit between 0.0045 and 0.026 of the page width.
                var characterWidth = EstimateCharacterWidth(previous);
                var nextCharacterWidth = EstimateCharacterWidth(item);
                var typicalCharacterWidth = Max(0.0015, (characterWidth + nextCharacterWidth) * 0.5);
                var gap = item.X - (previous.X + previous.Width);
                // Fonts count as compatible when the normalized names match, when either size is
                // unknown (≤ 0.1), or when the sizes differ by at most max(1.5, 18 % of the
                // larger). Example: sizes 10 and 12 give a limit of max(1.5, 2.16) = 2.16, so
                // their difference of 2 passes.
                var sameFont = NormalizeFontName(previous.FontName) == NormalizeFontName(item.FontName)
                               || previous.FontSize <= 0.1
                               || item.FontSize <= 0.1
                               || Abs(previous.FontSize - item.FontSize) <= Max(1.5, Max(previous.FontSize, item.FontSize) * 0.18);
                // Unlike the row pass, this compares only with the previous fragment in the block;
                // the tolerance is 45 % of the taller of the two heights, at least 0.005.
                var sameRow = Abs((previous.Y + previous.Height * 0.5) - (item.Y + item.Height * 0.5)) <= Max(0.005, Max(previous.Height, item.Height) * 0.45);
                var maximumGap = Clamp(typicalCharacterWidth * 1.55, 0.0045, 0.026);
                // A block is closed after 80 fragments, and the next fragment starts a new block.
                if (sameFont && sameRow && gap <= maximumGap && current.Count < 80)
                {
                    current.Add(item);
                    continue;
                }

                result.Add(MergeGroup(current));
                current = [item];
            }

            if (current.Count > 0)
            {
                result.Add(MergeGroup(current));
            }
        }

        // The final order matches the order GetTextObjects uses before grouping: top to bottom,
        // then left to right.
        return result.OrderBy(static x => x.Y).ThenBy(static x => x.X).ToArray();
    }

    /// <summary>
    /// Combines fragments into one record. Its ObjectPath is the leftmost fragment's path,
    /// MemberPaths lists every fragment's path from left to right, and the box is the union of all
    /// member boxes. The font size is the mean of the known sizes (0 if none). The font name is the
    /// most frequent normalized name, spelled as in its first occurrence, and ties go to the name
    /// seen first.
    /// </summary>
    private static PdfNativeTextObject MergeGroup(IReadOnlyList<PdfNativeTextObject> items)
    {
        if (items.Count == 1)
        {
            // A single fragment also gets MemberPaths, so every block returned by the grouping
            // carries a list of object paths in the form ReplaceText and RemoveText accept.
            return items[0] with { MemberPaths = [items[0].ObjectPath] };
        }

        var ordered = items.OrderBy(static x => x.X).ToArray();
        var text = new StringBuilder();
        for (var i = 0; i < ordered.Length; i++)
        {
            var item = ordered[i];
            if (i > 0)
            {
                var previous = ordered[i - 1];
                var gap = item.X - (previous.X + previous.Width);
                var characterWidth = Max(0.0015, (EstimateCharacterWidth(previous) + EstimateCharacterWidth(item)) * 0.5);
                // Keep intentional inter-word spaces between adjacent fragments.
                if (gap > characterWidth * 0.38 && text.Length > 0 && !char.IsWhiteSpace(text[^1])
                    && item.Text.Length > 0 && !char.IsWhiteSpace(item.Text[0]))
                {
                    text.Append(' ');
                }
            }

            text.Append(item.Text);
        }

        // Y is measured from the top, so Min(Y) is the highest edge and Max(Y + Height) the
        // lowest; the merged box spans both.
        var left = ordered.Min(static x => x.X);
        var bottom = ordered.Min(static x => x.Y);
        var right = ordered.Max(static x => x.X + x.Width);
        var top = ordered.Max(static x => x.Y + x.Height);
        var fontSize = ordered.Where(static x => x.FontSize > 0.1).Select(static x => x.FontSize).DefaultIfEmpty(0).Average();
        var dominantFont = ordered
                               .GroupBy(static x => NormalizeFontName(x.FontName))
                               .OrderByDescending(static g => g.Count())
                               .FirstOrDefault()?.First().FontName
                           ?? ordered[0].FontName;
        return new PdfNativeTextObject(
            ordered[0].ObjectPath,
            text.ToString(),
            left,
            bottom,
            right - left,
            top - bottom,
            fontSize,
            dominantFont,
            ordered.Any(static x => x.IsNested))
        {
            MemberPaths = ordered.Select(static x => x.ObjectPath).ToArray()
        };
    }

    /// <summary>
    /// Deletes every resolved text object, including the first, then regenerates the content and
    /// saves through a temporary file in the same way as ReplaceText. Paths that no longer resolve
    /// to text objects are skipped, and the method throws only when none resolves.
    /// </summary>
    private static void RemoveText(
        string path,
        int pageIndex,
        IReadOnlyList<string> objectPaths,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("Die PDF-Datei wurde nicht gefunden.", path);
        }

        if (objectPaths is null || objectPaths.Count == 0)
        {
            throw new ArgumentException("Es wurde kein PDF-Textobjekt ausgewählt.", nameof(objectPaths));
        }

        var parsedPaths = objectPaths.Select(ParseObjectPath).ToArray();
        EnsureInitialized();

        lock (NativeGate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = Path.GetFullPath(path);
            var tempPath = fullPath + ".pdfium-edit-" + Guid.NewGuid().ToString("N") + ".tmp";
            var document = PdfiumNative.FPDF_LoadDocument(fullPath, null);
            if (document == IntPtr.Zero)
            {
                throw CreateLoadException(path);
            }

            try
            {
                var page = PdfiumNative.FPDF_LoadPage(document, pageIndex);
                if (page == IntPtr.Zero)
                {
                    throw new IOException("PDFium konnte die ausgewählte Seite nicht laden.");
                }

                try
                {
                    var objects = parsedPaths
                        .Select(indexes => ResolveObjectWithParent(page, indexes))
                        .Where(item => item.Object != IntPtr.Zero && PdfiumNative.FPDFPageObj_GetType(item.Object) == PdfiumNative.FpdfPageObjText)
                        .ToArray();
                    if (objects.Length == 0)
                    {
                        throw new InvalidOperationException("Der ursprüngliche PDF-Textblock wurde nicht mehr gefunden. Bitte die Seite neu laden.");
                    }

                    // If one removal fails partway, the exception also discards the earlier
                    // removals, since the document is then closed without saving.
                    foreach (var item in objects)
                    {
                        var removed = item.Parent == IntPtr.Zero
                            ? PdfiumNative.FPDFPage_RemoveObject(page, item.Object)
                            : PdfiumNative.FPDFFormObj_RemoveObject(item.Parent, item.Object);
                        if (removed == 0)
                        {
                            throw new InvalidOperationException("Ein Fragment des ursprünglichen PDF-Textblocks konnte nicht entfernt werden.");
                        }

                        PdfiumNative.FPDFPageObj_Destroy(item.Object);
                    }

                    if (PdfiumNative.FPDFPage_GenerateContent(page) == 0)
                    {
                        throw new IOException("Der geänderte PDF-Seiteninhalt konnte nicht neu erzeugt werden.");
                    }
                }
                finally
                {
                    PdfiumNative.FPDF_ClosePage(page);
                }

                SaveDocument(document, tempPath);
            }
            finally
            {
                PdfiumNative.FPDF_CloseDocument(document);
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                File.Move(tempPath, fullPath, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }

    /// <summary>
    /// Returns the average width per visible character in page-normalized units; control characters
    /// are not counted and the divisor is at least 1. Example: "Hallo" with a width of 0.05 gives
    /// 0.01.
    /// </summary>
    private static double EstimateCharacterWidth(PdfNativeTextObject item)
    {
        var count = Max(1, item.Text.Count(static c => !char.IsControl(c)));
        return item.Width / count;
    }

    /// <summary>
    /// Makes font names comparable. It trims the name, drops a prefix ending in '+' at index 1 to
    /// 7, removes spaces and upper-cases the rest, so "ABCDEF+Arial Bold" becomes "ARIALBOLD".
    /// Empty or whitespace-only names map to an empty string.
    /// </summary>
    private static string NormalizeFontName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        var value = name.Trim();
        var plus = value.IndexOf('+');
        if (plus > 0 && plus < 8)
        {
            value = value[(plus + 1)..];
        }

        return value.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
    }

    /// <summary>
    /// Converts a dotted path to indices: " 3 . 1 " and "3..1" both give [3, 1], because entries
    /// are trimmed and empty ones removed. Null, empty, non-numeric or negative parts throw
    /// ArgumentException.
    /// </summary>
    private static int[] ParseObjectPath(string objectPath)
    {
        var parts = (objectPath ?? string.Empty)
            .Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            throw new ArgumentException("Ungültiger PDF-Objektpfad.", nameof(objectPath));
        }

        var result = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], out result[i]) || result[i] < 0)
            {
                throw new ArgumentException("Ungültiger PDF-Objektpfad.", nameof(objectPath));
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the text in two calls. The first call, without a buffer, returns the byte count
    /// including the UTF-16 terminator, and the second fills the buffer. A count of 2 or less means
    /// only the terminator, and counts above 16 MiB are also returned as empty text.
    /// </summary>
    private static string ReadText(IntPtr textObject, IntPtr textPage)
    {
        var bytes = PdfiumNative.FPDFTextObj_GetText(textObject, textPage, IntPtr.Zero, 0);
        if (bytes <= 2 || bytes > 16 * 1024 * 1024)
        {
            return string.Empty;
        }

        var pointer = Marshal.AllocHGlobal(checked((int)bytes));
        try
        {
            if (PdfiumNative.FPDFTextObj_GetText(textObject, textPage, pointer, bytes) == 0)
            {
                return string.Empty;
            }

            var buffer = new byte[checked((int)bytes)];
            Marshal.Copy(pointer, buffer, 0, buffer.Length);
            var length = buffer.Length;
            // Trailing zero code units are trimmed two bytes at a time so that the terminator is
            // not decoded; any zero characters left inside the text are removed after decoding.
            while (length >= 2 && buffer[length - 1] == 0 && buffer[length - 2] == 0)
            {
                length -= 2;
            }

            return Encoding.Unicode.GetString(buffer, 0, length).Replace("\0", string.Empty);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Reads the base font name with the same size-then-fill pattern; any failure returns the
    /// placeholder "PDF-Schrift", which NormalizeFontName then compares like any other name.
    /// </summary>
    private static string ReadFontName(IntPtr textObject)
    {
        var font = PdfiumNative.FPDFTextObj_GetFont(textObject);
        if (font == IntPtr.Zero)
        {
            return "PDF-Schrift";
        }

        var bytes = PdfiumNative.FPDFFont_GetBaseFontName(font, IntPtr.Zero, 0);
        if (bytes <= 1 || bytes > 64 * 1024)
        {
            return "PDF-Schrift";
        }

        var pointer = Marshal.AllocHGlobal(checked((int)bytes));
        try
        {
            if (PdfiumNative.FPDFFont_GetBaseFontName(font, pointer, bytes) == 0)
            {
                return "PDF-Schrift";
            }

            var buffer = new byte[checked((int)bytes)];
            Marshal.Copy(pointer, buffer, 0, buffer.Length);
            // The name is cut at the first zero byte, so nothing after the terminator is decoded.
            var terminator = Array.IndexOf(buffer, (byte)0);
            var length = terminator >= 0 ? terminator : buffer.Length;
            return Encoding.UTF8.GetString(buffer, 0, length);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Returns unmanaged memory holding the UTF-16LE text plus a two-byte terminator; the caller
    /// must free it with Marshal.FreeHGlobal.
    /// </summary>
    private static IntPtr ToUtf16Le(string text)
    {
        var bytes = Encoding.Unicode.GetBytes(text + "\0");
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>
    /// Writes the whole document to targetPath through a PDFium write callback. The callback copies
    /// each native block into the FileStream, and returns 0 on any exception so that PDFium sees
    /// the write as failed. On failure, the partial file is removed and the exception is rethrown.
    /// </summary>
    private static void SaveDocument(IntPtr document, string targetPath)
    {
        // Save flag: write a complete copy without incremental update.
        const uint noIncrementalSave = 2;
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath) ?? ".");
        using var stream = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None);
        PdfiumNative.WriteBlockDelegate write = (_, data, size) =>
        {
            try
            {
                // Copy the block in chunks of at most 1 MiB
                // instead of allocating one buffer with (int)size.
                const int bufferSize = 1024 * 1024;
                var remaining = (long)size;
                var offset = 0L;
                // Example: a 2.5 MiB block is written as 1 MiB, 1 MiB and 0.5 MiB. A smaller block
                // gets a buffer of its own size. An empty block gets a one-byte buffer, writes
                // nothing and still reports success.
                var buffer = new byte[checked((int)Min(bufferSize, Max(1, remaining)))];
                while (remaining > 0)
                {
                    var take = checked((int)Min(buffer.Length, remaining));
                    Marshal.Copy(new IntPtr(data.ToInt64() + offset), buffer, 0, take);
                    stream.Write(buffer, 0, take);
                    remaining -= take;
                    offset += take;
                }

                return 1;
            }
            catch
            {
                return 0;
            }
        };
        var file = new PdfiumNative.FileWrite
        {
            Version = 1,
            WriteBlock = Marshal.GetFunctionPointerForDelegate(write)
        };
        try
        {
            if (PdfiumNative.FPDF_SaveAsCopy(document, ref file, noIncrementalSave) == 0)
            {
                throw new IOException("PDFium konnte die bearbeitete PDF nicht speichern.");
            }

            // Flushing to disk here means the temp file's content is on disk before the caller
            // moves it over the original.
            stream.Flush(flushToDisk: true);
        }
        catch
        {
            // The stream holds the file with FileShare.None, so it is disposed before the delete;
            // the using declaration disposing it again afterwards has no further effect.
            stream.Dispose();
            File.Delete(targetPath); // a failed save leaves no partial copy behind
            throw;
        }
        finally
        {
            // Keep the callback alive until FPDF_SaveAsCopy has returned.
            GC.KeepAlive(write);
        }
    }

    /// <summary>
    /// Initializes PDFium once per process, with double-checked locking on InitGate. If
    /// FPDF_InitLibrary throws, _initialized stays false and the next call tries again. A missing
    /// or wrong-architecture native library is rethrown as InvalidOperationException with a
    /// user-facing message.
    /// </summary>
    internal static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        lock (InitGate)
        {
            if (_initialized)
            {
                return;
            }

            try
            {
                PdfiumNative.FPDF_InitLibrary();
                _initialized = true;
                // The shutdown handler is registered only on the first successful initialization;
                // it takes the same lock and resets the flag, so it calls FPDF_DestroyLibrary at
                // most once.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    lock (InitGate)
                    {
                        if (!_initialized)
                        {
                            return;
                        }

                        try
                        {
                            PdfiumNative.FPDF_DestroyLibrary();
                        }
                        catch
                        {
                            // Process shutdown must not be blocked by native library shutdown.
                        }

                        _initialized = false;
                    }
                };
            }
            catch (DllNotFoundException exception)
            {
                throw new InvalidOperationException(
                    "Die native PDFium-Engine wurde nicht gefunden. Bitte DokumentenPilot vollständig neu installieren.",
                    exception);
            }
            catch (BadImageFormatException exception)
            {
                throw new InvalidOperationException(
                    "Die PDFium-Engine passt nicht zur Windows-Architektur. Für DokumentenPilot wird die 64-Bit-Version benötigt.",
                    exception);
            }
        }
    }

    /// <summary>
    /// The message carries only the file name and PDFium's last error code, read right after the
    /// failed load.
    /// </summary>
    private static IOException CreateLoadException(string path)
    {
        return new IOException(
            $"PDFium konnte '{Path.GetFileName(path)}' nicht öffnen (Fehler {PdfiumNative.FPDF_GetLastError()}). " +
            "Geschützte PDFs benötigen ggf. zuerst das Kennwort.");
    }

    /// <summary>
    /// Composes two affine matrices so that a point is transformed by inner first, then by outer.
    /// Example: inner translating by E = 10 and outer scaling by A = D = 2 give E = 2 × 10 = 20,
    /// the translation as seen after scaling.
    /// </summary>
    private static PdfiumNative.FsMatrix Multiply(
        PdfiumNative.FsMatrix outer,
        PdfiumNative.FsMatrix inner)
    {
        return new PdfiumNative.FsMatrix
        {
            A = (outer.A * inner.A) + (outer.C * inner.B),
            B = (outer.B * inner.A) + (outer.D * inner.B),
            C = (outer.A * inner.C) + (outer.C * inner.D),
            D = (outer.B * inner.C) + (outer.D * inner.D),
            E = (outer.A * inner.E) + (outer.C * inner.F) + outer.E,
            F = (outer.B * inner.E) + (outer.D * inner.F) + outer.F
        };
    }

    /// <summary>
    /// Maps all four corners and takes their minimum and maximum, so a rotated or skewed box yields
    /// the axis-aligned box that encloses it. Example: a 90° rotation (A = 0, B = 1, C = −1, D = 0)
    /// turns left 0, bottom 0, right 10, top 2 into left −2, bottom 0, right 0, top 10.
    /// </summary>
    private static (double Left, double Bottom, double Right, double Top) TransformBounds(
        float left,
        float bottom,
        float right,
        float top,
        PdfiumNative.FsMatrix matrix)
    {
        var points = new[]
        {
            Transform(left, bottom, matrix),
            Transform(right, bottom, matrix),
            Transform(left, top, matrix),
            Transform(right, top, matrix)
        };
        return (
            points.Min(static p => p.X),
            points.Min(static p => p.Y),
            points.Max(static p => p.X),
            points.Max(static p => p.Y));
    }

    /// <summary>
    /// Applies x' = A·x + C·y + E and y' = B·x + D·y + F, the same row-vector convention that
    /// Multiply composes.
    /// </summary>
    private static (double X, double Y) Transform(double x, double y, PdfiumNative.FsMatrix matrix)
    {
        return (
            (matrix.A * x) + (matrix.C * y) + matrix.E,
            (matrix.B * x) + (matrix.D * y) + matrix.F);
    }
}
