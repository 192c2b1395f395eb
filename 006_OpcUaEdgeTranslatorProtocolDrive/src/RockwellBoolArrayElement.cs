using System;
using System.Globalization;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

/// <summary>
/// A single boolean addressed out of a controller's boolean-array tag.
/// </summary>
/// <remarks>
/// Boolean arrays are packed 32 bits to a word, which is why an element is named by the word that holds it and by the bit
/// inside that word, <c>[{element / 32}].{element % 32}</c>, rather than by the flat index.
/// </remarks>
internal sealed class RockwellBoolArrayElement
{
    /// <summary>
    /// How many booleans one word of a boolean array holds.
    /// </summary>
    internal const int BoolsPerWord = 32;

    /// <summary>
    /// The cap is 255 below int.MaxValue, so adding up to 255 to an accepted index cannot overflow
    /// an int.
    /// </summary>
    private const int IndexLimit = int.MaxValue - 255;

    private RockwellBoolArrayElement(string name, int bit)
    {
        Name = name;
        Bit = bit;
    }

    /// <summary>
    /// The element the library is asked for, as the name of its holding 32-bit word and the bit inside it, <c>
    /// [{word}].{bit}</c>.
    /// </summary>
    internal string Name { get; }

    /// <summary>
    /// The bit of its holding word that the element occupies.
    /// </summary>
    internal int Bit { get; }

    /// <summary>
    /// The word and the bit a flat element index resolves to.
    /// </summary>
    /// <param name="array">The array the element belongs to, without any index.</param>
    /// <param name="element">The element's position in that array, from zero.</param>
    internal static RockwellBoolArrayElement Of(string array, int element)
    {
        // Element 40 gives Flags[1].8 with bit 8; a negative element would yield a negative word
        // and bit, so callers pass zero or more.
        return new(
            name: $"{array}[{element / BoolsPerWord}].{element % BoolsPerWord}",
            bit: element % BoolsPerWord);
    }

    /// <summary>
    /// Splits a name that ends in an index, such as <c>Flags[40]</c>, into the array's name and the index; any other name,
    /// <c>Running</c> or the array name alone, is left whole.
    /// </summary>
    /// <param name="name">The value's name as Logix declared it.</param>
    /// <param name="array">The array's name without the index.</param>
    /// <param name="index">The element's flat position.</param>
    internal static bool TrySplitIndex(string name, out string array, out int index)
    {
        // Both outs start as the whole name and 0 so a refusal leaves them in a known state.
        array = name;
        index = 0;
        if (!name.EndsWith(']'))
        {
            return false;
        }

        // The last bracket is the one taken, so A[2][3] splits as A[2] and 3; an open at position
        // 0 means no array name and is refused.
        int open = name.LastIndexOf('[');
        // NumberStyles.None takes no sign and no inner spaces, so -1 or +1 is refused; the
        // surrounding spaces are trimmed first, so Flags[ 40 ] is accepted.
        if (open <= 0 || !int.TryParse(name.AsSpan(open + 1, name.Length - open - 2).Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out int parsed) || parsed > IndexLimit)
        {
            return false;
        }

        array = name[..open];
        index = parsed;
        return true;
    }
}
