using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lab.Desktop.Domain.Features.Configuration.Primitives;

namespace Lab.Desktop.Domain.Features.Configuration.Definitions;

/// <summary>
/// Why a configuration save, delete, or rename refuses, and the facts the sentence names. The
/// domain's answer is the reason: <see cref="ToString"/> renders these as an English sentence,
/// with <see cref="Subject"/> as the first fact. The UI asks <see cref="Reason"/> and
/// <see cref="Subject"/> for its own translated sentence instead of this one.
/// </summary>
public sealed record ConfigurationNameRefusal(
    ConfigurationNameRefusalReason Reason,
    string Subject,
    IReadOnlyList<object> Arguments)
{
    /// <summary>
    /// Subject is always fact {0}; the arguments follow as {1}, {2}... For NameTooLong, subject
    /// "Tag" with arguments 80 and 64 gives "Tag name is 80 characters long, and the limit is 64."
    /// </summary>
    public static ConfigurationNameRefusal For(
        ConfigurationNameRefusalReason reason, string subject, params object[] arguments)
    {
        // The cast stores the caller's params array itself, so changing that array later changes
        // this record's facts.
        return new ConfigurationNameRefusal(reason, subject, (IReadOnlyList<object>)arguments);
    }

    public override string ToString()
    {
        // Subject goes first so the sentences can use {0} for it; sentences such as
        // FolderSectionMismatch skip {0} and start at {1}.
        var padded = new List<object> { Subject };
        padded.AddRange(Arguments.Select(argument => argument));
        // Invariant culture keeps numbers such as lengths the same on every machine. Too few
        // arguments for a sentence's highest placeholder throws FormatException.
        return string.Format(CultureInfo.InvariantCulture, Sentence(Reason), padded.ToArray());
    }

    private static string Sentence(ConfigurationNameRefusalReason reason)
    {
        // Sentences with a leading {0} expect Subject to read as a capitalised noun phrase, for
        // example "Tag".
        return reason switch
        {
            ConfigurationNameRefusalReason.NameRequired =>
                "{0} name is required.",
            ConfigurationNameRefusalReason.NameTooLong =>
                "{0} name is {1} characters long, and the limit is {2}.",
            ConfigurationNameRefusalReason.TechnicalIdentityTooLong =>
                "{0} name '{1}' produces technical identity '{2}', which exceeds the {3}-character runtime limit.",
            ConfigurationNameRefusalReason.DriverAddressSpaceCollision =>
                "{0} name '{1}' collides with '{2}' in the {3} address space.",
            ConfigurationNameRefusalReason.TagNameTakenOnDevice =>
                "{0} name '{1}' is already used by device '{2}'.",
            ConfigurationNameRefusalReason.TagSegmentRepeatedOnDevice =>
                "More than one {0} on '{1}' maps to address segment '{2}'.",
            ConfigurationNameRefusalReason.SegmentTakenByFolderBeside =>
                "{0} name '{1}' maps to address segment '{2}', already used by the folder '{3}' beside it.",
            ConfigurationNameRefusalReason.SegmentTakenByDeviceAtLevel =>
                "{0} '{1}' maps to address segment '{2}', already used by device '{3}' at that level.",
            ConfigurationNameRefusalReason.SegmentTakenByFolder =>
                "{0} name '{1}' maps to address segment '{2}', already used by the folder '{3}'.",
            ConfigurationNameRefusalReason.SegmentTaken =>
                "{0} name '{1}' maps to address segment '{2}', already used by '{3}'.",
            ConfigurationNameRefusalReason.SegmentTakenAtDestination =>
                "'{1}' cannot move out of the folder: '{2}' already uses the address segment '{3}' there. " +
                "Rename one of them first.",
            ConfigurationNameRefusalReason.SegmentReserved =>
                "{0} name '{1}' maps to reserved address segment '{2}'.",
            ConfigurationNameRefusalReason.AddressSourceAmbiguous =>
                "The current {0} address segment '{1}' is also used by '{2}', so its references cannot be attributed safely.",
            ConfigurationNameRefusalReason.ChannelReferenceTaken =>
                "{0} name '{1}' maps to occurrence reference 'Channels.{2}', already used by '{3}'.",
            ConfigurationNameRefusalReason.ReportLayoutNameTaken =>
                "{0} name '{1}' is already used by another layout.",
            ConfigurationNameRefusalReason.LabelTemplateNameTaken =>
                "A {0} named '{1}' already exists.",
            ConfigurationNameRefusalReason.FolderInsideItself =>
                "A folder cannot be filed inside itself.",
            ConfigurationNameRefusalReason.DestinationFolderGone =>
                "The destination folder no longer exists.",
            ConfigurationNameRefusalReason.FolderSectionMismatch =>
                "A folder under {1} cannot be filed inside a folder under {2}.",
            ConfigurationNameRefusalReason.FolderNestedTooDeep =>
                "Folders nest at most {1} levels, and '{2}' would sit deeper.",
            ConfigurationNameRefusalReason.TargetGone =>
                "The {0} no longer exists.",
            ConfigurationNameRefusalReason.FolderTooDeep =>
                "That folder is nested deeper than folders go here.",
            ConfigurationNameRefusalReason.AssetKindMismatch =>
                "The selected asset is of kind {1}, not {0}.",
            ConfigurationNameRefusalReason.AssetNotAddressedByName =>
                "{0} assets are not addressed by name.",
            ConfigurationNameRefusalReason.AssetNameIsAddress =>
                "{0} names are part of their address, so they change through the rename that carries their references, not through a value edit.",
            _ =>
                "A folder cannot be filed inside one of its own subfolders.",
        };
    }
}
