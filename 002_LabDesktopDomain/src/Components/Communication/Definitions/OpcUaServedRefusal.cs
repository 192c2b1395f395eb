using System;
using System.Collections.Generic;
using System.Linq;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// Why a list of OPC UA nodes refuses a row, decided without drawing a word.
/// </summary>
/// <param name="Reason">The reason.</param>
/// <param name="Arguments">The values the message is filled with, in order.</param>
public sealed record OpcUaServedRefusal(
    OpcUaServedRefusalReason Reason,
    IReadOnlyList<object?> Arguments)
{
    /// <summary>A refusal over the given values, front to back.</summary>
    public static OpcUaServedRefusal For(
        OpcUaServedRefusalReason reason,
        params object?[] arguments) => new(reason, arguments);

    /// <inheritdoc />
    public override string ToString()
    {
        // The cast to object yields an object array, so each value fills its own placeholder in
        // order. No template here has a placeholder, so values are accepted but not shown.
        var values = Arguments.Select(argument => argument as object).ToArray();

        // Invariant culture makes the text independent of the user's regional settings.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            Sentence(Reason), values);
    }

    /// <summary>
    /// A reason without an arm throws ArgumentOutOfRangeException when the refusal is turned into
    /// text, so every new reason needs its sentence here.
    /// </summary>
    private static string Sentence(OpcUaServedRefusalReason reason) => reason switch
    {
        OpcUaServedRefusalReason.Duplicate =>
            "This source is already in the list: a client finds it at the node that row serves.",

        OpcUaServedRefusalReason.SourceRequiredForWrites =>
            "A row that takes writes needs the tag or the variable they go to.",

        OpcUaServedRefusalReason.SourceNotWritable =>
            "The source cannot be written: pick a tag with write access or a memory "
            + "variable, or keep the row read only.",

        OpcUaServedRefusalReason.RowGone =>
            "This row of the list no longer exists. Reload and retry.",

        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
    };
}
