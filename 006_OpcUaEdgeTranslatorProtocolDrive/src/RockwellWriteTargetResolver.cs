namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

// Where a write lands: the tag name to open and the bit inside it, or the reason the write
// is refused.
internal sealed class RockwellWriteTarget
{
    private RockwellWriteTarget(string name, int offset, string? refusal)
    {
        Name = name;
        Offset = offset;
        Refusal = refusal;
    }

    internal string Name { get; }

    internal int Offset { get; }

    internal string? Refusal { get; }

    /// <summary>
    /// Offset is the bit within the named tag; 0 when the name already addresses the whole value.
    /// </summary>
    internal static RockwellWriteTarget To(string name, int offset) => new(name, offset, null);

    /// <summary>
    /// A refused target carries an empty name, so callers must check Refusal before opening
    /// anything.
    /// </summary>
    internal static RockwellWriteTarget Refused(string reason) => new(string.Empty, 0, reason);
}

// What a write to a controller tag has to aim at, and why the address on its own usually
// cannot be the aim.
//
// A tag's whole body is addressed by its name, and an offset is a number against it. A write
// at an offset inside a structure is aimed at the member that sits there, opened by its own
// path (`Root.Area.Flag` or `Root.Area[0].Value`), and one that covers only part of an atomic
// tag is refused rather than writing the rest of the tag back with it.
internal sealed class RockwellWriteTargetResolver
{
    // The prefix of a program-scoped tag name; a program's tags are listed in its own listing.
    private const string ProgramScope = "Program:";

    // The controller's listing of the tags it holds, with each one's type.
    private const string ListingName = "@tags";

    // One @tags entry before its name: instance id(4) symbol type(2) element size(2)
    // array dimensions(12 — three four-byte sizes), then the name's length(2).
    private const int ListingEntryHeader = 22;

    // The longest name an @tags entry is taken to carry.
    private const int ListingNameLimit = 399;

    private const ushort StructureFlag = 0x8000;
    private const ushort TemplateIdMask = 0x0fff;

    private const byte StructureTypeCode = 0xa0;
    private const byte BoolCode = 0xc1;
    private const byte BoolArrayCode = 0xd3;

    // Opens a tag by its exact wire name, on the same route the eventual write will use; the
    // caller owns and disposes what it is handed.
    private readonly Func<string, IRockwellTag> _open;

    // Every @udt/<id> read this resolver makes is remembered for its lifetime.
    private readonly Dictionary<int, RockwellStructureLayout> _templates = new();

    internal RockwellWriteTargetResolver(Func<string, IRockwellTag> open) => _open = open;

    internal async Task<RockwellWriteTarget> ResolveAsync(string name, int offset, string valueType, byte[] typeBytes, CancellationToken cancellationToken)
    {
        // The first type byte decides everything below, so an empty type description has nothing
        // to go on.
        if (typeBytes.Length == 0)
        {
            return RockwellWriteTarget.Refused($"the controller did not say what type {name} is, so there is no telling what a write there would cover.");
        }

        if (typeBytes[0] != StructureTypeCode)
        {
            return InAtomicTag(name, offset, valueType, typeBytes[0]);
        }

        var (layout, refusal) = await StructureOfAsync(name, cancellationToken).ConfigureAwait(false);
        if (layout is null)
        {
            return RockwellWriteTarget.Refused(refusal);
        }

        // A BOOL write aims at a bit; every other type aims at a byte offset within the structure.
        return valueType == "BOOL"
            ? await BitInStructureAsync(name, layout, offset, cancellationToken).ConfigureAwait(false)
            : await ValueInStructureAsync(name, layout, offset, valueType, cancellationToken).ConfigureAwait(false);
    }

    private static RockwellWriteTarget InAtomicTag(string name, int offset, string valueType, byte code)
    {
        // A BOOL array is addressed by element rather than bit: a name like Flags[3] with offset 5
        // lands on element 8.
        if (code == BoolArrayCode && valueType == "BOOL")
        {
            var element = RockwellBoolArrayElement.TrySplitIndex(name, out var arrayName, out var index)
                ? RockwellBoolArrayElement.Of(arrayName, index + offset)
                : RockwellBoolArrayElement.Of(name, offset);
            return RockwellWriteTarget.To(element.Name, element.Bit);
        }

        var size = RockwellCipType.SizeOf(code);
        if (size == 0)
        {
            return RockwellWriteTarget.Refused($"{name} is neither an atomic tag nor a structure this driver writes.");
        }

        if (valueType == "BOOL")
        {
            if (code == BoolCode)
            {
                if (offset != 0)
                {
                    return RockwellWriteTarget.Refused($"{name} is a BOOL, which holds a single bit, so its offset is 0.");
                }

                return RockwellWriteTarget.To(name, 0);
            }

            if (!RockwellCipType.IsBitAddressable(code))
            {
                return RockwellWriteTarget.Refused($"{name} is not an integer tag, so none of its bits can be written on its own.");
            }

            // For example a DINT is 4 bytes, so its bits run 0 to 31 and offset 32 is refused.
            var bits = size * 8;
            if (offset >= bits)
            {
                return RockwellWriteTarget.Refused($"{name} has {bits} bits, numbered 0 to {bits - 1}, so there is no bit {offset} in it.");
            }

            // The bit goes both into the name, as in Counter.5, and into the returned offset.
            return RockwellWriteTarget.To($"{name}.{offset}", offset);
        }

        // A write must cover the whole atomic tag: offset 0 and exactly the tag's width, so a
        // 2-byte INT into a 4-byte DINT is refused.
        if (offset != 0 || RockwellCipType.SizeOf(valueType) != size)
        {
            return RockwellWriteTarget.Refused($"a {valueType} at offset {offset} is only part of {name}, and writing it would write the rest of {name} back with it. Address that value by its own tag name.");
        }

        return RockwellWriteTarget.To(name, 0);
    }

