namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// What a Logix type code weighs in a controller tag and whether a bit of it is addressable.
/// </summary>
internal static class RockwellCipType
{
    /// <summary>
    /// <c>BOOL</c>.
    /// </summary>
    internal const byte Bool = 0xC1;

    /// <summary>
    /// <c>BOOL</c> arrays, which the 32 bits to a word addressing applies to.
    /// </summary>
    internal const byte BoolArray = 0xD3;

    /// <summary>
    /// A structure's tag, whose address is a container rather than a value.
    /// </summary>
    internal const byte Structure = 0xA0;

    /// <summary>
    /// How many bytes a scalar of this code occupies; 0 for a structure and for a code the driver does not know how to walk.
    /// </summary>
    internal static int SizeOf(byte code)
    {
        // A code not listed, a structure among them, gives 0, which callers read as not walkable
        // rather than as a size.
        return code switch
        {
            Bool or 0xC2 or 0xC6 => 1,
            0xC3 or 0xC7 => 2,
            0xC4 or 0xC8 or 0xCA => 4,
            0xC5 or 0xC9 or 0xCB => 8,
            _ => 0,
        };
    }

    /// <summary>
    /// How many bytes a scalar of this name takes, or 0 for one the driver cannot walk.
    /// </summary>
    internal static int SizeOf(string type)
    {
        // Matching is exact and case-sensitive, so dint or a padded name gives 0.
        return type switch
        {
            "BOOL" or "SINT" or "USINT" => 1,
            "UINT" or "INT" => 2,
            "DINT" or "REAL" or "UDINT" => 4,
            "LINT" or "ULINT" or "LREAL" => 8,
            _ => 0,
        };
    }

    /// <summary>
    /// Whether a bit of it can be addressed out of a tag of this code.
    /// </summary>
    /// <remarks>
    /// Only the integer codes, <c>SINT</c> through <c>ULINT</c>, are; a <c>BOOL</c>, a <c>REAL</c> or <c>LREAL</c>, a
    /// boolean array and a structure are not.
    /// </remarks>
    internal static bool IsBitAddressable(byte code)
    {
        // The range stops at 0xC9, leaving out 0xC1 BOOL, 0xCA and 0xCB, the floating codes, and
        // the array and structure codes above.
        return code is >= 0xC2 and <= 0xC9;
    }
}
