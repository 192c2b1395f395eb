/*
 * Enforces naming rules across configuration data (devices with their tags and folders, logic
 * variables, alarms and folders, user assets, process models with units, channels, metadata
 * fields, evaluations and criteria, and report and label layouts) by throwing a
 * ConfigurationNameException built from a refusal reason, a subject and positional arguments. Most
 * uniqueness checks fold names through TagAddressing.Segment and compare them case-insensitively.
 * Checks that scan a list of others skip entries carrying the item's own Id, so an edit never
 * clashes with its own stored copy. Device checks run bounds, driver-wide identity, tags and then
 * folder levels in that order, stopping at the first refusal. Process drafts go through
 * EnsureDistinctKeys, which tolerates clashes already recorded in a saved version or present in a
 * baseline. The class keeps no state and works only on the lists passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Admission;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Entities;
using Lab.Desktop.Domain.Components.Communication.Primitives;
using Lab.Desktop.Domain.Features.Configuration;
using Lab.Desktop.Domain.Features.Configuration.Definitions;
using Lab.Desktop.Domain.Features.Configuration.Primitives;
using Lab.Desktop.Domain.Features.Logic.Definitions;
using Lab.Desktop.Domain.Features.Logic.Primitives;
using Lab.Desktop.Domain.Features.Process.Definitions;
using Lab.Desktop.Domain.Features.UserAssets;

namespace Reporting;

// Name-rule policies for the configuration domain, held outside any entity
// type: the name length ceiling and the case-insensitive uniqueness gates.
// Every refusal these policies raise is a typed [ConfigurationNameException],
// so a caller branches on its reason and never parses text.
internal static class ValidationRules {
    // The one ceiling for every configured name and identifier.
    public const int MaxNameLength = 128;

    // The refusal text for a name or identifier that exceeds the ceiling.
    public static string FormatLengthRefusal(string subject, int length) {
        // Builds the same refusal that a length throw would carry, but returns its text instead of
        // throwing. The 128 passed here is the same value as MaxNameLength.
        return CreateRefusal(ConfigurationNameRefusalReason.NameTooLong, subject, length, 128).ToString();
    }

    // The trimmed, required, bounded name: the outcome is the canonical value.
    public static string ValidateConfigurationName(string name, string subject) {
        // A null name survives the null-conditional as null, and IsNullOrWhiteSpace then reports
        // it as NameRequired, the same as an all-blank name.
        var trimmed = name?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            throw CreateException(ConfigurationNameRefusalReason.NameRequired, subject);
        // Length is measured after trimming, so padding never counts toward the ceiling. For
        // example, "  Mixer  " returns "Mixer".
        if (trimmed.Length > 128)
            throw CreateException(ConfigurationNameRefusalReason.NameTooLong, subject, trimmed.Length, 128);
        return trimmed;
    }

    // Bounds-only trim outcome used where the caller still accepts a blank
    // value.
    public static string NormalizeConfigurationName(string name, string subject) {
        // Unlike ValidateConfigurationName, null and blank input become an empty string here
        // instead of a refusal, and only the length bound can throw.
        var trimmed = name?.Trim() ?? string.Empty;
        if (trimmed.Length > 128)
            throw CreateException(ConfigurationNameRefusalReason.NameTooLong, subject, trimmed.Length, 128);
        return trimmed;
    }

    /// <summary>
    /// The arguments are handed positionally to ConfigurationNameRefusal.For, so each caller's
    /// argument order must match what that reason expects.
    /// </summary>
    private static ConfigurationNameRefusal CreateRefusal(
        ConfigurationNameRefusalReason reason,
        string strippedSubject,
        params object[] arguments) => ConfigurationNameRefusal.For(reason, strippedSubject, arguments);

    // The configuration-name failure through the shared carrier class.
    internal static ConfigurationNameException CreateException(
        ConfigurationNameRefusalReason reason,
        string strippedSubject,
        params object[] arguments)
        => new(CreateRefusal(reason, strippedSubject, arguments));

    // Device identity rules: name and asset name are bounded, and within the
    // same driver neither the asset name nor the segment-folded name may
    // repeat. Tag names and tag address segments are unique per device.
    public static void ValidateDevice(Device device, IReadOnlyList<Device> others, IReadOnlyList<string>? declaredFolders = null)
    {
        // The property pattern skips a null Name, so only a present name over 128 characters is
        // refused. AssetName has no such guard.
        if (device.Name is { Length: > 128 } name)
            throw CreateException(ConfigurationNameRefusalReason.NameTooLong, "Device", name.Length, 128);
        if (device.AssetName.Length > 128)
            throw CreateException(ConfigurationNameRefusalReason.TechnicalIdentityTooLong, "Device",
                          device.Name, device.AssetName, 128);
        // Identity is scoped to one DriverKind. Two devices collide when their asset names match
        // ignoring case, or when their names fold to the same segment, such as two names that
        // differ only in case.
        var collision = others.FirstOrDefault(
            existing => existing.Id != device.Id
                && existing.DriverKind == device.DriverKind
                && (string.Equals(existing.AssetName, device.AssetName, StringComparison.OrdinalIgnoreCase) || NamesCollide(existing.Name, device.Name)));
        if (collision is not null)
            throw CreateException(ConfigurationNameRefusalReason.DriverAddressSpaceCollision, "Device",
                          device.Name, collision.Name, device.DriverKind);
        // The first grouping catches names that repeat ignoring case. The second grouping catches
        // distinct names that still fold to one address segment. Because the exact-name check runs
        // first, a plain duplicate is reported as TagNameTakenOnDevice.
        var duplicateTag = device.Tags.GroupBy(static tag => tag.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(static set => set.Skip(1).Any());
        if (duplicateTag is not null)
            throw CreateException(ConfigurationNameRefusalReason.TagNameTakenOnDevice, "Tag",
                          duplicateTag.Key, device.Name);
        var duplicateAddress = device.Tags.GroupBy(static tag => TagAddressing.Segment(tag.Name), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(static set => set.Skip(1).Any());
        if (duplicateAddress is not null)
            throw CreateException(ConfigurationNameRefusalReason.TagSegmentRepeatedOnDevice, "Tag",
                          device.Name, duplicateAddress.Key);

        // Folder rules run only after every name and tag rule has passed.
        ValidateDeviceFolders(device, others, declaredFolders);
    }

    // Folder-space uniqueness within one driver: a device may not share its
    // segment with a sub-folder next to it, and none of its folder segments
    // may equal a device sitting at that level.
    private static void ValidateDeviceFolders(Device device, IReadOnlyList<Device> others, IReadOnlyList<string>? declaredFolders)
    {
        // Simulated devices are exempt from folder-space rules entirely.
        if (device.DriverKind == DriverKind.Simulated)
            return;

        // The list is materialised once, because both loops below scan it repeatedly.
        var containerOthers = others
            .Where(existing => existing.Id != device.Id && existing.DriverKind == device.DriverKind)
            .ToArray();
        var thisSegments = TreeFolderPath(device.FolderPath);
        var thisDeviceSegment = TagAddressing.Segment(device.Name);

        // Folder paths of sibling devices and explicitly declared folders are checked the same
        // way, so an empty declared folder still reserves its segments.
        foreach (var folder in containerOthers.Select(static existing => existing.FolderPath).Concat(declaredFolders ?? Array.Empty<string>()))
        {
            var otherSegments = TreeFolderPath(folder);
            // This refuses a path that continues past this device's folder, shares its prefix, and
            // whose next segment folds to the device's name. For a device "Pump" in "Line1" and a
            // folder "Line1/pump", the segments are [line1, pump] against [line1], and index 1
            // matches. Because TreeFolderPath keeps at most two segments, this test can match only
            // when the device sits at depth zero or one.
            if (otherSegments.Count > thisSegments.Count
                && PathSegmentsEqual(otherSegments, thisSegments, thisSegments.Count)
                && string.Equals(otherSegments[thisSegments.Count], thisDeviceSegment, StringComparison.OrdinalIgnoreCase))
            {
                // The refusal quotes the folder segment as written, not its folded form.
                var folderChild = DeviceFolderPath.Segments(folder)[thisSegments.Count];
                throw CreateException(ConfigurationNameRefusalReason.SegmentTakenByDeviceAtLevel, "Device", device.Name, thisDeviceSegment, folderChild);
            }
        }

        // Raw segments line up index for index with thisSegments, which is taken from the same
        // split, so rawSegments[index] is always in range.
        var rawSegments = DeviceFolderPath.Segments(device.FolderPath);
        for (var index = 0; index < thisSegments.Count; index++)
        {
            var candidate = thisSegments[index];
            // A device blocks level index when its own folder has exactly index segments, shares
            // this device's prefix up to that level, and its folded name equals this device's
            // folder segment there. For a device in "Line1/Cell" and another device named "Line1"
            // at the root, index 0 matches.
            var blocker = containerOthers.FirstOrDefault(existing =>
            {
                var existingSegments = TreeFolderPath(existing.FolderPath);
                return existingSegments.Count == index
                    && PathSegmentsEqual(existingSegments, thisSegments, index)
                    && string.Equals(TagAddressing.Segment(existing.Name), candidate, StringComparison.OrdinalIgnoreCase);
            });
            if (blocker is not null)
                throw CreateException(ConfigurationNameRefusalReason.SegmentTakenByFolder, "Folder",
                    rawSegments[index], candidate, blocker.Name);
        }
    }

    // The first two folder segments, each folded by Segment().
    private static IReadOnlyList<string> TreeFolderPath(string folderPath)
    {
        // Only the first two levels are kept, each folded by Segment, so all device folder
        // comparisons work on this capped, folded form.
        var prospective = new List<string>();
        prospective.AddRange(DeviceFolderPath.Segments(folderPath).Take(2).Select(TagAddressing.Segment));
        return new ListReadOnlyWrapper<string>(prospective);
    }

    // Whether every compared segment pair agrees (case-insensitively).
    private static bool PathSegmentsEqual(
        IReadOnlyList<string> lhs, IReadOnlyList<string> rhs, int count)
    {
        // Only the first count pairs are compared, and a count of 0 is always equal. Callers
        // ensure that both lists hold at least count items.
        for (var index = 0; index < count; index++)
            if (!string.Equals(lhs[index], rhs[index], StringComparison.OrdinalIgnoreCase))
                return false;
        return true;
    }

    /// <summary>
    /// Only folders in the Variables section can block a variable. The definitions given are
    /// matched only by folder and segment.
    /// </summary>
    public static void ValidateVariableName(VariableDefinition definition, IReadOnlyList<VariableDefinition> others,
        IReadOnlyList<LogicFolder> folders)
        => EnsureUniqueLogicName(definition.Id, definition.Name, LogicSection.Variables,
            definition.FolderId, folders, others.Select(static entry => (entry.Id, entry.Name, entry.FolderId)),
            "Variable");

    public static void ValidateAlarmName(AlarmDefinition definition, IReadOnlyList<AlarmDefinition> others,
        IReadOnlyList<LogicFolder> folders)
        => EnsureUniqueLogicName(definition.Id, definition.Name, LogicSection.Alarms, definition.FolderId, folders,
            others.Select(static entry => (entry.Id, entry.Name, entry.FolderId)), "Alarm");

    /// <summary>
    /// IsFolder picks between SegmentTakenByFolder and SegmentTaken. Both receive the new name, the
    /// folded segment and the name of the claimer.
    /// </summary>
    public static void EnsureUniqueLogicName(Guid id, string name, LogicSection section, Guid? folderId,
        IReadOnlyList<LogicFolder> folders, IEnumerable<(Guid Id, string Name, Guid? FolderId)> definitions, string subject)
    {
        var refusal = FindLogicNameConflict(id, name, section, folderId, folders, definitions);
        if (refusal is { } r)
            throw CreateException(r.IsFolder
                ? ConfigurationNameRefusalReason.SegmentTakenByFolder
                : ConfigurationNameRefusalReason.SegmentTaken,
                subject, name, r.Segment, r.Name);
    }

    // Which item at the same level already owns the segment this name folds
    // to, or null when the placement is clear. Definitions are checked before
    // folders.
    public static ResolvedSegment? FindLogicNameConflict(Guid id, string name, LogicSection section, Guid? folderId,
        IReadOnlyList<LogicFolder> folders, IEnumerable<(Guid Id, string Name, Guid? FolderId)> definitions)
    {
        // The name is folded once and compared against every folded sibling name.
        var segment = TagAddressing.Segment(name);
        // The definitions are matched by FolderId alone, and a null FolderId matches other
        // top-level entries, since two null Guid? values compare equal.
        var claim = definitions.FirstOrDefault(entry =>
            entry.Id != id
            && entry.FolderId == folderId
            && string.Equals(TagAddressing.Segment(entry.Name), segment, StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault yields an all-default tuple when nothing matches. Any non-default field
        // therefore marks a real claim. A claim with an empty Guid, a null name and no folder
        // would be indistinguishable from no match.
        if (claim.Id != default || claim.Name is not null || claim.FolderId.HasValue)
            return new ResolvedSegment(claim.Name, segment, false);
        // Folders must also be in the same section and have the same parent. A folder being
        // checked is skipped by its own Id.
        var folderClaim = folders.FirstOrDefault(entry =>
            entry.Id != id
            && entry.Section == section
            && entry.ParentId == folderId
            && string.Equals(TagAddressing.Segment(entry.Name), segment, StringComparison.OrdinalIgnoreCase));
        return folderClaim is null ? null
            : new ResolvedSegment(folderClaim.Name, segment, true);
    }

    // A folder may not contain itself, must name an existing parent of the
    // same section, stays within the depth limit, forms no cycle, and is
    // unique at its level.
    public static void ValidateLogicFolder(LogicFolder folder, IReadOnlyList<LogicFolder> folders,
        IEnumerable<(Guid Id, string Name, Guid? FolderId)> definitions)
    {
        // A self-parent is refused before the parent lookup, which would otherwise find the folder
        // itself.
        if (folder.ParentId is { } parentId && parentId == folder.Id)
            throw CreateException(ConfigurationNameRefusalReason.FolderInsideItself, "Folder");
        if (folder.ParentId is { } pid)
        {
            // A ParentId that names no folder in the list is refused as DestinationFolderGone.
            var parent = folders.FirstOrDefault(entry => entry.Id == pid)
                ?? throw CreateException(ConfigurationNameRefusalReason.DestinationFolderGone, "Folder");
            if (parent.Section != folder.Section)
                throw CreateException(ConfigurationNameRefusalReason.FolderSectionMismatch, "Folder", folder.Section, parent.Section);
        }

        var prospectiveDepth = LogicFolderPath.DepthOfChild(folders, folder.ParentId);
        var subtreeHeight = LogicFolderPath.HeightOf(folders, folder.Section, folder.Id);
        // The folder's own level is counted in both terms, so 1 is subtracted. With 2 from
        // DepthOfChild and 2 from HeightOf, the total is 3 and is accepted; a height of 3 gives 4
        // and is refused.
        if (prospectiveDepth + subtreeHeight - 1 > 3)
            throw CreateException(ConfigurationNameRefusalReason.FolderTooDeep, "Folder", 3, folder.Name);

        // A move is refused when the folder appears in the ancestor chain of its new parent, which
        // would close a cycle.
        if (folder.ParentId is { } ancestorId
            && LogicFolderPath.Chain(folders, ancestorId).Any(ancestor => ancestor.Id == folder.Id))
            throw CreateException(ConfigurationNameRefusalReason.FolderInsideOwnSubfolder, "Folder");

        // The name check runs last, so structural refusals take precedence over name clashes.
        EnsureUniqueLogicName(folder.Id, folder.Name, folder.Section, folder.ParentId, folders, definitions, "Folder");
    }

    // User-asset names are unique by segment among assets of the same kind.
    public static void ValidateUserAssetName(UserAsset asset, IReadOnlyList<UserAsset> others)
    {
        // The asset kind's ToString text serves as the refusal subject, and only assets of the
        // same kind are compared.
        EnsureUniqueSiblingSegment(asset.Id, asset.Name, others.Where(existing => existing.Kind == asset.Kind)
            .Select(static entry => (entry.Id, entry.Name)), asset.Kind.ToString());
    }

    public static void ValidateProcessModelName(Guid id, string name, IReadOnlyList<ProcessModel> processes)
        => EnsureUniqueSiblingSegment(id, name, processes.Select(static entry => (entry.Id, entry.Name)), "Process model");

    /// <summary>
    /// Units are unique by segment within the one process passed in.
    /// </summary>
    public static void ValidateUnitName(ProcessModel process, Guid id, string name)
        => EnsureUniqueSiblingSegment(id, name, process.Units.Select(static unit => (unit.Id, unit.Name)), "Unit");

    // A channel name is embedded as an identifier, and must stay unique after
    // sanitisation.
    public static void ValidateChannelName(ProcessModel process, Guid channelId, string name)
    {
        // Names are compared in their sanitised identifier form, not through Segment. Two names
        // therefore clash whenever Sanitize maps them to equal text, ignoring case.
        var candidate = ChannelIdentifiers.Sanitize(name);
        if (process.Channels.FirstOrDefault(channel => channel.Id != channelId && string.Equals(ChannelIdentifiers.Sanitize(channel.Name), candidate, StringComparison.OrdinalIgnoreCase)) is { } existing)
            throw CreateException(ConfigurationNameRefusalReason.ChannelReferenceTaken, "Process channel", name, candidate, existing.Name);
    }

    public static void ValidateReportLayoutName(Guid id, string name, IEnumerable<(Guid Id, string Name)> templates)
    {
        // Layout names are compared only after trimming and ignoring case, without segment
        // folding. The stored names are trimmed inside HasTrimmedNameClash.
        var candidate = name.Trim();
        if (HasTrimmedNameClash(id, candidate, templates))
            throw CreateException(ConfigurationNameRefusalReason.ReportLayoutNameTaken, "Report layout", candidate);
    }

    public static void ValidateLabelTemplateName(Guid id, string name, IEnumerable<(Guid Id, string Name)> templates)
    {
        // Same comparison as for report layouts, with its own reason and subject.
        var candidate = name.Trim();
        if (HasTrimmedNameClash(id, candidate, templates))
            throw CreateException(ConfigurationNameRefusalReason.LabelTemplateNameTaken, "label template", candidate);
    }

    // Metadata field names may not take the reserved name and are unique by
    // segment within the process.
    public static void ValidateMetadataFieldName(ProcessModel process, Guid fieldId, string name)
    {
        // The reserved check runs first, so a reserved name is refused as SegmentReserved even
        // when it also clashes with a sibling.
        EnsureNotReserved(name, "Procedure", "Metadata field");
        EnsureUniqueSiblingSegment(fieldId, name, process.MetadataFields.Select(static field => (field.Id, field.Name)), "Metadata field");
    }

    // Two evaluations of one process may not fold to the same key.
    public static void ValidateEvaluationName(ProcessModel process, Guid evaluationId, string name)
    {
        var candidate = name.Trim();
        // The candidate is folded here, but stored evaluations are compared through
        // ProcessTagAddresses.DefinitionKey.
        var candidateKey = TagAddressing.Segment(candidate);
        if (process.Evaluations.FirstOrDefault(entry => entry.Id != evaluationId && string.Equals(ProcessTagAddresses.DefinitionKey(entry), candidateKey, StringComparison.OrdinalIgnoreCase)) is { } existing)
            throw CreateException(ConfigurationNameRefusalReason.SegmentTaken, "Evaluation", candidate, candidateKey, existing.Name);
    }

    // A criterion's effective name is its own name, or its channel's name when
    // it has none; it may not fold to another criterion's key in the same
    // evaluation. Two unnamed criteria are not compared.
    public static void ValidateCriterionName(ProcessModel process, EvaluationDefinition evaluation, Guid criterionId, string name)
    {
        // A blank name falls back to the name of the criterion's channel. If the criterion or
        // channel cannot be found, there is no effective name and the check is skipped.
        var criterion = evaluation.Criteria.FirstOrDefault(entry => entry.Id == criterionId);
        var effectiveName = string.IsNullOrWhiteSpace(name)
            ? criterion is null ? null : process.FindChannel(criterion.ChannelId)?.Name
            : name.Trim();
        if (effectiveName is null)
            return;
        var key = TagAddressing.Segment(effectiveName);
        // When both the new name and the stored entry's name are blank, the pair is skipped, so
        // two unnamed criteria on same-named channels are never refused here.
        var clash = evaluation.Criteria.FirstOrDefault(entry =>
            entry.Id != criterionId
            && (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(entry.Name))
            && string.Equals(ProcessTagAddresses.CriterionKey(process, entry), key, StringComparison.OrdinalIgnoreCase));
        if (clash is not null)
            throw CreateException(ConfigurationNameRefusalReason.SegmentTaken, "Criterion",
                effectiveName, key, ProcessTagAddresses.CriterionName(process, clash));
    }

    // A channel rename renames every unnamed criterion bound to it, so each
    // evaluation's criteria are re-checked with the new name.
    public static void ValidateCriteriaChannels(ProcessModel process, Guid channelId, string name)
    {
        // The new channel name is trimmed and folded once. Each unnamed criterion bound to this
        // channel takes that name in place of its current one.
        var channelKey = TagAddressing.Segment(name.Trim());
        foreach (var evaluation in process.Evaluations)
        {
            var entries = new List<(Guid Id, string Name, string NameKey)>();
            foreach (var criterion in evaluation.Criteria)
            {
                // Criteria whose CriterionName is null are left out of the comparison.
                if (string.IsNullOrWhiteSpace(criterion.Name) && criterion.ChannelId == channelId)
                    entries.Add((criterion.Id, name.Trim(), channelKey));
                else if (ProcessTagAddresses.CriterionName(process, criterion) is { } criterionName)
                    entries.Add((criterion.Id, criterionName, TagAddressing.Segment(criterionName)));
            }
            // Keys recorded from the current process state let clashes that already exist
            // unchanged pass. The unnamed set lets two unnamed criteria share a key.
            EnsureDistinctKeys(entries, RecordedCriterionKeys(process, evaluation), "Criterion", UnnamedCriterionIds(evaluation));
        }
    }

    // Evaluation and criterion keys of a draft must be distinct; a clash that
    // is already stored under both ids is tolerated. Without a saved version,
    // clashes already present in the baseline are tolerated instead.
    public static void ValidateProcessDraft(ProcessModel draft, ProcessModel? saved, ProcessModel? baseline = null)
    {
        // The baseline path applies only when there is no saved version. If a saved version
        // exists, any baseline passed in is ignored.
        if (saved is null && baseline is not null)
        {
            ValidateAgainstBaseline(draft, baseline);
            return;
        }

        // With no saved version and no baseline, the recorded map is empty, so every entry counts
        // as changed and any clash is refused.
        var recordedKeys = saved is null
            ? new Dictionary<Guid, string>()
            : saved.Evaluations.ToDictionary(static evaluation => evaluation.Id, static evaluation => ProcessTagAddresses.DefinitionKey(evaluation));
        var evaluations = new List<(Guid Id, string Name, string NameKey)>();
        evaluations.AddRange(draft.Evaluations.Select(static evaluation => (evaluation.Id, evaluation.Name, NameKey: ProcessTagAddresses.DefinitionKey(evaluation))));
        EnsureDistinctKeys(new ListReadOnlyWrapper<(Guid Id, string Name, string NameKey)>(evaluations), recordedKeys, "Evaluation");

        foreach (var evaluation in draft.Evaluations)
        {
            var entries = new List<(Guid Id, string Name, string NameKey)>();
            foreach (var criterion in evaluation.Criteria)
            {
                if (ProcessTagAddresses.CriterionName(draft, criterion) is { } criterionName)
                    entries.Add((criterion.Id, criterionName, TagAddressing.Segment(criterionName)));
            }
            // An evaluation that is new to the saved version gets an empty recorded map, so
            // clashes among its criteria are refused unless both criteria are unnamed.
            var savedEvaluation = saved?.FindEvaluation(evaluation.Id);
            EnsureDistinctKeys(entries,
                saved is null || savedEvaluation is null ? new Dictionary<Guid, string>() : RecordedCriterionKeys(saved, savedEvaluation),
                "Criterion", UnnamedCriterionIds(evaluation));
        }
    }

    private static void ValidateAgainstBaseline(ProcessModel draft, ProcessModel baseline)
    {
        // Keys that already repeat in the baseline, such as "A" and "a", are tolerated in the
        // draft.
        var toleratedKeys = DuplicateKeys(baseline.Evaluations.Select(static evaluation => ProcessTagAddresses.DefinitionKey(evaluation)));
        var evaluations = draft.Evaluations
            .Select(static evaluation => (evaluation.Id, evaluation.Name, NameKey: ProcessTagAddresses.DefinitionKey(evaluation)))
            .ToList();
        // Every draft entry whose key is tolerated is recorded under its own key. Two such entries
        // then hold equal recorded keys, and EnsureDistinctKeys skips the pair.
        EnsureDistinctKeys(evaluations,
            evaluations.Where(entry => toleratedKeys.Contains(entry.NameKey)).ToDictionary(static entry => entry.Id, static entry => entry.NameKey),
            "Evaluation");

        foreach (var evaluation in draft.Evaluations)
        {
            var evaluationKey = ProcessTagAddresses.DefinitionKey(evaluation);
            var toleratedCriterionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Baseline keys may repeat, so tolerated criterion keys are gathered from every
            // baseline evaluation that folds to this draft evaluation's key.
            foreach (var baselineEvaluation in baseline.Evaluations.Where(entry => string.Equals(ProcessTagAddresses.DefinitionKey(entry), evaluationKey, StringComparison.OrdinalIgnoreCase)))
                toleratedCriterionKeys.UnionWith(DuplicateKeys(RecordedCriterionKeys(baseline, baselineEvaluation).Values));
            var entries = new List<(Guid Id, string Name, string NameKey)>();
            foreach (var criterion in evaluation.Criteria)
            {
                if (ProcessTagAddresses.CriterionName(draft, criterion) is { } criterionName)
                    entries.Add((criterion.Id, criterionName, TagAddressing.Segment(criterionName)));
            }
            EnsureDistinctKeys(entries,
                entries.Where(entry => toleratedCriterionKeys.Contains(entry.NameKey)).ToDictionary(static entry => entry.Id, static entry => entry.NameKey),
                "Criterion", UnnamedCriterionIds(evaluation));
        }
    }

    // The keys that occur more than once (case-insensitively).
    private static HashSet<string> DuplicateKeys(IEnumerable<string> keys)
        => new(keys.GroupBy(static key => key, StringComparer.OrdinalIgnoreCase)
            .Where(static group => group.Skip(1).Any())
            .Select(static group => group.Key), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Criteria with blank names are the ones whose effective name comes from their channel.
    /// </summary>
    private static HashSet<Guid> UnnamedCriterionIds(EvaluationDefinition evaluation)
    {
        var ids = new HashSet<Guid>();
        foreach (var id in evaluation.Criteria.Where(static criterion => string.IsNullOrWhiteSpace(criterion.Name)).Select(static criterion => criterion.Id))
            ids.Add(id);
        return ids;
    }

    /// <summary>
    /// Criteria whose CriterionKey is null get no entry, so they count as changed in
    /// HasChangedSegment.
    /// </summary>
    private static Dictionary<Guid, string> RecordedCriterionKeys(ProcessModel process, EvaluationDefinition evaluation)
    {
        var keys = new Dictionary<Guid, string>();
        foreach (var criterion in evaluation.Criteria)
        {
            if (ProcessTagAddresses.CriterionKey(process, criterion) is { } key)
                keys[criterion.Id] = key;
        }
        return keys;
    }

    // Pairwise key check. A clash between two unnamed entries, or one already
    // recorded under both ids, is let through; otherwise the changed side is
    // the one refused.
    private static void EnsureDistinctKeys(IReadOnlyList<(Guid Id, string Name, string NameKey)> after,
        IReadOnlyDictionary<Guid, string> recordedNameKeys, string subject, IReadOnlySet<Guid>? unnamed = null)
    {
        // Every pair is compared, O(n²), and the first clash in index order throws.
        for (var first = 0; first < after.Count; first++)
            for (var second = first + 1; second < after.Count; second++)
            {
                if (!string.Equals(after[first].NameKey, after[second].NameKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (unnamed is not null && unnamed.Contains(after[first].Id) && unnamed.Contains(after[second].Id))
                    continue;
                // If both ids are recorded with equal keys, the clash predates this edit and is
                // let through.
                if (recordedNameKeys.TryGetValue(after[first].Id, out var firstKey)
                    && recordedNameKeys.TryGetValue(after[second].Id, out var secondKey)
                    && string.Equals(firstKey, secondKey, StringComparison.OrdinalIgnoreCase))
                    continue;

                // The changed side is refused. If the first entry is unchanged, or the second has
                // changed, the second is refused. Otherwise the first one is. When both have
                // changed, the later entry is refused.
                var (existing, changed) = !HasChangedSegment(after[first], recordedNameKeys) || HasChangedSegment(after[second], recordedNameKeys)
                    ? (after[first], after[second])
                    : (after[second], after[first]);
                throw CreateException(ConfigurationNameRefusalReason.SegmentTaken, subject,
                    changed.Name, changed.NameKey,
                    existing.Name);
            }
    }

    // Within-level duplicate check by Segment.
    public static void ValidateSiblingName(Guid id, string name, IEnumerable<(Guid Id, string Name)> siblings, string subject)
    {
        // This matches EnsureUniqueSiblingSegment, but it reports SegmentTakenByFolderBeside, with
        // the folded segment and the clashing name as arguments.
        var segment = TagAddressing.Segment(name);
        var clash = siblings.FirstOrDefault(sibling =>
            sibling.Id != id
            && string.Equals(TagAddressing.Segment(sibling.Name), segment, StringComparison.OrdinalIgnoreCase));
        // An all-default tuple means no match, as in FindLogicNameConflict.
        if (clash.Id != default || clash.Name is not null)
            throw CreateException(ConfigurationNameRefusalReason.SegmentTakenByFolderBeside, subject, segment, clash.Name);
    }

    private static void EnsureUniqueSiblingSegment(Guid id, string name, IEnumerable<(Guid Id, string Name)> siblings, string subject)
    {
        var segment = TagAddressing.Segment(name);
        var clash = siblings.FirstOrDefault(sibling =>
            sibling.Id != id
            && string.Equals(TagAddressing.Segment(sibling.Name), segment, StringComparison.OrdinalIgnoreCase));
        if (clash.Id != default || clash.Name is not null)
            throw CreateException(ConfigurationNameRefusalReason.SegmentTaken, subject, name, segment, clash.Name);
    }

    private static bool HasTrimmedNameClash(
        Guid id, string name, IEnumerable<(Guid Id, string Name)> items)
        => items.Any(item =>
            item.Id != id
            && string.Equals(item.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names collide when both fold to the same segment, ignoring case.
    /// </summary>
    private static bool NamesCollide(string lhs, string rhs) => string.Equals(TagAddressing.Segment(lhs), TagAddressing.Segment(rhs), StringComparison.OrdinalIgnoreCase);

    private static void EnsureNotReserved(string name, string reserved, string subject)
    {
        // The name is folded before it is compared with the reserved word, so any spelling that
        // folds to it is refused.
        if (string.Equals(TagAddressing.Segment(name), reserved, StringComparison.OrdinalIgnoreCase))
            throw CreateException(ConfigurationNameRefusalReason.SegmentReserved, subject, name, reserved);
    }

    // Whether an entry's key differs from what is stored for it (or it is new).
    internal static bool HasChangedSegment((Guid Id, string Name, string NameKey) entry, IReadOnlyDictionary<Guid, string> nameKeys)
        => !nameKeys.TryGetValue(entry.Id, out var recorded)
        || !string.Equals(recorded, entry.NameKey, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The name of the claiming item, the folded segment it holds, and whether the claimer is a
    /// folder, which selects the refusal reason.
    /// </summary>
    public readonly record struct ResolvedSegment(string Name, string Segment, bool IsFolder);
}
