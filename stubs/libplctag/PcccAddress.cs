// Stand-in for libplctag (the .NET wrapper of the libplctag C library): the data-table addresses of SLC 500,
// MicroLogix and PLC-5 (N7:0, F8:1, B3:0/2, T4:0.ACC) and the PCCC commands that read and write them, written from
// the public DF1 protocol and command set reference. SLC 500 and MicroLogix take the protected typed logical read
// and write with three address fields (0x0F A2 / AA, and AB with a mask for a bit); PLC-5 takes the typed read and
// write (0x0F 68 / 67) with a binary logical address and type/data parameters.
using System.Globalization;
using System.Text.RegularExpressions;

namespace libplctag;

internal sealed partial class PcccAddress
{
    private PcccAddress(char letter, int file, int element, int subElement, int? bit, int size)
    {
        Letter = letter;
        File = file;
        Element = element;
        SubElement = subElement;
        Bit = bit;
        Size = size;
    }

    internal char Letter { get; }

    internal int File { get; }

    internal int Element { get; }

    internal int SubElement { get; }

    /// <summary>The bit the address names inside its word, or null for a whole word or element.</summary>
    internal int? Bit { get; }

    /// <summary>The bytes read and written: the element's, or one word for a member of a timer, counter or control.</summary>
    internal int Size { get; }

    /// <summary>The CIP type code of the value, as the raw type bytes report it; empty for a whole timer, counter or control.</summary>
    internal byte[] CipType => Bit is not null ? [0xC1, 0x00]
        : Letter == 'F' ? [0xCA, 0x00]
        : Letter == 'L' ? [0xC4, 0x00]
        : Size == 2 ? [0xC3, 0x00]
        : [];

    internal static PcccAddress? Parse(string name)
    {
        Match match = Pattern().Match(name ?? string.Empty);
        if (!match.Success)
        {
            return null;
        }

        char letter = char.ToUpperInvariant(match.Groups["letter"].Value[0]);
        int file = match.Groups["file"].Length > 0 ? Number(match.Groups["file"].Value)
            : letter switch { 'O' => 0, 'I' => 1, 'S' => 2, _ => -1 };
        int element = Number(match.Groups["element"].Value);
        int? bit = match.Groups["bit"].Success ? Number(match.Groups["bit"].Value) : null;
        int size = letter switch { 'F' or 'L' => 4, 'T' or 'C' or 'R' => 6, 'N' or 'B' or 'S' or 'I' or 'O' => 2, _ => 0 };
        if (file < 0 || size == 0)
        {
            return null;
        }

        if (!match.Groups["member"].Success)
        {
            return size == 6 && bit is not null ? null : new PcccAddress(letter, file, element, 0, bit, size);
        }

        // A member of a timer, counter or control: a word of the element (PRE, ACC, LEN, POS) or a bit of its first.
        (int sub, int? memberBit) = (letter, match.Groups["member"].Value.ToUpperInvariant()) switch
        {
            ('T' or 'C', "PRE") or ('R', "LEN") => (1, (int?)null),
            ('T' or 'C', "ACC") or ('R', "POS") => (2, null),
            ('T' or 'C' or 'R', "EN") or ('C', "CU") => (0, 15),
            ('T', "TT") or ('C', "CD") or ('R', "EU") => (0, 14),
            ('T' or 'C' or 'R', "DN") => (0, 13),
            ('C', "OV") or ('R', "EM") => (0, 12),
            ('C', "UN") or ('R', "ER") => (0, 11),
            ('R', "UL") => (0, 10),
            ('R', "IN") => (0, 9),
            ('R', "FD") => (0, 8),
            _ => (-1, null),
        };
        return sub < 0 ? null : new PcccAddress(letter, file, element, sub, memberBit ?? bit, 2);
    }

    /// <summary>The PCCC command (CMD 0x0F) reading the value: the function code and its parameters.</summary>
    internal byte[] Read(bool plc5)
    {
        var bytes = new List<byte>();
        if (plc5)
        {
            bytes.AddRange([0x68, 0x00, 0x00, 0x01, 0x00]);
            Plc5Address(bytes);
            bytes.AddRange([0x01, 0x00]);
        }
        else
        {
            bytes.AddRange([0xA2, (byte)Size]);
            SlcAddress(bytes);
        }

        return [.. bytes];
    }

    /// <summary>The PCCC command writing the value: a bit under its mask on SLC and MicroLogix, the whole word otherwise.</summary>
    internal byte[] Write(bool plc5, byte[] data)
    {
        var bytes = new List<byte>();
        if (plc5)
        {
            bytes.AddRange([0x67, 0x00, 0x00, 0x01, 0x00]);
            Plc5Address(bytes);
            bytes.AddRange(Letter == 'F' ? [0x94, 0x08] : [(byte)(0x40 | Size)]);
        }
        else if (Bit is { } bit)
        {
            bytes.AddRange([0xAB, (byte)Size]);
            SlcAddress(bytes);
            bytes.AddRange([(byte)(1 << bit), (byte)((1 << bit) >> 8)]);
        }
        else
        {
            bytes.AddRange([0xAA, (byte)Size]);
            SlcAddress(bytes);
        }

        bytes.AddRange(data.AsSpan(0, Math.Min(Size, data.Length)).ToArray());
        return [.. bytes];
    }

    /// <summary>A PLC-5 typed read's data: the type/data parameters (an array's, then its element's) skipped.</summary>
    internal static byte[] Plc5Data(byte[] reply)
    {
        int at = 0;
        int type;
        do
        {
            byte head = reply[at++];
            type = head >> 4;
            if ((type & 0x8) != 0)
            {
                int count = type & 0x7;
                type = 0;
                for (int i = 0; i < count; i++)
                {
                    type |= reply[at++] << (8 * i);
                }
            }

            if ((head & 0x8) != 0)
            {
                at += head & 0x7;
            }
        }
        while (type == 9);

        return reply[at..];
    }

    private void SlcAddress(List<byte> bytes)
    {
        Number(bytes, File);
        bytes.Add(Letter switch
        {
            'O' => 0x82, 'I' => 0x83, 'S' => 0x84, 'B' => 0x85, 'T' => 0x86, 'C' => 0x87, 'R' => 0x88,
            'N' => 0x89, 'F' => 0x8A, _ => 0x91,
        });
        Number(bytes, Element);
        Number(bytes, SubElement);
    }

    /// <summary>The binary logical address: a mask of the levels present, then the data table, file, element and a member's sub-element.</summary>
    private void Plc5Address(List<byte> bytes)
    {
        bool member = Letter is 'T' or 'C' or 'R' && Size == 2;
        bytes.Add(member ? (byte)0x0F : (byte)0x07);
        Number(bytes, 0);
        Number(bytes, File);
        Number(bytes, Element);
        if (member)
        {
            Number(bytes, SubElement);
        }
    }

    private static void Number(List<byte> bytes, int value)
    {
        if (value < 255)
        {
            bytes.Add((byte)value);
            return;
        }

        bytes.AddRange([0xFF, (byte)value, (byte)(value >> 8)]);
    }

    private static int Number(string text) => int.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);

    [GeneratedRegex(@"^(?<letter>[A-Za-z])(?<file>\d*):(?<element>\d+)(\.(?<member>[A-Za-z]+))?(/(?<bit>\d+))?$")]
    private static partial Regex Pattern();
}