    // A BOOL member that sits on the bit comes first, then an integer member holding it, then
    // a nested structure the bit falls inside.
    private async Task<RockwellWriteTarget> BitInStructureAsync(string prefix, RockwellStructureLayout layout, int bit, CancellationToken cancellationToken)
    {
        var byteIndex = bit / 8;
        foreach (var member in layout.Members)
        {
            // A BOOL member keeps its byte in the offset and its bit in the info; bit 19 matches a
            // member at byte 2 with info 3.
            if (member.IsBool && !member.IsArray && (int)member.Offset == byteIndex && member.Info == bit % 8)
            {
                return RockwellWriteTarget.To($"{prefix}.{member.Name}", 0);
            }
        }

        foreach (var member in layout.Members)
        {
            if (member.IsHidden || member.IsStructure || !RockwellCipType.IsBitAddressable(member.AtomicCode))
            {
                continue;
            }

            var elementSize = RockwellCipType.SizeOf(member.AtomicCode);
            if (Within(byteIndex, member.Offset, elementSize, member.ElementCount, out var element))
            {
                // The bit is made relative to the element's first byte; bit 35 in an INT array at
                // offset 2 is element 0 at byte 4, giving bit 3... with element 1 (bytes 4–5) it
                // gives 35 − 32 = 3.
                var bitInElement = bit - (((int)member.Offset + (element * elementSize)) * 8);
                return RockwellWriteTarget.To($"{Element(prefix, member, element)}.{bitInElement}", bitInElement);
            }
        }

        foreach (var member in layout.Members)
        {
            if (member.IsHidden || !member.IsStructure)
            {
                continue;
            }

            var nested = await TemplateAsync(member.TemplateId, cancellationToken).ConfigureAwait(false);
            if (Within(byteIndex, member.Offset, (int)nested.Size, member.ElementCount, out var element))
            {
                // The bit is rebased to the start of the chosen nested element before recursing,
                // and the path grows by that member.
                var start = (int)member.Offset + (element * (int)nested.Size);
                return await BitInStructureAsync(Element(prefix, member, element), nested, bit - (start * 8), cancellationToken).ConfigureAwait(false);
            }
        }

        return RockwellWriteTarget.Refused($"no BOOL member of {prefix} sits at bit {bit}, and no integer member holds it. Address the member by its own name, as {prefix}.<member>.");
    }

    // A value is written only to a member of its own width that starts exactly at the offset.
    private async Task<RockwellWriteTarget> ValueInStructureAsync(string prefix, RockwellStructureLayout layout, int offset, string valueType, CancellationToken cancellationToken)
    {
        var valueSize = RockwellCipType.SizeOf(valueType);
        foreach (var member in layout.Members)
        {
            if (member.IsHidden || member.IsStructure || member.IsBool)
            {
                continue;
            }

            var elementSize = RockwellCipType.SizeOf(member.AtomicCode);
            if (elementSize == valueSize
                && Within(offset, member.Offset, elementSize, member.ElementCount, out var element)
                && (offset - (long)member.Offset) % elementSize == 0)
            {
                return RockwellWriteTarget.To(Element(prefix, member, element), 0);
            }
        }

        foreach (var member in layout.Members)
        {
            if (member.IsHidden || !member.IsStructure)
            {
                continue;
            }

            var nested = await TemplateAsync(member.TemplateId, cancellationToken).ConfigureAwait(false);
            if (Within(offset, member.Offset, (int)nested.Size, member.ElementCount, out var element))
            {
                var start = (int)member.Offset + (element * (int)nested.Size);
                // Nested structures are searched only after no atomic member of this level fitted,
                // and only the first one containing the offset is followed.
                return await ValueInStructureAsync(Element(prefix, member, element), nested, offset - start, valueType, cancellationToken).ConfigureAwait(false);
            }
        }

        return RockwellWriteTarget.Refused($"no {valueType} member of {prefix} starts at offset {offset}. Address the member by its own name, as {prefix}.<member>.");
    }

