using System;
using System.Runtime.InteropServices;
using ZalsaRix;

namespace ZalsaRix
{
    /// <summary>One character of a page, as the engine hands it: its box in page pixels at 96 dpi, origin top left.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfTextGlyph
    {
        /// <summary>
        /// Positions are 96-dpi page pixels at zoom 1. Callers divide canvas positions by the zoom
        /// before comparing.
        /// </summary>
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public int Unicode;

        public bool IsSpace => char.IsWhiteSpace(ToChar());

        public char ToChar() => (char)Unicode;
    }

    /// <summary>One link as the engine hands it: its rectangle in PDF points (origin bottom left, page not rotated).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PdfLinkExport
    {
        public double X1;
        public double Y1;
        public double X2;
        public double Y2;
        public int DestPage;
        /// <summary>
        /// The URI is a byte range in the uriBuffer passed to Pdf_GetPageLinks, as UTF-8. A
        /// negative offset or zero length means no URI.
        /// </summary>
        public int UriOffset;
        public int UriLength;
    }

    /// <summary>A link of a page: PDF rectangle and its place in page pixels.</summary>
    public class PdfLinkInfo
    {
        /// <summary>
        /// Raw engine values in PDF points, kept alongside the converted rectangle.
        /// </summary>
        public double PdfX1 { get; set; }
        public double PdfY1 { get; set; }
        public double PdfX2 { get; set; }
        public double PdfY2 { get; set; }
        /// <summary>
        /// 96-dpi page pixels at zoom 1, normalised so that X1 &lt;= X2 and Y1 &lt;= Y2.
        /// </summary>
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public int DestPage { get; set; }
        public string? Uri { get; set; }
    }
}

namespace PdfEditorApp.Class
{
    /// <summary>The PDF engine ZalsaRixCore (ZalsaRixCore.dll beside ZalsaRix.exe).</summary>
    internal static class NativePdf
    {
        /// <summary>
        /// Resolved by name, so Windows looks for ZalsaRixCore.dll.
        /// </summary>
        private const string Lib = "ZalsaRixCore";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr Pdf_OpenDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Pdf_CloseDocument(IntPtr doc);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetPageCount(IntPtr doc);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetPageSize(IntPtr doc, int page, out double width, out double height);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetPageRotate(IntPtr doc, int page);

        /// <summary>Draws the page at 96 x zoom dpi as BGRA (stride width x 4); with no buffer it returns the size it needs.</summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_RenderPage(IntPtr doc, int page, double zoom, byte[]? buffer, int bufferSize, out int width, out int height);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_ExtractPageText(IntPtr doc, int page);

        /// <summary>
        /// Reads the glyphs prepared by Pdf_ExtractPageText for the same page. At most maxGlyphs
        /// are written.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetExtractedGlyphs(IntPtr doc, int page, [Out] PdfTextGlyph[] glyphs, int maxGlyphs);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetPageLinkCount(IntPtr doc, int page);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetPageLinks(IntPtr doc, int page, [Out] PdfLinkExport[] links, int maxLinks, [Out] byte[] uriBuffer, int uriBufferSize);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetCertRecipientCount(IntPtr doc);

        /// <summary>
        /// A null buffer returns the size of the recipient blob.
        /// </summary>
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetCertRecipient(IntPtr doc, int index, byte[]? buffer, int bufferSize);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_GetCertRecipientKeyAlgorithm(IntPtr doc, int index, byte[] buffer, int bufferSize);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Pdf_SupplyCertSeed(IntPtr doc, byte[] seed, int length);
    }
}
