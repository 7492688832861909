using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

public class HardwareIdentityTests
{
    private static HardwareIdentity.Info Parse(byte[] raw) =>
        (HardwareIdentity.Info)typeof(HardwareIdentity)
            .GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { raw })!;

    /// <summary>Raw SMBIOS data as GetSystemFirmwareTable returns it: 8-byte header, then the structures.</summary>
    private static byte[] Table(byte major, byte minor, params byte[][] structures)
    {
        var body = structures.SelectMany(s => s).ToArray();
        return new byte[] { 0, major, minor, 0 }.Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
    }

    /// <summary>One structure: type, length, handle, the formatted bytes after the header, then the string pool.</summary>
    private static byte[] Structure(byte type, byte[] fields, params string[] strings)
    {
        var bytes = new List<byte> { type, (byte)(4 + fields.Length), 0, 0 };
        bytes.AddRange(fields);
        foreach (var s in strings) bytes.AddRange(Encoding.ASCII.GetBytes(s + "\0"));
        if (strings.Length == 0) bytes.Add(0);
        bytes.Add(0);
        return bytes.ToArray();
    }

    /// <summary>Type 1 with manufacturer, product and serial as strings 1 to 3 and the given UUID.</summary>
    private static byte[] System1(string serial, byte[] uuid) =>
        Structure(1, new byte[] { 1, 2, 0, 3 }.Concat(uuid).Concat(new byte[3]).ToArray(), "Maker", "Model X", serial);

    /// <summary>Type 2 (board) or 3 (chassis) with the serial at offset 7.</summary>
    private static byte[] SerialAt7(byte type, string serial) =>
        Structure(type, new byte[] { 0, 0, 0, 1, 0 }, serial);

    private static readonly byte[] EndOfTable = Structure(127, Array.Empty<byte>());
    private static readonly byte[] Uuid = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();

    [Fact]
    public void SerialPrefersSystemThenChassisThenBoardAndSkipsJunk()
    {
        var info = Parse(Table(2, 8, System1("SYS-1234", Uuid), SerialAt7(2, "BRD-999"), SerialAt7(3, "CH-5678"), EndOfTable));
        Assert.Equal("SYS-1234", info.Serial);
        Assert.Equal(("Maker", "Model X"), (info.Manufacturer, info.Model));

        info = Parse(Table(2, 8, System1(" To Be Filled By O.E.M. ", Uuid), SerialAt7(2, "BRD-999"), SerialAt7(3, "CH-5678"), EndOfTable));
        Assert.Equal("CH-5678", info.Serial);

        info = Parse(Table(2, 8, System1(" None ", Uuid), SerialAt7(3, "AAAA"), SerialAt7(2, "BRD-999"), EndOfTable));
        Assert.Equal("BRD-999", info.Serial);

        info = Parse(Table(2, 8, System1("0", Uuid), SerialAt7(3, "N/A"), EndOfTable));
        Assert.Null(info.Serial);
    }

    [Fact]
    public void UuidFieldsAreLittleEndianFromSmbios26AndBigEndianBefore()
    {
        Assert.Equal("03020100-0504-0706-0809-0A0B0C0D0E0F", Parse(Table(2, 6, System1("SYS-1234", Uuid))).Uuid);
        Assert.Equal("00010203-0405-0607-0809-0A0B0C0D0E0F", Parse(Table(2, 5, System1("SYS-1234", Uuid))).Uuid);
        // All-same and placeholder UUIDs identify nothing.
        Assert.Null(Parse(Table(3, 0, System1("SYS-1234", Enumerable.Repeat((byte)0xFF, 16).ToArray()))).Uuid);
    }

    [Fact]
    public void TruncatedOrCorruptTablesGiveNoValues()
    {
        Assert.Equal(new HardwareIdentity.Info(null, null, null, null), Parse(new byte[] { 0, 2, 8 }));
        // A structure claiming a length shorter than its header ends the walk.
        var corrupt = Table(2, 8, new byte[] { 1, 2, 0, 0, 0, 0 });
        Assert.Null(Parse(corrupt).Serial);
    }
}
