/*
 * Pulls ancestor names and person IDs out of a PDF's text without rendering it. It scans the raw
 * bytes for stream…endstream pairs and inflates each one. Streams holding a character map fill one
 * shared glyph-to-text dictionary, and every other stream is kept as page content. Because all
 * streams are sorted before any text is decoded, a map can appear after the page that uses it.
 * Each "Given Names" label on a card page then anchors one card, whose name and ID are found by
 * their position relative to the label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Elmevik.Services;

public static class FamilySearchPdfCardParser
{
    // Regex definitions for PDF content stream parsing
    private static readonly Regex BfCharRegex = new(@"<([0-9a-fA-F]+)>\s+<([0-9a-fA-F]+)>", RegexOptions.Compiled);
    /// <summary>
    /// Matches six operands before Tm; groups 5 and 6 are the translation values, used as the
    /// block's X and Y.
    /// </summary>
    private static readonly Regex TmRegex = new(@"([-\d\.]+)\s+([-\d\.]+)\s+([-\d\.]+)\s+([-\d\.]+)\s+([-\d\.]+)\s+([-\d\.]+)\s+Tm", RegexOptions.Compiled);
    private static readonly Regex TdRegex = new(@"([-\d\.]+)\s+([-\d\.]+)\s+Td", RegexOptions.Compiled);
    /// <summary>
    /// Only hex strings of exactly four digits match, so each match is one two-byte glyph code;
    /// longer strings such as &lt;00410042&gt; are not matched at all.
    /// </summary>
    private static readonly Regex HexCodeRegex = new(@"<([0-9a-fA-F]{4})>", RegexOptions.Compiled);
    /// <summary>
    /// The match is lazy and Singleline, so each BT…ET pair is captured separately even across line
    /// breaks, and BT and ET must be separated from their contents by whitespace.
    /// </summary>
    private static readonly Regex BtEtRegex = new(@"BT\s+(.*?)\s+ET", RegexOptions.Compiled | RegexOptions.Singleline);
    /// <summary>
    /// Four letters or digits, a hyphen, then three or four more, for example "AB12-C34".
    /// </summary>
    private static readonly Regex PersonIdRegex = new(@"^[A-Z0-9]{4}-[A-Z0-9]{3,4}$", RegexOptions.Compiled);
    private static readonly CultureInfo CultureInfo = CultureInfo.InvariantCulture;

    private sealed record TextBlock(double X, double Y, string Text);

    public sealed record CardAncestor(
        int PageIndex,
        int CardIndex,
        string FullName,
        string PersonId);

    /// <summary>
    /// Parses FamilySearch ancestor cards from a raw PDF byte array natively as text (no OCR needed).
    /// </summary>
    public static List<CardAncestor> ParseCards(byte[] bytes)
    {
        // Any exception anywhere in parsing is logged below and turned into an empty result.
        try
        {
            List<byte[]> streams = ExtractStreams(bytes);
            if (streams.Count == 0) return new List<CardAncestor>();

            // Keys are upper-cased hex glyph codes, so an ordinal comparer matches codes
            // regardless of their case in the PDF.
            Dictionary<string, string> fontCmap = new(StringComparer.Ordinal);
            List<string> contentStrings = new();

            foreach (byte[] stream in streams)
            {
                byte[]? inflated = DecompressStream(stream);
                if (inflated == null) continue;

                // Latin1 maps each byte to exactly one char, so binary bytes pass through without
                // loss and the regexes see the stream byte for byte.
                string text = Encoding.Latin1.GetString(inflated);
                // A stream needs both markers to count as a map; every other inflated stream,
                // including non-text data, is treated as page content.
                if (text.Contains("begincmap", StringComparison.Ordinal) &&
                    text.Contains("endcmap", StringComparison.Ordinal))
                {
                    // Only the first beginbfchar…endbfchar section in each map stream is read.
                    string bfCharSection = Between(text, "beginbfchar", "endbfchar");
                    foreach (Match pair in BfCharRegex.Matches(bfCharSection))
                    {
                        string glyph = pair.Groups[1].Value.ToUpperInvariant();
                        string unicodeHex = pair.Groups[2].Value;

                        StringBuilder sb = new();
                        // The destination is split into four-digit UTF-16 units, so "00480069"
                        // becomes "Hi"; leftover digits short of four are dropped.
                        for (int i = 0; i + 4 <= unicodeHex.Length; i += 4)
                        {
                            if (int.TryParse(unicodeHex.Substring(i, 4), NumberStyles.HexNumber, CultureInfo, out int cp))
                            {
                                sb.Append((char)cp);
                            }
                        }

                        if (sb.Length > 0)
                        {
                            // The dictionary is shared by all fonts, so a later map entry for the
                            // same code replaces an earlier one.
                            fontCmap[glyph] = sb.ToString();
                        }
                    }
                }
                else
                {
                    contentStrings.Add(text);
                }
            }

            List<List<TextBlock>> pages = new();
            foreach (string content in contentStrings)
            {
                // A quick check that skips streams that cannot hold a text block before running
                // the regex.
                if (!content.Contains("BT", StringComparison.Ordinal) ||
                    !content.Contains("ET", StringComparison.Ordinal)) continue;

                List<TextBlock> items = new();
                foreach (Match b in BtEtRegex.Matches(content))
                {
                    string block = b.Groups[1].Value;
                    double x = 0;
                    double y = 0;

                    // Tm takes priority over Td, and only the first match of either in the block
                    // is used.
                    Match tm = TmRegex.Match(block);
                    if (tm.Success)
                    {
                        x = ParseDouble(tm.Groups[5].Value);
                        y = ParseDouble(tm.Groups[6].Value);
                    }
                    else
                    {
                        Match td = TdRegex.Match(block);
                        if (td.Success)
                        {
                            // Td operands are stored as given and are not added to any earlier
                            // position.
                            x = ParseDouble(td.Groups[1].Value);
                            y = ParseDouble(td.Groups[2].Value);
                        }
                    }

                    StringBuilder chars = new();
                    // Glyph codes with no map entry are skipped, so a block with no known glyphs
                    // ends up empty and is dropped.
                    foreach (Match m in HexCodeRegex.Matches(block))
                    {
                        string glyph = m.Groups[1].Value.ToUpperInvariant();
                        if (fontCmap.TryGetValue(glyph, out string? ch))
                        {
                            chars.Append(ch);
                        }
                    }

                    string textVal = chars.ToString().Trim();
                    if (textVal.Length > 0)
                    {
                        items.Add(new TextBlock(x, y, textVal));
                    }
                }

                // A page is kept only if some block is exactly one of these card labels.
                if (items.Any(b => b.Text is "Given Names" or "Surnames" or "Baptism"))
                {
                    pages.Add(items);
                }
            }

            List<CardAncestor> results = new();
            for (int p = 0; p < pages.Count; p++)
            {
                List<TextBlock> items = pages[p];
                IEnumerable<TextBlock> givenLabels = items.Where(b => b.Text == "Given Names").OrderBy(b => b.Y).ToList();
                foreach (TextBlock label in givenLabels)
                {
                    double yBase = label.Y;
                    // Cards are grouped into bands of 280 units of label Y: Y 600 gives 2, Y 300
                    // gives 1, Y 900 gives 3 clamped to 2, and any negative Y gives 0.
                    int cardIndex = Math.Clamp((int)(yBase / 280), 0, 2);

                    List<TextBlock> nameParts = items
                        .Where(it =>
                        {
                            double deltaY = it.Y - yBase;
                            // Name parts are blocks between 15 and 70 units greater in Y than the
                            // label and right of X 280, excluding labels and print-stamp lines.
                            return deltaY is >= 15 and <= 70 &&
                                   it.X > 280 &&
                                   it.Text != "Given Names" &&
                                   it.Text != "Surnames" &&
                                   !it.Text.StartsWith("Printed", StringComparison.Ordinal) &&
                                   !it.Text.StartsWith("Reprinted", StringComparison.Ordinal);
                        })
                        .OrderBy(it => it.X)
                        .ToList();

                    // Parts are joined left to right, so a given name at X 300 and a surname at X
                    // 450 become "Given Surname".
                    string fullName = string.Join(" ", nameParts.Select(b => b.Text)).Trim();
                    // The ID is the first block in stream order within 180 units of the label's Y
                    // that is right of X 280 and matches the ID pattern; an empty string if none
                    // does.
                    string personId = items
                        .FirstOrDefault(b =>
                            Math.Abs(b.Y - yBase) < 180 &&
                            b.X > 280 &&
                            PersonIdRegex.IsMatch(b.Text))
                        ?.Text ?? "";

                    // A card with no name text is skipped even when an ID was found.
                    if (!string.IsNullOrWhiteSpace(fullName))
                    {
                        results.Add(new CardAncestor(p, cardIndex, fullName, personId));
                    }
                }
            }

            return results;
        }
        catch (Exception ex)
        {
            KioskLog.e("PdfCardParser", $"Failed to parse cards from PDF: {ex.Message}", ex);
            return new List<CardAncestor>();
        }
    }

    private static double ParseDouble(string? s)
    {
        // Unparseable input, including null, becomes 0.
        return double.TryParse(s, NumberStyles.Float, CultureInfo, out double result) ? result : 0;
    }

    private static string Between(string text, string start, string end)
    {
        // Returns the text strictly between the first start marker and the next end marker after
        // it, or "" if either is missing.
        int i = text.IndexOf(start, StringComparison.Ordinal);
        if (i < 0) return "";
        i += start.Length;

        int j = text.IndexOf(end, i, StringComparison.Ordinal);
        return j >= 0 ? text[i..j] : "";
    }

    private static List<byte[]> ExtractStreams(byte[] bytes)
    {
        List<byte[]> streams = new();
        byte[] streamToken = Encoding.Latin1.GetBytes("stream");
        byte[] endStreamToken = Encoding.Latin1.GetBytes("endstream");

        int i = 0;
        // Each pass finds one stream keyword, then its endstream, then resumes after the
        // endstream.
        while (i < bytes.Length - streamToken.Length)
        {
            int streamStart = -1;
            // A plain byte-by-byte search for the keyword starting at the current position.
            for (int k = i; k <= bytes.Length - streamToken.Length; k++)
            {
                bool match = true;
                for (int j = 0; j < streamToken.Length; j++)
                {
                    if (bytes[k + j] != streamToken[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    streamStart = k;
                    break;
                }
            }

            if (streamStart < 0) break;

            int dataStart = streamStart + streamToken.Length;
            // Skips the CR, LF or CRLF that follows the stream keyword, so the data starts at its
            // first real byte.
            if (dataStart < bytes.Length && bytes[dataStart] == '\r') dataStart++;
            if (dataStart < bytes.Length && bytes[dataStart] == '\n') dataStart++;

            int endStreamStart = -1;
            // Searches from the data start, so the first endstream after the keyword closes the
            // stream.
            for (int k = dataStart; k <= bytes.Length - endStreamToken.Length; k++)
            {
                bool match = true;
                for (int j = 0; j < endStreamToken.Length; j++)
                {
                    if (bytes[k + j] != endStreamToken[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    endStreamStart = k;
                    break;
                }
            }

            if (endStreamStart < 0) break;

            int dataEnd = endStreamStart;
            // Trims one end-of-line before endstream; "...\r\nendstream" loses both bytes.
            if (dataEnd > dataStart && bytes[dataEnd - 1] == '\n') dataEnd--;
            if (dataEnd > dataStart && bytes[dataEnd - 1] == '\r') dataEnd--;

            // Streams with no bytes between the markers are not added.
            if (dataEnd > dataStart)
            {
                byte[] content = new byte[dataEnd - dataStart];
                Array.Copy(bytes, dataStart, content, 0, content.Length);
                streams.Add(content);
            }

            // Moving past the endstream keyword keeps the "stream" inside it from being found as a
            // new start.
            i = endStreamStart + endStreamToken.Length;
        }

        return streams;
    }

    private static byte[]? DecompressStream(byte[] data)
    {
        // Try Zlib (Flate) first
        try
        {
            using MemoryStream input = new(data);
            using ZLibStream zlib = new(input, CompressionMode.Decompress);
            using MemoryStream output = new();
            // A zlib stream with a valid header inflates here; data without a valid zlib header
            // makes the constructor or copy throw, so the raw Deflate attempt runs next.
            zlib.CopyTo(output);
            return output.ToArray();
        }
        catch
        {
            // fall back to Deflate if Zlib fails
        }

        try
        {
            using MemoryStream input = new(data);
            using DeflateStream deflate = new(input, CompressionMode.Decompress);
            using MemoryStream output = new();
            deflate.CopyTo(output);
            // An empty raw Deflate result returns null, so the caller skips the stream.
            return output.Length > 0 ? output.ToArray() : null;
        }
        catch
        {
            return null;
        }
    }
}
