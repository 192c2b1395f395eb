using System.Text;

namespace Matter.Core;

/// <summary>
/// Matter's Tag-Length-Value encoding (Matter Core spec, Appendix A): a message is written element by element
/// with the <c>Add…</c> calls and read back in order with the <c>Open…</c>/<c>Get…</c> calls. Each element is a
/// control byte (tag form in the upper three bits, element type in the lower five), its tag, and its value,
/// little-endian.
/// </summary>
public sealed class MatterTLV
{
    private const byte AnonymousTag = 0x00;
    private const byte ContextTag = 0x20;
    private const byte CommonProfile2 = 0x40;
    private const byte CommonProfile4 = 0x60;
    private const byte Implicit2 = 0x80;
    private const byte Implicit4 = 0xA0;
    private const byte FullyQualified6 = 0xC0;
    private const byte FullyQualified8 = 0xE0;

    private const byte SignedInt1 = 0x00;
    private const byte UnsignedInt1 = 0x04;
    private const byte BooleanFalse = 0x08;
    private const byte BooleanTrue = 0x09;
    private const byte Float = 0x0A;
    private const byte Double = 0x0B;
    private const byte Utf8String1 = 0x0C;
    private const byte OctetString1 = 0x10;
    private const byte Null = 0x14;
    private const byte Structure = 0x15;
    private const byte Array = 0x16;
    private const byte List = 0x17;
    private const byte EndOfContainer = 0x18;

    private readonly List<byte> _bytes;
    private int _position;

    /// <summary>An empty message to write.</summary>
    public MatterTLV()
    {
        _bytes = [];
    }

    /// <summary>A received message to read from its first element.</summary>
    public MatterTLV(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        _bytes = [.. payload];
    }

    /// <summary>The message as written (or as received).</summary>
    public byte[] Serialize() => [.. _bytes];

    public MatterTLV AddStructure(int? tag = null) => Control(tag, Structure);

    public MatterTLV AddArray(int? tag = null) => Control(tag, Array);

    public MatterTLV AddList(int? tag = null) => Control(tag, List);

    public MatterTLV EndContainer()
    {
        _bytes.Add(EndOfContainer);
        return this;
    }

    public MatterTLV AddBool(int? tag, bool value) => Control(tag, value ? BooleanTrue : BooleanFalse);

    public MatterTLV AddInt8(int? tag, sbyte value) => Control(tag, SignedInt1).Little(unchecked((byte)value), 1);

    public MatterTLV AddInt16(int? tag, short value) => Control(tag, SignedInt1 + 1).Little(unchecked((ushort)value), 2);

    public MatterTLV AddInt32(int? tag, int value) => Control(tag, SignedInt1 + 2).Little(unchecked((uint)value), 4);

    public MatterTLV AddInt64(int? tag, long value) => Control(tag, SignedInt1 + 3).Little(unchecked((ulong)value), 8);

    public MatterTLV AddUInt8(int? tag, byte value) => Control(tag, UnsignedInt1).Little(value, 1);

    public MatterTLV AddUInt16(int? tag, ushort value) => Control(tag, UnsignedInt1 + 1).Little(value, 2);

    public MatterTLV AddUInt32(int? tag, uint value) => Control(tag, UnsignedInt1 + 2).Little(value, 4);

    public MatterTLV AddUInt64(int? tag, ulong value) => Control(tag, UnsignedInt1 + 3).Little(value, 8);

    /// <summary>An octet string, its length in the narrowest field that holds it.</summary>
    public MatterTLV AddOctetString(int? tag, byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Sized(tag, OctetString1, value);
    }

    /// <summary>A UTF-8 string, its length in the narrowest field that holds it.</summary>
    public MatterTLV AddUTF8String(int? tag, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Sized(tag, Utf8String1, Encoding.UTF8.GetBytes(value));
    }

    public MatterTLV AddNull(int? tag) => Control(tag, Null);

    /// <summary>Enters the structure at the reading position; with a tag, the structure must carry it.</summary>
    public void OpenStructure(int? tag = null) => Open(tag, Structure);

    public void OpenArray(int? tag = null) => Open(tag, Array);

    public void OpenList(int? tag = null) => Open(tag, List);

    /// <summary>Leaves the container whose end is at the reading position.</summary>
    public void CloseContainer()
    {
        if (!IsEndContainerNext())
        {
            throw new FormatException("The Matter TLV container does not end where it was expected to.");
        }

        _position++;
    }

    /// <summary>Whether the element at the reading position ends its container.</summary>
    public bool IsEndContainerNext()
    {
        RequireMore();
        return _bytes[_position] == EndOfContainer;
    }

    /// <summary>The tag number of the element at the reading position; -1 for an anonymous one.</summary>
    public int PeekTagNumber()
    {
        var (tag, _, _) = PeekHeader();
        return tag;
    }

    /// <summary>Whether the element at the reading position carries the context tag.</summary>
    public bool IsTagNext(int tag) =>
        _position < _bytes.Count && _bytes[_position] != EndOfContainer && PeekTagNumber() == tag;

    public bool GetBoolean(int? tag) => GetObject(tag) switch
    {
        bool value => value,
        _ => throw new FormatException(Mismatch(tag, "a Boolean")),
    };

    public byte[] GetOctetString(int? tag) => GetObject(tag) switch
    {
        byte[] value => value,
        _ => throw new FormatException(Mismatch(tag, "an octet string")),
    };

    public string GetUTF8String(int? tag) => GetObject(tag) switch
    {
        string value => value,
        _ => throw new FormatException(Mismatch(tag, "a UTF-8 string")),
    };

