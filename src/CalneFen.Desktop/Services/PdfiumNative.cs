/*
 * Declares P/Invoke entry points into the PDFium native library for loading documents and pages,
 * reading and changing page objects, saving and rendering to bitmaps. FPDF_InitLibrary must run
 * before any other call. Documents, pages, text pages and bitmaps are raw handles that must be
 * released with their matching Close or Destroy function, pages before their document. The structs
 * and the delegate mirror PDFium's C types, so their field order must stay as declared.
 */
using System.Runtime.InteropServices;

namespace CalneFen.Desktop.Services;

internal static class PdfiumNative
{
    /// <summary>
    /// The name has no extension; .NET adds the platform's library suffix when it resolves it.
    /// </summary>
    private const string DllName = "pdfium";
    /// <summary>
    /// Compared with FPDFPageObj_GetType results. Text objects have type 1 and form objects type 5;
    /// form objects hold nested objects that are reached through the FPDFFormObj functions.
    /// </summary>
    internal const int FpdfPageObjText = 1;
    internal const int FpdfPageObjForm = 5;
    /// <summary>
    /// A flag for FPDF_SaveAsCopy that writes the whole file again instead of appending an
    /// incremental update.
    /// </summary>
    internal const uint SaveNoIncremental = 2;

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_InitLibrary();

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_DestroyLibrary();

    /// <summary>
    /// Path and password are marshalled as UTF-8. A null password is passed for unencrypted files.
    /// A result of 0 means failure, and FPDF_GetLastError gives the reason.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDF_LoadDocument(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_CloseDocument(nint document);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDF_GetLastError();

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetPageCount(nint document);

    /// <summary>
    /// The page index is zero-based. A result of 0 means failure, and a loaded page must be closed
    /// with FPDF_ClosePage.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDF_LoadPage(nint document, int pageIndex);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_ClosePage(nint page);

    /// <summary>
    /// Sizes are in PDF points of 1/72 inch.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern float FPDF_GetPageWidthF(nint page);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern float FPDF_GetPageHeightF(nint page);

    /// <summary>
    /// FPDFTextObj_GetText needs this text page. Close it with FPDFText_ClosePage before its page
    /// is closed.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFText_LoadPage(nint page);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFText_ClosePage(nint textPage);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_CountObjects(nint page);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFPage_GetObject(nint page, int index);

    /// <summary>
    /// Removing an object detaches it from the page, and the caller then owns it and must free it
    /// with FPDFPageObj_Destroy.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_RemoveObject(nint page, nint pageObject);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFPageObj_Destroy(nint pageObject);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_GetType(nint pageObject);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFFormObj_CountObjects(nint formObject);

    /// <summary>
    /// Unlike FPDFPage_GetObject, this takes an unsigned index.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFFormObj_GetObject(nint formObject, uint index);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFFormObj_RemoveObject(nint formObject, nint pageObject);

    /// <summary>
    /// Bounds are in page space with the origin at the bottom left. A non-zero result means
    /// success.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_GetBounds(
        nint pageObject,
        out float left,
        out float bottom,
        out float right,
        out float top);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPageObj_GetMatrix(nint pageObject, out FsMatrix matrix);

    /// <summary>
    /// Writes UTF-16LE text with its terminator, and the length is in bytes. The return value is
    /// the size needed, so a first call with an empty buffer gives the size to allocate.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern uint FPDFTextObj_GetText(nint textObject, nint textPage, nint buffer, uint length);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFTextObj_GetFontSize(nint textObject, out float size);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFTextObj_GetFont(nint textObject);

    /// <summary>
    /// Uses the same two-call pattern: the return value is the buffer length needed in bytes.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nuint FPDFFont_GetBaseFontName(nint font, nint buffer, nuint length);

    /// <summary>
    /// Expects a pointer to a NUL-terminated UTF-16LE string in unmanaged memory.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFText_SetText(nint textObject, nint utf16LeText);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFTextObj_SetFontSize(nint textObject, float size);

    /// <summary>
    /// Must run after page objects change, or the edits are not written into the page content that
    /// FPDF_SaveAsCopy saves.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFPage_GenerateContent(nint page);

    /// <summary>
    /// PDFium calls the WriteBlock function in fileWrite for each chunk of output. The struct is
    /// passed by reference, so its address stays the same during the call.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_SaveAsCopy(nint document, ref FileWrite fileWrite, uint flags);

    /// <summary>
    /// Reads a page size without loading the page.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDF_GetPageSizeByIndexF(nint document, int pageIndex, out FsSizeF size);

    /// <summary>
    /// Passing 0 as firstScan lets PDFium allocate the pixel buffer. Free it with
    /// FPDFBitmap_Destroy.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary>
    /// The colour is a 32-bit ARGB value.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    /// <summary>
    /// The pointer stays valid only until the bitmap is destroyed. Rows are FPDFBitmap_GetStride
    /// bytes apart.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDFBitmap_Destroy(nint bitmap);

    /// <summary>
    /// The rotate argument counts quarter turns clockwise, from 0 to 3.
    /// </summary>
    [DllImport(DllName, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    internal static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Sequential layout matches the C struct field by field, so the fields must not be reordered.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FsSizeF
    {
        public float Width;
        public float Height;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct FsMatrix
    {
        public float A;
        public float B;
        public float C;
        public float D;
        public float E;
        public float F;

        /// <summary>
        /// An identity matrix. B, C, E and F keep their default of 0.
        /// </summary>
        public static FsMatrix Identity => new() { A = 1, D = 1 };
    }

    /// <summary>
    /// Mirrors PDFium's FPDF_FILEWRITE: a version number, then a function pointer for the write
    /// callback. PDFium expects version 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileWrite
    {
        public int Version;
        /// <summary>
        /// Holds a native function pointer made from a WriteBlockDelegate. The delegate must stay
        /// alive until the save returns.
        /// </summary>
        public nint WriteBlock;
    }

    /// <summary>
    /// Called once per output chunk. self points to the FileWrite struct, and a non-zero return
    /// reports success.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int WriteBlockDelegate(nint self, nint data, uint size);
}
