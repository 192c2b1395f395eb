namespace Lab.Desktop.Application.Presentation.Dashboard.Canvas;

using Lab.Desktop.Domain.Features.Dashboard.Definitions;

using Microsoft.Extensions.Localization;

/// <summary>
/// The record of one removed connection network: enough to put it back, and to say whether
/// putting it back is still right once the dashboard has changed under it.
/// </summary>
public sealed class DashboardConnectionRemoval
{
    private readonly string _subject;

    private DashboardConnectionRemoval(
        Guid dashboardId,
        string subject,
        DashboardConnectionNetwork network,
        long? revisionAfterRemoval,
        IReadOnlyList<Guid> addedNetworkIds,
        Guid? segmentId,
        Guid? nodeId)
    {
        DashboardId = dashboardId;
        _subject = subject;
        Network = network;
        RevisionAfterRemoval = revisionAfterRemoval;
        AddedNetworkIds = addedNetworkIds;
        SegmentId = segmentId;
        NodeId = nodeId;
    }

    public Guid DashboardId { get; }

    /// <summary>A detached copy of the network as it was when it was removed.</summary>
    public DashboardConnectionNetwork Network { get; }

    /// <summary>
    /// The revision the network carries once the removal has been applied, when the removal
    /// replaced it. Null when the removal deleted the network.
    /// </summary>
    public long? RevisionAfterRemoval { get; }

    /// <summary>
    /// The networks the removal added to the dashboard: replacements that were not on it before.
    /// Restoring the removed network removes those again.
    /// </summary>
    public IReadOnlyList<Guid> AddedNetworkIds { get; }

    /// <summary>The segment the removal cut, when it cut one.</summary>
    public Guid? SegmentId { get; }

    /// <summary>The node the removal cut, when it cut one.</summary>
    public Guid? NodeId { get; }

    public static DashboardConnectionRemoval Capture(
        DashboardDefinition dashboard,
        DashboardConnectionNetwork network,
        IReadOnlyCollection<DashboardConnectionNetwork> replacements,
        string subject,
        Guid? segmentId = null,
        Guid? nodeId = null)
    {
        ArgumentNullException.ThrowIfNull(dashboard);
        ArgumentNullException.ThrowIfNull(network);
        ArgumentNullException.ThrowIfNull(replacements);
        ArgumentException.ThrowIfNullOrWhiteSpace(subject);

        // Ids already on the dashboard before the removal; a replacement carrying one of them was
        // not added by the removal, so restoring must not delete it.
        var known = dashboard.ConnectionNetworks
            .Select(candidate => candidate.Id)
            .ToHashSet();
        // A replacement with the removed network's id means the removal rewrote the network rather
        // than deleting it; the rewrite carries the next revision, e.g. 7 becomes 8.
        var replaced = replacements.Any(replacement => replacement.Id == network.Id);

        // Empty ids, the removed network's own id and ids already known are dropped, so only
        // networks the removal created are listed for removal on restore.
        return new DashboardConnectionRemoval(
            dashboard.Id,
            subject,
            network.CreateDetachedCopy(),
            replaced ? network.Revision + 1 : null,
            replacements
                .Select(replacement => replacement.Id)
                .Where(id => id != Guid.Empty && id != network.Id && !known.Contains(id))
                .ToArray(),
            segmentId,
            nodeId);
    }

    /// <summary>
    /// The record rewritten against the networks as they stand now: the removed network comes
    /// back at its current revision, and the networks the removal added are removed at theirs.
    /// </summary>
    public DashboardConnectionNetworkMutation Rebase(IEnumerable<DashboardConnectionNetwork> current)
    {
        ArgumentNullException.ThrowIfNull(current);
        var revisions = current.ToDictionary(network => network.Id, network => network.Revision);
        var removed = Network.CreateDetachedCopy();
        // A network no longer present is put back at revision 0.
        removed.Revision = revisions.TryGetValue(removed.Id, out var revision) ? revision : 0;

        // Added networks already gone from the current set are skipped, so the mutation never
        // removes a network that is not there.
        return new DashboardConnectionNetworkMutation(
            [removed],
            AddedNetworkIds
                .Where(revisions.ContainsKey)
                .Select(id => new DashboardConnectionNetworkRemoval(id, revisions[id]))
                .ToArray());
    }

    /// <summary>
    /// True when the network's current revision is not the one this removal left it at, so a
    /// restore would overwrite a later edit.
    /// </summary>
    public bool ReplacesALaterEdit(System.Collections.Generic.IEnumerable<DashboardConnectionNetwork> current)
    {
        System.ArgumentNullException.ThrowIfNull(current);
        // Null when the network is absent now; for a removal that deleted it, null matches the
        // null RevisionAfterRemoval and counts as no later edit.
        var found = current.FirstOrDefault(network => network.Id == Network.Id)?.Revision;
        return found != RevisionAfterRemoval;
    }

    /// <summary>Names what the restore put back, noting when it overwrote a later edit.</summary>
    public string DescribeRestore(bool replacedALaterEdit, IStringLocalizer? text)
    {
        // Without a localizer the resource key itself is returned, so the caller still gets a
        // non-empty description.
        return replacedALaterEdit
            ? (text?["Undo_RestoredOverLaterEdit", _subject].Value ?? "Undo_RestoredOverLaterEdit")
            : (text?["Undo_Restored", _subject].Value ?? "Undo_Restored");
    }
}
