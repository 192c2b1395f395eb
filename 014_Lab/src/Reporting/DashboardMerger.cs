using Lab.Desktop.Domain.Features.Dashboard.Definitions;

namespace Reporting;

/// <summary>
/// The merge works on whole DashboardDefinition objects and changes only the working document. The
/// baseline and stored arguments are read and never changed.
/// </summary>
internal static class DashboardMerger
{
    /// <summary>
    /// The copy rebuilds the component list from detached copies, so adding or removing components
    /// on the copy leaves the source's list unchanged.
    /// </summary>
    internal static DashboardDefinition CloneDashboard(DashboardDefinition dashboard)
    {
        ArgumentNullException.ThrowIfNull(dashboard);

        var copy = new DashboardDefinition(dashboard)
        {
            Id = dashboard.Id,
            Components = [.. dashboard.Components.Select(c => c.CreateDetachedCopy())]
        };
        return copy;
    }

    /// <summary>
    /// Field-wise three-way merge of the editor document onto the store's
    /// current state.
    ///
    /// Scalars compare each side against the loaded baseline: a field the
    /// session changed wins; a field only the store changed survives when the
    /// session never touched it; everything else is taken from the store. This
    /// scalar rule alone makes the merge order-independent — two different
    /// fields each survive whichever saves first.
    ///
    /// Components compare identities: a component this session removed is
    /// removed, a component another saver added is added detached, and every
    /// component present on all three sides takes the session copy only when
    /// that copy changed relative to the baseline.
    /// </summary>
    internal static void MergeDashboard(
        DashboardDefinition working,
        DashboardDefinition baseline,
        DashboardDefinition stored)
    {
        ArgumentNullException.ThrowIfNull(working);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(stored);

        // Scalars go first. Component placement is compared field by field and is not checked
        // against the merged Columns and Rows here.
        MergeScalars(working, baseline, stored);
        MergeComponents(working, baseline, stored);
    }

    private static void MergeScalars(
        DashboardDefinition working,
        DashboardDefinition baseline,
        DashboardDefinition stored)
    {
        // Example: the baseline Name is "A" and the store now has "B". If the session still has
        // "A", the result is "B". If the session has "C", the result is "C".
        working.Name = Pick(working.Name, baseline.Name, stored.Name);
        working.Description = Pick(
            working.Description, baseline.Description, stored.Description);
        working.Icon = Pick(working.Icon, baseline.Icon, stored.Icon);
        working.FolderPath = Pick(
            working.FolderPath, baseline.FolderPath, stored.FolderPath);
        working.ModelId = Pick(working.ModelId, baseline.ModelId, stored.ModelId);
        working.Order = Pick(working.Order, baseline.Order, stored.Order);
        working.Columns = Pick(working.Columns, baseline.Columns, stored.Columns);
        working.Rows = Pick(working.Rows, baseline.Rows, stored.Rows);
        working.IsStartup = Pick(
            working.IsStartup, baseline.IsStartup, stored.IsStartup);
        working.ShowOnHome = Pick(
            working.ShowOnHome, baseline.ShowOnHome, stored.ShowOnHome);
        working.ShowStatusBarInFullScreen = Pick(
            working.ShowStatusBarInFullScreen,
            baseline.ShowStatusBarInFullScreen,
            stored.ShowStatusBarInFullScreen);
        working.IsMaterialized = Pick(
            working.IsMaterialized, baseline.IsMaterialized, stored.IsMaterialized);

        // Role ids are treated as one ordered value. Any difference in content or order keeps the
        // whole session list. Otherwise the whole stored list is copied in.
        if (working.VisibleRoleIds.SequenceEqual(baseline.VisibleRoleIds))
        {
            working.VisibleRoleIds = [.. stored.VisibleRoleIds];
        }
    }

