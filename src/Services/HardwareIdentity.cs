/*
 * Reads the machine's identity (serial, UUID, manufacturer, model) once from the raw SMBIOS
 * firmware table and caches it for the process. Read gets the buffer with a size-then-fill call
 * pair and hands it to Parse, which walks each structure's formatted area and string pool and
 * collects fields from types 1, 2 and 3. Candidate serials and the UUID then go through Clean and
 * the plausibility filters, so placeholder firmware values come back as null rather than as
 * identities. Any exception while reading or parsing yields an all-null Info.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Elmevik.Services;

/// <summary>
/// Hardware-immutable kiosk identity from the SMBIOS tables.
///
/// The SMBIOS type-1 <b>serial</b> and <b>UUID</b> live in the firmware and survive
/// an OS reinstall. We read the RAW table via
/// <c>GetSystemFirmwareTable('RSMB', 0, …)</c> and walk the structures by hand.
/// </summary>
public static class HardwareIdentity
{
    /// <summary>
    /// Each member is null when the firmware lacks the value or it was rejected as a placeholder.
    /// </summary>
    public sealed record Info(string? Serial, string? Uuid, string? Manufacturer, string? Model);

    private static Info? _cached;

    /// <summary>Cached after the first read.</summary>
    public static Info Read()
    {
        // A failure is cached too, so after an exception every later call returns the all-null
        // Info without retrying the firmware read.
        if (_cached != null) return _cached;
        try
        {
            _cached = Parse(ReadRawSmbios());
        }
        catch (Exception ex)
        {
            KioskLog.w("Identity", "Could not read SMBIOS: " + ex.Message);
            _cached = new Info(null, null, null, null);
        }
        return _cached;
    }

    private const uint Rsmb = 0x52534D42; // 'R','S','M','B' big-endian

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(
        uint provider, uint tableId, [Out] byte[]? buffer, uint size);

    private static byte[] ReadRawSmbios()
    {
        // First call with size 0 to learn the size.
        uint size = GetSystemFirmwareTable(Rsmb, 0, null, 0);
        // An empty array makes Parse return the all-null Info through its length check.
        if (size == 0) return Array.Empty<byte>();
        var buf = new byte[size];
        uint got = GetSystemFirmwareTable(Rsmb, 0, buf, size);
        return got == 0 ? Array.Empty<byte>() : buf;
    }

    // ---- Parsing ---------------------------------------------------------------

    // Garbage values to reject even when non-blank.
    private static readonly string[] JunkSerials =
    {
        "to be filled by o.e.m.", "to be filled by oem", "default string",
        "system serial number", "chassis serial number", "base board serial number",
        "serial number", "not specified", "not applicable", "none", "n/a", "na",
        "null", "invalid", "o.e.m.", "oem", "0", "00000000", "0000000000",
        "123456789", "1234567890", "xxxxxxxxxx", "empty", "unknown",
        "type2 - board serial number",
    };

    private struct Cursor { public byte[] raw; public int pos; }

    /// <summary>Pure parser over a raw SMBIOS table buffer. Testable without the syscall.</summary>
    private static Info Parse(byte[] raw)
    {
        var cursor = new Cursor { raw = raw };
        // The first 8 bytes are the raw-SMBIOS header: byte 1 is the major version, byte 2 the
        // minor version, and bytes 4–7 the table length. A shorter buffer cannot hold even that.
        if (cursor.raw.Length < 8) return new Info(null, null, null, null);

        byte smbiosMajor = cursor.raw[1];
        byte smbiosMinor = cursor.raw[2];
        int tableLen = BitConverter.ToInt32(cursor.raw, 4);
        // Clamps the walk to both the buffer and the declared table. A 1000-byte buffer declaring
        // 2000 bytes gives limit 1000, and a negative length gives 8, so the loop never runs.
        int limit = Math.Min(cursor.raw.Length, 8 + Math.Max(0, tableLen));

        // Serial preference: system (type 1), then chassis (type 3), then board (type 2).
        string? type3Serial = null, type2Serial = null, type1Serial = null;
        string? type1Uuid = null, type1Mfr = null, type1Model = null;

        cursor.pos = 8;
        while (cursor.pos + 4 <= limit)
        {
            byte type = cursor.raw[cursor.pos];
            var hdr = new Header { len = cursor.raw[cursor.pos + 1] };
            // A structure header is at least 4 bytes. A shorter length, or one running past limit,
            // means the data can't be walked further, so parsing stops with whatever was found.
            if (hdr.len < 4 || cursor.pos + hdr.len > limit) break;
            // The string pool starts right after the formatted area; next points past its
            // terminator, at the following structure.
            hdr.strings = ReadStrings(cursor.raw, cursor.pos + hdr.len, limit, out int next);

            switch (type)
            {
                case 1:
                    // Type 1 fields are plain assignments, so with several type 1 structures the
                    // last one wins. Types 2 and 3 keep the first non-null serial via ??=.
                    type1Mfr = StringField(4, ref cursor, ref hdr);
                    type1Model = StringField(5, ref cursor, ref hdr);
                    type1Serial = StringField(7, ref cursor, ref hdr);
                    // The 16 UUID bytes sit at offsets 8–23, so the structure must be at least 24
                    // bytes long. Version 2.6 and later store the first three fields
                    // little-endian.
                    if (hdr.len >= 24)
                        type1Uuid = FormatUuid(cursor.raw, cursor.pos + 8,
                            smbiosMajor > 2 || (smbiosMajor == 2 && smbiosMinor >= 6));
                    break;
                case 2:
                    type2Serial ??= StringField(7, ref cursor, ref hdr);
                    break;
                case 3:
                    type3Serial ??= StringField(7, ref cursor, ref hdr);
                    break;
            }
            // Type 127 ends the table; stopping here ignores any bytes left inside limit.
            if (type == 127) break;
            cursor.pos = next;
        }

        // Each candidate is cleaned before the test, so a blank or junk type 1 serial falls
        // through to the chassis serial and then to the board serial. If none passes, Serial is
        // null.
        string? serial = new[] { type1Serial, type3Serial, type2Serial }
            .Select(Clean)
            .FirstOrDefault(IsRealSerial);

        return new Info(
            Serial: serial,
            Uuid: IsRealUuid(type1Uuid) ? type1Uuid : null,
            Manufacturer: Clean(type1Mfr),
            Model: Clean(type1Model));
    }

    /// <summary>Reads the NUL-terminated string pool; returns the strings and sets <paramref name="next"/>.</summary>
    private static List<string> ReadStrings(byte[] raw, int start, int end, out int next)
    {
        var list = new List<string>();
        int p = start;
        // A structure without strings still ends in two NULs. It yields an empty list, so
        // StringField returns null for every index.
        if (p + 1 < end && raw[p] == 0 && raw[p + 1] == 0)
        {
            next = p + 2;
            return list;
        }
        while (p < end)
        {
            int sStart = p;
            while (p < end && raw[p] != 0) p++;
            list.Add(Encoding.ASCII.GetString(raw, sStart, p - sStart));
            p++;
            // A NUL right after a string's terminator ends the pool. For example, 'ABC',0,'DE',0,0
            // gives [ABC, DE], with next just past the final 0.
            if (p < end && raw[p] == 0) { p++; break; }
        }
        next = p;
        return list;
    }

    private static string? FormatUuid(byte[] raw, int at, bool littleEndianFields)
    {
        var b = new byte[16];
        Array.Copy(raw, at, b, 0, 16);
        // Before SMBIOS 2.6 the first three fields are big-endian; Guid expects little-endian.
        if (!littleEndianFields)
        {
            Array.Reverse(b, 0, 4); // time_low
            Array.Reverse(b, 4, 2); // time_mid
            Array.Reverse(b, 6, 2); // time_hi_and_version
        }
        // The Guid(byte[]) constructor reads the first three fields little-endian, which is why
        // older tables are reversed first; the result is upper-case hyphenated text.
        return new Guid(b).ToString().ToUpperInvariant();
    }

    private static string? Clean(string? s)
    {
        if (s == null) return null;
        string t = s.Trim().Trim('\0').Trim();
        return t.Length == 0 ? null : t;
    }

    private static bool IsRealSerial(string? s)
    {
        // Anything under 4 characters is rejected, e.g. "ABC".
        if (string.IsNullOrWhiteSpace(s) || s!.Length < 4) return false;
        // The junk list is all lower-case, so lowering the candidate makes the match
        // case-insensitive; "Default String" is rejected.
        if (JunkSerials.Contains(s.ToLowerInvariant())) return false;
        // All the same character (e.g. "00000000", "AAAA", "....").
        if (s.Distinct().Count() == 1) return false;
        return true;
    }

    private static bool IsRealUuid(string? u)
    {
        if (string.IsNullOrEmpty(u)) return false;
        // Dashes are removed first, so a UUID made of one repeated digit, such as all zeros,
        // counts as absent.
        if (u!.Replace("-", "").Distinct().Count() == 1) return false;
        if (u.Equals("03000200-0400-0500-0006-000700080009", StringComparison.OrdinalIgnoreCase))
            return false;
        return true;
    }

    // Reads a 1-based string-pool index at <offset> within the current structure.
    private static string? StringField(int offset, ref Cursor cursor, ref Header hdr) =>
        (offset < hdr.len && cursor.raw[cursor.pos + offset] > 0 && cursor.raw[cursor.pos + offset] <= hdr.strings!.Count)
            ? hdr.strings[cursor.raw[cursor.pos + offset] - 1]
            : null;

    /// <summary>
    /// Carries the current structure's formatted-area length and its parsed string pool.
    /// StringField returns null for offsets at or beyond len and for indexes of 0 or above the pool
    /// count.
    /// </summary>
    private struct Header { public byte len; public List<string>? strings; }
}
