using System;
using System.IO;
using System.Linq;
using System.Text;
using PdfEditorApp.Class;
using Xunit;

namespace ZalsaRix.Tests;

/// <summary>What text selection, search and links read of a page through NativePdf.</summary>
public sealed class NativePdfTests : IDisposable
{
    private const string Content = "BT /F1 20 Tf 30 150 Td (Hello World) Tj ET";

    private readonly string _path = Path.Combine(Path.GetTempPath(), $"zalsarix-{Guid.NewGuid():N}.pdf");

    public NativePdfTests() => File.WriteAllText(_path,
        "%PDF-1.7\n" +
        "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n" +
        "2 0 obj\n<< /Type /Pages /Kids [3 0 R 6 0 R] /Count 2 >>\nendobj\n" +
        "3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] /Resources << /Font << /F1 5 0 R >> >>" +
        " /Contents 4 0 R /Annots [7 0 R 8 0 R] >>\nendobj\n" +
        $"4 0 obj\n<< /Length {Content.Length} >>\nstream\n{Content}\nendstream\nendobj\n" +
        "5 0 obj\n<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>\nendobj\n" +
        "6 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >>\nendobj\n" +
        "7 0 obj\n<< /Type /Annot /Subtype /Link /Rect [10 10 60 30] /Dest [6 0 R /XYZ 0 200 0] >>\nendobj\n" +
        "8 0 obj\n<< /Type /Annot /Subtype /Link /Rect [100 10 160 30] /A << /S /URI /URI (https://example.org/) >> >>\nendobj\n" +
        "trailer\n<< /Root 1 0 R >>\n%%EOF\n", Encoding.ASCII);

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void PageGlyphsAndLinksArriveWhereThePageDrawsThem()
    {
        var doc = NativePdf.Pdf_OpenDocument(_path);
        Assert.NotEqual(IntPtr.Zero, doc);
        try
        {
            int count = NativePdf.Pdf_ExtractPageText(doc, 0);
            var glyphs = new PdfTextGlyph[count];
            NativePdf.Pdf_GetExtractedGlyphs(doc, 0, glyphs, count);

            Assert.Equal("Hello World", new string(glyphs.Select(g => g.ToChar()).ToArray()));
            Assert.True(glyphs[5].IsSpace);
            Assert.Equal(30 * 96.0 / 72, glyphs[0].X, 1);
            Assert.InRange(glyphs[0].Y, 0, 50 * 96.0 / 72);   // above the baseline, 50 pt from the top
            Assert.InRange(glyphs[0].Y + glyphs[0].Height, 50 * 96.0 / 72, 70 * 96.0 / 72);

            int linkCount = NativePdf.Pdf_GetPageLinkCount(doc, 0);
            var links = new PdfLinkExport[linkCount];
            var uris = new byte[4096];
            Assert.Equal(2, NativePdf.Pdf_GetPageLinks(doc, 0, links, linkCount, uris, uris.Length));
            Assert.Equal((10.0, 10.0, 60.0, 30.0, 1, -1), (links[0].X1, links[0].Y1, links[0].X2, links[0].Y2, links[0].DestPage, links[0].UriOffset));
            Assert.Equal(-1, links[1].DestPage);
            Assert.Equal("https://example.org/", Encoding.UTF8.GetString(uris, links[1].UriOffset, links[1].UriLength));
        }
        finally
        {
            NativePdf.Pdf_CloseDocument(doc);
        }
    }
}
