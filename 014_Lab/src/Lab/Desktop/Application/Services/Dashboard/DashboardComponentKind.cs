using System.Globalization;

namespace Lab.Desktop.Application.Services.Dashboard;

/// <summary>
/// Stable public identity of one installed dashboard component. This deliberately
/// is a primitive-key value rather than a closed enum: adding a component must be
/// possible without editing any framework taxonomy.
/// </summary>
public sealed record DashboardComponentKind(string Key)
{
    /// <summary>
    /// The key is the whole identity, so the string form is the key itself and can be logged or
    /// compared as is.
    /// </summary>
    public override string ToString() => Key;
}

/// <summary>
/// Raised when a dashboard definition is internally inconsistent with the
/// pure dashboard component contract.
/// </summary>
public sealed class DashboardConfigurationException(DashboardRefusal refusal)
    : InvalidOperationException(Format(refusal))
{
    public DashboardRefusal Refusal { get; } = refusal;

    /// <summary>
    /// This runs inside the base constructor call, before the Refusal property is set, so a null
    /// refusal must be rejected here rather than in a constructor body.
    /// </summary>
    private static string Format(DashboardRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.ToString();
    }
}

/// <summary>
/// A catalog- and localization-free reason describing why a dashboard-owned
/// operation refused to proceed.  Storage owns the concrete error; callers may
/// explicitly translate the reason when no richer domain-specific message
/// exists.
/// </summary>
public sealed record DashboardRefusal(
    DashboardRefusalReason Reason,
    IReadOnlyList<object> Arguments)
{
    /// <summary>
    /// The params array becomes the argument list in order: argument 0 fills {0}, argument 1 fills
    /// {1}, and so on.
    /// </summary>
    public static DashboardRefusal For(
        DashboardRefusalReason reason,
        params object[] arguments)
        => new(reason, arguments);

    /// <summary>
    /// Invariant culture keeps numbers in messages the same on every machine. If Arguments holds
    /// fewer items than the highest placeholder needs, string.Format throws FormatException. Extra
    /// arguments are ignored.
    /// </summary>
    public override string ToString() => string.Format(
        CultureInfo.InvariantCulture,
        Format(Reason),
        [.. Arguments.Select(argument => argument)]);

    /// <summary>
    /// Each message's placeholders set how many arguments its reason needs. For example,
    /// ComponentOutsideGrid takes seven: kind, X, Y, width, height, grid columns and grid rows.
    /// </summary>
    private static string Format(DashboardRefusalReason reason) => reason switch
    {
        DashboardRefusalReason.DashboardGone =>
            "The dashboard no longer exists.",
        DashboardRefusalReason.GridTooSmall =>
            "A dashboard grid must have at least one row and column.",
        DashboardRefusalReason.ComponentOutsideGrid =>
            "The {0} component at ({1},{2}) {3}×{4} extends outside the {5}×{6} dashboard grid.",
        DashboardRefusalReason.RestoredComponentDoesNotFit =>
            "The {0} component at ({1},{2}) {3}×{4} no longer fits the {5}×{6} dashboard grid.",
        DashboardRefusalReason.NewDashboardNetworkRevisionNotZero =>
            "A network on a new dashboard must start at revision zero.",
        DashboardRefusalReason.NetworkRepeatedInBatch =>
            "Network {0} appears more than once in the same batch.",
        DashboardRefusalReason.NetworkRemovalMissing =>
            "A network removal intent cannot be null.",
        DashboardRefusalReason.NetworkRemovalIdentityEmpty =>
            "An empty network identifier cannot be removed.",
        DashboardRefusalReason.NetworkRemovalRevisionInvalid =>
            "Network {0} has an invalid expected removal revision.",
        DashboardRefusalReason.NetworkRepeatedInRemovalBatch =>
            "Network {0} appears more than once in the removal batch.",
        DashboardRefusalReason.NetworkReplacedAndRemoved =>
            "A network cannot be replaced and removed in the same batch.",
        DashboardRefusalReason.NewNetworkRevisionNotZero =>
            "New network {0} must start at revision zero.",
        DashboardRefusalReason.NetworkGone =>
            "Connection network {0} no longer exists. Reload and retry.",
        DashboardRefusalReason.NetworkRevisionExhausted =>
            "Network {0} has exhausted its revision range.",
        DashboardRefusalReason.NetworkIdentityInvalid =>
            "Connection network identifiers must be unique and non-empty.",
        DashboardRefusalReason.NetworkRevisionInvalid =>
            "Network {0} has an invalid revision.",
        DashboardRefusalReason.NetworkWithoutNodes =>
            "Network {0} has no nodes.",
        DashboardRefusalReason.NodeIdentityInvalid =>
            "Connection node identifiers must be globally unique and non-empty.",
        DashboardRefusalReason.SegmentIdentityInvalid =>
            "Connection segment identifiers must be globally unique and non-empty.",
        DashboardRefusalReason.SegmentRevisionInvalid =>
            "Segment {0} has an invalid revision.",
        DashboardRefusalReason.SegmentRouteModeUnknown =>
            "Segment {0} has an unknown route mode.",
        DashboardRefusalReason.SegmentJoinsOneNode =>
            "Segment {0} must join two distinct nodes in its own network.",
        DashboardRefusalReason.NetworkSegmentRepeated =>
            "Network {0} contains duplicate segments between the same nodes.",
        DashboardRefusalReason.NetworkDisconnected =>
            "Network {0} contains disconnected nodes or segments.",
        DashboardRefusalReason.NodeMetadataUnknown =>
            "Node {0} contains unknown metadata.",
        DashboardRefusalReason.NodeNameTooLong =>
            "Node {0} name is longer than {1} characters.",
        DashboardRefusalReason.NodeTypeNotTheNetworkType =>
            "Node {0} does not resolve to network type '{1}'.",
        DashboardRefusalReason.TerminalWithoutComponentOrAnchor =>
            "Terminal {0} requires a component and anchor identifier.",
        DashboardRefusalReason.TerminalNotOnASymbol =>
            "Terminal {0} must reference a Symbol on the same dashboard.",
        DashboardRefusalReason.TerminalWithoutDirection =>
            "Terminal {0} requires an external direction.",
        DashboardRefusalReason.AnchorAlreadyConnected =>
            "Symbol anchor '{0}' is already connected.",
        DashboardRefusalReason.NonTerminalNamesAnAnchor =>
            "Only terminal nodes may reference a Symbol component and anchor.",
        DashboardRefusalReason.ConnectionPointWithoutDirection =>
            "Connection point {0} requires a direction.",
        DashboardRefusalReason.AutomaticSegmentKeepsManualRoute =>
            "Automatic segment {0} cannot retain manual route state.",
        DashboardRefusalReason.ManualSegmentWithoutBendPoint =>
            "Manual segment {0} requires at least one bend point.",
        DashboardRefusalReason.WaypointIdentityInvalid =>
            "Waypoint identifiers must be globally unique and non-empty.",
        DashboardRefusalReason.WaypointOrderNotContiguous =>
            "Manual segment {0} waypoint order must be contiguous from zero.",
        DashboardRefusalReason.JunctionJoinsTooFewSegments =>
            "Junction {0} must join at least three segments.",
        DashboardRefusalReason.TerminalDoesNotEndOneSegment =>
            "Terminal node {0} must terminate exactly one segment.",
        DashboardRefusalReason.OpenEndDoesNotEndOneSegment =>
            "Open end node {0} must terminate exactly one segment.",
        DashboardRefusalReason.ConnectionPointTakesMoreThanOneSegment =>
            "Connection point {0} exposes only one terminal.",
        DashboardRefusalReason.NetworkTypeNotInCatalog =>
            "The connection type '{0}' on network {1} is not in the global catalog.",
        DashboardRefusalReason.NodeTypeNotInCatalog =>
            "The connection type '{0}' on node {1} is not in the global catalog.",
        DashboardRefusalReason.NodeOutsideGrid =>
            "Connection node {0} lies outside the dashboard grid.",
        DashboardRefusalReason.WaypointOutsideGrid =>
            "Connection waypoint {0} lies outside the dashboard grid.",
        DashboardRefusalReason.AppearanceTypeUnknown =>
            "Unknown connection type '{0}'.",
        DashboardRefusalReason.ConnectionColorNotHex =>
            "Connection color must use #RRGGBB.",
        DashboardRefusalReason.ConnectionThicknessOutOfRange =>
            "Connection thickness must be between {0} and {1}.",
        DashboardRefusalReason.BranchOnUndefinedConnection =>
            "An undefined connection cannot accept a branch.",
        DashboardRefusalReason.BranchTypeNotTheConnectionType =>
            "The terminal type must match the defined connection before it can branch.",
        DashboardRefusalReason.EndpointIsATerminal =>
            "That terminal is already connected.",
        DashboardRefusalReason.TerminalMovesWithItsSymbol =>
            "A terminal moves with its Symbol and cannot be dragged on its own.",
        _ => reason.ToString()
    };
}
