/*
 * Builds small PDFs in memory and checks what the card parser reads from them. In these PDFs, text
 * is stored as two-byte glyph codes that become letters only through a Flate-compressed ToUnicode
 * CMap. BuildPdf writes the CMap and then one page content stream as numbered objects, and Flate
 * supplies the compressed bytes for both. The tests check two things: cards on one page come out
 * in order with their joined names and person IDs, and bytes that are not a PDF, or a page with no
 * label, give no cards.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

public class PdfCardParserTests
{
    /// <summary>Text at (x, y), drawn with two-byte glyph codes that only the CMap turns into letters.</summary>
    private sealed record Text(double X, double Y, string Value);

    /// <summary>
    /// ZLibStream writes the zlib format (header, deflate data, checksum) that /FlateDecode streams
    /// hold, and Latin1 turns each char into exactly one byte.
    /// </summary>
    private static byte[] Flate(string content)
    {
        using var output = new MemoryStream();
        // The inner using closes the zlib stream before ToArray runs, which flushes the last
        // compressed block; reading output inside that block would return truncated data.
        using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            zlib.Write(Encoding.Latin1.GetBytes(content));
        return output.ToArray();
    }

    /// <summary>A PDF with a ToUnicode CMap stream and one page content stream holding the texts.</summary>
    private static byte[] BuildPdf(params Text[] texts)
    {
        // Distinct keeps first-seen order, so glyph codes are index plus one: for "John", J is
        // <0001>, o is <0002>, h is <0003> and n is <0004>.
        var chars = texts.SelectMany(t => t.Value).Distinct().ToList();
        string Glyph(char c) => $"<{chars.IndexOf(c) + 1:X4}>";

        var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\nbegincmap\n")
            .Append($"{chars.Count} beginbfchar\n");
        // Each bfchar line maps a glyph code to the char's UTF-16 code in hex, e.g. 'J' (0x4A) at
        // index 0 gives "<0001> <004A>".
        foreach (var c in chars) cmap.Append($"{Glyph(c)} <{(int)c:X4}>\n");
        cmap.Append("endbfchar\nendcmap\nend\n");

        var page = new StringBuilder();
        foreach (var t in texts)
            page.Append($"BT\n/F1 10 Tf\n1 0 0 1 {t.X} {t.Y} Tm\n[{string.Concat(t.Value.Select(Glyph))}] TJ\nET\n");

        var pdf = new List<byte>(Encoding.Latin1.GetBytes("%PDF-1.7\n"));
        // The CMap becomes object 1 and the page object 2; no xref table or trailer is written,
        // only the objects and %%EOF.
        int n = 1;
        foreach (var stream in new[] { Flate(cmap.ToString()), Flate(page.ToString()) })
        {
            // /Length is the compressed byte count, and the CRLF after "stream" is not counted in
            // it.
            pdf.AddRange(Encoding.Latin1.GetBytes($"{n++} 0 obj\n<< /Length {stream.Length} /Filter /FlateDecode >>\nstream\r\n"));
            pdf.AddRange(stream);
            pdf.AddRange(Encoding.Latin1.GetBytes("\r\nendstream\nendobj\n"));
        }
        pdf.AddRange(Encoding.Latin1.GetBytes("%%EOF\n"));
        return pdf.ToArray();
    }

    [Fact]
    public void TwoCardsOnAPageGiveNamesAndPersonIds()
    {
        // The first card's texts lie between y 60 and 140 and the second's between 360 and 440.
        // "Smith" is listed before "John" but sits further right, yet "John Smith" is expected.
        // "Printed 2026" is left out of every name.
        var pdf = BuildPdf(
            new Text(60, 100, "Given Names"), new Text(60, 80, "Surnames"),
            new Text(400, 130, "Smith"), new Text(300, 130, "John"),
            new Text(300, 60, "KWQ7-ABC"),
            new Text(350, 140, "Printed 2026"),
            new Text(60, 400, "Given Names"),
            new Text(300, 440, "Mary Ann"), new Text(420, 440, "Jones"),
            new Text(300, 360, "LZX1-234"));

        var cards = FamilySearchPdfCardParser.ParseCards(pdf);

        Assert.Equal(new[]
        {
            new FamilySearchPdfCardParser.CardAncestor(0, 0, "John Smith", "KWQ7-ABC"),
            new FamilySearchPdfCardParser.CardAncestor(0, 1, "Mary Ann Jones", "LZX1-234"),
        }, cards);
    }

    [Fact]
    public void BytesThatAreNoPdfOrHoldNoCardsGiveNoCards()
    {
        // Plain ASCII text with no PDF structure at all.
        Assert.Empty(FamilySearchPdfCardParser.ParseCards(Encoding.ASCII.GetBytes("just some text, not a PDF")));
        // A page without any card label is skipped.
        Assert.Empty(FamilySearchPdfCardParser.ParseCards(BuildPdf(new Text(300, 130, "John"))));
    }
}
