namespace Reporting;

/// <summary>What kind of item holds a reference to an address.</summary>
internal enum LogicBindingKind
{
    Variable,
    Action,
    Alarm,
    Dashboard,
}

/// <summary>
/// One place that names an address a rename rewrites: the kind of item, the owner it sits in (a
/// dashboard for a component; empty for a Logic item, which is its own owner), and the item itself.
/// </summary>
internal sealed record AddressReferenceUsage(
    LogicBindingKind Kind,
    string OwnerName,
    string TargetName,
    Guid OwnerId,
    Guid TargetId);
