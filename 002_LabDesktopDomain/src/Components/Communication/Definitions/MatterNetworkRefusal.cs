/*
 * Holds a refusal of one Matter network as a reason plus an optional Thread element name, and
 * builds an English sentence only when ToString is called. ToString looks up the sentence template
 * for the reason and formats it with string.Format under the invariant culture. The element name,
 * or an empty string when it is null, fills the one placeholder. Only the missing-element and
 * invalid-element templates carry that placeholder, so for every other reason the element name has
 * no effect on the text.
 */
using System;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Lab.Desktop.Domain.Components.Communication.Definitions;

/// <summary>
/// Why the Matter network list refuses one network, decided without drawing a word.
/// </summary>
/// <param name="Reason">The reason.</param>
/// <param name="ThreadElement">The Thread element a Thread Operational Dataset stops short of, or absent.</param>
public sealed record MatterNetworkRefusal(MatterNetworkRefusalReason Reason, string? ThreadElement = null)
{
    /// <summary>A refusal that names no element.</summary>
    public static MatterNetworkRefusal For(MatterNetworkRefusalReason reason) => new(reason);

    /// <inheritdoc />
    public override string ToString() => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        Sentence(Reason),
        ThreadElement ?? string.Empty);

    /// <summary>
    /// Maps each reason to a composite format template for string.Format. For example,
    /// ThreadDatasetInvalidElement with ThreadElement "PAN ID" gives "The Thread Operational
    /// Dataset has an invalid PAN ID TLV." A reason value outside the listed cases throws
    /// ArgumentOutOfRangeException, so calling ToString on such a record throws instead of
    /// returning text.
    /// </summary>
    private static string Sentence(MatterNetworkRefusalReason reason) => reason switch
    {
        MatterNetworkRefusalReason.NameRequired => "The Matter network needs a name.",

        MatterNetworkRefusalReason.NameTaken =>
            "Another Matter network of the same kind already has this name.",

        MatterNetworkRefusalReason.WiFiNameTooLong => "The Wi-Fi name is longer than 32 bytes.",

        MatterNetworkRefusalReason.WiFiPasswordLength =>
            "The Wi-Fi password must be 8 to 63 characters, or exactly 64 hexadecimal digits.",

        MatterNetworkRefusalReason.WiFiPasswordCharacters =>
            "The Wi-Fi password may carry only printable ASCII characters.",

        MatterNetworkRefusalReason.ThreadDatasetRequired =>
            "Enter the complete hexadecimal Thread Active Operational Dataset.",

        MatterNetworkRefusalReason.ThreadDatasetNotHexadecimal =>
            "The Thread Operational Dataset must contain only hexadecimal characters, in whole bytes.",

        MatterNetworkRefusalReason.ThreadDatasetTooLong =>
            "The Thread Operational Dataset is longer than 254 bytes.",

        MatterNetworkRefusalReason.ThreadDatasetMalformed =>
            "The Thread Operational Dataset contains a truncated or extended-length TLV.",

        MatterNetworkRefusalReason.ThreadDatasetDuplicateElement =>
            "The Thread Operational Dataset contains a duplicate TLV type.",

        MatterNetworkRefusalReason.ThreadDatasetMissingElement =>
            "The Thread Active Operational Dataset is missing {0}.",

        MatterNetworkRefusalReason.ThreadDatasetInvalidElement =>
            "The Thread Operational Dataset has an invalid {0} TLV.",

        MatterNetworkRefusalReason.SecretUnreadable =>
            "The network's secret was saved under another Windows account or on another computer. " +
            "Enter it again.",

        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason, null)
    };
}