    public ulong GetUnsignedInt(int? tag) => GetObject(tag) switch
    {
        ulong value => value,
        _ => throw new FormatException(Mismatch(tag, "an unsigned integer")),
    };

    public long GetSignedInt(int? tag) => GetObject(tag) switch
    {
        long value => value,
        _ => throw new FormatException(Mismatch(tag, "a signed integer")),
    };

    /// <summary>
    /// Reads the element at the reading position: an unsigned integer as <see cref="ulong" />, a signed one as
    /// <see cref="long" />, a Boolean, a float or double, a string, an octet string as bytes, null, or a container
    /// as the <see cref="List{T}" /> of its elements' values. With a tag, the element must carry it.
    /// </summary>
    public object? GetObject(int? tag)
    {
        var (found, type, headerLength) = PeekHeader();
        if (tag is { } expected && found != expected)
        {
            throw new FormatException($"The Matter TLV element has tag {found} where tag {expected} was expected.");
        }

        _position += headerLength;
        return ReadValue(type);
    }

    private object? ReadValue(byte type)
    {
        switch (type)
        {
            case >= SignedInt1 and <= SignedInt1 + 3:
            {
                var width = 1 << (type - SignedInt1);
                var raw = TakeLittle(width);
                var shift = 64 - (8 * width);
                return (long)(raw << shift) >> shift;
            }
            case >= UnsignedInt1 and <= UnsignedInt1 + 3:
                return TakeLittle(1 << (type - UnsignedInt1));
            case BooleanFalse:
                return false;
            case BooleanTrue:
                return true;
            case Float:
                return BitConverter.Int32BitsToSingle((int)TakeLittle(4));
            case Double:
                return BitConverter.Int64BitsToDouble((long)TakeLittle(8));
            case >= Utf8String1 and <= Utf8String1 + 3:
                return Encoding.UTF8.GetString(TakeBytes(type - Utf8String1));
            case >= OctetString1 and <= OctetString1 + 3:
                return TakeBytes(type - OctetString1);
            case Null:
                return null;
            case Structure or Array or List:
            {
                var items = new List<object?>();
                while (!IsEndContainerNext())
                {
                    items.Add(GetObject(null));
                }

                _position++;
                return items;
            }
            default:
                throw new FormatException($"0x{type:X2} is not a Matter TLV element type.");
        }
    }

    private void Open(int? tag, byte container)
    {
        var (found, type, headerLength) = PeekHeader();
        if (type != container)
        {
            throw new FormatException($"The Matter TLV element is of type 0x{type:X2} where a container of type 0x{container:X2} was expected.");
        }

        if (tag is { } expected && found != expected)
        {
            throw new FormatException($"The Matter TLV container has tag {found} where tag {expected} was expected.");
        }

        _position += headerLength;
    }

    /// <summary>The element's tag (-1 anonymous), type and the length of its control byte and tag.</summary>
    private (int Tag, byte Type, int HeaderLength) PeekHeader()
    {
        RequireMore();
        var control = _bytes[_position];
        var type = (byte)(control & 0x1F);
        var (tagLength, number) = (control & 0xE0) switch
        {
            AnonymousTag => (0, -1),
            ContextTag => (1, (int)At(1, 1)),
            CommonProfile2 or Implicit2 => (2, (int)At(1, 2)),
            CommonProfile4 or Implicit4 => (4, (int)At(1, 4)),
            FullyQualified6 => (6, (int)At(5, 2)),
            _ => (8, (int)At(5, 4)),
        };
        return (number, type, 1 + tagLength);
    }

    private ulong At(int offset, int width)
    {
        if (_position + offset + width > _bytes.Count)
        {
            throw new FormatException("The Matter TLV message ends inside an element's tag.");
        }

        ulong value = 0;
        for (var i = width - 1; i >= 0; i--)
        {
            value = (value << 8) | _bytes[_position + offset + i];
        }

        return value;
    }

    private ulong TakeLittle(int width)
    {
        var value = At(0, width);
        _position += width;
        return value;
    }

    private byte[] TakeBytes(int lengthCode)
    {
        var length = TakeLittle(1 << lengthCode);
        if (length > (ulong)(_bytes.Count - _position))
        {
            throw new FormatException("The Matter TLV string runs past the end of the message.");
        }

        var value = _bytes.GetRange(_position, (int)length).ToArray();
        _position += (int)length;
        return value;
    }

    private void RequireMore()
    {
        if (_position >= _bytes.Count)
        {
            throw new FormatException("The Matter TLV message ends before its element.");
        }
    }

    private MatterTLV Control(int? tag, int type)
    {
        if (tag is null)
        {
            _bytes.Add((byte)(AnonymousTag | type));
        }
        else if (tag is >= 0 and <= byte.MaxValue)
        {
            _bytes.Add((byte)(ContextTag | type));
            _bytes.Add((byte)tag.Value);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(tag), tag, "A context tag is 0 to 255.");
        }

        return this;
    }

    private MatterTLV Little(ulong value, int width)
    {
        for (var i = 0; i < width; i++)
        {
            _bytes.Add((byte)(value >> (8 * i)));
        }

        return this;
    }

    private MatterTLV Sized(int? tag, byte firstType, byte[] value)
    {
        var (code, width) = value.Length switch
        {
            <= byte.MaxValue => (0, 1),
            <= ushort.MaxValue => (1, 2),
            _ => (2, 4),
        };
        Control(tag, firstType + code).Little((ulong)value.Length, width);
        _bytes.AddRange(value);
        return this;
    }

    private static string Mismatch(int? tag, string expected) =>
        $"The Matter TLV element{(tag is null ? string.Empty : $" with tag {tag}")} is not {expected}.";
}
