using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Components.Filing;

namespace Lab.Desktop.Domain.Features.Process.Primitives;

public static class ChannelRoleExtensions
{
    public static bool IsReadable(this ChannelRole role) =>
        role is ChannelRole.ReadOnly or ChannelRole.ReadWrite;

    public static bool IsWritable(this ChannelRole role) =>
        role is ChannelRole.WriteOnly or ChannelRole.ReadWrite;
}

public static class ApplicationDataTypeCompatibility
{
    /// <summary>
    /// String channels accept any tag type; Real accepts the integer types as well as Float and
    /// Double, while Integer accepts no floating types. An enum value not listed here matches
    /// nothing.
    /// </summary>
    public static bool IsCompatible(ApplicationDataType channelType, OpcUaDataType tagType) =>
        channelType switch
        {
            ApplicationDataType.String => true,
            ApplicationDataType.Bool => tagType is OpcUaDataType.Boolean,
            ApplicationDataType.Integer => IsInteger(tagType),
            ApplicationDataType.Real => IsNumeric(tagType),
            ApplicationDataType.DateTime => tagType is OpcUaDataType.DateTime,
            _ => false,
        };

    /// <summary>
    /// Tries every tag type, so a channel type that reaches the default arm above returns false and
    /// can never be bound.
    /// </summary>
    public static bool CanTakeATag(ApplicationDataType channelType) =>
        Enum.GetValues<OpcUaDataType>().Any(tagType => IsCompatible(channelType, tagType));

    private static bool IsInteger(OpcUaDataType type) => type is
        OpcUaDataType.SByte or OpcUaDataType.Byte or
        OpcUaDataType.Int16 or OpcUaDataType.UInt16 or
        OpcUaDataType.Int32 or OpcUaDataType.UInt32 or
        OpcUaDataType.Int64 or OpcUaDataType.UInt64;

    private static bool IsNumeric(OpcUaDataType type) =>
        IsInteger(type) || type is OpcUaDataType.Float or OpcUaDataType.Double;
}

// Folder paths for saved processes, limited to MaxDepth segments.
public static class ProcessFolderPath
{
    public const char Separator = '/';
    /// <summary>
    /// Two segments, so "a/b" is accepted, while a third level is refused by TryNormalize and
    /// TryCombine.
    /// </summary>
    public const int MaxDepth = 2;

    public static StringComparer Comparer => FolderPathGrammar.Comparer;

    public static bool TryNormalize(string? path, out string normalized)
    {
        return FolderPathGrammar.TryNormalize(path, MaxDepth, out normalized);
    }

    /// <summary>
    /// Normalized path split into its ordered segments.
    /// </summary>
    public static IReadOnlyList<string> Segments(string? path) => FolderPathGrammar.Segments(path);

    /// <summary>
    /// Number of segments in a normalized path.
    /// </summary>
    public static int Depth(string? path) => FolderPathGrammar.Depth(path);

    /// <summary>
    /// Last segment of a normalized path (the folder's own name).
    /// </summary>
    public static string Name(string? path) => FolderPathGrammar.Name(path);

    /// <summary>
    /// Normalized path with its last segment removed.
    /// </summary>
    public static string Parent(string? path) => FolderPathGrammar.Parent(path);

    /// <summary>
    /// Appends a single name as a child of a normalized parent path, within <see cref="MaxDepth"/>.
    /// </summary>
    public static bool TryCombine(string? parent, string name, out string combined)
    {
        return FolderPathGrammar.TryCombine(parent, name, MaxDepth, out combined);
    }

    /// <summary>
    /// True when both paths are the same location.
    /// </summary>
    public static bool IsSame(string? first, string? second) => FolderPathGrammar.IsSame(first, second, MaxDepth);

    /// <summary>
    /// True when the path is the folder itself or lies beneath it.
    /// </summary>
    public static bool IsWithin(string? path, string? folder) => FolderPathGrammar.IsWithin(path, folder);

    /// <summary>
    /// Moves a path that lies in a folder to the same place under the destination.
    /// </summary>
    public static string Rebase(string? path, string? folder, string? destination) =>
        FolderPathGrammar.Rebase(path, folder, destination);

    /// <summary>
    /// Lookup key for a path: segments joined by <c>/</c> and lowercased invariantly.
    /// Null when the path has no segments.
    /// </summary>
    public static string? Key(string? path)
    {
        var segments = Segments(path);
        // Lowercasing makes "Line/A" and "line/a" share one key. An empty or root path gives null
        // rather than an empty string, so it never clashes with a real folder key.
        return segments.Count == 0 ? null : string.Join(Separator, segments).ToLowerInvariant();
    }
}

/// <summary>
/// A staged field of a unit, named by its field name.
/// </summary>
public sealed record ProcessStagedFieldTarget(Guid UnitId, string FieldName);

/// <summary>
/// A resolved command target: the unit plus the typed command to record against it.
/// </summary>
public sealed record ProcessCommandTarget(Guid UnitId, ProcessRunCommand Command);

/// <summary>
/// A process comment target: the unit carrying the comment.
/// </summary>
public sealed record ProcessCommentTarget(Guid UnitId);

/// <summary>
/// Identifies who acted on a run. UserId and UserName are only set for the User kind.
/// </summary>
public sealed record RunActor(
    RunActorKind Kind,
    Guid? UserId = null,
    string? UserName = null
)
{
    /// <summary>
    /// Shared instances, so each of these kinds is reused rather than built again.
    /// </summary>
    public static RunActor Station { get; } = new(RunActorKind.Station);
    public static RunActor Automation { get; } = new(RunActorKind.Automation);
    public static RunActor Agent { get; } = new(RunActorKind.Agent);

    /// <summary>
    /// Falls back to Station when the id is missing or the name is blank, so a User actor always
    /// carries both values. The name is trimmed, so "  Ann " is stored as "Ann".
    /// </summary>
    public static RunActor ForUser(Guid? userId, string? displayName) =>
        userId is { } id && !string.IsNullOrWhiteSpace(displayName)
            ? new RunActor(RunActorKind.User, id, displayName.Trim())
            : Station;

    /// <summary>
    /// A User built by hand with a blank name shows "User". Any kind not listed here shows
    /// "Station".
    /// </summary>
    public string Display => Kind switch
    {
        RunActorKind.User => string.IsNullOrWhiteSpace(UserName) ? "User" : UserName!,
        RunActorKind.Automation => "Automation",
        RunActorKind.Agent => "Agent",
        _ => "Station",
    };
}

/// <summary>
/// Default time counting for a segment kind: ramps send and go on, all others wait
/// until delivered.
/// </summary>
public static class SegmentKindExtensions
{
    /// <summary>
    /// Ramp is the only kind that does not wait for delivery.
    /// </summary>
    public static SegmentTimeCounting BornTimeCounting(this SegmentKind kind) => kind switch
    {
        SegmentKind.Ramp => SegmentTimeCounting.SendAndGoOn,
        _ => SegmentTimeCounting.WaitUntilDelivered,
    };
}
