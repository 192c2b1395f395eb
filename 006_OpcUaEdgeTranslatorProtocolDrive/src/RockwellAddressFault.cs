namespace Opc.Ua.Edge.Translator.ProtocolDrivers;

using libplctag;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Definitions;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using System;

/// <summary>
/// Decides what a Rockwell native driver failure means, from the native status the failure carries.
/// </summary>
internal static class RockwellAddressFault
{
    /// <summary>Whether the controller refused the name as an address.</summary>
    public static bool Is(LibPlcTagException failure) =>
        Enum.TryParse(failure.Message, ignoreCase: false, out Status status) && status is
            Status.ErrorNotFound or
            Status.ErrorOutOfBounds or
            Status.ErrorBadParam or
            Status.ErrorNotAllowed or
            Status.ErrorUnsupported;

    /// <summary>
    /// Whether the controller answered about the name itself: it has no tag by that name, or the tag is closed to
    /// external access.
    /// </summary>
    public static bool AnswersAboutTheName(LibPlcTagException failure) =>
        Enum.TryParse(failure.Message, ignoreCase: false, out Status status) && status is
            Status.ErrorNotFound or
            Status.ErrorNotAllowed;

    /// <summary>
    /// For controller families that use data-file addresses, ErrorTooSmall, ErrorTooLarge and
    /// ErrorRemoteErr also count as refusing the address. For other families they do not, and
    /// ErrorRemoteErr from those families returns false.
    /// </summary>
    public static bool Is(LibPlcTagException failure, RockwellControllerFamily family)
    {
        if (Is(failure))
        {
            return true;
        }

        // The match relies on the exception message being exactly the Status name, since the
        // case-sensitive parse fails on any other text.
        return RockwellControllerFamilies.UsesDataFileAddress(family) &&
            Enum.TryParse(failure.Message, ignoreCase: false, out Status status) && status is
                Status.ErrorTooSmall or
                Status.ErrorTooLarge or
                Status.ErrorRemoteErr;
    }

    /// <summary>
    /// The native failure is kept as the inner exception so its status is still available. Any
    /// status without its own wording, ErrorUnsupported included, is described as a request the
    /// controller does not support.
    /// </summary>
    public static NotSupportedException Refusal(string address, LibPlcTagException failure) =>
        new($"The controller refused the address '{address}' ({Describe(failure.Message)}).", failure);

    /// <summary>What the controller refused, in plain words.</summary>
    private static string Describe(string status) => status switch
    {
        "ErrorNotFound" => "no tag by that name",
        "ErrorOutOfBounds" => "the index is past the end of the array",
        "ErrorBadParam" => "the name is not one the controller accepts",
        "ErrorNotAllowed" => "the tag is closed to external access",
        "ErrorRemoteErr" => "no data file or element at that address",
        "ErrorTooSmall" or "ErrorTooLarge" => "the data file holds another kind of value",
        _ => "the controller does not support this request for the tag",
    };

    /// <summary>
    /// Names what a failed write was refused for, or null when the failure is not a refusal.
    /// </summary>
    public static WriteRefusal? WriteCode(LibPlcTagException failure) => failure.Message switch
    {
        "ErrorNotFound" or "ErrorOutOfBounds" or "ErrorRemoteErr" => WriteRefusal.For(WriteRefusalReason.TargetMissing),
        "ErrorNotAllowed" => WriteRefusal.For(WriteRefusalReason.AccessRefused),
        "ErrorBadParam" or "ErrorUnsupported" => WriteRefusal.For(WriteRefusalReason.AddressNotWritable),
        "ErrorTooSmall" or "ErrorTooLarge" => WriteRefusal.For(WriteRefusalReason.ValueNotAccepted),
        _ => null,
    };
}
