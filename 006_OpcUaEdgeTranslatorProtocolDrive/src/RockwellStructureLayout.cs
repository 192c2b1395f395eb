namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// The structure template a controller publishes as <c>@udt/&lt;id&gt;</c>: the byte layout
// it packs the structure into, read back as the tag whose whole body is the template, so
// every offset names where that member actually sits in a tag of the structure.
internal sealed class RockwellStructureLayout
{
    // The template's header ahead of the member-info array; the structure's size sits at
    // byte 6 and the member count at byte 10.
    private const int HeaderSize = 14;

    // One entry in the template's member-info array: info(2) type(2) offset(4).
    private const int MemberInfoSize = 8;

    private RockwellStructureLayout(uint size, IReadOnlyList<RockwellStructureMember> members)
    {
        Size = size;
        Members = members;
    }

    // The tag's full size in bytes, and the stride of an array of this structure.
    internal uint Size { get; }

    // Every member, hidden ones included, in the order the template lists them.
    internal IReadOnlyList<RockwellStructureMember> Members { get; }

    internal static RockwellStructureLayout Read(IRockwellTag template)
    {
        var size = template.GetSize();
        // A body too short to hold the header yields an empty layout of size 0 rather than a
        // failure; callers that use Size as a stride then never match an offset inside it.
        if (size < HeaderSize)
        {
            return new RockwellStructureLayout(0, Array.Empty<RockwellStructureMember>());
        }

        var structureSize = template.GetUInt32(6);
        // raw is the declared member count and may shrink below if the body is cut short, so it is
        // the count every later loop trusts.
        var raw = (int)template.GetUInt16(10);

        // Every array entry is parsed before the first name is read: the names are packed
        // back to back after them, so walking the entries is the only way to know where the
        // block ends and the names begin.
        var entries = new (ushort Info, ushort Type, uint Offset)[raw];
        for (var i = 0; i < raw; i++)
        {
            // Entry i starts at 14 + 8·i; for example the third entry (i = 2) sits at byte 30.
            var at = HeaderSize + (i * MemberInfoSize);

            // A template cut off before its declared member count stops at the last whole
            // entry; nothing after the break is guessed at.
            if (at + MemberInfoSize > size)
            {
                raw = i;
                break;
            }

            entries[i] = (template.GetUInt16(at), template.GetUInt16(at + 2), template.GetUInt32(at + 4));
        }

        // The names begin right after the last whole entry: with 3 entries that is byte 14 + 24 =
        // 38.
        var namesAt = HeaderSize + (raw * MemberInfoSize);
        NextName(template, size, ref namesAt);   // the structure's own name, which no member shares

        var members = new List<RockwellStructureMember>(raw);
        for (var i = 0; i < raw; i++)
        {
            // Names are matched to entries by position, so a missing separator shifts nothing
            // already read but leaves later names empty.
            var name = NextName(template, size, ref namesAt);
            // The info and type are stored in the member's own constructor order, type before
            // info.
            members.Add(new RockwellStructureMember(name, entries[i].Type, entries[i].Info, entries[i].Offset));
        }

        return new RockwellStructureLayout(structureSize, members);
    }

    // A member name's cost is its own length plus one separator byte; a template that runs
    // out of bytes before a name's separator just stops there, because there is nothing
    // left to read a name out of.
    private static string NextName(IRockwellTag template, int size, ref int position)
    {
        var name = new System.Text.StringBuilder();
        while (position < size)
        {
            var ch = template.GetUInt8(position++);
            if (ch == 0)
            {
                break;
            }

            name.Append((char)ch);
        }

        return name.ToString();
    }
}

// One member as the controller packed it: where the member begins in the structure's byte
// image, how many elements it has, and whether it is itself a structure and which template
// describes it. The offset is a byte offset; a BOOL member carries its bit number in the info.
internal sealed class RockwellStructureMember
{
    // Members the controller generates itself, which nobody wrote and so nobody should see named.
    private const string HiddenPrefix = "ZZZZZZZZZZ";

    // The bit the spec defines in the type code, ahead of the template id or the atomic code.
    private const ushort StructureFlag = 0x8000;

    // Both array bits of the type code.
    private const ushort ArrayFlags = 0x6000;

    private const ushort TemplateIdMask = 0x0fff;

    private const ushort AtomicCodeMask = 0x00ff;

    private const byte BoolCode = 0xc1;

    public RockwellStructureMember(string name, ushort type, ushort info, uint offset)
    {
        Name = name;
        Type = type;
        Info = info;
        Offset = offset;
    }

    internal string Name { get; }

    internal ushort Type { get; }

    // The element count an array member says it has; otherwise whatever rides in the field
    // for the member's own kind of type.
    internal ushort Info { get; }

    internal uint Offset { get; }

    /// <summary>
    /// With the structure bit set, the low twelve bits are a template id; without it, the low byte
    /// is an atomic type code.
    /// </summary>
    internal bool IsStructure => (Type & StructureFlag) != 0;

    internal bool IsBool => !IsStructure && AtomicCode == BoolCode;

    // A BOOL member's info is its bit number, not a count, so only the array bits make it an array.
    internal bool IsArray => (Type & ArrayFlags) != 0 || (!IsBool && Info > 0);

    /// <summary>
    /// An array declaring zero elements still counts as one, so a stride walk over it never divides
    /// into nothing.
    /// </summary>
    internal int ElementCount => IsArray ? Math.Max((int)Info, 1) : 1;

    internal byte AtomicCode => (byte)(Type & AtomicCodeMask);

    /// <summary>
    /// Meaningful only when IsStructure holds; for an atomic type it returns bits of the atomic
    /// code.
    /// </summary>
    internal int TemplateId => Type & TemplateIdMask;

    /// <summary>
    /// An empty name counts as hidden too, so a template whose names ran out never offers an
    /// unnamed member for matching.
    /// </summary>
    internal bool IsHidden => string.IsNullOrEmpty(Name) || Name.StartsWith(HiddenPrefix, StringComparison.Ordinal);
}