    /// <summary>
    /// The component merge has two passes. The first covers components the session holds, and the
    /// second adds components only the store knows.
    /// </summary>
    private static void MergeComponents(
        DashboardDefinition working,
        DashboardDefinition baseline,
        DashboardDefinition stored)
    {
        var baselineById = BuildLookup(baseline.Components);
        var storedById = BuildLookup(stored.Components);

        // The loop runs over a snapshot because it may remove from working.Components while
        // iterating.
        foreach (var component in working.Components.ToList())
        {
            // A component missing from the baseline was added by this session, and a changed one
            // was edited by it. Both keep the session copy untouched.
            if (!baselineById.TryGetValue(component.Id, out var baselineComponent) ||
                !AreComponentsEqual(component, baselineComponent))
            {
                continue;
            }

            // When the session never changed the component, the store's version wins.
            if (storedById.TryGetValue(component.Id, out var storedComponent))
            {
                component.CopyStateFrom(storedComponent);
            }
            else
            {
                // An unchanged component the store no longer has was deleted by another saver, so
                // the deletion is kept.
                working.Components.Remove(component);
            }
        }

        // The ids are built after the first pass, so components removed there count as absent.
        var workingIds = working.Components.Select(c => c.Id).ToHashSet();
        foreach (var component in stored.Components)
        {
            // Only components in neither working nor baseline are new from another saver. A
            // component that is in the baseline but missing from working was removed by this
            // session and stays removed.
            if (!workingIds.Contains(component.Id) &&
                !baselineById.ContainsKey(component.Id))
            {
                working.Components.Add(component.CreateDetachedCopy());
            }
        }
    }

    /// <summary>
    /// The session value wins whenever it differs from the baseline. Otherwise the stored value
    /// wins, even when the store left the field unchanged too, because then the two are equal.
    /// Equality uses the type's default comparer.
    /// </summary>
    private static T Pick<T>(T candidate, T baseline, T stored)
        => EqualityComparer<T>.Default.Equals(candidate, baseline)
            ? stored
            : candidate;

    private static Dictionary<Guid, DashboardComponent> BuildLookup(
        IEnumerable<DashboardComponent> components)
    {
        // With duplicate ids, TryAdd keeps the first component and ignores later ones instead of
        // throwing.
        var lookup = new Dictionary<Guid, DashboardComponent>();
        foreach (var component in components)
        {
            lookup.TryAdd(component.Id, component);
        }

        return lookup;
    }

    /// <summary>
    /// This decides whether the session "touched" a component. A property not listed here is not
    /// seen as a change, so an edit to only that property would be overwritten by the stored state.
    /// Strings compare ordinally, so a difference in case counts as a change.
    /// </summary>
    internal static bool AreComponentsEqual(
        DashboardComponent first,
        DashboardComponent second)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);
        return string.Equals(first.Kind, second.Kind, StringComparison.Ordinal)
            && string.Equals(first.Name, second.Name, StringComparison.Ordinal)
            && first.X == second.X
            && first.Y == second.Y
            && first.W == second.W
            && first.H == second.H
            && first.Z == second.Z
            && first.ShowFrame == second.ShowFrame
            && first.FrameThickness == second.FrameThickness
            && first.ShowBackground == second.ShowBackground
            && string.Equals(
                first.BackgroundColorLight,
                second.BackgroundColorLight,
                StringComparison.Ordinal)
            && string.Equals(
                first.BackgroundColorDark,
                second.BackgroundColorDark,
                StringComparison.Ordinal)
            && string.Equals(first.Caption, second.Caption, StringComparison.Ordinal)
            && first.CaptionFontSizePx == second.CaptionFontSizePx
            && string.Equals(
                first.CaptionColorLight,
                second.CaptionColorLight,
                StringComparison.Ordinal)
            && string.Equals(
                first.CaptionColorDark,
                second.CaptionColorDark,
                StringComparison.Ordinal)
            && first.ContentScale.Equals(second.ContentScale)
            && string.Equals(
                first.PropertiesJson,
                second.PropertiesJson,
                StringComparison.Ordinal);
    }
}