    // The layout of the structure a name addresses: the root tag's type from the listing of
    // its scope, then each member along the path through its own template.
    private async Task<(RockwellStructureLayout? Layout, string Refusal)> StructureOfAsync(string name, CancellationToken cancellationToken)
    {
        var scope = string.Empty;
        var path = name;
        // A program-scoped name keeps its "Program:X." prefix as the scope, so the lookup goes to
        // that program's own listing.
        if (name.StartsWith(ProgramScope, StringComparison.OrdinalIgnoreCase))
        {
            var dot = name.IndexOf('.');
            if (dot < 0)
            {
                return (null, $"{name} names a program and no tag inside it.");
            }

            scope = name[..(dot + 1)];
            path = name[(dot + 1)..];
        }

        // Only the first segment is looked up in the listing; the rest are followed through
        // templates, ignoring any index since every element shares one template.
        var segments = path.Split('.');
        var tagName = WithoutIndex(segments[0]);
        var listed = await ListedTypeAsync(scope + ListingName, tagName, cancellationToken).ConfigureAwait(false);
        if (listed is not { } type || (type & StructureFlag) == 0)
        {
            return (null, $"{scope}{tagName} is not listed by the controller as a structure, so its members cannot be found by name.");
        }

        var layout = await TemplateAsync(type & TemplateIdMask, cancellationToken).ConfigureAwait(false);
        for (var index = 1; index < segments.Length; index++)
        {
            var memberName = WithoutIndex(segments[index]);
            RockwellStructureMember? found = null;
            foreach (var member in layout.Members)
            {
                if (!member.IsHidden && string.Equals(member.Name, memberName, StringComparison.OrdinalIgnoreCase))
                {
                    found = member;
                    break;
                }
            }

            if (found is null || !found.IsStructure)
            {
                return (null, $"{scope}{string.Join('.', segments, 0, index + 1)} is not a structure member the controller declares.");
            }

            layout = await TemplateAsync(found.TemplateId, cancellationToken).ConfigureAwait(false);
        }

        return (layout, string.Empty);
    }

    // What type, if any, the listing holds for the tag name. A name it does not hold comes
    // back as null.
    private async Task<ushort?> ListedTypeAsync(string listingName, string tagName, CancellationToken cancellationToken)
    {
        // Each lookup reads the listing anew; only templates are remembered.
        using var listing = _open(listingName);
        await listing.ReadAsync(cancellationToken).ConfigureAwait(false);

        var size = listing.GetSize();
        var at = 0;
        while (at + ListingEntryHeader <= size)
        {
            // An entry that runs past the buffer the controller reported was never a whole
            // entry, so the walk stops there.
            var nameLength = Math.Min((int)listing.GetUInt16(at + 20), ListingNameLimit);
            if (at + ListingEntryHeader + nameLength > size)
            {
                break;
            }

            // The length check comes first so NameMatches never reads past the entry's name.
            if (nameLength == tagName.Length && NameMatches(listing, at + ListingEntryHeader, tagName))
            {
                // The symbol type sits at bytes 4–5 of the entry, after the four-byte instance id.
                return listing.GetUInt16(at + 4);
            }

            at += ListingEntryHeader + nameLength;
        }

        return null;
    }

    // Controller names are case-insensitive.
    private static bool NameMatches(IRockwellTag listing, int at, string tagName)
    {
        for (var i = 0; i < tagName.Length; i++)
        {
            if (char.ToUpperInvariant((char)listing.GetUInt8(at + i)) != char.ToUpperInvariant(tagName[i]))
            {
                return false;
            }
        }

        return true;
    }

    // A structure's template is read through @udt/<id> once and kept for the resolver's lifetime.
    private async Task<RockwellStructureLayout> TemplateAsync(int templateId, CancellationToken cancellationToken)
    {
        if (_templates.TryGetValue(templateId, out var layout))
        {
            return layout;
        }

        using var template = _open($"@udt/{templateId}");
        await template.ReadAsync(cancellationToken).ConfigureAwait(false);

        layout = RockwellStructureLayout.Read(template);
        // The cache is a plain dictionary, so one resolver must not be used from concurrent calls.
        _templates[templateId] = layout;
        return layout;
    }

    // Elements fill one allocation back to back, so any whole stride between the member's
    // first byte and the target names the elements in between.
    private static bool Within(int at, uint start, int elementSize, int count, out int element)
    {
        element = 0;
        // A zero-size element, such as an unreadable nested template of size 0, never matches.
        if (elementSize <= 0 || at < start)
        {
            return false;
        }

        // Worked in long so elementSize × count cannot overflow; for example start 4, size 4,
        // count 3 covers bytes 4 to 15.
        var into = at - (long)start;
        if (into >= (long)elementSize * count)
        {
            return false;
        }

        // into is strictly below elementSize * count, so the quotient is below count and
        // fits the int the element is reported in.
        checked
        {
            element = (int)(into / elementSize);
        }

        return true;
    }

    /// <summary>
    /// The index appears only for array members; a scalar member is addressed by its bare name.
    /// </summary>
    private static string Element(string prefix, RockwellStructureMember member, int element) =>
        member.IsArray ? $"{prefix}.{member.Name}[{element}]" : $"{prefix}.{member.Name}";

    // A path segment's name without any index that follows it.
    private static string WithoutIndex(string segment)
    {
        var at = segment.IndexOf('[');
        return at < 0 ? segment : segment[..at];
    }
}
