/*
 * Lists why a configuration name or move is refused: empty or overlong names, segments already
 * taken or reserved, and folder placements that are circular, too deep or in the wrong section.
 * Members are numbered from zero in declaration order, so inserting one renumbers those after it.
 */
namespace Lab.Desktop.Domain.Features.Configuration.Primitives;

public enum ConfigurationNameRefusalReason
{
    NameRequired,

    NameTooLong,

    TechnicalIdentityTooLong,

    DriverAddressSpaceCollision,

    TagNameTakenOnDevice,

    TagSegmentRepeatedOnDevice,

    SegmentTakenByFolderBeside,

    SegmentTakenByDeviceAtLevel,

    SegmentTakenByFolder,

    SegmentTaken,

    SegmentTakenAtDestination,

    SegmentReserved,

    AddressSourceAmbiguous,

    ChannelReferenceTaken,

    ReportLayoutNameTaken,

    LabelTemplateNameTaken,

    FolderInsideItself,

    DestinationFolderGone,

    FolderSectionMismatch,

    FolderNestedTooDeep,

    FolderInsideOwnSubfolder,

    TargetGone,

    FolderTooDeep,

    AssetKindMismatch,

    AssetNotAddressedByName,

    AssetNameIsAddress
}
